// Stand-in for the video editor's scripting API: written from what src/ calls, so that the
// library can be built and run without the editor. See README.md.
using System.Collections.ObjectModel;

namespace Sony.Vegas
{
	public enum MediaType
	{
		Unknown,
		Video,
		Audio
	}

	public class Track
	{
		internal Project project;
		internal int requestedIndex;
		private MediaType mediaType;
		private TrackEvents events;

		public string Name;
		public bool Mute;

		protected Track(int index, string name, MediaType mediaType)
		{
			requestedIndex = index;
			Name = name;
			this.mediaType = mediaType;
			events = new TrackEvents(this);
		}

		public MediaType MediaType { get { return mediaType; } }
		public TrackEvents Events { get { return events; } }
		public int Index { get { return project == null ? requestedIndex : project.Tracks.IndexOf(this); } }
		public int DisplayIndex { get { return Index + 1; } }

		public bool IsAudio() { return mediaType == MediaType.Audio; }
		public bool IsVideo() { return mediaType == MediaType.Video; }
		public bool IsValid() { return project != null; }

		internal void Modified()
		{
			if(project != null)
				project.IsModified = true;
		}
	}

	public class VideoTrack : Track
	{
		public VideoTrack(int index, string name) : base(index, name, MediaType.Video)
		{
		}
	}

	public class AudioTrack : Track
	{
		public AudioTrack(int index, string name) : base(index, name, MediaType.Audio)
		{
		}
	}

	public class BusTrack
	{
		private Project project;
		private MediaType mediaType;
		private Effects effects;

		internal BusTrack(Project project, MediaType mediaType)
		{
			this.project = project;
			this.mediaType = mediaType;
			effects = new Effects(project);
		}

		public Effects Effects { get { return effects; } }
		/// <summary>
		/// In this stub IsMaster gives true for every bus, since the project only creates one video
		/// and one audio master bus; the editor's own BusTrack gives false for its other buses.
		/// </summary>
		public bool IsMaster() { return true; }
		public bool IsVideo() { return mediaType == MediaType.Video; }
	}

	public class TrackEvents : Collection<TrackEvent>
	{
		private Track track;

		internal TrackEvents(Track track)
		{
			this.track = track;
		}

		protected override void InsertItem(int index, TrackEvent item)
		{
			base.InsertItem(index, item);
			item.track = track;
			track.Modified();
		}

		protected override void RemoveItem(int index)
		{
			this[index].track = null;
			base.RemoveItem(index);
			track.Modified();
		}
	}

	public class Fade
	{
		public Timecode Length = new Timecode();
	}

	public class TrackEvent
	{
		internal Track track;
		private MediaType mediaType;
		private Takes takes;

		public Timecode Start;
		public Timecode Length;
		public string Name = string.Empty;
		public bool Selected;
		public Fade FadeIn = new Fade();
		public Fade FadeOut = new Fade();

		protected TrackEvent(Timecode start, Timecode length, MediaType mediaType)
		{
			Start = start;
			Length = length;
			this.mediaType = mediaType;
			takes = new Takes(this);
		}

		public Track Track { get { return track; } }
		public Takes Takes { get { return takes; } }
		public bool IsValid() { return track != null; }

		/// <summary>The take marked active, else the first one.</summary>
		public Take ActiveTake
		{
			get
			{
				foreach(Take take in takes)
					if(take.active)
						return take;
				return takes.Count > 0 ? takes[0] : null;
			}
		}

		/// <summary>
		/// Cuts the event at offset from its start and returns the right-hand part, which joins the
		/// same track; null unless the offset falls inside the event.
		/// </summary>
		public TrackEvent Split(Timecode offset)
		{
			if(offset.Nanos <= 0 || offset >= Length)
				return null;

			TrackEvent right;
			if(mediaType == MediaType.Video)
				right = new VideoEvent(Start + offset, Length - offset);
			else
				right = new AudioEvent(Start + offset, Length - offset);
			right.Name = Name;
			right.Selected = Selected;
			right.FadeOut.Length = FadeOut.Length;
			FadeOut.Length = new Timecode();
			Length = offset;
			if(track != null)
				track.Events.Add(right);
			foreach(Take take in takes)
			{
				Take copy = new Take(take.stream, take.active, take.Name);
				right.Takes.Add(copy);
				copy.Offset = take.Offset + offset;
			}
			return right;
		}

		internal void Modified()
		{
			if(track != null)
				track.Modified();
		}
	}

	public class VideoEvent : TrackEvent
	{
		public VideoEvent(Timecode start, Timecode length) : base(start, length, MediaType.Video)
		{
		}
	}

	public class AudioEvent : TrackEvent
	{
		public AudioEvent(Timecode start, Timecode length) : base(start, length, MediaType.Audio)
		{
		}
	}

	public class Takes : Collection<Take>
	{
		private TrackEvent trackEvent;

		internal Takes(TrackEvent trackEvent)
		{
			this.trackEvent = trackEvent;
		}

		protected override void InsertItem(int index, Take item)
		{
			base.InsertItem(index, item);
			item.trackEvent = trackEvent;
			trackEvent.Modified();
		}

		protected override void RemoveItem(int index)
		{
			this[index].trackEvent = null;
			base.RemoveItem(index);
			trackEvent.Modified();
		}
	}

	public class Take
	{
		internal TrackEvent trackEvent;
		internal MediaStream stream;
		internal bool active;
		private string name;

		public Timecode Offset = new Timecode();

		public Take(MediaStream stream, bool active) : this(stream, active, null)
		{
		}

		public Take(MediaStream stream, bool active, string name)
		{
			this.stream = stream;
			this.active = active;
			this.name = name;
		}

		/// <summary>The name given, else the media's.</summary>
		public string Name { get { return name != null ? name : Media.Name; } }
		public Media Media { get { return stream.Media; } }
		public string MediaPath { get { return Media.FilePath; } }
	}
}
