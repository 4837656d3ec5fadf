using System;
using System.Data;
using System.Collections;
using System.Windows.Forms;
using System.IO;

using QuanoDor.Controls;
using QuanoDor.Controls.Diags;
using QuanoDor.Controls.EntryPoint;
using QuanoDor.Controls.IO;

namespace QuanoDor.SoltaDor
{
	/// <summary>
	/// Enqueues source projects for rendering.
	/// </summary>
	public class JobQueue : IStop
	{
		#region Class constants
		/// <summary>
		/// Separates multiple sources and selections in a single preset string.
		/// </summary>
		internal const string SEP_CHAR = "|";
		private const string DESCRIPTION = "Description";
		#endregion

		#region Class members
		private JobsDataSet jobsDataSet;
		private string jobsFile;
		private bool shadowCopy = false;
		private bool stop = false;

		// Class events:
		public event JobAddedEventHandler JobAdded;
		public event EventHandler QueueChanged;
		private JobsDataSet.JobsRow lastJobRemoved;
		private bool beginEdit = false;
		// set while a job is taken off or moved, so its shadow copy stays.
		private bool keepShadowCopy = false;

		// watches Jobs.xml file for changes.
		private FileSystemWatcher watcher;
		// set while watching is paused, so the change handler leaves events off.
		private bool paused = false;

		// propages FileSystemWatcher.Changed events
		public event FileSystemEventHandler Changed;
		#endregion

		#region Class Property Accessors
		/// <summary>
		/// Return the Jobs Data Set.
		/// </summary>
		public JobsDataSet JobsDataSet
		{
			get { return jobsDataSet; }
		}

		/// <summary>
		/// Sets whether to shadow copy source projects
		/// to jobs queue folder (Shadow Copy Source Projects
		/// to Jobs Queue Folder).
		/// </summary>
		public bool ShadowCopy
		{
			get { return shadowCopy; }
			// Shadow copies live beside the jobs file, so an in-memory queue can never turn them
			// on.
			set { shadowCopy = value && jobsFile != null; }
		}

		/// <summary>
		/// Gets total number of jobs on the queue.
		/// </summary>
		public int QueueLength
		{
			get 
			{ 
				lock (SyncRoot) 
				{ 
					return jobsDataSet.Jobs.Rows.Count;
				} 
			}
		}
																 	

		/// <summary>
		/// Gets the location of the job queue.
		/// </summary>
		public string JobsFile
		{
			get { return jobsFile; }
		}

		public string JobsTableName
		{
			get { return jobsDataSet.Jobs.TableName; }
		}
		public bool IsWatching
		{
			get { return watcher != null && watcher.EnableRaisingEvents; }
		}

		/// <summary>
		/// This locks queue. Useful for enumerating jobs in the queue.
		/// </summary>
		public object SyncRoot
		{
			// All queue access locks the row collection itself, so callers enumerating under
			// SyncRoot block adds, moves and saves.
			get { return jobsDataSet.Jobs.Rows.SyncRoot; }
		}

		#endregion
		#region Constructors
		/// <summary>
		/// Constructs a job queue based on a file.
		/// </summary>
		/// <param name="jobsFile"></param>
		public JobQueue(string jobsFile)
		{
			Tracer.Entering();
			this.jobsDataSet = new JobsDataSet();
			if(jobsFile!=null)
			{
				this.jobsFile = jobsFile;
				// Marks the guid column for hiding; only the key is added, the value is null.
				jobsDataSet.Jobs.JobGuidColumn.ExtendedProperties.Add("HiddenColumn", null);
				if(!File.Exists(jobsFile))
				{
					// verify that the directory exists
					Directory.CreateDirectory(Path.GetDirectoryName(jobsFile));
					// make and import the empty queue.
					this.SaveQueue();
				} 
				else 
				{
					// read the queue
					ReadQueue();
				}
			}
			// Event handler subscribers
			jobsDataSet.Jobs.RowDeleting += new DataRowChangeEventHandler(Jobs_RowDeleting);
			jobsDataSet.Jobs.RowDeleted += new DataRowChangeEventHandler(Jobs_RowDeleted);
			Tracer.Exiting();
		}

		/// <summary>
		/// Constructs an in-memory Job Queue.
		/// </summary>
		public JobQueue() : this(null)
		{
		}
		#endregion

		#region Data Set Methods
		/// <summary>
		/// Save the queue. Raise the QueueChanged event.
		/// </summary>
		internal void SaveQueue()
		{
			if(jobsFile==null) return;
			Tracer.Entering();
			lock(SyncRoot)
			{
				bool watching = IsWatching;
				if(watcher != null)
				{
					// Events are off during the write so the queue's own save does not come back
					// as an external change; afterwards they are as they were before.
					watcher.EnableRaisingEvents = false;
				}
				// AcceptChanges drops deleted rows before writing, so only live jobs are saved.
				jobsDataSet.AcceptChanges();
				jobsDataSet.WriteXml(jobsFile);
				OnQueueChanged(EventArgs.Empty);
				if(watcher != null)
				{
					watcher.EnableRaisingEvents = watching;
				}
			}
			Tracer.Exiting();
		}

		/// <summary>
		/// Read the queue. Raise the QueueChanged event.
		/// </summary>
		internal void ReadQueue()
		{
			if(jobsFile==null) return;
			Tracer.Entering();
			lock(SyncRoot)
			{
				// Clear runs before reading so rows already in memory are not merged with the
				// file.
				jobsDataSet.Clear();
				try 
				{
					// Clear the queue. Read the queue file.
					jobsDataSet.ReadXml(jobsFile, XmlReadMode.InferTypedSchema);
					OnQueueChanged(EventArgs.Empty);
				} 
				catch (ConstraintException) 
				{
					// A constraint failure is taken as an older file layout; the set is rebuilt
					// from it and written back in the current layout.
					jobsDataSet.Clear();
					MigrateDataSet(jobsDataSet, jobsFile);
					SaveQueue();
					OnQueueChanged(EventArgs.Empty);
				}
			}
			Tracer.Exiting();
		}
		#endregion

		#region Event methods and accessors
		protected virtual void OnJobAdded(JobAddedEventArgs e)
		{
			if(JobAdded != null) 
			{
				JobAdded(this, e);
			}
		}

		protected virtual void OnQueueChanged(EventArgs e)
		{
			if(QueueChanged != null) 
			{
				QueueChanged(this, e);
			}
		}

		private void Jobs_RowDeleting(object sender, DataRowChangeEventArgs e)
		{
			// Runs before the row is detached, while its Source and JobGuid can still be read to
			// locate the copy.
			if(!keepShadowCopy)
				DeleteShadowCopy((JobsDataSet.JobsRow)e.Row);
		}

		private void Jobs_RowDeleted(object sender, DataRowChangeEventArgs e)
		{
			// During a batch, saving is left to EndEdit so many deletes cost one write.
			if(!beginEdit)
				SaveQueue();
		}

		#endregion

		#region AddJob methods
		public void AddJobPresetToQueue(PresetsDataSet.JobsRow row)
		{
			AddJobPresetToQueue(row.Source, row.SearchFolders, row.Output, row.ReplaceMode, row.Renderer,
				row.Selection, row.Leader, row.Trailer, row.Effects, row.IncludeMarkers, row.StretchVideo);
		}

		public void AddJobPresetToQueue(string source, bool searchFolders, string output, string replaceMode,
			string renderer, string selection, string leader, string trailer, string effects, 
			bool includeMarkers, bool stretchVideo)
		{
			// Get Arrays of source files, selections, and render templates.
			string[] sourceFiles = GetSourceFiles(source, searchFolders);
			// An empty selection string still gives one empty entry, so each source and render
			// gets at least one job.
			string[] selections = GetSelections(selection);

			// get the render templates.
			ArrayList aRenders = RenderPicker.ParseText(renderer);

			// Excludes the render count, so the logged figure can differ from the jobs actually
			// added.
			Tracer.WriteLine("Start adding " + sourceFiles.Length * selections.Length + " jobs");

			int jobsAdded = 0;
			BeginEdit();
			// Resets any earlier Stop request so it cannot cancel this batch.
			stop = false;

			foreach(string _source in sourceFiles)
			{
				foreach(RenderPicker.Render render in aRenders)
				{
					foreach(string _selection in selections)
					{
						JobsDataSet.JobsRow job;
						lock(SyncRoot)
						{
							job = AddJob(_source, output, replaceMode, 
								render.Renderer, render.Template, _selection.Trim(), includeMarkers, stretchVideo,
								leader, trailer, effects);
							if(job!=null) jobsAdded++;
						}
						// Pumps the UI so Stop can be clicked during a long batch; the stop flag
						// is checked after each job.
						Application.DoEvents();
						if(stop)
						{
							// EndEdit saves the jobs added so far before the abort is reported.
							EndEdit();
							Tracer.WriteLine("Stop requested, added " + jobsAdded + " jobs to queue");
							OnJobAdded(new JobAddedEventArgs(jobsAdded, JobAddedAction.GroupAborted));
							return;
						}
					}
				}
			}
			EndEdit();
			Tracer.WriteLine("Finished adding " + jobsAdded + " jobs");
			OnJobAdded(new JobAddedEventArgs(jobsAdded, JobAddedAction.GroupAdded));
		}

		private string[] GetSelections(string data)
		{
			return data.Split(SEP_CHAR.ToCharArray());
		}

		private string[] GetSourceFiles(string data, bool searchSubfolders)
		{
			string[] groups = data.Split(SEP_CHAR.ToCharArray());
			ArrayList files = new ArrayList();
			foreach(string g in groups)
			{
				// Blank groups, e.g. from "a.veg||b.veg", are skipped.
				if(!string.Empty.Equals(g.Trim()))
				{
					if(WildCardPath.HasWildCard(g))
					{
						// Recurse through all files and get files that match pattern.
						string filePattern = Path.GetFileName(g.Trim());
						// For "C:\proj\*.veg" the directory is "C:\proj" and the pattern "*.veg".
						string directory = Path.GetDirectoryName(g.Trim());
						files.AddRange(FileUtilities.FindAllFileMatch(directory, filePattern, searchSubfolders));
					}
					else 
					{
						files.Add(g.Trim());
					}
				}
			}
			return (string[])files.ToArray(typeof(string));
		}

		public void Stop()
		{
			stop = true;
		}

		public void BeginEdit()
		{
			beginEdit = true;
		}
		public void EndEdit()
		{
			beginEdit = false;
			SaveQueue();
		}

		/// <summary>
		/// Simple add.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="output"></param>
		/// <param name="replaceMode"></param>
		/// <param name="renderer"></param>
		/// <param name="template"></param>
		/// <param name="selection"></param>
		/// <param name="includeMarkers"></param>
		/// <param name="stretchVideo"></param>
		/// <param name="leader"></param>
		/// <param name="trailer"></param>
		/// <param name="effects"></param>
		/// <returns></returns>
		public JobsDataSet.JobsRow AddJob(string source, 
			string output, string replaceMode, string renderer, string template, string selection,
			bool includeMarkers, bool stretchVideo, string leader, string trailer, string effects)
		{
			Tracer.Entering();
			JobsDataSet.JobsRow row;
			lock(SyncRoot)
			{
				row = jobsDataSet.Jobs.AddJobsRow(source,
					output,
					replaceMode,
					renderer,
					template,
					selection,
					leader,
					trailer,
					effects,
					includeMarkers,
					stretchVideo,
					// A fresh guid per job keeps shadow-copy file names distinct when the same
					// source is queued twice.
					Guid.NewGuid().ToString());
			}
			// Copying after the row is added ties the copy name to the row's stored guid.
			ShadowCopyFile(row);
			if(!beginEdit)
				SaveQueue();
			OnJobAdded(new JobAddedEventArgs(row));
			Tracer.Exiting();
			return row;
		}

		/// <summary>
		/// Add a row to the queue by specifying the object[]s.
		/// Don't assign a job guid, because this can sometimes
		/// result in duplication when making/copying the shadow file.
		/// </summary>
		/// <param name="job">Row of source, SearchFolders, output file, render template, selection</param>
		public void AddJob(object[] job)
		{
			Tracer.Entering();

			JobsDataSet.JobsRow row;
			lock(SyncRoot)
			{
				// Assure no duplicate guid error.
				if(job[job.Length-1].Equals(string.Empty))
				{
					job[job.Length-1] = Guid.NewGuid().ToString();
				}
				try
				{
					row = (JobsDataSet.JobsRow)jobsDataSet.Jobs.Rows.Add(job);
				} 
				catch (ConstraintException) 
				{
					// A duplicate guid, e.g. from pasting an existing job, is replaced and the add
					// is retried once.
					job[job.Length-1] = Guid.NewGuid().ToString();
					row = (JobsDataSet.JobsRow)jobsDataSet.Jobs.Rows.Add(job);
				}
			}
			ShadowCopyFile(row);
			if(!beginEdit)
				SaveQueue();
			OnJobAdded(new JobAddedEventArgs(row));
			Tracer.Exiting();
		}

		/// <summary>
		/// Inserts a job into the table to render, 
		/// </summary>
		/// <param name="index"></param>
		/// <param name="job"></param>
		public void InsertJob(int index, object[] job)
		{
			Tracer.Entering();
			JobsDataSet.JobsRow newRow = jobsDataSet.Jobs.NewJobsRow();
			lock(SyncRoot)
			{
				// An out-of-range index appends at the end.
				if(index > QueueLength || index <0)
					index = QueueLength;
				try
				{
					newRow.ItemArray = job;
					jobsDataSet.Jobs.Rows.InsertAt(newRow, index);
				} 
				catch (ConstraintException) 
				{
					// The row's values are already set, so only the guid is replaced before
					// retrying.
					newRow.JobGuid = Guid.NewGuid().ToString();
					jobsDataSet.Jobs.Rows.InsertAt(newRow, index);
				}
			}
			ShadowCopyFile(newRow);
			if(!beginEdit)
				SaveQueue();
			OnJobAdded(new JobAddedEventArgs(newRow));
			Tracer.Exiting();
		}

		/// <summary>
		/// Update the job in the queue.
		/// </summary>
		/// <param name="row"></param>
		/// <param name="output"></param>
		/// <param name="renderer"></param>
		/// <param name="template"></param>
		public void UpdateJob(JobsDataSet.JobsRow row,
			string source, 
			string output, 
			string replaceMode,
			string renderer,
			string template, 
			string selection,
			bool includeMarkers,
			bool stretchVideo,
			string leader, 
			string trailer, 
			string effects)
		{
			Tracer.Entering();
			bool shadowCopy = false;
			// A new source means a different copy name and content, so the old copy is removed and
			// a new one made after the edit.
			if(!row.Source.Equals(source))
			{
				DeleteShadowCopy(row);
				shadowCopy = true;
			}

			lock(SyncRoot)
			{
				row.BeginEdit();
				row.Source = source;
				row.Output = output;
				row.ReplaceMode = replaceMode;
				row.Renderer = renderer;
				row.Template = template;
				row.Selection = selection;
				row.IncludeMarkers = includeMarkers;
				row.StretchVideo = stretchVideo;
				row.Leader = leader;
				row.Trailer = trailer;
				row.Effects = effects;
				row.EndEdit();
			}

			if(shadowCopy)
				ShadowCopyFile(row);
			if(!beginEdit)
				SaveQueue();
			Tracer.Exiting();
		}
		#endregion
		#region Queue - Related Methods

		internal JobsDataSet.JobsRow GetNextJob()
		{
			Tracer.Entering();
			JobsDataSet.JobsRow nextJob = null;
			lock(SyncRoot)
			{
				if(QueueLength > 0)
				{
					JobsDataSet.JobsRow job = jobsDataSet.Jobs[0]; 

					// Copies are taken before Delete because a deleted row's values can no longer
					// be read.
					nextJob = CopyJob(job);
					// A detached copy is kept so RestoreJob can put the job back at the front.
					lastJobRemoved = CopyJob(job);
					// The shadow copy stays until the job is rendered or removed.
					keepShadowCopy = true;
					job.Delete();
					keepShadowCopy = false;
				}
				// Saves even when empty, which also raises QueueChanged.
				SaveQueue();
			}
			Tracer.Exiting();
			return nextJob;
		}

		internal void RestoreJob()
		{
			if(lastJobRemoved!=null)
			{
				lock(SyncRoot)
				{
					try
					{
					// The shadow copy was kept when the job was taken, so the restored job
					// still reads it.
					jobsDataSet.Jobs.Rows.InsertAt(lastJobRemoved, 0);
					} 
					catch (ConstraintException) 
					{
						lastJobRemoved.JobGuid = Guid.NewGuid().ToString();
						jobsDataSet.Jobs.Rows.InsertAt(lastJobRemoved, 0);
					}
				}
				SaveQueue();
			}
		}

		internal JobsDataSet.JobsRow CopyJob(JobsDataSet.JobsRow job)
		{
			JobsDataSet.JobsRow row = this.jobsDataSet.Jobs.NewJobsRow();
			row.ItemArray = job.ItemArray;
			return row;
		}

		public void RemoveJob(DataRow row)
		{
			Tracer.Entering();
			lock(SyncRoot)
			{
				// Saving and shadow-copy removal happen in the row-deleting and row-deleted
				// handlers.
				row.Delete();
			}
			Tracer.Exiting();
		}

		internal void MoveJob(JobsDataSet.JobsRow job, int newIndex)
		{
			Tracer.Entering();
			lock(SyncRoot)
			{
				// An out-of-range index moves the job to the end.
				if(newIndex > QueueLength || newIndex < 0)
					newIndex = QueueLength;
				// Only move the job if the index changes.
				if(newIndex >= QueueLength || !job.JobGuid.Equals(jobsDataSet.Jobs[newIndex].JobGuid))
				{
					// Do a clone operation
					JobsDataSet.JobsRow newRow = (JobsDataSet.JobsRow)jobsDataSet.Jobs.NewRow();
					newRow.ItemArray = job.ItemArray;
					// Carries over the row error, which ItemArray does not copy.
					newRow.RowError = job.RowError;

					// Delete the current row, keeping its shadow copy. Insert new row.
					keepShadowCopy = true;
					job.Delete();
					keepShadowCopy = false;
					jobsDataSet.Jobs.Rows.InsertAt(newRow, newIndex);
					SaveQueue();
				}
			}
			Tracer.Exiting();
		}
		internal JobsDataSet.JobsRow GetJob(int index)
		{
			if(index >=0 && index < QueueLength)
				return jobsDataSet.Jobs[index];
			return null;
		}
		#endregion
		#region ShadowCopy Methods
		private void ShadowCopyFile(JobsDataSet.JobsRow row)
		{
			if(shadowCopy)
			{
				// Copy the file, but don't overwrite.
				string path = GetShadowCopyPath(row);
				if(!string.Empty.Equals(row.Source) &&
					Path.GetExtension(row.Source).Equals(".veg") &&
					File.Exists(row.Source))
				{
					// Throws if the target already exists, so an existing copy is never
					// overwritten; only .veg projects are copied.
					File.Copy(row.Source, path);
				} 
			}
		}

		internal void DeleteShadowCopy(JobsDataSet.JobsRow row)
		{
			string path = GetShadowCopyPath(row);
			if(File.Exists(path))
			{
				File.Delete(path);
			}
		}

		/// <summary>
		/// Returns the shadow copy file, if it exists, otherwise the source file.
		/// </summary>
		/// <param name="row"></param>
		/// <returns></returns>
		internal String GetSourceFilePath(JobsDataSet.JobsRow row)
		{
			lock(SyncRoot)
			{
				string path = GetShadowCopyPath(row);
				if(File.Exists(path))
				{
					return path;
				}
				return row.Source;
			}
		}

		private string GetShadowCopyPath(JobsDataSet.JobsRow row)
		{
			lock(SyncRoot)
			{
				return GetProjectFilePath(row.Source, row.JobGuid);
			}
		}

		private string GetProjectFilePath(string source, string jobGuid)
		{
			// In-memory queues have no shadow path; the empty result never matches an existing
			// file.
			if(jobsFile == null) return string.Empty;
			// For "C:\a\clip.veg" with guid g next to "C:\q\Jobs.xml" this gives
			// "C:\q\clip[g].veg".
			return Path.GetDirectoryName(jobsFile) + 
				Path.DirectorySeparatorChar + 
				Path.GetFileNameWithoutExtension(source) +
				"[" + jobGuid + "]" +
				Path.GetExtension(source);
		}
		#endregion

		public void StartWatching()
		{
			Tracer.Entering();
			if(watcher == null && jobsFile != null)
			{
				string path = Path.GetDirectoryName(jobsFile);
				string filter = Path.GetFileName(jobsFile);
				watcher = new FileSystemWatcher(path, filter);
				// Only last-write changes to the jobs file itself are reported.
				watcher.NotifyFilter = NotifyFilters.LastWrite;
				watcher.Changed += new FileSystemEventHandler(JobsFileChanged);
				watcher.EnableRaisingEvents = true;
			}
			Tracer.Exiting();
		}

		public void StopWatching()
		{
			if(watcher != null)
			{
				watcher.EnableRaisingEvents = false;
				watcher.Dispose();
				watcher = null;
				paused = false;
			}
		}
	
		public void PauseWatching()
		{
			if(watcher != null)
			{
				paused = true;
				watcher.EnableRaisingEvents = false;
			}
		}
	
		public void ResumeWatching()
		{
			if(watcher != null)
			{
				paused = false;
				watcher.EnableRaisingEvents = true;
			}
		}

		private void JobsFileChanged(object sender, FileSystemEventArgs e)
		{
			// Events are off while handling so the several notifications one write can raise are
			// not all forwarded.
			watcher.EnableRaisingEvents = false;
			// The wait gives the writer time to finish before listeners reread the file; this
			// blocks the watcher thread.
			System.Threading.Thread.Sleep(1000);
			Tracer.WriteLine("OnChanged: Jobs File last written date: " + File.GetLastWriteTime(jobsFile));
			OnChanged(e);
			// Watching may have been stopped or paused meanwhile.
			if(watcher != null && !paused)
			{
				watcher.EnableRaisingEvents = true;
			}
		}
		protected virtual void OnChanged(FileSystemEventArgs e)
		{
			if(Changed != null)
			{
				Changed(this, e);
			}
		}
		/// <summary>
		/// Migrates jobs queues from the Version 3 style to the 
		/// Version 4 storage schema.
		/// </summary>
		/// <param name="jobsDataSet">in memory data set</param>
		/// <param name="file">file to migrate</param>
		public void MigrateDataSet(JobsDataSet jobsDataSet, string file)
		{
			Tracer.WriteLine("Migrating dataset from file: " + file);
			DataSet ds = new DataSet();
			try 
			{
				ds.ReadXml(file, XmlReadMode.InferTypedSchema);
			} 
			catch (IOException) 
			{
				return;
			}
			// Expects the older layout's column names; a file without a Jobs table or these
			// columns throws here.
			DataTable table = ds.Tables["Jobs"];
			foreach(DataRow row in table.Rows)
			{
				JobsDataSet.JobsRow newRow = jobsDataSet.Jobs.NewJobsRow();
				string source = (string)row["ProjectFile"];
				newRow.Source = source;
				newRow.Output = (string)row["OutputFile"];
				newRow.Renderer = (string)row["Renderer"];
				newRow.Template = (string)row["Template"];
				newRow.Selection = (string)row["SelectionName"];
				newRow.IncludeMarkers = (bool)row["IncludeMarkers"];
				newRow.StretchVideo = (bool)row["StretchVideo"];
				if((bool)row["InsertLeader"])
					newRow.Leader = "Sony Solid Color<Black> | "+Convert.ToString(row["LeaderLength"])+".0 | 0";
				else
					newRow.Leader = "";
				newRow.Trailer = newRow.Leader;
				newRow.ReplaceMode = "Replace";
				newRow.Effects = "";

				newRow.JobGuid = (string)row["JobGuid"];

				lock(SyncRoot)
				{
					jobsDataSet.Jobs.AddJobsRow(newRow);
				}
			}
		}
	}
}
