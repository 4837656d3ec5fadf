/*
 * Wraps a Track so it displays with its kind, display index and name. Static helpers list a
 * track's valid events, find an event by name or by exact start and length, and remove all valid
 * events from a track.
 */
using System.Collections;
using Sony.Vegas;

namespace QuanoDor.SoltaDor
{
	public class VegasTrack
	{
		//
		//	Construction
		//
		private Track track;
		public Track Track { get { return track; } }

		public VegasTrack(Track track)
		{
			this.track = track;
		}

		public override string ToString()
		{
			if(track.IsAudio())
				return "Audio Track " + track.DisplayIndex + ": " + track.Name;

			if(track.IsVideo())
				return "Video Track " + track.DisplayIndex + ": " + track.Name;

			return "Unknown Track";
		}

		public static ArrayList FindEvents(Track track)
		{
			ArrayList events = new ArrayList();

			// Events whose IsValid is false are left out of the list.
			foreach(TrackEvent trackEvent in track.Events)
				if(trackEvent.IsValid())
					events.Add(trackEvent);

			return events;
		}
		
		public static TrackEvent FindEvent(Track track, string name)
		{
			foreach(TrackEvent trackEvent in track.Events)
				if(trackEvent.Name == name || (trackEvent.ActiveTake != null && trackEvent.ActiveTake.Name == name))
					return trackEvent;
			
			return null;
		}

		public static TrackEvent FindEvent(Track track, Timecode start, Timecode length)
		{
			foreach(TrackEvent trackEvent in track.Events)
				if(start.CompareTo(trackEvent.Start) == 0 && length.CompareTo(trackEvent.Length) == 0)
					return trackEvent;
			
			return null;
		}

		public static void DeleteEvents(Track track)
		{
			// Events are collected into a separate list first so the track's event collection is
			// not changed while it is being enumerated. Only valid events are removed.
			ArrayList eventList = FindEvents(track);

			foreach(TrackEvent trackEvent in eventList)
				track.Events.Remove(trackEvent);

			VegasInfo.Vegas.UpdateUI();
		}
	}
}
