using System.Collections.Generic;
using System.IO;
using Sony.Vegas;
using QuanoDor.SoltaDor;
using Xunit;

namespace QuanoDor.SoltaDor.Tests
{
	public class RenderTests : EditorTest
	{
		private const string Avi = "Video for Windows (*.avi)";
		private readonly List<RenderEventArgs> events = new List<RenderEventArgs>();

		private JobQueue Run(params object[][] jobs)
		{
			JobQueue queue = new JobQueue(InFolder("Jobs.xml"));
			foreach (object[] job in jobs)
				queue.AddJob(job);
			RenderJobs renderJobs = new RenderJobs(queue);
			renderJobs.RenderEvent += delegate(object sender, RenderEventArgs e) { events.Add(e); };
			renderJobs.Start();
			return queue;
		}

		private static object[] Job(string source, string output, string renderer, string template, string selection)
		{
			return new object[] { source, output, "Replace", renderer, template, selection, "", "", "", false, false, "" };
		}

		private List<string> Messages(RenderEventType type)
		{
			List<string> messages = new List<string>();
			foreach (RenderEventArgs e in events)
				if (e.RenderEventType == type)
					messages.Add(e.Message);
			return messages;
		}

		[Fact]
		public void StartRendersEachJobAndReportsErrorsPerJob()
		{
			string source = SaveProject("film.veg", 50);
			JobQueue queue = Run(
				Job(source, "out/*_<n>_<#>_<t>_<r>.<ext>", Avi, "PAL DV", "All Regions"),
				Job(source, "<auto>", Avi, "NTSC DV", "Entire Project"),
				Job(source, "x.avi", "No Renderer (*.xyz)", "NTSC DV", "Entire Project"),
				Job(source, "x.avi", Avi, "No Template", "Entire Project"),
				Job(InFolder("missing.veg"), "x.avi", Avi, "NTSC DV", "Entire Project"),
				Job(source, "x.avi", Avi, "NTSC DV", "Region: Nowhere"));

			Assert.True(File.Exists(InFolder("out/film_A_1_Region-A_PAL DV.avi")));
			Assert.True(File.Exists(InFolder("out/film_B_2_Region-B_PAL DV.avi")));
			Assert.Contains("Length: 10.000", File.ReadAllText(InFolder("out/film_A_1_Region-A_PAL DV.avi")));
			Assert.Contains("Template: NTSC DV", File.ReadAllText(InFolder("film.avi")));
			Assert.False(File.Exists(InFolder("x.avi")));
			Assert.Equal(0, queue.QueueLength);
			Assert.Equal(new[] { "Renderer not found", "Template not found", "Source file not loaded", "No Selections found" },
				Messages(RenderEventType.Error));
			Assert.Equal(6, Messages(RenderEventType.Starting).Count);
			Assert.Equal(3, Messages(RenderEventType.Finished).Count);
			Assert.Equal(3, Messages(RenderEventType.OutputFile).Count);
			Assert.Contains("Rendering 100%", Messages(RenderEventType.Rendering));
			Assert.Contains("Queue processing stopped", Messages(RenderEventType.QueueStatus));
		}
	}
}
