/*
 * Wraps the host editor's current project, reached through VegasInfo.Vegas, so the rest of the
 * program can save, create and open projects, pick a default renderer and template, list
 * selections, tracks, media and events, and add or cut events on the timeline. RefreshDefaults
 * fills defaultRenderer, defaultTemplate and firstTrackWithEvents, and is run after NewProject,
 * after a successful OpenProject, lazily from the DefaultRenderer and DefaultTemplate getters, and
 * from GetSelections when events are asked for. While a suppressed open runs, the window watcher's
 * callback answers a host dialog and sets the dismissed flag, which OpenProject reads afterwards
 * to raise DialogSuppressed. The renderer array is cached in a static field shared by every
 * instance.
 */
using System;
using System.Collections;
using System.Text;

using QuanoDor.Controls.Diags;
using Sony.Vegas;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using QuanoDor.Controls.Win32;

namespace QuanoDor.SoltaDor
{
	public class ProjectInfo
	{
		/// <summary>
		/// These names are compared by exact, case-sensitive string equality against a renderer's
		/// ToString and a template's Name, so they must match the host's text character for
		/// character.
		/// </summary>
		private const string CODEC_AVI = "Video for Windows (*.avi)";
		private const string CODEC_WAV = "Wave (Microsoft) (*.wav)";
		private const string TEMPLATE_NTSC_24p = "NTSC DV 24p (inserting 2-3-3-2 pulldown)";
		private const string TEMPLATE_NTSC = "NTSC DV";
		private const string TEMPLATE_PAL = "PAL DV";
		private const string TEMPLATE_WAV = "48,000 Hz, 16 Bit, Stereo, PCM";
		/// <summary>
		/// Written only by RefreshDefaults; the getters below trigger that refresh when no renderer
		/// has been chosen yet.
		/// </summary>
		private Renderer defaultRenderer;
		private VegasTemplate defaultTemplate;
		private Track firstTrackWithEvents;
		/// <summary>
		/// Static cache filled on the first GetRenderers call and never rebuilt, so renderers added
		/// to the host later are not seen there; FindRenderer walks the live collection instead.
		/// </summary>
		static private Renderer[] renderers;
		
		public Renderer DefaultRenderer
		{
			get
			{
				if (defaultRenderer == null) 
				{
					RefreshDefaults();
				}

				return defaultRenderer;
			}
		}

		public VegasTemplate DefaultTemplate
		{
			get
			{
				// The test is on defaultRenderer, not on the template, because RefreshDefaults
				// fills both fields in the same pass.
				if (defaultRenderer == null) 
				{
					RefreshDefaults();
				}

				return defaultTemplate;
			}
		}
		
		/// <summary>
		/// MarkerPairs is included, so marker, CD index and command marker lists are consumed as
		/// disjoint pairs rather than overlapping spans; the VegasSelection[] result is returned
		/// through array covariance as object[].
		/// </summary>
		public object[] Selections
		{
			get
			{
				return GetSelections(
												SelectionOptions.Project
												| SelectionOptions.Selection
												| SelectionOptions.Regions
												| SelectionOptions.Markers
												| SelectionOptions.MarkerPairs
												| SelectionOptions.Events
												| SelectionOptions.CDMarkers
												| SelectionOptions.CDRegions
												| SelectionOptions.CommandMarkers
												);
			}
		}

		/// <summary>
		/// Lists video and audio tracks wrapped as VegasTrack, skipping tracks whose IsValid check
		/// fails.
		/// </summary>
		public object[] Tracks
		{
			get
			{
				return GetTracks(true, true);
			}
		}	

		/// <summary>
		/// Reflects the project as of the last RefreshDefaults; null before the first refresh or
		/// when no unmuted track has events.
		/// </summary>
		public Track FirstTrackWithEvents
		{
			get
			{
				return firstTrackWithEvents;
			}
		}

		/// <summary>
		/// Reading Groups is the probe: any exception means grouping is unavailable. Nothing is
		/// cached, so each read touches the project again.
		/// </summary>
		public bool IsGroupingSupported
		{
			get
			{
				try 
				{
					object groups = VegasInfo.Vegas.Project.Groups;
				} 
				catch (Exception)
				{
					return false;
				}
				return true;
			}
		}
	
		public ProjectInfo()
		{
		}

		/// <summary>
		/// Returns false only when the user cancels or the save fails; an unmodified project, a
		/// successful save, or a "No" answer all return true so the caller may go on.
		/// </summary>
		public bool SaveModifiedProject()
		{
			// If the current project is modified, ask if the user want to save it. 
			if (VegasInfo.Vegas.Project.IsModified) 
			{
				DialogResult dialogResult = MessageBox.Show(
					"Do you want to save the changes to your current project?\r\n\r\n" + VegasInfo.Vegas.Project.FilePath,
					"Save Current Project",
					MessageBoxButtons.YesNoCancel);					

				if (dialogResult == DialogResult.Cancel) 
				{
					return false;
				} 
				else if (dialogResult == DialogResult.Yes) 
				{
					if (VegasInfo.Vegas.SaveProject()) 
					{
						MessageBox.Show(	"Current Project Saved",  "Save Project");
					} 
					else 
					{
						return false;
					}
				}
			} 
			return true;
		}

		public void NewProject()
		{
			// Selection start and length are reset to zero and the UI is pumped so the host has
			// settled before defaults are read from the empty project.
			VegasInfo.Vegas.NewProject(false, false);
			VegasInfo.Vegas.SelectionStart = new Timecode(0);
			VegasInfo.Vegas.SelectionLength = new Timecode(0);
			VegasInfo.Vegas.UpdateUI();
			Application.DoEvents();
			RefreshDefaults();
		}

		public bool OpenProject(string projectFile)
		{
			return OpenProject(projectFile, false);
		}

		public bool OpenProject(string projectFile, bool discardCurrent)
		{
			return OpenProject(projectFile, discardCurrent, false);
		}

		private bool dismissed;

		/// <summary>
		/// Returns true when the requested project is open afterwards or is treated as already
		/// open. With suppressVegasDialogs set, a host dialog appearing during the open is answered
		/// automatically and DialogSuppressed is raised.
		/// </summary>
		public bool OpenProject(string projectFile, bool discardCurrent, bool suppressVegasDialogs)
		{
			// Null paths become empty strings so the Equals comparisons below cannot throw.
			string currentProject = VegasInfo.Vegas.Project.FilePath == null ? string.Empty : VegasInfo.Vegas.Project.FilePath;
			projectFile = projectFile == null ? string.Empty : projectFile;

			// ignore open if project and current Project are blank
			if (projectFile.Equals(string.Empty) && currentProject.Equals(string.Empty))
			{
				return true;
			}

			// ignore open if current project is the same and it is not modified, otherwise Sony kicks in findmedia anyhow
			if (projectFile.Equals(currentProject) && ! VegasInfo.Vegas.Project.IsModified)
			{
				return true;
			}

			// check for project is a media file rather than a project, and for already open project, if so we must have a modified Temp
			if (Path.GetExtension(projectFile).Equals(".veg") == false && currentProject.Equals(string.Empty) )
			{
				// A non-.veg path with an unsaved current project counts as already open when the
				// media pool holds just that file, e.g. after "clip.avi" was opened into a blank
				// project. The extension test is case-sensitive, so ".VEG" takes this path too.
				Media media = VegasInfo.Vegas.Project.MediaPool.Find(projectFile);

				if (media != null && VegasInfo.Vegas.Project.MediaPool.Count == 1)
				{
					return true;
				}
			}
			
			bool result = false;
			// The replacement happens before the file is checked, so a missing file still leaves a
			// new empty project behind; with an empty projectFile this replacement is the whole
			// effect and the result is true.
			if (discardCurrent)
			{
				NewProject();
			}

			if (projectFile.Equals(string.Empty))
			{
				result = true;
			}
			else if (File.Exists(projectFile))
			{
				// A path that does not exist skips this block and leaves result false.
				if (suppressVegasDialogs)
				{
					// The watcher and its handler are created once and reused for later opens, so
					// the handler is never attached twice.
					if (detectPopupWindow == null)
					{
						detectPopupWindow = new DetectPopupWindow("Sony Vegas ", WindowEvent.Created);
						detectPopupWindow.WindowChange += new WindowChangeEventHandler(detectPopupWindow_WindowChange);
					}

					// Cleared before each watch so a dismissal from an earlier open cannot raise
					// the event now.
					dismissed = false;
					detectPopupWindow.StartWatching();
				}

				result = VegasInfo.Vegas.OpenProject(projectFile);

				if (suppressVegasDialogs)
				{
					// Stopped here in case the handler never fired; the handler also stops it
					// after the first dialog.
					detectPopupWindow.StopWatching();
				}

			}

			if (result)
			{
				VegasInfo.Vegas.UpdateUI();
				Application.DoEvents();
				// One second of sleep between two message pumps gives the host time before
				// RefreshDefaults reads the newly opened project.
				Thread.Sleep(1000);
				Application.DoEvents();
				Tracer.WriteLine("Opened project: " + projectFile);
				RefreshDefaults();

				// The dismissed flag is set by the watcher during this open.
				if (dismissed)
				{
					if (suppressVegasDialogs)
					{
						OnDialogSuppressed(EventArgs.Empty);
					}
				}
			}
			return result;
		}

		private DetectPopupWindow detectPopupWindow;

		/// <summary>
		/// For a dialog whose title equals VegasInfo.Title, sends the A key then Return, records
		/// the dismissal and stops watching, so at most one dialog is answered per open. Other
		/// windows are only traced.
		/// </summary>
		private void detectPopupWindow_WindowChange(object sender, WindowChangeEventArgs e)
		{
			Tracer.WriteLine(e.Title + " was " + e.Type);

			if (e.Title.Equals(VegasInfo.Title) && e.IsDialog)
			{
				Win32Api.SendKey(Keys.A);
				Thread.Sleep(0);
				Win32Api.SendKey(Keys.Return);
				Tracer.WriteLine("Sent keys to dismiss popup");
				dismissed = true;

				if (detectPopupWindow != null)
				{
					detectPopupWindow.StopWatching();
				}
			}
		}

		public event EventHandler DialogSuppressed;

		/// <summary>
		/// Raises DialogSuppressed with the usual null check; derived classes can override to
		/// intercept.
		/// </summary>
		protected virtual void OnDialogSuppressed(EventArgs e)
		{
			if (DialogSuppressed != null)
			{
				DialogSuppressed(this, e);
			}
		}

		/// <summary>
		/// Template choice by frame rate: above 23 up to 24 selects 24p NTSC, above 29 up to 30
		/// selects NTSC, and exactly 25 selects PAL. Any other rate, such as 50, falls back to the
		/// first template. A template found on an earlier call for the same renderer is kept when
		/// none of these ranges match.
		/// </summary>
		public void RefreshDefaults()
		{
			Tracer.Entering();
			Renderer previousRenderer = defaultRenderer;
			defaultRenderer = FindRenderer(CODEC_AVI);

			if (defaultRenderer == null)
			{
				// Falls back to the first host renderer when the AVI one is absent; this indexing
				// throws if the host reports none.
				defaultRenderer = GetRenderers()[0];
			}

			// A template is kept across refreshes only while the renderer stays the same; a new
			// renderer clears it so a template of the old one is never paired with it.
			if (defaultRenderer != previousRenderer)
			{
				defaultTemplate = null;
			}

			double frameRate = VegasInfo.Vegas.Project.Video.FrameRate;
			Tracer.WriteLine("Framerate: " + frameRate);

			if (frameRate > 23 && frameRate <= 24) 
			{
				defaultTemplate = FindTemplate(defaultRenderer,TEMPLATE_NTSC_24p);
			}

			if (frameRate > 29 && frameRate <= 30) 
			{
				defaultTemplate = FindTemplate(defaultRenderer,TEMPLATE_NTSC);
			}

			if (frameRate == 25)
			{
				defaultTemplate = FindTemplate(defaultRenderer,TEMPLATE_PAL);
			}

			if (defaultTemplate == null)
			{
				// Fallback when no frame-rate template matched or was found; throws if the
				// renderer yields no templates.
				defaultTemplate = (VegasTemplate)GetTemplates(defaultRenderer)[0];
			}

			// Picks the first unmuted video track with at least one event, in project track order;
			// the audio search below runs only when this finds nothing.
			firstTrackWithEvents = null;
			foreach (Track track in VegasInfo.Vegas.Project.Tracks)
			{
				Tracer.WriteLine("Search Index: " + track.Index + " Name: "  + track.Name + " Type: "  + track.MediaType);

				if (track.MediaType == MediaType.Video && track.Events.Count > 0 && track.Mute == false)
				{
					firstTrackWithEvents = track;
					break;
				}
			}
			
			// Audio defaults apply only when no unmuted video track has events. If the WAV
			// renderer is missing, the video defaults stay.
			if (firstTrackWithEvents == null)
			{
				foreach (Track track in VegasInfo.Vegas.Project.Tracks)
				{
					if (track.MediaType == MediaType.Audio && track.Events.Count > 0 && track.Mute == false )
					{
						firstTrackWithEvents = track;
						Renderer wavRenderer = FindRenderer(CODEC_WAV);
						if (wavRenderer != null)
						{
							defaultRenderer = wavRenderer;
							// FindTemplate can return null here if the WAV template name is not
							// found, and no fallback follows, so defaultTemplate may then be null.
							defaultTemplate = FindTemplate(defaultRenderer, TEMPLATE_WAV);
						}

						Tracer.WriteLine("Audio defaults set");
						break;
					}
				}
			}
			Tracer.Exiting();
		}
		
		/// <summary>
		/// Builds the list in a fixed order: project, time selection, regions, markers, events, CD
		/// regions, CD indices, command markers. Zero-length selections, regions and events are
		/// left out. Each flag is tested with a bitwise AND greater than zero.
		/// </summary>
		public VegasSelection[] GetSelections(SelectionOptions options)
		{
			ArrayList selections = new ArrayList();

			if ((options & SelectionOptions.Project) > 0) 
			{
				selections.Add(new VegasSelection(VegasInfo.Vegas));
			}

			if ((options & SelectionOptions.Selection) > 0 && VegasInfo.Vegas.SelectionLength.ToMilliseconds() > 0) 
			{
				selections.Add(new VegasSelection(VegasInfo.Vegas.SelectionStart, VegasInfo.Vegas.SelectionLength));
			}

			if ((options & SelectionOptions.Regions) > 0) 
			{
				foreach (Region region in VegasInfo.Vegas.Project.Regions)
				{					
					if (region.Length.ToMilliseconds() > 0) 
					{					
						selections.Add(new VegasSelection(region));
					}
				}
			}
			if ((options & SelectionOptions.Markers) > 0) 
			{
				// Each marker but the last starts a span to the next one. With markers at 0, 10
				// and 20 this yields 0–10 and 10–20; with MarkerPairs the index skips ahead,
				// giving 0–10 only, and the unpaired marker at 20 is dropped.
				for (int i=0;i< VegasInfo.Vegas.Project.Markers.Count;i++) 
				{
					if (i + 1 < VegasInfo.Vegas.Project.Markers.Count)
					{						
						selections.Add(new VegasSelection((Marker)VegasInfo.Vegas.Project.Markers[i], 
							(Marker)VegasInfo.Vegas.Project.Markers[i+1]));
						
						if ((options & SelectionOptions.MarkerPairs) > 0) 
						{
							i++;
						}
					}
				}
			}
			if ((options & SelectionOptions.Events) > 0) 
			{
				// Refreshes to find the track to read events from; as a side effect this also
				// resets the default renderer and template. Only events of that one track are
				// listed.
				RefreshDefaults();
				if (firstTrackWithEvents != null) 
				{
					foreach (TrackEvent trackEvent in firstTrackWithEvents.Events) 
					{
						if (trackEvent.Length.ToMilliseconds() > 0) 
						{
							selections.Add(new VegasSelection(trackEvent));
						}
					}
				}
			}
			if ((options & SelectionOptions.CDRegions) > 0)
			{
				// CDTracks entries are enumerated as CDRegion; those with zero length are skipped.
				foreach (CDRegion region in VegasInfo.Vegas.Project.CDTracks)
				{
					if (region.Length.ToMilliseconds() > 0) 
					{
						selections.Add(new VegasSelection(region));
					}
				}
			}

			if ((options & SelectionOptions.CDMarkers) > 0) 
			{
				for (int i=0;i< VegasInfo.Vegas.Project.CDIndices.Count;i++) 
				{
					if (i + 1 < VegasInfo.Vegas.Project.CDIndices.Count)
					{						
						selections.Add(new VegasSelection((CDMarker)VegasInfo.Vegas.Project.CDIndices[i], 
							(CDMarker)VegasInfo.Vegas.Project.CDIndices[i+1]));
						
						if ((options & SelectionOptions.MarkerPairs) > 0) 
						{
							i++;
						}
					}
				}
			}

			if ((options & SelectionOptions.CommandMarkers) > 0) 
			{
				for (int i=0;i< VegasInfo.Vegas.Project.CommandMarkers.Count;i++) 
				{
					if (i + 1 < VegasInfo.Vegas.Project.CommandMarkers.Count)
					{						
						selections.Add(new VegasSelection((CommandMarker)VegasInfo.Vegas.Project.CommandMarkers[i], 
							(CommandMarker)VegasInfo.Vegas.Project.CommandMarkers[i+1]));
						
						if ((options & SelectionOptions.MarkerPairs) > 0) 
						{
							i++;
						}
					}
				}
			}

			return (VegasSelection[])selections.ToArray(typeof(VegasSelection));
		}

		/// <summary>
		/// Returns VegasTemplate wrappers; a null renderer yields an empty array, and a template
		/// that throws NullReferenceException while read is skipped rather than ending the listing.
		/// </summary>
		public object[] GetTemplates(Renderer renderer)
		{			
			Tracer.Entering();

			if (renderer == null)
			{
				return new object[0];
			}

			Tracer.WriteLine("Getting templates for Renderer: " + renderer);

			ArrayList templates = new ArrayList();

			foreach (RenderTemplate template in renderer.Templates)
			{
				try 
				{
					Tracer.WriteLine("Adding template " + template.Name);
					templates.Add(new VegasTemplate(template));
				} 
				catch (NullReferenceException)
				{
				}
			}
			Tracer.Exiting();
			return templates.ToArray();
		}

		/// <summary>
		/// Returns a wrapper for the first template whose name matches exactly, or null. Only
		/// per-template reads are guarded, so a null renderer throws at the Templates access.
		/// </summary>
		public VegasTemplate FindTemplate(Renderer renderer, string templateName)
		{			
			foreach (RenderTemplate template in renderer.Templates)
			{
				try 
				{
					if (template.Name.Equals(templateName))
					{
						return new VegasTemplate(template);
					}
				} 
				catch (NullReferenceException)
				{
				}
			}
			return null;
		}

		public Renderer[] GetRenderers()
		{
			Tracer.Entering();
			// Copied once from the host collection; every later call returns the same shared
			// array.
			if (renderers == null)
			{
				renderers = new Renderer[VegasInfo.Vegas.Renderers.Count];
				VegasInfo.Vegas.Renderers.CopyTo(renderers, 0);
			}
			Tracer.Exiting();
			return renderers;
		}

		/// <summary>
		/// Returns the first renderer whose ToString equals name exactly, or null for a null name
		/// or no match.
		/// </summary>
		public Renderer FindRenderer(string name)
		{
			if (name == null)
			{
				return null;
			}

			Renderer result = null;
			foreach (Renderer renderer in VegasInfo.Vegas.Renderers)
			{
				if (renderer.ToString().Equals(name))
				{
					result = renderer;
					Tracer.WriteLine("Found Renderer: " + name);
					break;
				}
			}
			return result;
		}

		public VegasSelection FindSelectionByName(string name)
		{
			// Rebuilds the whole selection list from the project on each call, then returns the
			// first entry with an equal Name, or null.
			VegasSelection[] selections = GetSelections(SelectionOptions.All);

			foreach (VegasSelection selection in selections)
			{
				if (selection.Name.Equals(name))
				{
					Tracer.WriteLine("Found selection: " + name);
					return selection;
				}
			}
			return null;
		}

		public VegasSelection FindSelectionByToString(string name)
		{
			VegasSelection[] selections = GetSelections(SelectionOptions.All);

			foreach (VegasSelection selection in selections)
			{
				if (selection.ToString().Equals(name))
				{
					Tracer.WriteLine("Found selection: " + name);
					return selection;
				}
			}
			return null;
		}

		public object[] GetTracks(bool video, bool audio)
		{
			ArrayList tracks = new ArrayList();
			foreach (Track track in VegasInfo.Vegas.Project.Tracks) 
			{
				if (track.IsValid()) 
				{
					if (video && track.IsVideo()) 
					{
						tracks.Add(new VegasTrack(track));
					}
					if (audio && track.IsAudio()) 
					{
						tracks.Add(new VegasTrack(track));
					}
				}
			}
			return tracks.ToArray();
		}

		public Track GetTrack(string name)
		{
			// Matches the first track in project order whose name is equal, case-sensitive; null
			// if none.
			Tracer.Assert(name != null, "Must pass a name");

			foreach (Track track in VegasInfo.Vegas.Project.Tracks) 
			{
				if (name.Equals(track.Name)) 
				{
					return track;
				}
			}
			return null;
		}

		public object[] GetMedia()
		{
			ArrayList medias = new ArrayList();

			foreach (Media m in VegasInfo.Vegas.Project.MediaPool)
			{
				if (m.IsValid())
				{					
					medias.Add(new VegasMedia(m));
				}
			}
			return medias.ToArray();
		}

		/// <summary>
		/// Collects events on the track with any take whose media path, or whose subclip's parent
		/// file path, equals mediaPath exactly. Each event is added once even when several of its
		/// takes match.
		/// </summary>
		public ArrayList FindEvents(Track track, string mediaPath)
		{
			ArrayList events = new ArrayList();
			// The pool lookup only gates the search: a path not in the media pool returns an empty
			// list without scanning events.
			Media media = VegasInfo.Vegas.Project.MediaPool.Find(mediaPath);

			if (media == null)
			{
				return events;
			}

			foreach (TrackEvent ev in track.Events)
			{
				foreach (Take take in ev.Takes)
				{
					if (take.Media.IsSubclip())
					{
						if (((Subclip)take.Media).ParentMedia.FilePath.Equals(mediaPath) 
							&&  events.Contains(ev) == false)
						{
							events.Add(ev);
						}
					}
					else if (take.MediaPath.Equals(mediaPath) 
						&&  events.Contains(ev) == false)
					{
						events.Add(ev);
					}
				}

			}

			return events;
		}

		/// <summary>
		/// Skips tracks whose kind the media lacks, e.g. video tracks for audio-only media, then
		/// gathers matches by the media's file path from the rest.
		/// </summary>
		public ArrayList FindEvents(Media media)
		{
			ArrayList events = new ArrayList();
			if (media == null) 
			{
				return events;
			}

			foreach (Track track in VegasInfo.Vegas.Project.Tracks)
			{
				if (track.IsVideo() && media.HasVideo() == false)
				{
					continue;
				}

				if (track.IsAudio() && media.HasAudio() == false)
				{
					continue;
				}
			
				events.AddRange(FindEvents(track, media.FilePath));
			}	

			return events;
		}

		/// <summary>
		/// Selected events from every track, in project track order and then event order within
		/// each track.
		/// </summary>
		public TrackEvent[] GetSelectedEvents()
		{
			ArrayList events = new ArrayList();

			foreach (Track track in VegasInfo.Vegas.Project.Tracks) 
			{
				events.AddRange(GetSelectedEvents(track));
			}

			return (TrackEvent[])events.ToArray(typeof(TrackEvent));
		}

		public TrackEvent[] GetSelectedEvents(Track track)
		{
			ArrayList events = new ArrayList();

			foreach (TrackEvent e in track.Events) 
			{
				if (e.Selected)
				{
					events.Add(e);
				}
			}

			return (TrackEvent[])events.ToArray(typeof(TrackEvent));
		}

		public TrackEvent AddToTimeline(
			VideoTrack videoTrack, 
			AudioTrack audioTrack, 
			Media media, 
			Timecode start, 
			Timecode length)
		{
			return AddToTimeline(videoTrack, audioTrack, media, start, length, new Timecode(0));
		}

		/// <summary>
		/// Adds one event per given track whose kind the media provides, video first then audio,
		/// each with a take on the media's first stream of that kind named after the file name
		/// without extension. Returns the last event created, so the audio one when both are added;
		/// null on invalid media or a failed stream read.
		/// </summary>
		public TrackEvent AddToTimeline(
			VideoTrack videoTrack, 
			AudioTrack audioTrack, 
			Media media, 
			Timecode start, 
			Timecode length,
			Timecode offset)
		{
			Tracer.Assert(media != null, "Media can not be null");
			Tracer.Assert(start != null, "Start can not be null");
			Tracer.Assert(length != null, "Length can not be null");
			Tracer.Assert(offset != null, "Offset can not be null");

			if (! media.IsValid())
			{
				Tracer.Warn("Error reading media file");
				return null;
			}

			ArrayList tracks = new ArrayList();
			if (videoTrack != null) tracks.Add(videoTrack);
			if (audioTrack != null) tracks.Add(audioTrack);

			TrackEvent trackEvent = null;

			foreach (Track track in tracks)
			{				
				if (track == null) continue;

				MediaStream stream=null;
				try 
				{
					if (track.IsVideo())
					{
						// A track whose kind the media lacks is skipped without an event; if both
						// are skipped, null is returned.
						if (! media.HasVideo()) continue;
						trackEvent = new VideoEvent(start, length);
						stream = media.Streams.GetItemByMediaType(MediaType.Video,0);
					}
					if (track.IsAudio())
					{
						if (! media.HasAudio()) continue;
						trackEvent = new AudioEvent(start, length);
						stream = media.Streams.GetItemByMediaType(MediaType.Audio,0);
					}
				}
				catch (Exception)
				{
					Tracer.Warn("Error reading media file");
					return null;
				}

				Tracer.Assert(trackEvent != null, "Video track event should not be null");

				track.Events.Add(trackEvent);
				// The event is added to the track before the take is attached, and the offset is
				// set only after the take joins the event.
				Take take = new Take(stream, true, Path.GetFileNameWithoutExtension(media.FilePath));
				trackEvent.Takes.Add(take);
				take.Offset = offset;

				Tracer.WriteLine("Added event: " + trackEvent.ActiveTake.Name);
				Tracer.WriteLine("To track: "  + track.Name);
				Tracer.WriteLine("Start: " + start);
				Tracer.WriteLine("Length: " + length);
				Tracer.WriteLine("Offset: " + ((offset == null) ? "null" : offset.ToString()));
			}
			return trackEvent;
		}

		/// <summary>
		/// Only Video and Audio create a track; any other type adds nothing and returns null. A
		/// null name becomes empty.
		/// </summary>
		public Track NewTrack(int index, MediaType type, string name)
		{
			if (name == null )
			{
				name = "";
			}

			Track newTrack = null;

			switch (type) 
			{
				case MediaType.Video:
					newTrack = new VideoTrack(index, name);
					break;
				case MediaType.Audio:
					newTrack = new AudioTrack(index, name);
					break;
			}

			if (newTrack != null)
			{
				VegasInfo.Vegas.Project.Tracks.Add(newTrack);
			}

			return newTrack;
		}

		/// <summary>
		/// Cuts each overlapping event (only selected ones when selectedOnly is set) at the range
		/// edges and returns the pieces that lie inside the range. Events are gathered first and
		/// split afterwards so the track's collection is not changed while it is enumerated.
		/// </summary>
		public ArrayList FindEvents(Track track, Timecode start, Timecode length, bool selectedOnly)
		{	
			Tracer.Entering();
			ArrayList events = new ArrayList();

			Tracer.WriteLine("Time Range Start: " + start + " End: " + (start+length));

			foreach (TrackEvent trackEvent in track.Events)
			{
				// Eligible if its start time is before the selection end, and its end 
				// time is after the start time of the selection.
				if (selectedOnly && !trackEvent.Selected) continue;

				// Keeps events overlapping [start, start+length): with a range of 10–20, an event
				// 5–10 ends at the start and is skipped, while 5–12 is kept.
				if (trackEvent.Start + trackEvent.Length <= start || trackEvent.Start >= start + length) continue;

				events.Add(trackEvent);
				Tracer.WriteLine("Adding eligible event: " + (trackEvent.ActiveTake != null ? trackEvent.ActiveTake.Name:"(none)")
					+ " Start: " + trackEvent.Start
					+ " End: " + (trackEvent.Start + trackEvent.Length));
			}

			ArrayList newEvents = new ArrayList();
			foreach (TrackEvent trackEvent in events)
			{
				// For range 10–20 and event 5–25, splitting at 5 gives a piece 10–25, which is
				// then split at length 10 to leave 10–20. When this split yields null, the event
				// itself is taken as the start piece and cut only at the range end.
				TrackEvent newTrackEvent = trackEvent.Split(start - trackEvent.Start);
				if (newTrackEvent == null) 
				{
					trackEvent.Split(start + length - trackEvent.Start);
					newTrackEvent = trackEvent;
				} 
				else 
				{
					newTrackEvent.Split(length);
				}
				newEvents.Add(newTrackEvent);
				Tracer.WriteLine("Adding final event: " 
					+ (newTrackEvent.ActiveTake != null ? newTrackEvent.ActiveTake.Name:"(none)")
					+ " Start: " + newTrackEvent.Start
					+ " End: " + (newTrackEvent.Start + newTrackEvent.Length));
			}

			Tracer.Exiting();
			return newEvents;
		}

		static public string ReplaceInvalidFileChars(string fileName)
		{
			return ReplaceInvalidFileChars(fileName, '_');
		}

		/// <summary>
		/// Replaces ':', '*', '?', '/', '\' and each of Path.InvalidPathChars with replacementChar,
		/// e.g. "a:b?.avi" becomes "a_b_.avi". A null fileName gives an empty string, since
		/// StringBuilder treats null as empty.
		/// </summary>
		static public string ReplaceInvalidFileChars(string fileName, char replacementChar)
		{
			char[] invalidPathChars = new char[]{':','*','?', '/', '\\'};
			char[] invalidChars = new char[invalidPathChars.Length + Path.InvalidPathChars.Length];
			invalidPathChars.CopyTo(invalidChars, 0);
			Path.InvalidPathChars.CopyTo(invalidChars, invalidPathChars.Length);
			
			StringBuilder builder = new StringBuilder(fileName);
			foreach (char invalidChar in invalidChars) 
			{
				builder.Replace(invalidChar, replacementChar);
			}

			return builder.ToString();
		}

		/// <summary>
		/// Converts decibels to a linear amplitude factor as 10^(dB/20): 0 dB gives 1, −6 dB about
		/// 0.501, +20 dB gives 10.
		/// </summary>
		static public double DbToLevel(double dB)
		{
			return Math.Pow(10, dB / 20);
		}
	}
}
