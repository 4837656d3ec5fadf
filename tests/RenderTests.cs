/*
 * Integration tests that turn job rows into a Jobs.xml queue, run RenderJobs over it, and then
 * check the files written to the test folder and the events raised. Every run goes through
 * RunWith: it adds the rows to the queue, records each RenderEventArgs into the shared events
 * list, lets the test set RenderJobs flags, and calls Start. The assertions read results as soon
 * as Start returns. Messages and RowErrors filter the recorded events, Span reads a rendered
 * file's start and length back, and Wave writes audio files to use as inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Sony.Vegas;
using QuanoDor.SoltaDor;
using Xunit;

namespace QuanoDor.SoltaDor.Tests
{
	public class RenderTests : EditorTest
	{
		/// <summary>
		/// Renderer column for most jobs; a name that matches no renderer gives "Renderer not
		/// found" in the first test.
		/// </summary>
		private const string Avi = "Video for Windows (*.avi)";
		/// <summary>
		/// Filled by every run in a test. xUnit creates a new class instance for each test, so the
		/// list starts empty; the offline-media test clears it itself between runs.
		/// </summary>
		private readonly List<RenderEventArgs> events = new List<RenderEventArgs>();

		private JobQueue Run(params object[][] jobs)
		{
			return RunWith(null, jobs);
		}

		/// <summary>
		/// The recorder is subscribed before setup runs, so a handler that setup adds is called
		/// after it. Flags set in setup, such as TestMode, VerifyJobs or StopOnEmpty, take effect
		/// for this Start only.
		/// </summary>
		private JobQueue RunWith(Action<RenderJobs> setup, params object[][] jobs)
		{
			// Every run in one test uses the same Jobs.xml, which is why the offline-media test
			// deletes it before running again.
			JobQueue queue = new JobQueue(InFolder("Jobs.xml"));
			foreach (object[] job in jobs)
				queue.AddJob(job);
			RenderJobs renderJobs = new RenderJobs(queue);
			renderJobs.RenderEvent += delegate(object sender, RenderEventArgs e) { events.Add(e); };
			if (setup != null) setup(renderJobs);
			renderJobs.Start();
			return queue;
		}

		private static object[] Job(string source, string output, string renderer, string template, string selection)
		{
			// Column 2 is the overwrite mode ("Replace" by default), 3 is the renderer, 4 the
			// template and 5 the selection. Columns 6 to 8 hold leader, trailer and effects, all
			// empty here.
			return new object[] { source, output, "Replace", renderer, template, selection, "", "", "", false, false, "" };
		}

		/// <summary>Sets the job's columns from index on, e.g. 6: leader, trailer, effects.</summary>
		private static object[] Set(object[] job, int index, params object[] values)
		{
			// Array.CopyTo writes into the given row and returns that same array, so the row is
			// changed in place. If the values run past the last column, CopyTo throws an
			// ArgumentException.
			values.CopyTo(job, index);
			return job;
		}

		private List<string> Messages(RenderEventType type)
		{
			List<string> messages = new List<string>();
			foreach (RenderEventArgs e in events)
				if (e.RenderEventType == type)
					messages.Add(e.Message);
			return messages;
		}

		private List<string> RowErrors()
		{
			// Gives the detailed RowError of each Error event's job, in event order;
			// Messages(Error) gives only the short text.
			return events.Where(e => e.RenderEventType == RenderEventType.Error).Select(e => e.Job.RowError).ToList();
		}

		/// <summary>"start+length" as written into a rendered file.</summary>
		private string Span(string file)
		{
			string[] lines = File.ReadAllLines(InFolder(file));
			// The third line's 8-character prefix matches the "Length: " text checked in the first
			// test. For region B this produces "20.000+10.000".
			return lines[1].Substring(7) + "+" + lines[2].Substring(8);
		}

		/// <summary>A silent 8-bit mono WAV file of 1000 bytes a second.</summary>
		private string Wave(string name, int seconds)
		{
			string path = InFolder(name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (BinaryWriter w = new BinaryWriter(File.Create(path)))
			{
				// RIFF size is 36 header bytes plus the data, e.g. 3036 for 3 seconds;
				// BinaryWriter writes these ASCII chars as one byte each.
				w.Write("RIFF".ToCharArray()); w.Write(36 + seconds * 1000); w.Write("WAVEfmt ".ToCharArray());
				// fmt chunk: 16 bytes long, PCM (1), one channel, 1000 samples per second and 1000
				// bytes per second.
				w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(1000); w.Write(1000);
				// Block align 1 and 8 bits per sample, then a data chunk of seconds * 1000 zero
				// bytes.
				w.Write((short)1); w.Write((short)8); w.Write("data".ToCharArray()); w.Write(seconds * 1000);
				w.Write(new byte[seconds * 1000]);
			}
			return path;
		}

		[Fact]
		public void StartRendersEachJobAndReportsErrorsPerJob()
		{
			// The 50-second project has regions A (0 to 10 s) and B (20 to 30 s), as the Span
			// checks in these tests show.
			string source = SaveProject("film.veg", 50);
			JobQueue queue = Run(
				Job(source, "out/*_<n>_<#>_<t>_<r>.<ext>", Avi, "PAL DV", "All Regions"),
				Job(source, "<auto>", Avi, "NTSC DV", "Entire Project"),
				Job(source, "x.avi", "No Renderer (*.xyz)", "NTSC DV", "Entire Project"),
				Job(source, "x.avi", Avi, "No Template", "Entire Project"),
				Job(InFolder("missing.veg"), "x.avi", Avi, "NTSC DV", "Entire Project"),
				Job(source, "x.avi", Avi, "NTSC DV", "Region: Nowhere"));

			// The pattern expands * to the source name, <n> to the region name, <#> to its 1-based
			// index, <t> to "Region-A" and <r> to the template.
			Assert.True(File.Exists(InFolder("out/film_A_1_Region-A_PAL DV.avi")));
			Assert.True(File.Exists(InFolder("out/film_B_2_Region-B_PAL DV.avi")));
			Assert.Contains("Length: 10.000", File.ReadAllText(InFolder("out/film_A_1_Region-A_PAL DV.avi")));
			// <auto> puts film.avi beside the source.
			Assert.Contains("Template: NTSC DV", File.ReadAllText(InFolder("film.avi")));
			// All four failing jobs target x.avi, so its absence shows that none of them wrote
			// output.
			Assert.False(File.Exists(InFolder("x.avi")));
			// Failed jobs leave the queue just as finished ones do.
			Assert.Equal(0, queue.QueueLength);
			Assert.Equal(new[] { "Renderer not found", "Template not found", "Source file not loaded", "No Selections found" },
				Messages(RenderEventType.Error));
			Assert.Equal(new[] { "Renderer 'No Renderer (*.xyz)' not found", "Template 'No Template' not found",
				"Source file '" + InFolder("missing.veg") + "' not loaded", "No selections matching 'Region: Nowhere' were found" },
				RowErrors());
			// Starting is raised for all six jobs, while Finished and OutputFile match the three
			// files written.
			Assert.Equal(6, Messages(RenderEventType.Starting).Count);
			Assert.Equal(3, Messages(RenderEventType.Finished).Count);
			Assert.Equal(3, Messages(RenderEventType.OutputFile).Count);
			Assert.Contains("Rendering 100%", Messages(RenderEventType.Rendering));
			Assert.Contains("Queue processing stopped", Messages(RenderEventType.QueueStatus));
		}

		[Fact]
		public void EachKindOfSelectionRendersItsSpans()
		{
			string source = SaveProject("film.veg", 50);
			Project p = Vegas.Project;
			// The markers are added out of order. The expected file names pair each marker with
			// the next one by position, so m3, the last marker, opens no span.
			p.Markers.Add(new Marker(Seconds(15), "m2"));
			p.Markers.Add(new Marker(Seconds(5), "m1"));
			p.Markers.Add(new Marker(Seconds(25), "m3"));
			p.CDTracks.Add(new CDRegion(Seconds(30), Seconds(5), "t1"));
			p.CDIndices.Add(new CDMarker(Seconds(1), "c1"));
			p.CDIndices.Add(new CDMarker(Seconds(4), "c2"));
			p.CommandMarkers.Add(new CommandMarker(Seconds(2), new MarkerCommandType("URL"), "p1"));
			p.CommandMarkers.Add(new CommandMarker(Seconds(8), new MarkerCommandType("URL"), "p2"));
			Vegas.SaveProject(source);
			// The selection text for slices of 20 s starting at 0. Over 50 s this gives 0+20,
			// 20+20 and a remainder of 40+10, which <n> names "Time Selection".
			string interval = new RenderJobs(new JobQueue()).GetTimeInterval(Seconds(0), Seconds(20));

			Run(Job(source, "b.avi", Avi, "NTSC DV", "Region: B"),
				Job(source, "<auto>", Avi, "NTSC DV", "All Markers"),
				Job(source, "<auto>", Avi, "NTSC DV", "All CDRegions"),
				Job(source, "<auto>", Avi, "NTSC DV", "All CDMarkers"),
				Job(source, "<auto>", Avi, "NTSC DV", "All CommandMarkers"),
				Job(source, "<auto>", Avi, "NTSC DV", "All Events"),
				Job(source, "ti<n>.avi", Avi, "NTSC DV", interval));

			Dictionary<string, string> expected = new Dictionary<string, string> {
				{ "b.avi", "20.000+10.000" },
				{ "film_Marker-[m1] to [m2].avi", "5.000+10.000" },
				{ "film_Marker-[m2] to [m3].avi", "15.000+10.000" },
				{ "film_CDRegion-t1.avi", "30.000+5.000" },
				{ "film_CDMarker-[c1] to [c2].avi", "1.000+3.000" },
				{ "film_CommandMarker-[p1] to [p2].avi", "2.000+6.000" },
				{ "film_Event-Sony Solid Color.avi", "0.000+50.000" },
				{ "ti1.avi", "0.000+20.000" },
				{ "ti2.avi", "20.000+20.000" },
				{ "tiTime Selection.avi", "40.000+10.000" } };
			foreach (KeyValuePair<string, string> file in expected)
				Assert.Equal(file.Key + " " + file.Value, file.Key + " " + Span(file.Key));
			// The count check shows that no selection wrote an extra file.
			Assert.Equal(expected.Count, Directory.GetFiles(Folder, "*.avi").Length);
		}

		[Fact]
		public void TimeIntervalsRoundTripEndAtTheProjectAndNeedAnInterval()
		{
			string source = SaveProject("film.veg", 50);
			RenderJobs renderJobs = new RenderJobs(new JobQueue());
			Timecode start, interval;
			// The TIME_INTERVAL constant parses to a start of 0 and an interval of 20 s.
			renderJobs.ParseTimeInterval(RenderJobs.TIME_INTERVAL, out start, out interval);
			Assert.Equal(new[] { 0L, Seconds(20).Nanos }, new[] { start.Nanos, interval.Nanos });

			// 10.5 + 2 x 19.75 ends exactly at 50 s: a full slice and a remainder, no empty slice.
			Run(Job(source, "<n>.avi", Avi, "NTSC DV", renderJobs.GetTimeInterval(Seconds(10.5), Seconds(19.75))),
				Job(source, "zero.avi", Avi, "NTSC DV", renderJobs.GetTimeInterval(Seconds(5), Seconds(0))));

			// Slices start at 10.5 and 30.25; the second one ends at 50.
			Assert.Equal("10.500+19.750", Span("1.avi"));
			Assert.Equal("30.250+19.750", Span("Time Selection.avi"));
			Assert.Equal(2, Directory.GetFiles(Folder, "*.avi").Length);
			// An interval of zero gives no selections and so a single error.
			Assert.Equal(new[] { "No Selections found" }, Messages(RenderEventType.Error));
		}

		[Fact]
		public void OverwriteModesHandleAnExistingOutput()
		{
			string source = SaveProject("film.veg", 50);
			// n.avi and n_1.avi both exist, so "New Name" has to go on to n_2.avi.
			foreach (string name in new[] { "r.avi", "older.avi", "newer.avi", "s.avi", "n.avi", "n_1.avi" })
				File.WriteAllText(InFolder(name), "old");
			// Output one hour older than the project is replaced under "Replace if Newer". Output
			// dated one hour ahead is kept.
			File.SetLastWriteTime(InFolder("older.avi"), DateTime.Now.AddHours(-1));
			File.SetLastWriteTime(InFolder("newer.avi"), DateTime.Now.AddHours(1));

			JobQueue queue = Run(Job(source, "r.avi", Avi, "PAL DV", "Region: A"),
				Set(Job(source, "older.avi", Avi, "PAL DV", "Region: A"), 2, "Replace if Newer"),
				Set(Job(source, "newer.avi", Avi, "PAL DV", "Region: A"), 2, "Replace if Newer"),
				Set(Job(source, "s.avi", Avi, "PAL DV", "Region: A"), 2, "Skip"),
				Set(Job(source, "n.avi", Avi, "PAL DV", "Region: A"), 2, "New Name"));

			Assert.Contains("Template: PAL DV", File.ReadAllText(InFolder("r.avi")));
			Assert.Contains("Template: PAL DV", File.ReadAllText(InFolder("older.avi")));
			Assert.Equal("old", File.ReadAllText(InFolder("newer.avi")));
			Assert.Equal("old", File.ReadAllText(InFolder("s.avi")));
			Assert.Equal("old", File.ReadAllText(InFolder("n.avi")));
			Assert.Equal("old", File.ReadAllText(InFolder("n_1.avi")));
			Assert.Contains("Template: PAL DV", File.ReadAllText(InFolder("n_2.avi")));
			// Info messages come in job order: first the newer.avi skip, then the s.avi skip.
			Assert.Equal(new[] { "Skipped, project older than output", "Skipped, output exists" }, Messages(RenderEventType.Info));
			Assert.Equal(0, queue.QueueLength);
		}

		[Fact]
		public void LeaderTrailerAndEffectsWrapEachSelection()
		{
			string source = SaveProject("film.veg", 50);
			// Leader is a generator with its preset in angle brackets, then length 2 and fade 0.5.
			// Trailer is the 3-second wave with length * and fade 1. Effects are plugin<preset>
			// pairs separated by |.
			object[] job = Set(Job(source, "<n>.avi", Avi, "NTSC DV", "All Regions"), 6,
				"Sony Solid Color <White>|2|0.5", Wave("tail.wav", 3) + "|*|1", "Blur <Light>|Brightness and Contrast <Brighter>");

			// The first run gets a copy, so the row handed to the second run is not the array the
			// first run received. ClearLastProject = false keeps the last project open so its
			// tracks can be inspected.
			RunWith(r => r.ClearLastProject = false, (object[])job.Clone());
			// Each selection grows by 2 - 0.5 and 3 - 1 seconds; the project is reloaded after each.
			Assert.Equal("0.000+13.500", Span("A.avi"));
			// Region B keeps its 20 s start and grows to 10 + 1.5 + 2 s.
			Assert.Equal("20.000+13.500", Span("B.avi"));
			Assert.Null(VegasInfo.ProjectInfo.GetTrack("MultiRender:Video"));
			Assert.Empty(Vegas.Project.BusTracks.Single(b => b.IsVideo()).Effects);

			File.Delete(InFolder("B.avi"));
			// In TestMode nothing is written and the job stays queued. The added tracks and bus
			// effects stay in the open project.
			JobQueue queue = RunWith(r => { r.TestMode = true; r.ClearLastProject = false; }, job);
			Assert.False(File.Exists(InFolder("B.avi")));
			Assert.Equal(1, queue.QueueLength);
			Assert.NotNull(VegasInfo.ProjectInfo.GetTrack("MultiRender:Video"));
			TrackEvent leader = VegasInfo.ProjectInfo.GetTrack("MultiRender:Video").Events[0];
			Assert.Equal("0.000 2.000 0.500", leader.Start + " " + leader.Length + " " + leader.FadeOut.Length);
			TrackEvent trailer = VegasInfo.ProjectInfo.GetTrack("MultiRender:Audio").Events[0];
			// The trailer starts at 1.5 s of leader shift plus the 10 s region, minus its 1 s
			// fade: 10.5.
			Assert.Equal("10.500 3.000 1.000", trailer.Start + " " + trailer.Length + " " + trailer.FadeIn.Length);
			Assert.Equal(new[] { "Brighter", "Light" },
				Vegas.Project.BusTracks.Single(b => b.IsVideo()).Effects.Select(e => e.Preset).OrderBy(s => s));
		}

		[Fact]
		public void LeaderFadesAreCappedAndBadLeadersOrEffectsEndTheJob()
		{
			string source = SaveProject("film.veg", 50);
			JobQueue queue = RunWith(r => r.ClearLastProject = false,
				Set(Job(source, "gen.avi", Avi, "NTSC DV", "Region: A"), 6, "Nothing <Black>|2|0", "", ""),
				Set(Job(source, "fx.avi", Avi, "NTSC DV", "Region: A"), 6, "", "", "Nothing <X>"),
				Set(Job(source, "bad.avi", Avi, "NTSC DV", "Region: A"), 6, "", "Sony Solid Color <Red>|2", ""),
				// An 8 s fade is cut to half the 10 s region, so the region grows by 6 - 5 s.
				Set(Job(source, "fade.avi", Avi, "NTSC DV", "Region: A"), 6, "Sony Solid Color <Black>|6|8", "", ""),
				Set(Job(source, "fxonly.avi", Avi, "NTSC DV", "Region: A"), 6, "", "", "Blur <Heavy>"));

			// Errors come in job order. An unknown generator or effect plugin fails its job, and
			// so does a trailer string with only two fields.
			Assert.Equal(new[] { "Leader/Trailer Plugin: Nothing was not found", "Effect Plugin: Nothing was not found",
				"Invalid media string: Sony Solid Color <Red>|2" }, RowErrors());
			Assert.False(File.Exists(InFolder("gen.avi")) || File.Exists(InFolder("fx.avi")) || File.Exists(InFolder("bad.avi")));
			// A 10 s region plus a 6 s leader whose fade is capped at 5 s gives 11 s.
			Assert.Equal("0.000+11.000", Span("fade.avi"));
			Assert.Equal("0.000+10.000", Span("fxonly.avi"));
			Assert.Equal(0, queue.QueueLength);
			// Effects alone are dropped too by reloading the project after the selection.
			Assert.Empty(Vegas.Project.BusTracks.Single(b => b.IsVideo()).Effects);
		}

		[Fact]
		public void VerifyVisitsEveryJobAndOfflineMediaIsSkippedOrRelinked()
		{
			string ok = SaveProject("ok.veg", 10);
			// Builds a second project whose audio take points at sub/clip.wav, then moves the clip
			// so that take is offline.
			Vegas.NewProject(false, false);
			AddVideoEvent(0, 10);
			AudioTrack track = new AudioTrack(1, "Audio");
			Vegas.Project.Tracks.Add(track);
			AudioEvent audio = new AudioEvent(Seconds(0), Seconds(2));
			track.Events.Add(audio);
			audio.Takes.Add(new Take(new Media(Wave("sub/clip.wav", 2)).Streams.GetItemByMediaType(MediaType.Audio, 0), true));
			string off = InFolder("off.veg");
			Vegas.SaveProject(off);
			File.Move(InFolder("sub/clip.wav"), InFolder("clip.wav"));

			JobQueue queue = RunWith(r => r.VerifyJobs = true,
				Job(ok, "*.avi", Avi, "NTSC DV", "Entire Project"), Job(off, "*.avi", Avi, "NTSC DV", "Entire Project"));
			// VerifyJobs starts both jobs but renders nothing and leaves both in the queue. Only
			// off.veg raises OfflineMedia.
			Assert.Equal(2, queue.QueueLength);
			Assert.Empty(Directory.GetFiles(Folder, "*.avi"));
			Assert.Equal(2, Messages(RenderEventType.Starting).Count);
			Assert.Equal(off, events.Single(e => e.RenderEventType == RenderEventType.OfflineMedia).Job.Source);

			// Removes the two jobs still queued from verification so the next run sees only its
			// own job.
			File.Delete(InFolder("Jobs.xml"));
			events.Clear();
			Run(Job(off, "*.avi", Avi, "NTSC DV", "Entire Project"));
			Assert.False(File.Exists(InFolder("off.avi")));
			Assert.Equal(new[] { "Job was skipped since it had offline media" }, RowErrors());

			// With automatic resolution the same job renders the full 10 s.
			RunWith(r => r.ResolveOfflineAutomatically = true, Job(off, "*.avi", Avi, "NTSC DV", "Entire Project"));
			Assert.Equal("0.000+10.000", Span("off.avi"));
		}

		[Fact]
		public void WaitsOnAnEmptyQueueForNewWorkUntilStopped()
		{
			string source = SaveProject("film.veg", 10);
			string file = InFolder("Jobs.xml");
			JobQueue queue = new JobQueue(file);
			// The separate JobQueue that the first timer uses writes to the same file. The job it
			// adds after 1 s reaches this queue only through watching.
			queue.StartWatching();
			RenderJobs renderJobs = new RenderJobs(queue);
			// Without this, Start would return as soon as the queue is empty instead of waiting.
			renderJobs.StopOnEmpty = false;
			renderJobs.RenderEvent += delegate(object sender, RenderEventArgs e)
			{
				events.Add(e);
				// Stops right after the late job finishes; the 15-second timer stops the run if
				// the job never arrives, so the test cannot hang.
				if (e.RenderEventType == RenderEventType.Finished) renderJobs.Stop();
			};
			using (new Timer(s => new JobQueue(file).AddJob(Job(source, "late.avi", Avi, "NTSC DV", "Entire Project")), null, 1000, Timeout.Infinite))
			using (new Timer(s => renderJobs.Stop(), null, 15000, Timeout.Infinite))
				renderJobs.Start();

			Assert.False(renderJobs.IsRendering);
			Assert.Contains("Queue Empty, Waiting for Work - Click Stop to stop waiting", Messages(RenderEventType.QueueStatus));
			Assert.True(File.Exists(InFolder("late.avi")));
			// A fresh queue reading the file shows that the finished job was removed from it.
			Assert.Equal(0, new JobQueue(file).QueueLength);
		}

		[Fact]
		public void EditorDialogDuringARenderIsAnswered()
		{
			string source = SaveProject("film.veg", 10);
			StringWriter trace = new StringWriter();
			// Captures trace output so the test can check that RenderJobs noticed and dismissed
			// the dialog.
			System.Diagnostics.TextWriterTraceListener listener = new System.Diagnostics.TextWriterTraceListener(trace);
			System.Diagnostics.Trace.Listeners.Add(listener);
			try
			{
				RunWith(r => r.RenderEvent += delegate(object sender, RenderEventArgs e)
				{
					if (e.Message != "Rendering 0%") return;
					// Shown modally while the render runs, as the editor's dialogs are.
					System.Windows.Forms.Form dialog = new System.Windows.Forms.Form();
					dialog.Text = "Sony Vegas 5.0";
					System.Windows.Forms.Timer close = new System.Windows.Forms.Timer();
					close.Interval = 1000;
					close.Tick += delegate { close.Stop(); dialog.Close(); };
					// The timer closes the dialog after one second in case it is not dismissed
					// first.
					close.Start();
					dialog.ShowDialog();
				}, Job(source, "x.avi", Avi, "NTSC DV", "Entire Project"));
			}
			finally
			{
				// Removed in finally so the listener does not outlive this test.
				System.Diagnostics.Trace.Listeners.Remove(listener);
			}
			Assert.Contains("Sony Vegas 5.0 was ShowWindow", trace.ToString());
			Assert.Contains("Sent keys to dismiss popup", trace.ToString());
		}
	}
}
