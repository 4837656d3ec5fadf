/*
 * Wraps a RenderTemplate so it can be shown and chosen by name. The constructor asserts through
 * Tracer that a template was passed.
 */
using QuanoDor.Controls.Diags;
using Sony.Vegas;

namespace QuanoDor.SoltaDor
{
	public class VegasTemplate
	{
		//
		//	Construction
		//
		private RenderTemplate renderTemplate;
		public RenderTemplate RenderTemplate { get { return renderTemplate; } }
		public string Name { get { return renderTemplate.Name; } }

		public VegasTemplate(RenderTemplate template)
		{
			Tracer.Assert(template != null, "Must pass a RenderTemplate");
			renderTemplate = template;
		}

		public override string ToString()
		{
			return RenderTemplate.Name;
		}
	}
}
