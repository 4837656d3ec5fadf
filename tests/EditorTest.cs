using System;
using System.IO;
using Sony.Vegas;
using QuanoDor.SoltaDor;
using Xunit;

// VegasInfo keeps the editor in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuanoDor.SoltaDor.Tests
{
	/// <summary>
	/// Each test gets a new stand-in editor behind VegasInfo and an empty folder of its own.
	/// </summary>
	public abstract class EditorTest : IDisposable
	{
		protected readonly string Folder;
		protected readonly Vegas Vegas;

		protected EditorTest()
		{
			Folder = Path.Combine(Path.GetTempPath(), "soltador-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			Vegas = new Vegas();
			new VegasInfo(Vegas, InFolder("Script.cs"));
		}

		protected string InFolder(string name)
		{
			return Path.Combine(Folder, name);
		}

		protected static Timecode Seconds(double seconds)
		{
			return VegasTimecode.FromSeconds(seconds);
		}

		/// <summary>
		/// Adds a video event of generated colour to a video track made on first use.
		/// </summary>
		protected VideoEvent AddVideoEvent(double start, double length)
		{
			Track track = null;
			foreach (Track t in Vegas.Project.Tracks)
				if (t.IsVideo()) track = t;
			if (track == null)
			{
				track = new VideoTrack(0, "Video");
				Vegas.Project.Tracks.Add(track);
			}
			VideoEvent videoEvent = new VideoEvent(Seconds(start), Seconds(length));
			track.Events.Add(videoEvent);
			Media media = new Media(Vegas.Generators.GetChildByName("Sony Solid Color"), "Black");
			videoEvent.Takes.Add(new Take(media.Streams.GetItemByMediaType(MediaType.Video, 0), true));
			return videoEvent;
		}

		/// <summary>
		/// Saves a project of the given length with two regions, "A" at 0-10 s and "B" at 20-30 s.
		/// </summary>
		protected string SaveProject(string name, double length)
		{
			Vegas.NewProject(false, false);
			AddVideoEvent(0, length);
			Vegas.Project.Regions.Add(new Region(Seconds(0), Seconds(10), "A"));
			Vegas.Project.Regions.Add(new Region(Seconds(20), Seconds(10), "B"));
			string path = InFolder(name);
			Vegas.SaveProject(path);
			return path;
		}

		public virtual void Dispose()
		{
			try { Directory.Delete(Folder, true); } catch (IOException) { }
		}
	}
}
