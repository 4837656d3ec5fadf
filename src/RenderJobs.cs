/*
 * Runs queued render jobs against the open Vegas project, one job at a time, until the queue is
 * empty or a stop is requested. Start saves the queue and enters ProcessQueue, which takes jobs
 * from the JobQueue, hands each to RenderJob and pumps the UI between jobs; with StopOnEmpty off
 * it instead waits for the queue file to change. RenderJob loads the job's source project, expands
 * the job's selection into one or more time ranges, builds an output file name per range from
 * pattern tokens and the overwrite mode, and optionally splices in leader, trailer and bus effects
 * before calling Vegas to render. Progress, results and errors are reported through RenderEvent
 * and through the job row's error fields. Stop can be called from UI code while a render runs; it
 * relies on the rendering flag and the shared stopRequested flag that the loops poll.
 */
using System;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using System.Threading;
using QuanoDor.Controls;
using QuanoDor.Controls.Win32;
using QuanoDor.Controls.Diags;
using Sony.Vegas;

namespace QuanoDor.SoltaDor
{
	/// <summary>
	/// This class drives rendering of selections in a dataset.
	/// </summary>
	public class RenderJobs : IStop
	{
		public event RenderEventHandler RenderEvent;

        /// <summary>
        /// Prefix of a selection string that asks for fixed-length slices; GetTimeInterval and
        /// ParseTimeInterval write and read the full form with TIME_INTERVAL_SEPARATOR.
        /// </summary>
        public const string TIME_INTERVAL = "Time Interval...";

        /// <summary>
        /// Tokens in an output pattern that RenderJob replaces per selection; the source file name
        /// token is a bare "*", so any literal "*" in a pattern becomes the source name.
        /// </summary>
        public const string REPLACE_SOURCE_FILE			= "*";
        public const string REPLACE_SELECTION_NAME		= "<n>";
        public const string REPLACE_SELECTION_NUMBER	= "<#>";
        public const string REPLACE_SELECTION_TYPE_NAME	= "<t>";
        public const string REPLACE_RENDER_TEMPLATE_NAME= "<r>"; 
        public const string REPLACE_RENDERER_EXTENSION	= "<ext>";
        public const string REPLACE_AUTO				= "<auto>";

        /// <summary>
        /// Overwrite modes stored in a job's ReplaceMode; RenderJob compares them with exact,
        /// case-sensitive Equals, so any other text renders with no check on an existing file.
        /// </summary>
        public const string OVERWRITE_REPLACE			= "Replace";
        public const string OVERWRITE_REPLACE_IF_NEWER	= "Replace if Newer";
        public const string OVERWRITE_SKIP				= "Skip";
        public const string OVERWRITE_RENAME			= "New Name";
        internal const char TIME_INTERVAL_SEPARATOR		= '_';

        /// <summary>
        /// Names of the tracks that hold leader and trailer events; InsertMedia finds them by name
        /// and reuses them before it creates new ones.
        /// </summary>
        private const string VIDEO_TRACK				= "MultiRender:Video";
        private const string AUDIO_TRACK				= "MultiRender:Audio";

		private JobQueue jobQueue;

        private string[] outputReplaceOptions = 
			new string[] { OVERWRITE_REPLACE, OVERWRITE_REPLACE_IF_NEWER, OVERWRITE_RENAME, OVERWRITE_SKIP};
        /// <summary>
        /// Maps the display names of whole-project selection kinds to SelectionOptions;
        /// GetAllSelections consults it only after a name fails to match a single selection.
        /// </summary>
        private Hashtable selectionChoices;

		private bool testMode							= false;
        private bool showActualJob                      = true;
        private bool resolveOfflineAutomatically	    = false;
        private bool stopOnEmpty						= true;
		private bool verifyJobs						    = false;

		/// <summary>
		/// True for the whole run of Start, unlike rendering, which is only true around the Vegas
		/// render call.
		/// </summary>
		private bool isRendering						= false;

        private OfflineRelink offlineRelink;
 		private JobsDataSet.JobsRow currentJob;
        private DetectPopupWindow detectPopupWindow;

		/// <summary>
		/// When set, Render opens a new empty project after each job so the last source project
		/// isn't left open.
		/// </summary>
		private bool clearLastProject					= true;
        private bool stopRequested						= false;
		/// <summary>
		/// Set by JobsChanged while ProcessQueue waits on an empty queue, and cleared at the top of
		/// each loop pass.
		/// </summary>
		private bool changed								= false;
		/// <summary>
		/// Lets Stop send Escape only while a render is in progress rather than to whatever window
		/// has focus.
		/// </summary>
		private bool rendering							= false;

		public RenderJobs(JobQueue jobQueue) 
		{
			Tracer.Entering();
			Tracer.Assert(jobQueue != null, "Must pass a valid JobQueue");
			this.jobQueue = jobQueue;

            selectionChoices = new Hashtable();
            selectionChoices.Add("All Regions", SelectionOptions.Regions);
            selectionChoices.Add("All Markers", SelectionOptions.Markers);
            selectionChoices.Add("All CDRegions", SelectionOptions.CDRegions);
            selectionChoices.Add("All CDMarkers", SelectionOptions.CDMarkers);
            selectionChoices.Add("All CommandMarkers", SelectionOptions.CommandMarkers);
            selectionChoices.Add("All Events", SelectionOptions.Events);
            
			Tracer.Exiting();
        }

		public JobQueue JobQueue
		{
			get {return jobQueue;}
		}
        
		/// <summary>
		/// Returns the keys in Hashtable enumeration order, which need not match the order they
		/// were added.
		/// </summary>
		public object[] SelectionChoices
		{
			get 
			{
				object[] names = new object[selectionChoices.Keys.Count];
				selectionChoices.Keys.CopyTo(names, 0);
				return names;
			}
		}

		public string[] OutputReplaceOptions
		{
			get {return outputReplaceOptions;}
		}

		public bool TestMode
		{
			get {return testMode;}
			set {testMode = value;}
		}

		public bool ShowActualJob
		{
			get { return showActualJob; }
			set { showActualJob = value; }
		}

        public bool ResolveOfflineAutomatically
        {
            get { return resolveOfflineAutomatically; }
            set { resolveOfflineAutomatically = value; }
        }

        public bool StopOnEmpty
        {
            get { return stopOnEmpty; }
            set { stopOnEmpty = value; }
        }

		public bool VerifyJobs
		{
			get { return verifyJobs; }
			set { verifyJobs = value; }
		}

		public bool IsRendering
		{
			get {return isRendering;}
		}

		public bool ClearLastProject
		{
			get { return clearLastProject; }
			set { clearLastProject = value; }
		}


		/// <summary>
		/// Blocks the caller until queue processing ends; the queue is saved before it is read back
		/// in ProcessQueue.
		/// </summary>
		public void Start()
		{
			if (jobQueue == null) return; 
		
			isRendering = true;
			stopRequested = false;
			jobQueue.SaveQueue();
			
			ProcessQueue();
			
			isRendering = false;
		}

        /// <summary>
        /// Only sets flags and signals running work, so the loops in ProcessQueue and RenderJob end
        /// at their next check; Escape goes to the active window to cancel a render in progress.
        /// </summary>
        public void Stop()
        {
			stopRequested = true;

			Tracer.WriteLine("Stop Requested = " + stopRequested);

			if (rendering == true) SendKeys.Send("{ESC}");
			
			if (offlineRelink != null) offlineRelink.Stop();
		}

		/// <summary>
		/// Each pass renders one job, or, on an empty queue, either waits for the queue file to
		/// change or ends; the 250 ms polling loop with DoEvents keeps the UI and the Stop button
		/// responsive on this thread.
		/// </summary>
		private void ProcessQueue() 
		{
			jobQueue.ReadQueue();

			while (stopRequested == false) 
			{
				Tracer.WriteLine("Start of Process Queue, stopRequested = " +
					stopRequested);
			
				// Watching is paused while a job is taken and rendered, and resumed only when the
				// queue is empty.
				jobQueue.PauseWatching();
				changed = false;

				if (jobQueue.QueueLength > 0) 
				{
					Render();

					Tracer.WriteLine("UI Sleep Enter");

					Application.DoEvents();
					// DoEvents on both sides of the half-second sleep lets pending UI work,
					// including a Stop click, run between jobs.
					Thread.Sleep(500);
					Application.DoEvents();

					Tracer.WriteLine("UI Sleep Exit");
				}
				else 
				{
					OnRenderEvent(new RenderEventArgs(
						RenderEventType.QueueStatus, "Queue Empty, Waiting for Work - Click Stop to stop waiting"));
					jobQueue.ResumeWatching();

					// When the queue can't be watched or StopOnEmpty is set, an empty queue ends
					// processing.
					if (jobQueue.IsWatching == true && stopOnEmpty == false) 
					{
						// The handler is attached only for this wait and removed right after, so
						// file changes during rendering don't set changed.
						jobQueue.Changed += new FileSystemEventHandler(JobsChanged);

						while (stopRequested == false && changed == false) 
						{
							Thread.Sleep(250);
							Application.DoEvents();
						}

						jobQueue.Changed -= new FileSystemEventHandler(JobsChanged);
						// Another writer changed the queue file, so its jobs are read in.
						if (changed) jobQueue.ReadQueue();
					}
					else 
					{
                        stopRequested = true;
					}
				}
			}
			
            OnRenderEvent(new RenderEventArgs(
                RenderEventType.QueueStatus, "Queue processing stopped"));
		}

		private void JobsChanged(Object sender, FileSystemEventArgs e)
		{
			changed = true;
		}

		/// <summary>
		/// In verify mode every job row is checked once against copies and processing then stops;
		/// otherwise one job is taken, its shadow copy is deleted when RenderJob returns true, and
		/// it is restored to the queue and processing stopped when RenderJob returns false.
		/// </summary>
		private void Render() 
		{
			Tracer.Entering();

			if (verifyJobs)
			{
				foreach (JobsDataSet.JobsRow job in jobQueue.JobsDataSet.Jobs.Rows)
				{
					RenderJob(jobQueue.CopyJob(job));
					if (stopRequested) 
						break;
				}
				// Verification is a single pass, so stopRequested ends ProcessQueue after it.
				stopRequested = true;
			}
			else
			{
				JobsDataSet.JobsRow job = jobQueue.GetNextJob();

				if (RenderJob(job)) 
					jobQueue.DeleteShadowCopy(job);
				else 
				{
					jobQueue.RestoreJob();
					stopRequested = true;
				}
			}
            if (clearLastProject) VegasInfo.ProjectInfo.NewProject();

			Tracer.Exiting();
		}

		/// <summary>
		/// Returns true when the job is finished with, including jobs that failed and carry a
		/// RowError, and false only when the render was canceled or test mode stopped after
		/// changing the project, in which case Render restores the job. Each selection is rendered
		/// separately, with the project reloaded between selections whenever leader, trailer or
		/// effects changed it.
		/// </summary>
		private bool RenderJob(JobsDataSet.JobsRow job) 
		{
			try 
			{
				Tracer.Entering();

				string source;
				string output;
				string replaceMode;
				string renderer;
				string template;
				string selection;
				bool includeMarkers;
				bool stretchVideo;
				string leader;
				string trailer;
				string effects;

				// Values are copied under the queue lock so the rest of the method works on a
				// stable snapshot while other code may edit the row.
				lock (jobQueue.SyncRoot) 
				{
					/// fetch values and clear the errors of the row
					/// so errors are only present if an error is
					/// encountered now.
					///
					source			= job.Source;
					output			= job.Output;
					replaceMode		= job.ReplaceMode;
					renderer		= job.Renderer;
					template		= job.Template;
					selection		= job.Selection;
                    includeMarkers	= job.IncludeMarkers;
                    stretchVideo	= job.StretchVideo;
                    leader			= job.Leader;
                    trailer			= job.Trailer;
					effects			= job.Effects;
					
					job.ClearErrors();
				}
				
				OnRenderEvent(new RenderEventArgs(
					RenderEventType.Starting, "Starting", job));

				/// find the renderer
				///
				Renderer renderPlugIn = VegasInfo.ProjectInfo.FindRenderer(renderer);
				if (renderPlugIn == null) 
				{
					job.RowError = "Renderer '" + renderer + "' not found";
					OnRenderEvent(new RenderEventArgs(
						RenderEventType.Error, "Renderer not found", job));
					return true;
				}
                
				/// find the template
				///
				VegasTemplate vegasTemplate = VegasInfo.ProjectInfo.FindTemplate(renderPlugIn, template);
				RenderTemplate renderTemplate = vegasTemplate == null ? null : vegasTemplate.RenderTemplate;
				if (renderTemplate == null) 
				{
					job.RowError = "Template '" + template + "' not found";
					OnRenderEvent(new RenderEventArgs(
						RenderEventType.Error, "Template not found", job));
					return true;
				}

				/// vars used for assembling output file name
				///
				RenderStatus renderResult = (RenderStatus) (-1);

				string inputFileName = jobQueue.GetSourceFilePath(job);

				/// load the source project
				///
				if (VegasInfo.ProjectInfo.OpenProject(inputFileName, true, true) == false) 
				{
					job.RowError = "Source file '" + inputFileName + "' not loaded";
					OnRenderEvent(new RenderEventArgs(
						RenderEventType.Error, "Source file not loaded", job));
					return true;
				}

				/// check for offline media
				/// skip rendering the job if found
				/// resolve it first if automatic resolving is on
				///
				if (OfflineRelink.HasOfflineMedia) 
				{
					// In verify mode offline media is reported and, since nothing resolves it, the
					// check below also fails the job.
					if (verifyJobs) 
					{
						job.RowError = "Job has offline media";
						OnRenderEvent(new RenderEventArgs(
							RenderEventType.OfflineMedia, "Offline media", job));
					}
					else if (resolveOfflineAutomatically) 
					{
						offlineRelink = new OfflineRelink();
						// offlineRelink is held in the field only during resolving so Stop can
						// interrupt it.
						offlineRelink.ResolveAllOfflineMedia(offlineRelink.SearchPaths, false);
						offlineRelink = null;
					}

					if (OfflineRelink.HasOfflineMedia) 
					{
						job.RowError = "Job was skipped since it had offline media";
						OnRenderEvent(new RenderEventArgs(
							RenderEventType.Error, "Offline media detected", job));
						return true;
					}
					else 
					{
						// Marks the job as having needed relinking without failing it.
						job.SetColumnError("Source", "Resolved offline media");
					}
				}

				/// enumerate the selections
				/// 
				VegasSelection[] selections = GetAllSelections(selection);
				Tracer.WriteLine("Found " + selections.Length + " Selections");
				
				/// if no selections were found
				///
				if (selections.Length == 0) 
				{
					job.RowError = "No selections matching '" + selection + "' were found";
					OnRenderEvent(new RenderEventArgs(
						RenderEventType.Error, "No Selections found", job));
					return true;
				}
				
				/// iterate over the selections
				/// 
				string outputBase = output;
				foreach (VegasSelection vegasSelection in selections) 
				{
					// Reset per selection so a skipped or failed selection doesn't report the
					// previous selection's status.
					renderResult = (RenderStatus) (-1);

					/// save off the actual selection or time interval
					///
					Timecode selectionStart = vegasSelection.Start;
					Timecode selectionLength = vegasSelection.Length;

					/// replace the output file name. start with the selection
					/// name and the renderer's extension
					///
					output = outputBase;

					/// replace automatic file name to pattern 
					///
					if (output.IndexOf(REPLACE_AUTO) >= 0)
					{
						if (vegasSelection.Type == VegasSelectionType.EntireProject
							|| vegasSelection.Type == VegasSelectionType.TimeSelection)
						{
							// The entire project and time selections get "*" plus the renderer extension
							// with the leading "*" removed; other selection types also get "_<t>"
							// so named regions or markers don't collide. A FileExtension of
							// "*.mp3" turns "<auto>" into "*.mp3", which later becomes
							// "<source>.mp3".
							output = output.Replace(REPLACE_AUTO, "*" + renderPlugIn.FileExtension.Substring(1));
						}
						else
						{
							output = output.Replace(REPLACE_AUTO, "*_<t>" + renderPlugIn.FileExtension.Substring(1));
						}
					}

					/// replace the pattern
					///
					output = output.Replace(REPLACE_SOURCE_FILE,
						Path.GetFileNameWithoutExtension(source));
					output = output.Replace(REPLACE_SELECTION_NAME,
						ProjectInfo.ReplaceInvalidFileChars(vegasSelection.Name));
					output = output.Replace(REPLACE_SELECTION_TYPE_NAME,
						ProjectInfo.ReplaceInvalidFileChars(vegasSelection.FullName));
					output = output.Replace(REPLACE_SELECTION_NUMBER,
						vegasSelection.Index.ToString());
					// Substring(2) drops the leading "*." of the extension, so "*.wav" gives
					// "wav".
					output = output.Replace(REPLACE_RENDERER_EXTENSION,
						renderPlugIn.FileExtension.Substring(2));
					output = output.Replace(REPLACE_RENDER_TEMPLATE_NAME,
						ProjectInfo.ReplaceInvalidFileChars(renderTemplate.Name));
      
					/// ensure we are fully qualified on this name
					///
					if (Path.IsPathRooted(output) == false)
						output = Path.Combine(Path.GetDirectoryName(source), output);

					/// clean up the file name. dont include full path
					///
					output = Path.Combine(Path.GetDirectoryName(output), ProjectInfo.ReplaceInvalidFileChars(
											Path.GetFileName(output)));
      
					/// ensure the target directory exists
					///
					Directory.CreateDirectory(Path.GetDirectoryName(output));
					if (replaceMode.Equals(OVERWRITE_REPLACE))
					{
						if (File.Exists(output)) 
						{
							try 
							{
								File.Delete(output);
							}
							catch (Exception e) 
							{
								job.RowError = "Output file delete error: " + e.Message;
								OnRenderEvent(new RenderEventArgs(
									RenderEventType.Error, "Error on output file delete", job));
								return true;
							}
						}
					}
					
					if (replaceMode.Equals(OVERWRITE_SKIP)) 
					{
						if (File.Exists(output)) 
						{
							OnRenderEvent(new RenderEventArgs(
								RenderEventType.Info, "Skipped, output exists", job));
							continue; ///next selection
						}
					}
					
					if (replaceMode.Equals(OVERWRITE_REPLACE_IF_NEWER)) 
					{
						if (File.Exists(output)) 
						{
							// Compares the project file's write time with the existing output;
							// only a newer project causes the output to be deleted and rendered
							// again.
							if (File.GetLastWriteTime(inputFileName) > 
								File.GetLastWriteTime(output)) 
							{
								try 
								{
									File.Delete(output);
								}
								catch (Exception e) 
								{
									job.RowError = "Output file delete error: " + e.Message;
									OnRenderEvent(new RenderEventArgs(
										RenderEventType.Error, "Error on output file delete", job));
									return true;
								}
							}
							else 
							{
								OnRenderEvent(new RenderEventArgs(
									RenderEventType.Info, "Skipped, project older than output", job));
								continue; ///next selection
							}
						}
					}

					// Vegas will also crash if the output file
					// already exists and its name will not end up being unique.
					///
					if (replaceMode.Equals(OVERWRITE_RENAME) && File.Exists(output))
					{
						string newOutput = output;

						/// list of names to use when looking for new file output name
 						///
						ArrayList names = new ArrayList(Directory.GetFiles(
							Path.GetDirectoryName(output), "*" + Path.GetExtension(output)));

						for (int i = 1; i < 1000; i++)
						{
							newOutput = Path.Combine(
								Path.GetDirectoryName(output),
								Path.GetFileNameWithoutExtension(output) + 
								"_" + i + Path.GetExtension(output));
							if (names.Contains(newOutput) == false) break;
						}

						/// 1 to 999 were all used, could not find a new name
						/// 
						if (names.Contains(newOutput))
						{
							OnRenderEvent(new RenderEventArgs(
								RenderEventType.Error,
								"Could not find a new name for the output file: " + output));
							continue;
						}

						output = newOutput;
					}

					Tracer.WriteLine("Output file name: " + output);
					
					// Writes the resolved selection and output name into the job row so listeners
					// show what is being rendered now.
					if (this.showActualJob)
					{
						job.Selection = vegasSelection.ToString();
						job.Output = output;
						OnRenderEvent(new RenderEventArgs(
							RenderEventType.OutputFile, "Output File", job));
					}

					bool canRestore = false;

					/// add leader/trailer/effects as needed
					///
					try 
					{
						// canRestore records whether the project was changed and must be reloaded
						// after this selection.
						canRestore = InsertLeaderTrailer(leader, trailer, selectionStart, ref selectionLength);
						canRestore |= InsertEffects(effects);
					}
					catch (Exception exception)
					{
						Tracer.WriteLine("Error in leader, trailer, effects processing", exception.Message);
						job.RowError = exception.Message;
						OnRenderEvent(new RenderEventArgs(
							RenderEventType.Error, "Error in leader, trailer, or effects processing", job));
						// A failure here abandons the remaining selections; renderResult was
						// reset, so the job still returns true with its RowError.
						break;
					}

					VegasInfo.Vegas.UpdateUI();

					OnRenderEvent(new RenderEventArgs(
						RenderEventType.Rendering, "Rendering", job));
 
					Tracer.WriteLine(
						"Render Start: " + selectionStart + " End: " + 
						(selectionStart + selectionLength));

					/// sometimes when rendering there is a popup window
					/// in the middle of rendering.  only when rendering
					/// in actual mode.  also on mp3. we need to watch for
					/// these popups and dismiss them using SendKeys.  this
					/// way rendering can complete.
					///

					if (this.detectPopupWindow == null)
					{
						this.detectPopupWindow = new DetectPopupWindow(
							"Sony Vegas 5.0",
							WindowEvent.ShowWindow);
						this.detectPopupWindow.WindowChange +=
							new WindowChangeEventHandler(detectPopupWindow_WindowChange);
					}

					detectPopupWindow.StartWatching();

                    /// perform the render
					///
					rendering = true;

					DateTime startRenderTime = DateTime.Now;

					/// configure the render args
					///
					RenderArgs args = new RenderArgs();
					args.OutputFile = output;
					args.RenderTemplate = renderTemplate;
					args.Start = selectionStart;
					args.Length = selectionLength;
					args.IncludeMarkers = includeMarkers;
					args.StretchToFill = stretchVideo;

					/// perform the actual render only if necessary
					///
					if (verifyJobs == false) 
					{
						// Subscribed only for this render so progress events always carry the job
						// in currentJob.
						VegasInfo.Vegas.RenderProgressUpdated += 
							new RenderProgressEventHandler(Vegas_RenderProgressUpdated);
						currentJob = job;

						renderResult = VegasInfo.Vegas.Render(args);
						
						/// the re-rendering bug #157 can make the render
						/// of an AC3 file fail silently. if no file was
						/// written, we render a short dummy ac3 file first
						/// then re-render the real file.
						///
						if (renderPlugIn.FileExtension == "*.ac3") 
						{
							if (File.Exists(output) == false) 
							{
								args.RenderTemplate = 
									VegasInfo.ProjectInfo.FindTemplate(renderPlugIn, "Stereo DVD").RenderTemplate;
								args.Length = new Timecode(1000d);
								Tracer.WriteLine("Rendering dummy ac3 file.");
								renderResult = VegasInfo.Vegas.Render(args);
								args.RenderTemplate = renderTemplate;
								args.Length = selectionLength;
								Tracer.WriteLine("Re-rendering custom template ac3 file");
								renderResult = VegasInfo.Vegas.Render(args);
							}
						}

						VegasInfo.Vegas.RenderProgressUpdated -= 
							new RenderProgressEventHandler(Vegas_RenderProgressUpdated);
						currentJob = null;
					}
					rendering = false;

					DateTime endRenderTime = DateTime.Now;
					TimeSpan renderTime = new TimeSpan(endRenderTime.Ticks - startRenderTime.Ticks);
					
					detectPopupWindow.StopWatching();

					OnRenderEvent(new RenderEventArgs(
						RenderEventType.Finished, "Finished", job, renderResult, renderTime));
				    									
					// A canceled render leaves renderResult as Canceled, so the return below is
					// false and the job goes back to the queue.
					if (renderResult == RenderStatus.Canceled)
					{
						break;
					}

					/// reload the source project to drop the inserted
					/// leader/trailer/effects
					///
					if (canRestore) 
					{
						// Test mode leaves the changed project open, stops the queue and returns
						// false so the job is restored.
						if (testMode) 
						{
							stopRequested = true;
							return false;
						}
						else 
						{
							// Reloading is needed because InsertTime shifted the project; later
							// selections still hold start times from the unmodified project.
							if (VegasInfo.ProjectInfo.OpenProject(inputFileName, true, true) == false) 
							{
								job.RowError = "Source not reloaded";
								OnRenderEvent(new RenderEventArgs(
									RenderEventType.Error, "Source not reloaded", job));
								return true;
							}
						}
					}
				}

				Tracer.Exiting();

				if (renderResult == RenderStatus.Canceled) 
				{
					return false;
				}
				else 
				{
					return true;
				}

			}
			catch (Exception exception) 
			{			
				// A render that threw would otherwise leave its progress handler, popup watcher and
				// rendering flag set.
				VegasInfo.Vegas.RenderProgressUpdated -= 
					new RenderProgressEventHandler(Vegas_RenderProgressUpdated);
				if (detectPopupWindow != null) detectPopupWindow.StopWatching();
				rendering = false;
				Tracer.WriteLine("Exception: " + exception.ToString());
				job.RowError = "Job skipped due to exception in processing. Error logged.";
				OnRenderEvent(new RenderEventArgs(
					RenderEventType.Error, "Exception processing job", job));
				// A thrown job counts as finished, so its shadow copy is deleted rather than
				// retried.
				return true;
			}
		}

		/// <summary>
		/// Raises the RenderEvent event.
		/// </summary>
		/// <param name="e">The event data.</param>
		protected virtual void OnRenderEvent(RenderEventArgs e) 
		{
			if (RenderEvent != null) 
			{
				RenderEvent(this, e);
			}
		}

		private void Vegas_RenderProgressUpdated(object sender, RenderProgressEventArgs args) 
		{
			OnRenderEvent(new RenderEventArgs(
				RenderEventType.Rendering, "Rendering " + args.PercentComplete + "%",
				currentJob, args.PercentComplete));
		}

		/// <summary>
		/// Any dialog whose title starts with "Sony Vegas" gets Enter; watching then stops until
		/// the next render starts it again.
		/// </summary>
		private void detectPopupWindow_WindowChange(object sender, WindowChangeEventArgs e) 
		{
			Tracer.WriteLine(e.Title + " was " + e.Type.ToString());
			if (e.Title.StartsWith("Sony Vegas") && e.IsDialog) 
			{
				Win32Api.SendKey(Keys.Enter);
				Tracer.WriteLine("Sent keys to dismiss popup");
                
				if (detectPopupWindow != null) 
					detectPopupWindow.StopWatching();
			}
		}

		/// <summary>
		/// Resolves a job's selection string into ranges: a time interval becomes consecutive
		/// slices, a selection's ToString text gives that one selection, a SelectionChoices key
		/// gives all selections of that kind, and anything else gives an empty array, which
		/// RenderJob reports as an error.
		/// </summary>
		private VegasSelection[] GetAllSelections(string selectionName) 
		{
			/// time interval
			///
			if (selectionName.StartsWith(TIME_INTERVAL)) 
			{
				Timecode start, interval;
				ParseTimeInterval(selectionName, out start, out interval);
				// A zero interval would never advance start, so it yields no slices.
				if (new VegasTimecode(interval).Nanos == 0) 
				{
					return new VegasSelection[0];
				}
				ArrayList selections = new ArrayList();
				// Example: interval 20 s, start 0, project 60 s gives named slices "1" at 0 and
				// "2" at 20; at 40 the test 40 + 20 < 60 fails, so 40 to 60 is added below as the
				// remainder.
				for (; start + interval < VegasInfo.Vegas.Project.Length; start += interval) 
				{
					selections.Add(new VegasSelection(start, interval, 
						Convert.ToString(selections.Count + 1)));
				}
				if (start < VegasInfo.Vegas.Project.Length) 
				{
					// The remainder slice is made from a start and a length; the full slices above
					// are given a start, a length and a name.
					selections.Add(new VegasSelection(start, VegasInfo.Vegas.Project.Length - start));
				}
				return selections.ToArray(typeof(VegasSelection)) as VegasSelection[];
			}
			else 
			{
				VegasSelection selection = VegasInfo.ProjectInfo.FindSelectionByToString(selectionName);
				if (selection != null) 
				{
					return new VegasSelection[] {selection};
				}

				if (selectionChoices.Contains(selectionName)) 
				{
					SelectionOptions options = (SelectionOptions) selectionChoices[selectionName];
					return VegasInfo.ProjectInfo.GetSelections(options);
				}

				return new VegasSelection[]{};
			}
		}

		/// <summary>
		/// Expects "Time Interval..._start_interval" with times in seconds; any other number of
		/// parts leaves the defaults of 0 and 20 seconds.
		/// </summary>
		public void ParseTimeInterval(string timeInterval, out Timecode start, out Timecode interval) 
		{
			start = VegasTimecode.FromSeconds(0);
			interval = VegasTimecode.FromSeconds(20);
			string[] components = timeInterval.Split(TIME_INTERVAL_SEPARATOR);
			if (components.Length != 3) return;
			start = 
				Timecode.FromString(components[1].Trim(), RulerFormat.SecondsWithFraction);
			interval = 
				Timecode.FromString(components[2].Trim(), RulerFormat.SecondsWithFraction);
		}
		/// <summary>
		/// Produces the form ParseTimeInterval reads, so the two must keep the same separator and
		/// ruler format.
		/// </summary>
		public string GetTimeInterval(Timecode start, Timecode interval)
		{
			return TIME_INTERVAL + TIME_INTERVAL_SEPARATOR +
				start.ToString(RulerFormat.SecondsWithFraction) +
				TIME_INTERVAL_SEPARATOR +
				interval.ToString(RulerFormat.SecondsWithFraction);
		}
		
		/// <summary>
		/// Inserts leader media at the selection start and trailer media at its end, lengthening
		/// length by each item's length minus its fade, and returns true if the project was
		/// changed. Example: 10 s selection, 4 s leader with 1 s fade, 5 s trailer with 2 s fade:
		/// length becomes 13 s, the trailer goes in at start plus 13 s, and length ends at 16 s.
		/// </summary>
		private bool InsertLeaderTrailer(string leader, string trailer, Timecode start, ref Timecode length)
		{
			Media media = null;
			Timecode mediaLength;
			Timecode fadeLength;
			/// the fade may not be longer than half
			/// of the selection
			Timecode maxFadeLength = 
				Timecode.FromNanos(new VegasTimecode(length).Nanos/2);
			bool canRestore = false;

			/// leader specified
			///
			if (leader != null && !leader.Equals(string.Empty)) 
			{
				media = GetMedia(leader, out mediaLength, out fadeLength);
				if (media != null) 
				{
					if (fadeLength > maxFadeLength) 
					{
						fadeLength = maxFadeLength;
					}
					InsertMedia(media, mediaLength, start, fadeLength, true);
					Tracer.WriteLine("Leader Selection Start: " + 
						start + " End: " + (start + length));
					Tracer.WriteLine("Leader Media: " + media.FilePath + 
						" Length: " + mediaLength + " Fade: " + fadeLength);
					length += (mediaLength - fadeLength);
					canRestore = true;
				}
			}
			if (trailer != null && !trailer.Equals(string.Empty)) 
			{
				media = GetMedia(trailer, out mediaLength, out fadeLength);
				if (media != null) 
				{
					if (fadeLength > maxFadeLength) 
					{
						fadeLength = maxFadeLength;
					}
					// Uses the length as already extended by the leader, so the trailer lands
					// after the leader's inserted time.
					InsertMedia(media, mediaLength, start + length, fadeLength, false);
					Tracer.WriteLine("Trailer Selection Start: " + 
						start + " End: " + (start + length));
					Tracer.WriteLine("Trailer Media: " + media.FilePath + 
						" Length: " + mediaLength + " Fade: " + fadeLength);
					length += (mediaLength - fadeLength);
					Tracer.WriteLine("After Trailer Selection Start: " + 
						start + " End: " + (start + length));
					canRestore = true;
				}
			}
			return canRestore;
		}

		/// <summary>
		/// InsertTime opens a gap of mediaLength minus fadeLength, and the event spans the full
		/// mediaLength, so it overlaps the neighbouring content by fadeLength: a leader fades out
		/// over the start of the original material, and a trailer, moved back by fadeLength, fades
		/// in over its end.
		/// </summary>
		private void InsertMedia(Media media, Timecode mediaLength, Timecode start, Timecode fadeLength, bool leader)
		{
			VegasInfo.Vegas.Project.InsertTime(start, mediaLength - fadeLength);
			if (!leader) 
			{
				start -= fadeLength;
			}
			TrackEvent mediaEvent = null;
			if (media != null) 
			{
				// Media with both video and audio gets an event on each track, sharing the same
				// start, length and fade.
				if (media.HasVideo()) 
				{
					VideoTrack track = VegasInfo.ProjectInfo.GetTrack(VIDEO_TRACK) as VideoTrack;
					if (track == null) 
					{
						// The track is added at index 0 and reused by name for later insertions.
						track = new VideoTrack(0, VIDEO_TRACK);
						VegasInfo.Vegas.Project.Tracks.Add(track);
					}
					mediaEvent = new VideoEvent(start, mediaLength);
					track.Events.Add(mediaEvent);
					Take take = 
						new Take(media.Streams.GetItemByMediaType(MediaType.Video, 0), true);
					mediaEvent.Takes.Add(take);
					if (leader) 
					{
						mediaEvent.FadeOut.Length = fadeLength;
					}
					else 
					{
						mediaEvent.FadeIn.Length = fadeLength;
					}
				}
				if (media.HasAudio()) 
				{
					AudioTrack track = VegasInfo.ProjectInfo.GetTrack(AUDIO_TRACK) as AudioTrack;
					if (track == null) 
					{
						track = new AudioTrack(0, AUDIO_TRACK);
						VegasInfo.Vegas.Project.Tracks.Add(track);
					}
					mediaEvent = new AudioEvent(start, mediaLength);
					track.Events.Add(mediaEvent);
					Take take = 
						new Take(media.Streams.GetItemByMediaType(MediaType.Audio, 0), true);
					mediaEvent.Takes.Add(take);
					if (leader) 
					{
						mediaEvent.FadeOut.Length = fadeLength;
					}
					else 
					{
						mediaEvent.FadeIn.Length = fadeLength;
					}
				}
			}
		}

		/// <summary>
		/// A plain path gives file media, taking its own length when the string's length is "*"; a
		/// path with a preset names a generator plug-in, and a missing one throws, which RenderJob
		/// reports as a leader, trailer or effects error.
		/// </summary>
		private Media GetMedia(string parms, out Timecode length, out Timecode overlap) 
		{
			string preset;
            string path = ParseMediaString(parms, out length, out overlap, out preset);
			if (path == null) return null;
			if (preset == null) 
			{
				Media media = new Media(path);
                if (media != null && length == null) {
                    length = media.Length;
                }
				return media;
			}
			else 
			{
				PlugInNode generator = FindGenerator(path);
				if (generator != null) 
				{
					return new Media(generator, preset);
				}
				else 
				{
					throw new ArgumentException("Leader/Trailer Plugin: " + path + " was not found");
				}
			}
		}

		/// <summary>
		/// Parses "path|length|fade" or "plugin&lt;preset&gt;|length|fade"; for example "Solid
		/// Color &lt;Black&gt;|5|1" gives path "Solid Color", preset "Black", 5 s length and 1 s
		/// fade. An empty string returns null, a count of parts other than three throws, and a
		/// length of "*" leaves length null.
		/// </summary>
		public string ParseMediaString(string parms, out Timecode length, 
			out Timecode fade, out string preset) 
		{
			length = null;
			fade = null;
			preset = null;
			if (String.Empty.Equals(parms)) 
			{
				return null;
			}
			string[] chunks = parms.Split('|');
            
            if (chunks.Length != 3)
            {
                throw new ArgumentException("Invalid media string: " + parms);
            }

            if (!chunks[1].Trim().Equals("*"))
            {
                length = Timecode.FromString(chunks[1].Trim(), RulerFormat.SecondsWithFraction);
            }

            fade = Timecode.FromString(chunks[2].Trim(), RulerFormat.SecondsWithFraction);

			/// preset specified?
			///
			if (chunks[0].IndexOf("<") != -1)
			{
				string[] parts = chunks[0].TrimEnd('>', ' ').Split('<');
				string path = parts[0].Trim();
				preset = parts[1].Trim();
				return path;
			}

			return chunks[0].Trim();
		}

		/// <summary>
		/// Adds each named video effect with its preset to the master video bus and returns true if
		/// any was added; with no such bus nothing is added, and an unknown plug-in throws.
		/// </summary>
		private bool InsertEffects(string effectParms) 
		{
			
			if (effectParms == null || effectParms.Equals(string.Empty)) 
			{
				return false;
			}

			bool canRestore = false;

			/// master bus track
			/// 
			BusTrack busTrack = null;
			foreach (BusTrack track in VegasInfo.Vegas.Project.BusTracks) 
			{
				if (track.IsMaster() && track.IsVideo()) 
				{
					busTrack = track;
					break;
				}
			}
			if (busTrack == null) return false;
			
			Hashtable effects = ParseEffectsString(effectParms);
			foreach (string key in effects.Keys) 
			{
				PlugInNode plugIn = FindVideoEffect(key);
				if (plugIn == null) 
				{
					throw new ArgumentException("Effect Plugin: " + key + " was not found");
				}
				Effect effect = new Effect(plugIn);
				string preset = (string) effects[key];
				// The effect is added to the bus before its preset is assigned.
				busTrack.Effects.Add(effect);
				effect.Preset = preset;
				canRestore = true;
				Tracer.WriteLine("Effect added, Plugin: " + plugIn.Name + " Preset: " + preset);
			}
			return canRestore;
		}

		/// <summary>
		/// Parses "Plugin A&lt;Preset 1&gt;|Plugin B&lt;Preset 2&gt;" into plug-in name to preset;
		/// entries without "&lt;" are ignored, and a repeated plug-in name makes Hashtable.Add
		/// throw. The table doesn't keep the string's order, so effects are added in its
		/// enumeration order.
		/// </summary>
		public Hashtable ParseEffectsString(string effectParms) 
		{
			Hashtable hash = new Hashtable();
			string[] effects = effectParms.Split('|');
			foreach (string entry in effects) 
			{
				string[] parts = entry.TrimEnd('>', ' ').Split('<');
				if (parts.Length >= 2) 
				{
					string path = parts[0].Trim();
					string preset = parts[1].Trim();
					hash.Add(path, preset);
				}
			}
			return hash;
		}

		private PlugInNode FindGenerator(string pluginName)
		{
			return 
				VegasPlugInNode.FindPlugIn(pluginName, VegasInfo.Vegas.Generators);			
		}
		private PlugInNode FindVideoEffect(string pluginName)
		{
			return 
				VegasPlugInNode.FindPlugIn(pluginName, VegasInfo.Vegas.VideoFX);			
		}
		private PlugInNode FindAudioEffect(string pluginName)
		{
			return 
				VegasPlugInNode.FindPlugIn(pluginName, VegasInfo.Vegas.AudioFX);			
		}
	}
}
