// Stand-in for the video editor's scripting API: written from what src/ calls, so that the
// library can be built and run without the editor. See README.md.
using System.Collections.ObjectModel;

namespace Sony.Vegas
{
	/// <summary>
	/// Imitates the editor's marker classes: a Markers collection places each added item by
	/// position, after any with an equal position, whatever index is given, links it back for Index
	/// and IsValid, and marks the project modified on insert and remove.
	/// </summary>
	public enum MarkerType
	{
		Marker,
		Region,
		CDMarker,
		CDRegion,
		CommandMarker
	}

	/// <summary>
	/// Markers of one kind, kept in position order; a marker's Index is its place here.
	/// </summary>
	public class Markers : Collection<Marker>
	{
		private Project project;

		internal Markers(Project project)
		{
			this.project = project;
		}

		protected override void InsertItem(int index, Marker item)
		{
			index = 0;
			while(index < Count && this[index].Position <= item.Position)
				index++;
			base.InsertItem(index, item);
			item.markers = this;
			project.IsModified = true;
		}

		protected override void RemoveItem(int index)
		{
			this[index].markers = null;
			base.RemoveItem(index);
			project.IsModified = true;
		}
	}

	public class Marker
	{
		internal Markers markers;

		public Timecode Position;
		public string Label;

		public Marker(Timecode position, string label)
		{
			Position = position;
			Label = label == null ? string.Empty : label;
		}

		public int Index { get { return markers == null ? -1 : markers.IndexOf(this); } }
		public bool IsValid() { return markers != null; }
	}

	public class Region : Marker
	{
		public Timecode Length;

		public Region(Timecode position, Timecode length, string label) : base(position, label)
		{
			Length = length;
		}
	}

	public class CDMarker : Marker
	{
		public CDMarker(Timecode position, string label) : base(position, label)
		{
		}
	}

	public class CDRegion : Region
	{
		public CDRegion(Timecode position, Timecode length, string label) : base(position, length, label)
		{
		}
	}

	public class MarkerCommandType
	{
		private string name;

		public MarkerCommandType(string name)
		{
			this.name = name;
		}

		public override string ToString()
		{
			return name;
		}
	}

	public class CommandMarker : Marker
	{
		private MarkerCommandType commandType;

		public string CommandParameter;
		public string Comment = string.Empty;

		public CommandMarker(Timecode position, MarkerCommandType commandType, string parameter) : base(position, string.Empty)
		{
			this.commandType = commandType;
			CommandParameter = parameter;
		}

		public MarkerCommandType CommandType { get { return commandType; } }
	}
}
