/*
 * Declares a set of flags for choosing which project spans to work on, the kinds of render
 * progress events, the outcomes of adding a job, and delegate types for render and job-added event
 * handlers.
 */
using System;
using Sony.Vegas;
using QuanoDor.Controls.Diags;

namespace QuanoDor.SoltaDor
{
	[Flags]
	public enum SelectionOptions
	{
		Project				= 0x0001,
		Selection			= 0x0002,
		Regions				= 0x0004,
		Markers				= 0x0008,
		MarkerPairs			= 0x0010,
		Events				= 0x0020,
		CDMarkers			= 0x0040,
		CDRegions			= 0x0080,
		CommandMarkers		= 0x0100,
		/// <summary>
		/// All clears only the 0x0010 bit, so it includes every other listed flag but not
		/// MarkerPairs.
		/// </summary>
		All					= 0xFFEF
	}

	public enum RenderEventType
	{
		Starting,
		Rendering,
		Finished,
		Error,
		OutputFile,
		QueueStatus,
		Info,
		OfflineMedia,
		Unknown
	}

	public delegate void RenderEventHandler(object sender, RenderEventArgs e);

	public enum JobAddedAction
	{
		Added,
		GroupAdded,
		GroupAborted
	}

	public delegate void JobAddedEventHandler(object sender, JobAddedEventArgs e);
}
