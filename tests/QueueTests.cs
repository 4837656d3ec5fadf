using System.Collections.Generic;
using System.IO;
using QuanoDor.SoltaDor;
using Xunit;

namespace QuanoDor.SoltaDor.Tests
{
	public class QueueTests : EditorTest
	{
		[Fact]
		public void QueueFileKeepsEveryEdit()
		{
			string file = InFolder("queue/Jobs.xml");
			JobQueue queue = new JobQueue(file);
			Assert.True(File.Exists(file));
			int added = 0, changed = 0;
			queue.JobAdded += delegate { added++; };
			queue.QueueChanged += delegate { changed++; };

			JobsDataSet.JobsRow first = queue.AddJob("a.veg", "*.avi", "Replace", "R", "T", "S", false, true, "", "", "");
			queue.AddJob(new object[] { "b.veg", "*.avi", "Skip", "R", "T", "S", "", "", "", true, false, "" });
			queue.InsertJob(0, new object[] { "c.veg", "*.avi", "Skip", "R", "T", "S", "", "", "", true, false, "" });
			queue.UpdateJob(first, "a2.veg", "*.wav", "Skip", "R2", "T2", "S2", true, false, "L", "Tr", "E");
			queue.MoveJob(queue.GetJob(0), 2);
			queue.RemoveJob(queue.GetJob(1));

			Assert.Equal(3, added);
			Assert.True(changed >= 5);
			JobQueue reread = new JobQueue(file);
			Assert.Equal(2, reread.QueueLength);
			Assert.Equal("a2.veg", reread.GetJob(0).Source);
			Assert.Equal("Tr", reread.GetJob(0).Trailer);
			Assert.True(reread.GetJob(0).IncludeMarkers);
			Assert.Equal("c.veg", reread.GetJob(1).Source);
		}
	}
}
