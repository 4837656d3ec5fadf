using System.Collections;

namespace QuanoDor.SoltaDor
{
	/// <summary>
	/// Reads render choices written as "Renderer&lt;Template&gt;", the same form that
	/// TransitionPicker uses for "PlugIn&lt;Preset&gt;".
	/// </summary>
	public class RenderPicker
	{
		/// <summary>
		/// One Render for each "Renderer&lt;Template&gt;" item; items are separated by
		/// JobQueue.SEP_CHAR, and an item without a template gives none.
		/// </summary>
		public static ArrayList ParseText(string text)
		{
			ArrayList renders = new ArrayList();
			foreach(string item in text.Split(JobQueue.SEP_CHAR.ToCharArray()))
			{
				string[] pieces = item.TrimEnd('>', ' ').Split('<');
				if(pieces.Length == 2)
					renders.Add(new Render(pieces[0].Trim(), pieces[1].Trim()));
			}
			return renders;
		}

		/// <summary>
		/// A renderer and one of its templates, by name.
		/// </summary>
		public class Render
		{
			private string renderer;
			private string template;

			public string Renderer { get { return renderer; } }
			public string Template { get { return template; } }

			public Render(string renderer, string template)
			{
				this.renderer = renderer;
				this.template = template;
			}
		}
	}
}
