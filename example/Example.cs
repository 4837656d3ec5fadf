// Plays the editor's part with the stand-in editor, then a script's part: every project in the
// folder is queued for rendering and the queue is rendered.
using System;
using System.IO;
using Sony.Vegas;
using QuanoDor.SoltaDor;

class Example
{
	static void Main(string[] args)
	{
		string folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
		Directory.CreateDirectory(folder);

		// The editor's part: a minute of generated colour, two regions and two markers.
		Vegas vegas = new Vegas();
		VideoTrack track = new VideoTrack(0, "Video");
		vegas.Project.Tracks.Add(track);
		VideoEvent videoEvent = new VideoEvent(new Timecode(0d), new Timecode(60000d));
		track.Events.Add(videoEvent);
		Media media = new Media(vegas.Generators.GetChildByName("Sony Solid Color"), "Black");
		videoEvent.Takes.Add(new Take(media.Streams.GetItemByMediaType(MediaType.Video, 0), true));
		vegas.Project.Regions.Add(new Region(new Timecode(0d), new Timecode(20000d), "Intro"));
		vegas.Project.Regions.Add(new Region(new Timecode(30000d), new Timecode(20000d), "Main"));
		vegas.Project.Markers.Add(new Marker(new Timecode(10000d), "Cue 1"));
		vegas.Project.Markers.Add(new Marker(new Timecode(40000d), "Cue 2"));
		vegas.SaveProject(Path.Combine(folder, "example.veg"));

		// The script's part: queue the folder's projects, then render the queue.
		new VegasInfo(vegas, Path.Combine(folder, "Example.cs"));
		JobQueue queue = new JobQueue(Path.Combine(folder, "Jobs.xml"));
		queue.AddJobPresetToQueue(Path.Combine(folder, "*.veg"), false, "*_<n>.<ext>", RenderJobs.OVERWRITE_REPLACE,
			"Wave (Microsoft) (*.wav)<48,000 Hz, 16 Bit, Stereo, PCM>", "All Regions|Entire Project",
			"", "", "", false, false);

		RenderJobs renderJobs = new RenderJobs(queue);
		renderJobs.RenderEvent += delegate(object sender, RenderEventArgs e)
		{
			Console.WriteLine(e.RenderEventType + ": " + e.Message + (e.Job != null ? " -> " + e.Job.Output : ""));
		};
		renderJobs.Start();
		Console.WriteLine("Jobs left in the queue: " + queue.QueueLength);
	}
}
