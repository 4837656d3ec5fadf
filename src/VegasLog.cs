using System.IO;
using QuanoDor.Controls.Diags;

namespace QuanoDor.SoltaDor
{
	/// <summary>
	/// A log file named after the script, with a .log suffix.
	/// </summary>
    public class VegasLog : QuanoDor.Controls.Diags.Log
    {
		# region Constants
        /// <summary>
        /// File suffix for log file.
        /// </summary>
		private const string LogFileSuffix = ".log";

		#endregion

		/// <summary>
        /// Creates a log file named after the script.
		/// </summary>
		/// <param name="scriptFile">The original name of the script</param>
        public VegasLog(string scriptFile) :
            base(scriptFile + LogFileSuffix)
		{
		}
	}
}
