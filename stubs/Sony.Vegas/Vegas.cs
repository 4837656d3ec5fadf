// Stand-in for the video editor's scripting API: written from what src/ calls, so that the
// library can be built and run without the editor. See README.md.
using System;
using System.Collections.Generic;
using System.IO;

namespace Sony.Vegas
{
	/// <summary>
	/// Render below writes only a text summary instead of encoding media as the editor does: it
	/// raises progress at 0, 25, 50 and 75 before writing and at 100 after, and a failed write
	/// returns Failed with no final progress event.
	/// </summary>
	public enum RenderStatus
	{
		Complete,
		Canceled,
		Failed
	}

	public class RenderArgs
	{
		public string OutputFile;
		public RenderTemplate RenderTemplate;
		public Timecode Start;
		public Timecode Length;
		public bool IncludeMarkers;
		public bool StretchToFill;
	}

	public class RenderProgressEventArgs : EventArgs
	{
		private int percentComplete;
		public int PercentComplete { get { return percentComplete; } }

		public RenderProgressEventArgs(int percentComplete)
		{
			this.percentComplete = percentComplete;
		}
	}

	public delegate void RenderProgressEventHandler(object sender, RenderProgressEventArgs args);

	public class RenderTemplate
	{
		private string name;
		public string Name { get { return name; } }

		internal RenderTemplate(string name)
		{
			this.name = name;
		}
	}

	public class Renderer
	{
		private string name;
		private string fileExtension;
		private List<RenderTemplate> templates = new List<RenderTemplate>();

		/// <summary>The file filter, such as "*.avi".</summary>
		public string FileExtension { get { return fileExtension; } }
		public List<RenderTemplate> Templates { get { return templates; } }

		internal Renderer(string name, string fileExtension, params string[] templateNames)
		{
			this.name = name;
			this.fileExtension = fileExtension;
			foreach(string templateName in templateNames)
				templates.Add(new RenderTemplate(templateName));
		}

		public override string ToString()
		{
			return name + " (" + fileExtension + ")";
		}
	}

	/// <summary>
	/// The running editor. The newest one created is the one that new media and frame counts
	/// refer to.
	/// </summary>
	public class Vegas
	{
		internal static Vegas Current;

		private Project project;
		private List<Renderer> renderers = new List<Renderer>();
		private PlugInNode generators = new PlugInNode("Generators", true);
		private PlugInNode videoFX = new PlugInNode("Video FX", true);
		private PlugInNode audioFX = new PlugInNode("Audio FX", true);
		private PlugInNode transitions = new PlugInNode("Transitions", true);

		public Timecode SelectionStart = new Timecode();
		public Timecode SelectionLength = new Timecode();

		public event RenderProgressEventHandler RenderProgressUpdated;

		public Vegas()
		{
			Current = this;
			project = new Project();

			renderers.Add(new Renderer("Video for Windows", "*.avi",
				"NTSC DV", "PAL DV", "NTSC DV 24p (inserting 2-3-3-2 pulldown)"));
			renderers.Add(new Renderer("Wave (Microsoft)", "*.wav", "48,000 Hz, 16 Bit, Stereo, PCM"));
			renderers.Add(new Renderer("Dolby Digital AC-3", "*.ac3", "Stereo DVD", "5.1 Surround DVD"));

			generators.Add(new PlugInNode("Sony Solid Color", "Black", "White", "Red"));
			generators.Add(new PlugInNode("Color Gradient", "Linear", "Radial"));
			videoFX.Add(new PlugInNode("Blur", "Light", "Heavy"));
			videoFX.Add(new PlugInNode("Brightness and Contrast", "Default", "Brighter"));
			PlugInNode color = new PlugInNode("Color", true);
			color.Add(new PlugInNode("Sepia", "Default", "Strong"));
			videoFX.Add(color);
			audioFX.Add(new PlugInNode("Reverb", "Small Room", "Hall"));
			audioFX.Add(new PlugInNode("Volume", "Default", "Quiet"));
			transitions.Add(new PlugInNode("Wipe", "Soft", "Hard"));
			transitions.Add(new PlugInNode("Dissolve", "Default", "Fast"));
			transitions.Add(new PlugInNode("Push", "Left", "Right"));
		}

		/// <summary>
		/// This stub always reports "5.0"; the editor reports its own installed version.
		/// </summary>
		public string Version { get { return "5.0"; } }
		public Project Project { get { return project; } }
		public List<Renderer> Renderers { get { return renderers; } }
		public PlugInNode Generators { get { return generators; } }
		public PlugInNode VideoFX { get { return videoFX; } }
		public PlugInNode AudioFX { get { return audioFX; } }
		public PlugInNode Transitions { get { return transitions; } }

		/// <summary>Nothing to draw.</summary>
		public void UpdateUI()
		{
		}

		/// <summary>
		/// Both arguments are ignored here, so nothing is prompted or shown and the open project is
		/// replaced at once, unlike the editor, which can ask to save and show a dialog.
		/// </summary>
		public void NewProject(bool promptSave, bool showDialog)
		{
			project = new Project();
		}

		/// <summary>
		/// Reads a project file written by SaveProject; false when it can't be read.
		/// </summary>
		public bool OpenProject(string path)
		{
			try
			{
				project = Project.Load(this, path);
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		public bool SaveProject()
		{
			return SaveProject(project.FilePath);
		}

		public bool SaveProject(string path)
		{
			try
			{
				project.Save(path);
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Writes a text file describing what was rendered, reporting progress on the way.
		/// </summary>
		public RenderStatus Render(RenderArgs args)
		{
			for(int percent = 0; percent < 100; percent += 25)
				OnRenderProgress(percent);
			try
			{
				File.WriteAllText(args.OutputFile,
					"Template: " + args.RenderTemplate.Name + Environment.NewLine +
					"Start: " + args.Start + Environment.NewLine +
					"Length: " + args.Length + Environment.NewLine +
					"Markers: " + args.IncludeMarkers + Environment.NewLine);
			}
			catch(Exception)
			{
				return RenderStatus.Failed;
			}
			OnRenderProgress(100);
			return RenderStatus.Complete;
		}

		private void OnRenderProgress(int percent)
		{
			if(RenderProgressUpdated != null)
				RenderProgressUpdated(this, new RenderProgressEventArgs(percent));
		}
	}
}
