/*
 * Static helpers find, create and delete markers of each MarkerType in the current Vegas project.
 * Every public method first maps the type to one project collection through GetMarkers and then
 * scans or edits that collection. Command markers are matched by their command type name rather
 * than their label. The loop-based finders and deleters skip entries whose IsValid is false, and
 * removal loops run from the last index down so RemoveAt never shifts an element that has not been
 * visited yet.
 */
using System;
using Sony.Vegas;
using QuanoDor.Controls.Diags;

namespace QuanoDor.SoltaDor
{
	/// <summary>VegasMarkers</summary>
	public class VegasMarkers
	{
		#region Construction

		public VegasMarkers()
		{
		}

		#endregion

		#region Members

		public static Marker FindMarker(MarkerType type, string label)
		{
			// GetMarkers returns null for a type it does not map, and in that case no marker is
			// found.
			Markers markers = GetMarkers(type);
			if(markers != null)
				foreach(Marker marker in markers)
				{
					string markerLabel = string.Empty;
					if(marker is CommandMarker)
						markerLabel = ((CommandMarker)marker).CommandType.ToString();
					else
						markerLabel = marker.Label;
					
					// The string comparison is exact and case sensitive, and the first valid match
					// in collection order wins.
					if(marker.IsValid() && markerLabel.Equals(label))
						return marker;
				}

			return null;
		}

		public static Marker FindMarker(MarkerType type, Timecode position)
		{
			Markers markers = GetMarkers(type);
			if(markers != null)
				foreach(Marker marker in markers)
					if(marker.IsValid() && marker.Position == new VegasTimecode(position))
						return marker;
			
			return null;
		}

		public static void RemoveAllMarkers(MarkerType type)
		{
			Markers markers = GetMarkers(type);
			if(markers != null)
				for(int i = markers.Count - 1; i >= 0; --i)
					if(markers[i].IsValid())
						markers.RemoveAt(i);
		}

		public static Marker CreateMarker(MarkerType type, Timecode position, string label)
		{
			Marker marker = null;

			switch(type)
			{
				case MarkerType.CDMarker:
					marker = new CDMarker(position,label);
					break;
					
				case MarkerType.CDRegion:
					// New regions start at a fixed length of Timecode(1000) from the given
					// position.
					marker = new CDRegion(position,new Timecode(1000),label);
					break;
					
				case MarkerType.CommandMarker:
					marker = new CommandMarker(position,new MarkerCommandType(label),string.Empty);
					break;
					
				case MarkerType.Marker:
					marker = new Marker(position,label);
					break;

				case MarkerType.Region:
					marker = new Region(position,new Timecode(1000),label);
					break;
			}

			// Both switches cover the same five types, so for any other type marker stays null,
			// GetMarkers returns null, nothing is added and null is returned.
			Markers markers = GetMarkers(type);
			if(markers != null)
			{
				markers.Add(marker);
				Tracer.WriteLine("Added " + type + " marker at " + marker.Position + " with name " + marker.Label);
			}

			return marker;
		}

		public static void DeleteMarker(MarkerType type, Timecode position)
		{
			Markers markers = GetMarkers(type);
			for(int i = markers.Count - 1; i >= 0; --i)
				if(markers[i].IsValid() && markers[i].Position == new VegasTimecode(position))
					markers.RemoveAt(i);
		}

		public static void DeleteMarker(MarkerType type, string label)
		{
			Markers markers = GetMarkers(type);
			// Command markers are matched by their command type name, as in FindMarker.
			for(int i = markers.Count - 1; i >= 0; --i)
				if(markers[i].IsValid() && (markers[i] is CommandMarker ? ((CommandMarker)markers[i]).CommandType.ToString() : markers[i].Label) == label)
					markers.RemoveAt(i);
		}

		public static void DeleteMarker(MarkerType type, Marker marker)
		{
			Markers markers = GetMarkers(type);
			try
			{
				// Any exception from Remove is logged and swallowed, so the caller never sees a
				// failed removal.
				markers.Remove(marker);
			}
			catch(Exception e)
			{
				Tracer.WriteLine("Exception removing marker: " + e.Message);
			}
		}		

		#endregion

		#region Helper Functions

		/// <summary>
		/// Maps CDMarker to CDIndices, CDRegion to CDTracks, and the other three types to the
		/// project collections with matching names. Any other value gives null.
		/// </summary>
		private static Markers GetMarkers(MarkerType type)
		{
			Markers markers = null;
						
			switch(type)
			{
				case MarkerType.CDMarker:
					markers = VegasInfo.Vegas.Project.CDIndices;
					break;
					
				case MarkerType.CDRegion:
					markers = VegasInfo.Vegas.Project.CDTracks;
					break;
					
				case MarkerType.CommandMarker:
					markers = VegasInfo.Vegas.Project.CommandMarkers;
					break;
					
				case MarkerType.Marker:
					markers = VegasInfo.Vegas.Project.Markers;
					break;

				case MarkerType.Region:
					markers = VegasInfo.Vegas.Project.Regions;
					break;
			}

			return markers;
		}

		#endregion
	}
}
