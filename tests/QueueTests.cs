using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using QuanoDor.SoltaDor;
using Xunit;

namespace QuanoDor.SoltaDor.Tests
{
	public class QueueTests : EditorTest
	{
		private const string Avi = "Video for Windows (*.avi)";
		private readonly List<JobAddedEventArgs> added = new List<JobAddedEventArgs>();

		private JobQueue Queue()
		{
			// The q folder does not exist yet; building the queue creates the file.
			JobQueue queue = new JobQueue(InFolder("q/Jobs.xml"));
			queue.JobAdded += delegate(object sender, JobAddedEventArgs e) { added.Add(e); };
			return queue;
		}

		private static object[] Job(string source, string guid)
		{
			// Column order: source, output pattern, a Skip or Replace choice, renderer, template,
			// selection, leader, trailer, a plug-in text, include markers, stretch, and job GUID.
			return new object[] { source, "*.avi", "Skip", Avi, "PAL DV", "", "", "", "", true, false, guid };
		}

		private void Files(params string[] names)
		{
			foreach (string name in names)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(InFolder(name)));
				File.WriteAllText(InFolder(name), "");
			}
		}

		[Fact]
		public void QueueFileKeepsEveryEdit()
		{
			string file = InFolder("queue/Jobs.xml");
			JobQueue queue = new JobQueue(file);
			Assert.True(File.Exists(file));
			int added = 0, changed = 0;
			queue.JobAdded += delegate { added++; };
			queue.QueueChanged += delegate { changed++; };

			// Trace: a, b, then c inserted at 0 gives c, a, b. Renaming a to a2 and moving c to
			// index 2 gives a2, b, c; removing index 1 leaves a2, c.
			JobsDataSet.JobsRow first = queue.AddJob("a.veg", "*.avi", "Replace", "R", "T", "S", false, true, "", "", "");
			queue.AddJob(new object[] { "b.veg", "*.avi", "Skip", "R", "T", "S", "", "", "", true, false, "" });
			queue.InsertJob(0, new object[] { "c.veg", "*.avi", "Skip", "R", "T", "S", "", "", "", true, false, "" });
			queue.UpdateJob(first, "a2.veg", "*.wav", "Skip", "R2", "T2", "S2", true, false, "L", "Tr", "E");
			queue.MoveJob(queue.GetJob(0), 2);
			queue.RemoveJob(queue.GetJob(1));

			Assert.Equal(3, added);
			Assert.True(changed >= 5);
			// A second queue on the same file proves each edit was saved.
			JobQueue reread = new JobQueue(file);
			Assert.Equal(2, reread.QueueLength);
			Assert.Equal("a2.veg", reread.GetJob(0).Source);
			Assert.Equal("Tr", reread.GetJob(0).Trailer);
			Assert.True(reread.GetJob(0).IncludeMarkers);
			Assert.Equal("c.veg", reread.GetJob(1).Source);
		}

		[Fact]
		public void DuplicateGuidsAndOutOfRangeIndexesAreRepaired()
		{
			JobQueue queue = Queue();
			queue.AddJob(Job("a.veg", "g"));
			queue.AddJob(Job("b.veg", "g"));
			// Index 99 is clamped to the end, and moving to -1 also sends the job to the end,
			// giving b, c, a.
			queue.InsertJob(99, Job("c.veg", "g"));
			queue.MoveJob(queue.GetJob(0), -1);

			JobQueue reread = new JobQueue(queue.JobsFile);
			IEnumerable<JobsDataSet.JobsRow> jobs = reread.JobsDataSet.Jobs.Rows.Cast<JobsDataSet.JobsRow>();
			Assert.Equal(new[] { "b.veg", "c.veg", "a.veg" }, jobs.Select(j => j.Source));
			// Later duplicates get new GUIDs, while the job that kept "g" is a.veg.
			Assert.Equal(3, jobs.Select(j => j.JobGuid).Distinct().Count());
			Assert.Equal("g", reread.GetJob(2).JobGuid);
		}

		[Fact]
		public void PresetMakesOneJobPerSourceRenderAndSelection()
		{
			Files("a.veg", "sub/b.veg", "c.txt");
			JobQueue queue = Queue();
			int saves = 0;
			queue.QueueChanged += delegate { saves++; };
			// The source list is split on "|": the empty entry is dropped, " lit.veg " is trimmed
			// and kept though no such file exists, and the wildcard with subfolders finds a.veg
			// and sub/b.veg but not c.txt. "NoTemplate" yields no job, leaving two renders, and
			// there are two selections, so 3 × 2 × 2 = 12 jobs, ordered by source, then render,
			// then selection.
			queue.AddJobPresetToQueue(InFolder("*.veg") + "|| lit.veg ", true, "*.avi", "Skip",
				Avi + "<PAL DV>|Wave<48k>|NoTemplate", "A| B", "L", "T", "E", true, false);

			// The whole batch is saved once.
			Assert.Equal(1, saves);
			Assert.Equal(12, new JobQueue(queue.JobsFile).QueueLength);
			// Twelve per-job events plus one closing GroupAdded that carries the count.
			Assert.Equal(13, added.Count);
			Assert.Equal(JobAddedAction.GroupAdded, added[12].Action);
			Assert.Equal(12, added[12].Count);
			Assert.Equal(new object[] { InFolder("a.veg"), "*.avi", "Skip", "Wave", "48k", "B", "L", "T", "E", true, false },
				queue.GetJob(3).ItemArray.Take(11));
			Assert.Equal(InFolder("sub/b.veg"), queue.GetJob(4).Source);
			Assert.Equal("lit.veg", queue.GetJob(8).Source);
		}

		[Fact]
		public void PresetRowSkipsSubfoldersAndStopEndsTheBatch()
		{
			Files("a.veg", "b.veg", "sub/c.veg");
			PresetsDataSet ds = new PresetsDataSet();
			PresetsDataSet.JobsRow row = (PresetsDataSet.JobsRow)ds.Jobs.Rows.Add(InFolder("*.veg"), false, "*.avi",
				"Replace", Avi + "<NTSC DV>", "", "", "", "", false, false);
			JobQueue queue = Queue();
			queue.Stop(); // an earlier Stop does not cancel the next batch
			queue.AddJobPresetToQueue(row);
			// Without subfolders, only a.veg and b.veg match, and the empty selection stays empty.
			Assert.Equal(2, queue.QueueLength);
			Assert.Equal(InFolder("b.veg"), queue.GetJob(1).Source);
			Assert.Equal("", queue.GetJob(1).Selection);
			Assert.Equal(JobAddedAction.GroupAdded, added[2].Action);

			// The third job is the first of this batch. Stopping from the handler ends the batch
			// with GroupAborted and a count of 1, and that job is still saved to the file.
			queue.JobAdded += delegate { if (queue.QueueLength == 3) queue.Stop(); };
			queue.AddJobPresetToQueue(row);
			Assert.Equal(JobAddedAction.GroupAborted, added.Last().Action);
			Assert.Equal(1, added.Last().Count);
			Assert.Equal(3, new JobQueue(queue.JobsFile).QueueLength);
		}

		[Fact]
		public void ShadowCopyLivesAsLongAsItsJob()
		{
			string source = SaveProject("film.veg", 5);
			File.Copy(source, InFolder("other.veg"));
			Files("clip.avi");
			JobQueue queue = Queue();
			// With shadow copies on, each project source is copied into the queue folder as
			// name[GUID].veg; the clip.avi source is not copied, so two copies exist.
			queue.ShadowCopy = true;
			queue.AddJob(Job(source, ""));
			queue.AddJob(new object[] { source, "*.avi", "Skip", Avi, "PAL DV", "Entire Project", "", "", "Blur <Light>", true, false, "" });
			queue.AddJob(Job(InFolder("clip.avi"), ""));
			JobsDataSet.JobsRow job = queue.GetJob(0);
			string copy = InFolder("q/film[" + job.JobGuid + "].veg");

			Assert.Equal(copy, queue.GetSourceFilePath(job));
			Assert.Equal(File.ReadAllText(source), File.ReadAllText(copy));
			Assert.Equal(2, Directory.GetFiles(InFolder("q"), "*.veg").Length);
			Assert.Equal(InFolder("clip.avi"), queue.GetSourceFilePath(queue.GetJob(2)));

			// Changing the source replaces the old copy with one named after the new source.
			queue.UpdateJob(job, InFolder("other.veg"), "*.avi", "Skip", Avi, "PAL DV", "", true, false, "", "", "");
			Assert.False(File.Exists(copy));
			string other = InFolder("q/other[" + job.JobGuid + "].veg");
			Assert.True(File.Exists(other));
			queue.RemoveJob(job);
			Assert.False(File.Exists(other));
			Assert.Single(Directory.GetFiles(InFolder("q"), "*.veg"));

			// Moving, taking off and putting back a job keep its copy; the render reads the copy, not
			// the source edited after queueing, and drops it after the job.
			copy = InFolder("q/film[" + queue.GetJob(0).JobGuid + "].veg");
			queue.MoveJob(queue.GetJob(0), 2);
			queue.RemoveJob(queue.GetJob(0));
			SaveProject("film.veg", 2);
			// TestMode leaves both the job and its copy in place. The real run renders from the 5
			// s copy, not the 2 s source saved afterwards, names the output film.avi after the
			// source rather than the copy, and then deletes the copy.
			RenderJobs renderJobs = new RenderJobs(queue);
			renderJobs.TestMode = true;
			renderJobs.Start();
			Assert.Equal(1, queue.QueueLength);
			Assert.True(File.Exists(copy));
			renderJobs.TestMode = false;
			renderJobs.Start();
			Assert.Contains("Length: 5.000", File.ReadAllText(InFolder("film.avi")));
			Assert.False(File.Exists(copy));

			// A queue with no file makes no copy and returns the source path unchanged.
			JobQueue memory = new JobQueue();
			memory.ShadowCopy = true;
			memory.AddJob(Job(source, ""));
			Assert.Equal(source, memory.GetSourceFilePath(memory.GetJob(0)));
		}

		[Fact]
		public void WatchingReportsOtherWritersOnly()
		{
			JobQueue queue = Queue();
			int changed = 0;
			queue.Changed += delegate { changed++; };
			queue.StartWatching();
			queue.AddJob(Job("own.veg", ""));
			// The wait gives the watcher time to report; the queue's own save must not raise
			// Changed.
			Thread.Sleep(1500);
			Assert.Equal(0, changed);

			new JobQueue(queue.JobsFile).AddJob(Job("other.veg", ""));
			// Polls for up to five seconds for the other writer's change to be reported.
			for (int i = 0; i < 50 && changed == 0; i++)
				Thread.Sleep(100);
			Assert.True(changed >= 1);
			int paused = 0;
			// Pausing from inside the handler leaves the queue not watching.
			queue.Changed += delegate { paused++; queue.PauseWatching(); };
			new JobQueue(queue.JobsFile).AddJob(Job("third.veg", ""));
			for (int i = 0; i < 50 && paused == 0; i++)
				Thread.Sleep(100);
			Thread.Sleep(200);
			Assert.False(queue.IsWatching);
			queue.StopWatching();
		}

		/// <summary>
		/// Builds a job in the older layout, with ProjectFile, SelectionName, InsertLeader and
		/// LeaderLength elements.
		/// </summary>
		private static string Old(string source, bool leader, string guid)
		{
			return "<Jobs><ProjectFile>" + source + "</ProjectFile><OutputFile>*.avi</OutputFile><Renderer>" + Avi + "</Renderer>"
				+ "<Template>PAL DV</Template><SelectionName>Entire Project</SelectionName><IncludeMarkers>true</IncludeMarkers>"
				+ "<StretchVideo>false</StretchVideo><InsertLeader>" + (leader ? "true" : "false")
				+ "</InsertLeader><LeaderLength>5</LeaderLength><JobGuid>" + guid + "</JobGuid></Jobs>";
		}

		[Fact]
		public void OlderQueueFileIsMigrated()
		{
			string file = InFolder("Jobs.xml");
			File.WriteAllText(file, "<JobsDataSet>" + Old("a.veg", false, "g1") + "</JobsDataSet>");
			JobQueue queue = new JobQueue(file);
			// ProjectFile becomes Source, the choice column defaults to Replace, and with
			// InsertLeader false the leader and trailer stay empty.
			Assert.Equal(new object[] { "a.veg", "*.avi", "Replace", Avi, "PAL DV", "Entire Project", "", "", "", true, false, "g1" },
				queue.GetJob(0).ItemArray.Take(12));
			// Loading rewrites the file in the new layout.
			string text = File.ReadAllText(file);
			Assert.Contains("<Source>a.veg</Source>", text);
			Assert.DoesNotContain("ProjectFile", text);

			// A migrated job renders with a 5 s black leader and trailer.
			File.WriteAllText(file, "<JobsDataSet>" + Old(SaveProject("b.veg", 10), true, "g2") + "</JobsDataSet>");
			queue = new JobQueue(file);
			Assert.Equal(queue.GetJob(0).Leader, queue.GetJob(0).Trailer);
			new RenderJobs(queue).Start();
			// 10 s of project plus a 5 s leader and a 5 s trailer gives 20 s, and the finished job
			// leaves the queue.
			Assert.Contains("Length: 20.000", File.ReadAllText(InFolder("b.avi")));
			Assert.Equal(0, queue.QueueLength);
		}
	}
}
