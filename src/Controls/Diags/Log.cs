using System.IO;

namespace QuanoDor.Controls.Diags
{
	/// <summary>
	/// A text log file. Each line is written to disk as soon as it is written.
	/// </summary>
	public class Log : StreamWriter
	{
		#region Constructors
		/// <summary>
		/// Creates the named file, or appends to it when it already exists.
		/// </summary>
		/// <param name="fileName">The log file.</param>
		public Log(string fileName) : base(fileName, true)
		{
			AutoFlush = true;
		}
		#endregion
	}
}
