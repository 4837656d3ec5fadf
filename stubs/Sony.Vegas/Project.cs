// Stand-in for the video editor's scripting API: written from what src/ calls, so that the
// library can be built and run without the editor. See README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Sony.Vegas
{
	public class ProjectVideoProperties
	{
		private Project project;
		private double frameRate = 29.97;

		internal ProjectVideoProperties(Project project)
		{
			this.project = project;
		}

		public double FrameRate
		{
			get { return frameRate; }
			set { frameRate = value; project.IsModified = true; }
		}
	}

	public class Ruler
	{
		public RulerFormat Format = RulerFormat.SecondsWithFraction;
	}

	public class Tracks : Collection<Track>
	{
		private Project project;

		internal Tracks(Project project)
		{
			this.project = project;
		}

		/// <summary>A track is placed at the index it was created with.</summary>
		protected override void InsertItem(int index, Track item)
		{
			base.InsertItem(Math.Max(0, Math.Min(item.requestedIndex, Count)), item);
			item.project = project;
			project.IsModified = true;
		}

		protected override void RemoveItem(int index)
		{
			this[index].project = null;
			base.RemoveItem(index);
			project.IsModified = true;
		}
	}

	/// <summary>
	/// The open project. Any change made through the API marks it modified; new, open and save
	/// clear the mark.
	/// </summary>
	public class Project
	{
		private ProjectVideoProperties video;
		private Ruler ruler = new Ruler();
		private Tracks tracks;
		private List<BusTrack> busTracks = new List<BusTrack>();
		private MediaPool mediaPool;
		private ArrayList groups = new ArrayList();

		public string FilePath;
		public bool IsModified;

		public Markers Regions;
		public Markers Markers;
		public Markers CDIndices;
		public Markers CDTracks;
		public Markers CommandMarkers;

		internal Project()
		{
			video = new ProjectVideoProperties(this);
			tracks = new Tracks(this);
			mediaPool = new MediaPool(this);
			busTracks.Add(new BusTrack(this, MediaType.Video));
			busTracks.Add(new BusTrack(this, MediaType.Audio));
			Regions = new Markers(this);
			Markers = new Markers(this);
			CDIndices = new Markers(this);
			CDTracks = new Markers(this);
			CommandMarkers = new Markers(this);
		}

		public ProjectVideoProperties Video { get { return video; } }
		public Ruler Ruler { get { return ruler; } }
		public Tracks Tracks { get { return tracks; } }
		public List<BusTrack> BusTracks { get { return busTracks; } }
		public MediaPool MediaPool { get { return mediaPool; } }
		public ArrayList Groups { get { return groups; } }

		private Markers[] AllMarkers
		{
			get { return new Markers[] { Regions, Markers, CDIndices, CDTracks, CommandMarkers }; }
		}

		/// <summary>The end of the last event on any track.</summary>
		public Timecode Length
		{
			get
			{
				Timecode length = new Timecode();
				foreach(Track track in tracks)
					foreach(TrackEvent trackEvent in track.Events)
						if(trackEvent.Start + trackEvent.Length > length)
							length = trackEvent.Start + trackEvent.Length;
				return length;
			}
		}

		/// <summary>
		/// Moves every event and marker at or after start later by length.
		/// </summary>
		public void InsertTime(Timecode start, Timecode length)
		{
			foreach(Track track in tracks)
				foreach(TrackEvent trackEvent in track.Events)
					if(trackEvent.Start >= start)
						trackEvent.Start = trackEvent.Start + length;
			foreach(Markers markers in AllMarkers)
				foreach(Marker marker in markers)
					if(marker.Position >= start)
						marker.Position = marker.Position + length;
			IsModified = true;
		}

		#region Project file

		/// <summary>
		/// This stub writes a plain XML document of frame rate, tracks, events, takes and markers,
		/// which is not the editor's own project format; Load reads the same document back.
		/// </summary>
		internal void Save(string path)
		{
			XmlDocument document = new XmlDocument();
			XmlElement root = document.CreateElement("Project");
			document.AppendChild(root);
			root.SetAttribute("FrameRate", video.FrameRate.ToString(CultureInfo.InvariantCulture));
			foreach(Track track in tracks)
			{
				XmlElement trackElement = Add(root, "Track");
				trackElement.SetAttribute("Type", track.MediaType.ToString());
				trackElement.SetAttribute("Name", track.Name);
				trackElement.SetAttribute("Mute", track.Mute.ToString());
				foreach(TrackEvent trackEvent in track.Events)
				{
					XmlElement eventElement = Add(trackElement, "Event");
					SetTime(eventElement, "Start", trackEvent.Start);
					SetTime(eventElement, "Length", trackEvent.Length);
					SetTime(eventElement, "FadeIn", trackEvent.FadeIn.Length);
					SetTime(eventElement, "FadeOut", trackEvent.FadeOut.Length);
					eventElement.SetAttribute("Name", trackEvent.Name);
					foreach(Take take in trackEvent.Takes)
					{
						XmlElement takeElement = Add(eventElement, "Take");
						takeElement.SetAttribute("Name", take.Name);
						takeElement.SetAttribute("Active", (take == trackEvent.ActiveTake).ToString());
						SetTime(takeElement, "Offset", take.Offset);
						if(take.Media.IsGenerated())
						{
							takeElement.SetAttribute("Generator", take.Media.Generator.Name);
							takeElement.SetAttribute("Preset", take.Media.Preset);
						}
						else
							takeElement.SetAttribute("Media", take.Media.FilePath);
					}
				}
			}
			string[] kinds = { "Region", "Marker", "CDMarker", "CDRegion", "CommandMarker" };
			Markers[] all = AllMarkers;
			for(int i = 0; i < all.Length; i++)
				foreach(Marker marker in all[i])
				{
					XmlElement markerElement = Add(root, kinds[i]);
					SetTime(markerElement, "Position", marker.Position);
					markerElement.SetAttribute("Label", marker.Label);
					if(marker is Region)
						SetTime(markerElement, "Length", ((Region)marker).Length);
					if(marker is CommandMarker)
					{
						CommandMarker command = (CommandMarker)marker;
						markerElement.SetAttribute("Command", command.CommandType.ToString());
						markerElement.SetAttribute("Parameter", command.CommandParameter);
						markerElement.SetAttribute("Comment", command.Comment);
					}
				}
			document.Save(path);
			FilePath = path;
			IsModified = false;
		}

		internal static Project Load(Vegas vegas, string path)
		{
			XmlDocument document = new XmlDocument();
			document.Load(path);
			XmlElement root = document.DocumentElement;
			Project project = new Project();
			project.video.FrameRate = double.Parse(root.GetAttribute("FrameRate"), CultureInfo.InvariantCulture);
			foreach(XmlElement element in root.ChildNodes)
			{
				string label = element.GetAttribute("Label");
				switch(element.Name)
				{
					case "Track":
						LoadTrack(vegas, project, element);
						break;
					case "Region":
						project.Regions.Add(new Region(GetTime(element, "Position"), GetTime(element, "Length"), label));
						break;
					case "Marker":
						project.Markers.Add(new Marker(GetTime(element, "Position"), label));
						break;
					case "CDMarker":
						project.CDIndices.Add(new CDMarker(GetTime(element, "Position"), label));
						break;
					case "CDRegion":
						project.CDTracks.Add(new CDRegion(GetTime(element, "Position"), GetTime(element, "Length"), label));
						break;
					case "CommandMarker":
						CommandMarker command = new CommandMarker(GetTime(element, "Position"),
							new MarkerCommandType(element.GetAttribute("Command")), element.GetAttribute("Parameter"));
						command.Comment = element.GetAttribute("Comment");
						project.CommandMarkers.Add(command);
						break;
				}
			}
			project.FilePath = path;
			project.IsModified = false;
			return project;
		}

		private static void LoadTrack(Vegas vegas, Project project, XmlElement element)
		{
			bool video = element.GetAttribute("Type") == MediaType.Video.ToString();
			Track track;
			if(video)
				track = new VideoTrack(project.tracks.Count, element.GetAttribute("Name"));
			else
				track = new AudioTrack(project.tracks.Count, element.GetAttribute("Name"));
			track.Mute = bool.Parse(element.GetAttribute("Mute"));
			project.tracks.Add(track);
			foreach(XmlElement eventElement in element.ChildNodes)
			{
				TrackEvent trackEvent;
				if(video)
					trackEvent = new VideoEvent(GetTime(eventElement, "Start"), GetTime(eventElement, "Length"));
				else
					trackEvent = new AudioEvent(GetTime(eventElement, "Start"), GetTime(eventElement, "Length"));
				trackEvent.Name = eventElement.GetAttribute("Name");
				trackEvent.FadeIn.Length = GetTime(eventElement, "FadeIn");
				trackEvent.FadeOut.Length = GetTime(eventElement, "FadeOut");
				track.Events.Add(trackEvent);
				foreach(XmlElement takeElement in eventElement.ChildNodes)
				{
					Media media;
					if(takeElement.HasAttribute("Generator"))
						media = new Media(project, vegas.Generators.GetChildByName(takeElement.GetAttribute("Generator")),
							takeElement.GetAttribute("Preset"));
					else
					{
						string mediaPath = takeElement.GetAttribute("Media");
						media = project.mediaPool.Find(mediaPath);
						if(media == null)
							media = new Media(project, mediaPath);
					}
					Take take = new Take(media.Streams.GetItemByMediaType(track.MediaType, 0),
						bool.Parse(takeElement.GetAttribute("Active")), takeElement.GetAttribute("Name"));
					trackEvent.Takes.Add(take);
					take.Offset = GetTime(takeElement, "Offset");
				}
			}
		}

		private static XmlElement Add(XmlElement parent, string name)
		{
			return (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
		}

		private static void SetTime(XmlElement element, string name, Timecode time)
		{
			element.SetAttribute(name, time.Nanos.ToString(CultureInfo.InvariantCulture));
		}

		private static Timecode GetTime(XmlElement element, string name)
		{
			return Timecode.FromNanos(long.Parse(element.GetAttribute(name), CultureInfo.InvariantCulture));
		}

		#endregion
	}
}
