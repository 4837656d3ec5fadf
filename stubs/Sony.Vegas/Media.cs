// Stand-in for the video editor's scripting API: written from what src/ calls, so that the
// library can be built and run without the editor. See README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Sony.Vegas
{
	public class MediaStream
	{
		private Media media;
		private MediaType mediaType;

		internal MediaStream(Media media, MediaType mediaType)
		{
			this.media = media;
			this.mediaType = mediaType;
		}

		public Media Media { get { return media; } }
		public MediaType MediaType { get { return mediaType; } }
	}

	public class MediaStreams : List<MediaStream>
	{
		/// <summary>The index-th stream of that type, or null.</summary>
		public MediaStream GetItemByMediaType(MediaType type, int index)
		{
			foreach(MediaStream stream in this)
				if(stream.MediaType == type && index-- == 0)
					return stream;
			return null;
		}
	}

	/// <summary>
	/// A file, or the output of a generator plug-in, in the project's media pool.
	/// </summary>
	public class Media
	{
		private static readonly string[] VideoExtensions = { ".avi", ".mpg", ".mpeg", ".mp4", ".mov", ".wmv", ".dv" };
		private static readonly string[] AudioExtensions = { ".wav", ".mp3", ".wma", ".ac3", ".ogg" };
		private static readonly string[] ImageExtensions = { ".bmp", ".jpg", ".jpeg", ".png", ".gif" };

		internal Project project;
		internal string keyString;
		private string filePath;
		private PlugInNode generator;
		private string preset;
		private bool offline;
		private MediaStreams streams = new MediaStreams();

		public Timecode Length = new Timecode();

		/// <summary>Media from a file; offline when the file doesn't exist.</summary>
		public Media(string path) : this(Vegas.Current.Project, path)
		{
		}

		public Media(PlugInNode generator, string preset) : this(Vegas.Current.Project, generator, preset)
		{
		}

		internal Media(Project project, string path)
		{
			filePath = path;
			string extension = Path.GetExtension(path).ToLowerInvariant();
			// In this stub a stream list comes from the file extension alone, and a video
			// extension gets both a video and an audio stream, whereas the editor reads the file
			// itself.
			bool video = Array.IndexOf(VideoExtensions, extension) >= 0;
			if(video || Array.IndexOf(ImageExtensions, extension) >= 0)
				streams.Add(new MediaStream(this, MediaType.Video));
			if(video || Array.IndexOf(AudioExtensions, extension) >= 0)
				streams.Add(new MediaStream(this, MediaType.Audio));
			offline = !File.Exists(path);
			// Only an existing .wav file gets a length here, taken from its RIFF header; other
			// media keep a zero length, unlike the editor, which reports the length of any media
			// it can read.
			if(!offline && extension == ".wav")
				Length = ReadWaveLength(path);
			project.MediaPool.Add(this);
		}

		internal Media(Project project, PlugInNode generator, string preset)
		{
			if(generator == null || !generator.HasPreset(preset))
				throw new ArgumentException("Unknown generator or preset: " + preset);
			this.generator = generator;
			this.preset = preset;
			filePath = generator.Name + "<" + preset + ">";
			streams.Add(new MediaStream(this, MediaType.Video));
			project.MediaPool.Add(this);
		}

		protected Media(Media parent)
		{
			filePath = parent.filePath;
			generator = parent.generator;
			preset = parent.preset;
			offline = parent.offline;
			Length = parent.Length;
			foreach(MediaStream stream in parent.streams)
				streams.Add(new MediaStream(this, stream.MediaType));
			parent.project.MediaPool.Add(this);
		}

		public string FilePath { get { return filePath; } }
		public string KeyString { get { return keyString; } }
		public MediaStreams Streams { get { return streams; } }
		internal PlugInNode Generator { get { return generator; } }
		internal string Preset { get { return preset; } }
		internal string Name { get { return generator != null ? generator.Name : Path.GetFileNameWithoutExtension(filePath); } }

		/// <summary>The takes in the project that use this media, and its subclips.</summary>
		public int UseCount
		{
			get
			{
				int count = Uses().Count;
				if(project != null)
					foreach(Media item in project.MediaPool)
						if(item is Subclip && ((Subclip)item).ParentMedia == this)
							count++;
				return count;
			}
		}

		public bool IsValid() { return project != null; }
		public bool IsGenerated() { return generator != null; }
		public bool IsSubclip() { return this is Subclip; }
		public bool IsOffline() { return offline; }
		public bool HasVideo() { return streams.GetItemByMediaType(MediaType.Video, 0) != null; }
		public bool HasAudio() { return streams.GetItemByMediaType(MediaType.Audio, 0) != null; }

		/// <summary>
		/// Every take that used this media uses other instead, and this media leaves the pool.
		/// </summary>
		public void ReplaceWith(Media other)
		{
			foreach(Take take in Uses())
				take.stream = other.Streams.GetItemByMediaType(take.stream.MediaType, 0);
			if(project != null)
				project.MediaPool.Remove(keyString);
		}

		private List<Take> Uses()
		{
			List<Take> uses = new List<Take>();
			if(project != null)
				foreach(Track track in project.Tracks)
					foreach(TrackEvent trackEvent in track.Events)
						foreach(Take take in trackEvent.Takes)
							if(take.Media == this)
								uses.Add(take);
			return uses;
		}

		/// <summary>The data chunk's size over the byte rate of a RIFF WAVE file.</summary>
		private static Timecode ReadWaveLength(string path)
		{
			using(BinaryReader reader = new BinaryReader(File.OpenRead(path)))
			{
				reader.BaseStream.Position = 12;
				long byteRate = 0;
				while(reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
				{
					string id = new string(reader.ReadChars(4));
					long size = reader.ReadUInt32();
					if(id == "fmt ")
					{
						reader.ReadBytes(8);
						byteRate = reader.ReadUInt32();
						size -= 12;
					}
					else if(id == "data" && byteRate > 0)
						return Timecode.FromNanos(size * 10000000L / byteRate);
					reader.BaseStream.Position += size + (size & 1);
				}
			}
			return new Timecode();
		}
	}

	/// <summary>A part of another media.</summary>
	public class Subclip : Media
	{
		private Media parentMedia;

		public Subclip(Media parentMedia) : base(parentMedia)
		{
			this.parentMedia = parentMedia;
		}

		public Media ParentMedia { get { return parentMedia; } }
	}

	public class MediaPool : IEnumerable
	{
		private Project project;
		private List<Media> media = new List<Media>();

		internal MediaPool(Project project)
		{
			this.project = project;
		}

		public int Count { get { return media.Count; } }

		public IEnumerator GetEnumerator()
		{
			return media.GetEnumerator();
		}

		/// <summary>Joins the pool under a key that no other media has.</summary>
		internal void Add(Media item)
		{
			string key = item.FilePath;
			for(int i = 2; FindKey(key) != null; i++)
				key = item.FilePath + " (" + i + ")";
			item.keyString = key;
			item.project = project;
			media.Add(item);
			project.IsModified = true;
		}

		public Media Find(string path)
		{
			foreach(Media item in media)
				if(item.FilePath == path)
					return item;
			return null;
		}

		public void Remove(string keyString)
		{
			Media item = FindKey(keyString);
			if(item == null)
				return;
			media.Remove(item);
			item.project = null;
			project.IsModified = true;
		}

		public void RemoveUnusedMedia()
		{
			foreach(Media item in media.ToArray())
				if(item.UseCount == 0)
					Remove(item.KeyString);
		}

		private Media FindKey(string keyString)
		{
			foreach(Media item in media)
				if(item.KeyString == keyString)
					return item;
			return null;
		}
	}
}
