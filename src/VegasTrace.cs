/*
 * Adds Tracer helpers that attach file listeners named after a script file with a .trace suffix.
 * Because of the Conditional attribute, calls to them are left out when TRACE is not defined.
 */
using System.Diagnostics;
using QuanoDor.Controls.Diags;

namespace QuanoDor.SoltaDor
{
	/// <summary>VegasTrace</summary>
	public class VegasTrace : Tracer
	{
		#region Members
		private const string TraceFileSuffix = ".trace";

		/// <summary>
		/// The protected constructor allows the class to be used only through its static members or
		/// a subclass.
		/// </summary>
		protected VegasTrace()
		{
		}
		#endregion
	
		#region Trace logging
		[Conditional("TRACE")]
		public static void VegasFileListener(string ScriptFile)
		{
			VegasTrace.FileListener(ScriptFile + TraceFileSuffix);
		}

		[Conditional("TRACE")]
		public static void VegasDelayedFileListener(string ScriptFile)
		{
			VegasTrace.DelayedFileListener(ScriptFile + TraceFileSuffix);
		}
		#endregion	
	}
}
