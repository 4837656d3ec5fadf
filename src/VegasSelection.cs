/*
 * Describes a span of project time, given as a start and a length, together with the kind of
 * source it came from, a display name and a one-based index. It can be built from the whole
 * project, a time selection, a region, a pair of markers or a track event. End is computed from
 * start plus length. When no name is set, Name falls back to the index text, and FullName joins
 * the kind with that name so a selection can be recognised again after it changes.
 */
using Sony.Vegas;

namespace QuanoDor.SoltaDor
{
	/// <summary>VegasSelection</summary>
	public enum VegasSelectionType
	{
		EntireProject,
		TimeSelection,
		Region,
		Marker,
		Event,
		CDMarker,
		CDRegion,
		CommandMarker,
	}

	public class VegasSelection
	{
		#region Members

		//
		//	Private members
		//
		private Timecode start;
		private Timecode length;

		private string name = string.Empty;
		/// <summary>
		/// Stays at -1 for sources without an index, so an unnamed time selection or event reports
		/// the name "-1".
		/// </summary>
		private int index = -1;
		private VegasSelectionType type;

		//
		//	Public properties
		//
		public Timecode Start { get { return start; } }
		public Timecode End { get { return start + length; } }
		public Timecode Length { get { return length; } }
		
		public string Name
		{
			get
			{
				// For example, a region with an empty label and Index 2 is stored with index 3, so
				// Name returns "3".
				if(name.Equals(string.Empty))
					return System.Convert.ToString(index);
				
				return name;
			}
			set
			{
				// The setter stores null as empty and trims other values. Constructors that assign
				// the field directly skip this trimming.
				if(value == null)
					name = string.Empty;
				else
					name = value.Trim();
			}
		}

		// Name and index allow you to recall selections after they're changed
		public string FullName { get { return type + "-" + Name; } }

		public int Index
		{
			get { return index; }
			set { index = value; }
		}

		public VegasSelectionType Type { get { return type; } }

		#endregion

		#region Construction

		public VegasSelection(Vegas vegas)
		{
			start = new Timecode();
			length = vegas.Project.Length;
			type = VegasSelectionType.EntireProject;
			Name = "Entire Project";
		}

		public VegasSelection(Region region)
		{
			start = region.Position;
			length = region.Length;
			// Adding one turns the collection's zero-based index into a one-based display number.
			index = region.Index + 1;
			name = region.Label;
			type = VegasSelectionType.Region;
		}

		public VegasSelection(CDRegion region)
		{
			start = region.Position;
			length = region.Length;
			index = region.Index + 1;
			name = region.Label;
			type = VegasSelectionType.CDRegion;
		}

		public VegasSelection(Marker inMarker, Marker outMarker)
		{
			start = inMarker.Position;
			// The out marker is expected to come after the in marker, otherwise the length is
			// negative.
			length = outMarker.Position - inMarker.Position;
			index = inMarker.Index + 1;
			// Each empty label is replaced by its marker's one-based index. For example, an in
			// marker with an empty label at Index 0 and an out marker labelled Outro give "[1] to
			// [Outro]".
			name = "[" + (string.Empty.Equals(inMarker.Label) ? index.ToString() : inMarker.Label) + "] to [" + (string.Empty.Equals(outMarker.Label) ? (outMarker.Index + 1).ToString() : outMarker.Label) + "]";	
			type = VegasSelectionType.Marker;
		}

		public VegasSelection(CDMarker inMarker, CDMarker outMarker)
		{
			start = inMarker.Position;
			length = outMarker.Position - inMarker.Position;
			index = inMarker.Index + 1;
			name = "[" + (string.Empty.Equals(inMarker.Label) ? index.ToString() : inMarker.Label) + "] to [" + (string.Empty.Equals(outMarker.Label) ? (outMarker.Index + 1).ToString() : outMarker.Label) + "]";	
			type = VegasSelectionType.CDMarker;
		}

		public VegasSelection(CommandMarker inMarker, CommandMarker outMarker)
		{
			start = inMarker.Position;
			length = outMarker.Position - inMarker.Position;
			index = inMarker.Index + 1;
			// Each side is labelled by its comment, then by its command parameter, and if both are
			// empty by its one-based index.
			string inLabel = !string.Empty.Equals(inMarker.Comment) ? inMarker.Comment : !string.Empty.Equals(inMarker.CommandParameter) ? inMarker.CommandParameter : (inMarker.Index + 1).ToString();
			string outLabel = !string.Empty.Equals(outMarker.Comment) ? outMarker.Comment : !string.Empty.Equals(outMarker.CommandParameter) ? outMarker.CommandParameter : (outMarker.Index + 1).ToString();
			name = "[" + inLabel + "] to [" + outLabel + "]";	
			type = VegasSelectionType.CommandMarker;
		}

		public VegasSelection(Timecode start, Timecode length)
		{
			this.start = start;
			this.length = length;
			name = "Time Selection";
			type = VegasSelectionType.TimeSelection;
		}

		public VegasSelection(Timecode start, Timecode length, string name)
		{
			this.start = start;
			this.length = length;
			this.name = name;
			type = VegasSelectionType.TimeSelection;
		}

		public VegasSelection(TrackEvent trackEvent)
		{
			start = trackEvent.Start;
			length = trackEvent.Length;
			type = VegasSelectionType.Event;
			// Events keep index -1, and an event without an active take is named "(None)".
			name = trackEvent.ActiveTake != null ? trackEvent.ActiveTake.Name : "(None)";
		}

		#endregion

		#region Overrides

		public override string ToString()
		{
			// The type prefix is left out for the whole project and for an unnamed time selection.
			// A region named Intro prints as "Region: Intro".
			if(type == VegasSelectionType.EntireProject ||
				(type == VegasSelectionType.TimeSelection && name.Equals("Time Selection")))
				return Name;

			return type + ": " + Name;
		}

		#endregion

	}
}
