/*
 * Wraps a PlugInNode so it displays as its name and can list its preset names. Static helpers
 * search a plug-in tree by name and list the non-container children of a node as wrappers.
 */
using System.Collections;
using Sony.Vegas;

namespace QuanoDor.SoltaDor
{
	public class VegasPlugInNode
	{
		//
		//	Construction
		//
		private PlugInNode plugInNode;
		public PlugInNode PlugInNode { get { return plugInNode; } }

		public VegasPlugInNode(PlugInNode plugInNode)
		{
			this.plugInNode = plugInNode;
		}

		public override string ToString()
		{
			return plugInNode.Name;
		}

		public string[] GetPresets()
		{
			ArrayList list = new ArrayList();

			foreach(EffectPreset preset in plugInNode.Presets)
				list.Add(preset.Name);

			return (string[])list.ToArray(typeof(string));
		}

		public static PlugInNode FindPlugIn(string pluginName, PlugInNode root)
		{
			// The search checks each direct child's name and then that child's GetChildByName
			// result, and returns the first hit in enumeration order. It returns null when nothing
			// matches.
			foreach(PlugInNode plugIn in root)
			{
				if(plugIn.Name.Equals(pluginName))
					return plugIn;

				PlugInNode child = plugIn.GetChildByName(pluginName);
				if(child != null)
					return child;
			}

			return null;
		}

		public static VegasPlugInNode[] GetPlugIns(PlugInNode root)
		{
			ArrayList list = new ArrayList();

			foreach(PlugInNode plugIn in root)
				if(! plugIn.IsContainer)
					list.Add(new VegasPlugInNode(plugIn));
			
			return (VegasPlugInNode[])list.ToArray(typeof(VegasPlugInNode));
		}
	}
}
