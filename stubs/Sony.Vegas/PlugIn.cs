// Stand-in for the video editor's scripting API: written from what src/ calls, so that the
// library can be built and run without the editor. See README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Sony.Vegas
{
	public class EffectPreset
	{
		private string name;
		public string Name { get { return name; } }

		internal EffectPreset(string name)
		{
			this.name = name;
		}
	}

	/// <summary>
	/// A plug-in with its presets, or a container of plug-ins; enumerating it gives its children.
	/// </summary>
	public class PlugInNode : IEnumerable
	{
		private string name;
		private bool isContainer;
		private List<PlugInNode> children = new List<PlugInNode>();
		private List<EffectPreset> presets = new List<EffectPreset>();

		internal PlugInNode(string name, bool isContainer)
		{
			this.name = name;
			this.isContainer = isContainer;
		}

		internal PlugInNode(string name, params string[] presetNames) : this(name, false)
		{
			foreach(string presetName in presetNames)
				presets.Add(new EffectPreset(presetName));
		}

		public string Name { get { return name; } }
		public bool IsContainer { get { return isContainer; } }
		public List<EffectPreset> Presets { get { return presets; } }

		internal void Add(PlugInNode child)
		{
			children.Add(child);
		}

		internal bool HasPreset(string presetName)
		{
			return presets.Exists(delegate(EffectPreset preset) { return preset.Name == presetName; });
		}

		/// <summary>A direct child of that name, or null.</summary>
		public PlugInNode GetChildByName(string childName)
		{
			return children.Find(delegate(PlugInNode child) { return child.Name == childName; });
		}

		public IEnumerator GetEnumerator()
		{
			return children.GetEnumerator();
		}
	}

	public class Effect
	{
		private PlugInNode plugIn;
		private string preset;

		public Effect(PlugInNode plugIn)
		{
			this.plugIn = plugIn;
		}

		/// <summary>Only a preset of the effect's plug-in can be set.</summary>
		public string Preset
		{
			get { return preset; }
			set
			{
				if(!plugIn.HasPreset(value))
					throw new ArgumentException("Unknown preset: " + value);
				preset = value;
			}
		}
	}

	public class Effects : Collection<Effect>
	{
		private Project project;

		internal Effects(Project project)
		{
			this.project = project;
		}

		protected override void InsertItem(int index, Effect item)
		{
			base.InsertItem(index, item);
			project.IsModified = true;
		}
	}
}
