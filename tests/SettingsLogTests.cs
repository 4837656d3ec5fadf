/*
 * Tests that SettingsManager keeps one AssemblyReference node in a settings XML file across saves
 * and reloads, and that VegasLog and VegasTrace write files named after a script path. Read uses
 * FileShare.ReadWrite, so files that a log or listener still holds open can be read. It also
 * removes carriage returns, so expected text uses only \n.
 */
using System.Diagnostics;
using System.IO;
using QuanoDor.Controls.EntryPoint;
using Xunit;

namespace QuanoDor.SoltaDor.Tests
{
	public class SettingsLogTests : EditorTest
	{
		private static string Read(string file)
		{
			using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd().Replace("\r", "");
		}

		[Fact]
		public void AssemblyReferenceSurvivesSaveAndReload()
		{
			string file = InFolder("conf/Settings.xml");
			SettingsManager settings = new SettingsManager(file);
			AssemblyReferenceNode node = settings.AssemblyReference;
			Assert.NotNull(settings.Settings.DocumentElement.SelectSingleNode("AssemblyReference"));
			node.AssemblyName = "Lib.dll";
			// A bare file name counts as local; a full path does not.
			Assert.True(node.IsLocal);
			settings.Save();

			node = new SettingsManager(file).AssemblyReference;
			Assert.Equal("Lib.dll", node.AssemblyName);
			Assert.True(node.IsLocal);
			node.AssemblyName = InFolder("Lib.dll");
			Assert.False(node.IsLocal);
			// Saving through the node's own SettingsManager persists the change just as the
			// manager's Save did.
			node.SettingsManager.Save();
			node = new SettingsManager(file).AssemblyReference;
			Assert.Equal(InFolder("Lib.dll"), node.AssemblyName);
			Assert.False(node.IsLocal);
		}

		[Fact]
		public void AssemblyReferenceIsOneNodeAndNotLocalUntilNamed()
		{
			SettingsManager settings = new SettingsManager(InFolder("Settings.xml"));
			Assert.False(settings.AssemblyReference.IsLocal);
			settings.AssemblyReference.AssemblyName = "Lib.dll";
			Assert.True(settings.AssemblyReference.IsLocal);
			// Setting the name leaves exactly one child under the root element.
			Assert.Equal(1, settings.Settings.DocumentElement.ChildNodes.Count);
		}

		[Fact]
		public void LogAndTraceFilesAreNamedAfterTheScript()
		{
			string script = InFolder("Run.cs");
			using (VegasLog log = new VegasLog(script))
			{
				log.WriteLine("one");
				Assert.Equal("one\n", Read(script + ".log"));
			}
			// A second log on the same script appends to the file and does not replace it.
			using (VegasLog log = new VegasLog(script))
				log.WriteLine("two");
			Assert.Equal("one\ntwo\n", Read(script + ".log"));

			// Listeners added after this count are closed and removed in finally, which releases
			// their files.
			int first = Trace.Listeners.Count;
			try
			{
				VegasTrace.VegasFileListener(script);
				Assert.True(File.Exists(script + ".trace"));
				// The delayed listener creates its file only when the first message is written,
				// then gets the same "Warning: " line.
				VegasTrace.VegasDelayedFileListener(InFolder("Later.cs"));
				Assert.False(File.Exists(InFolder("Later.cs.trace")));
				VegasTrace.Warn("late");
				Assert.Equal("Warning: late\n", Read(script + ".trace"));
				Assert.Equal("Warning: late\n", Read(InFolder("Later.cs.trace")));
			}
			finally
			{
				while (Trace.Listeners.Count > first)
				{
					Trace.Listeners[first].Close();
					Trace.Listeners.RemoveAt(first);
				}
			}
		}
	}
}
