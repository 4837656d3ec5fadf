using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace QuanoDor.Controls.Diags
{
	/// <summary>
	/// Static helpers over System.Diagnostics.Trace.
	/// </summary>
	public class Tracer
	{
		#region Constructors
		/// <summary>
		/// Only derived classes are created.
		/// </summary>
		protected Tracer()
		{
		}
		#endregion

		#region Method tracing
		/// <summary>
		/// Writes "Entering " and the calling method's name.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Entering()
		{
			Trace.WriteLine("Entering " + CallerName(new StackFrame(1)));
		}

		/// <summary>
		/// Writes "Exiting " and the calling method's name.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Exiting()
		{
			Trace.WriteLine("Exiting " + CallerName(new StackFrame(1)));
		}

		/// <summary>
		/// The declaring type and name of the frame's method, as Type.Method.
		/// </summary>
		private static string CallerName(StackFrame frame)
		{
			MethodBase method = frame.GetMethod();
			return method.DeclaringType.Name + "." + method.Name;
		}
		#endregion

		#region Messages
		/// <summary>
		/// Writes a line.
		/// </summary>
		public static void WriteLine(string message)
		{
			Trace.WriteLine(message);
		}

		/// <summary>
		/// Writes a line with a category.
		/// </summary>
		public static void WriteLine(string message, string category)
		{
			Trace.WriteLine(message, category);
		}

		/// <summary>
		/// Writes a line in the Warning category.
		/// </summary>
		public static void Warn(string message)
		{
			Trace.WriteLine(message, "Warning");
		}

		/// <summary>
		/// Writes the message in the Assert category when the condition is false. Never shows a
		/// dialog, so a failed assert does not block.
		/// </summary>
		public static void Assert(bool condition, string message)
		{
			if(!condition)
			{
				Trace.WriteLine(message, "Assert");
			}
		}
		#endregion

		#region Listeners
		/// <summary>
		/// Adds a listener that writes to the file, creating it now or appending to it.
		/// </summary>
		/// <param name="file">The trace file.</param>
		public static void FileListener(string file)
		{
			Trace.Listeners.Add(new TextWriterTraceListener(new StreamWriter(file, true)));
			Trace.AutoFlush = true;
		}

		/// <summary>
		/// Adds a listener that creates the file only when the first line is written, and appends
		/// to it after that.
		/// </summary>
		/// <param name="file">The trace file.</param>
		public static void DelayedFileListener(string file)
		{
			Trace.Listeners.Add(new DelayedFileTraceListener(file));
		}

		/// <summary>
		/// Opens its file at the first write.
		/// </summary>
		private class DelayedFileTraceListener : TraceListener
		{
			private string file;
			private StreamWriter writer;

			public DelayedFileTraceListener(string file)
			{
				this.file = file;
			}

			public override void Write(string message)
			{
				Writer.Write(message);
			}

			public override void WriteLine(string message)
			{
				Writer.WriteLine(message);
			}

			public override void Flush()
			{
				if(writer != null)
				{
					writer.Flush();
				}
			}

			protected override void Dispose(bool disposing)
			{
				if(disposing && writer != null)
				{
					writer.Close();
					writer = null;
				}
				base.Dispose(disposing);
			}

			/// <summary>
			/// The file writer, opened for appending on first use.
			/// </summary>
			private StreamWriter Writer
			{
				get
				{
					if(writer == null)
					{
						writer = new StreamWriter(file, true);
						writer.AutoFlush = true;
					}
					return writer;
				}
			}
		}
		#endregion
	}
}
