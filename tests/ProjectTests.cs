using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Sony.Vegas;
using QuanoDor.SoltaDor;
using Xunit;

namespace QuanoDor.SoltaDor.Tests
{
	public class ProjectTests : EditorTest
	{
		private const string Avi = "Video for Windows (*.avi)";
		private const string Ntsc24p = "NTSC DV 24p (inserting 2-3-3-2 pulldown)";
		private ProjectInfo Info { get { return VegasInfo.ProjectInfo; } }

		private string Defaults(double frameRate)
		{
			// The frame rate is set before the ProjectInfo is built, because the check reads the
			// defaults a new instance chooses.
			Vegas.Project.Video.FrameRate = frameRate;
			ProjectInfo info = new ProjectInfo();
			return info.DefaultRenderer + "|" + info.DefaultTemplate;
		}

		private static string Texts(IEnumerable items)
		{
			return string.Join("|", items.Cast<object>());
		}

		private static string Spans(IEnumerable events)
		{
			// Integer division by 10,000,000 truncates to whole seconds; for example, an event
			// starting at 5 s with a length of 20 s prints "5-25".
			return string.Join(" ", events.Cast<TrackEvent>().Select(e => e.Start.Nanos / 10000000 + "-" + (e.Start + e.Length).Nanos / 10000000));
		}

		private static TrackEvent Put(Track track, double start, double length, bool selected)
		{
			// The event gets no take, so it has no media and its name is empty.
			TrackEvent trackEvent = new VideoEvent(Seconds(start), Seconds(length)) { Selected = selected };
			track.Events.Add(trackEvent);
			return trackEvent;
		}

		[Fact]
		public void DefaultFormatFollowsFrameRateOrAnAudioOnlyProject()
		{
			AddVideoEvent(0, 5);
			// 23.976 and 24 fps pick the 24p template, 25 fps picks PAL DV, and 23, 29.97 and 50
			// fps fall to NTSC DV.
			Assert.Equal(Avi + "|" + Ntsc24p, Defaults(23.976));
			Assert.Equal(Avi + "|" + Ntsc24p, Defaults(24));
			Assert.Equal(Avi + "|NTSC DV", Defaults(23));
			Assert.Equal(Avi + "|NTSC DV", Defaults(29.97));
			Assert.Equal(Avi + "|PAL DV", Defaults(25));
			Assert.Equal(Avi + "|NTSC DV", Defaults(50));
			Vegas.Project.Video.FrameRate = 25;
			ProjectInfo kept = new ProjectInfo();
			// A ProjectInfo built at 25 fps keeps PAL DV after RefreshDefaults at 50 fps, because
			// the renderer it had chosen is unchanged.
			Assert.Equal("PAL DV", kept.DefaultTemplate.Name);
			Vegas.Project.Video.FrameRate = 50;
			kept.RefreshDefaults();
			Assert.Equal("PAL DV", kept.DefaultTemplate.Name);

			// With the only video track muted and an audio event present, the project counts as
			// audio only and Wave with PCM is chosen.
			Vegas.Project.Tracks[0].Mute = true;
			Track audio = Info.NewTrack(1, MediaType.Audio, "Music");
			audio.Events.Add(new AudioEvent(Seconds(0), Seconds(5)));
			Assert.Equal("Wave (Microsoft) (*.wav)|48,000 Hz, 16 Bit, Stereo, PCM", Defaults(25));
			Info.RefreshDefaults();
			// The muted video track is skipped, so the audio track is the first with events.
			Assert.Same(audio, Info.FirstTrackWithEvents);
			Vegas.Project.Tracks[0].Mute = false;
			Vegas.Project.Video.FrameRate = 50;
			// Here the renderer switches back from Wave to AVI, so the template is picked afresh,
			// and 50 fps gives NTSC DV.
			Info.RefreshDefaults();
			Assert.Equal("NTSC DV", Info.DefaultTemplate.Name);
			Vegas.Project.Tracks[0].Mute = true;
			Vegas.Renderers.RemoveAt(1);
			Info.RefreshDefaults();
			Assert.Equal(Avi + "|NTSC DV", Info.DefaultRenderer + "|" + Info.DefaultTemplate);
		}

		[Fact]
		public void ProjectInfoListsSelectionsTracksAndMediaAndFindsSelections()
		{
			AddVideoEvent(0, 40);
			Media clip = new Media(InFolder("clip.wav"));
			Info.NewTrack(1, MediaType.Audio, "Music");
			Project p = Vegas.Project;
			Vegas.SelectionStart = Seconds(5);
			Vegas.SelectionLength = Seconds(3);
			p.Regions.Add(new Region(Seconds(0), Seconds(10), "A"));
			p.Regions.Add(new Region(Seconds(12), Seconds(2), ""));
			p.Regions.Add(new Region(Seconds(30), Seconds(0), "Empty"));
			foreach (int s in new[] { 1, 2, 3, 4 })
				p.Markers.Add(new Marker(Seconds(s), s == 1 ? "in" : s == 3 ? "out" : ""));
			p.CDTracks.Add(new CDRegion(Seconds(0), Seconds(20), "T1"));
			p.CDIndices.Add(new CDMarker(Seconds(0), ""));
			p.CDIndices.Add(new CDMarker(Seconds(20), ""));
			p.CommandMarkers.Add(new CommandMarker(Seconds(0), new MarkerCommandType("URL"), "p1") { Comment = "note" });
			p.CommandMarkers.Add(new CommandMarker(Seconds(9), new MarkerCommandType("URL"), "p2"));

			// Order: project, time selection, regions (the unnamed region shows as its number 2,
			// and the zero-length one is left out), then markers paired one after another (1-2 and
			// 3-4, unnamed markers shown by number), the event, CD tracks, CD indices, and command
			// markers, which are labelled by Comment when set and otherwise by parameter.
			Assert.Equal("Entire Project|Time Selection|Region: A|Region: 2|Marker: [in] to [2]|Marker: [out] to [4]|Event: Sony Solid Color"
				+ "|CDRegion: T1|CDMarker: [1] to [2]|CommandMarker: [note] to [p2]", Texts(Info.Selections));
			Assert.Equal("Video Track 1: Video|Audio Track 2: Music", Texts(Info.Tracks));
			// The clip is listed although no event uses it.
			Assert.Equal("Sony Solid Color<Black>|" + clip.FilePath, Texts(Info.GetMedia()));
			Assert.Equal(VegasSelectionType.Region, Info.FindSelectionByName("A").Type);
			// A name built from two adjacent markers is found even though that pair, markers 2 and
			// 3, is not in the list; it starts at the 2 s marker.
			Assert.Equal(Seconds(2).Nanos, Info.FindSelectionByName("[2] to [out]").Start.Nanos);
			Assert.Equal(Seconds(3).Nanos, Info.FindSelectionByToString("Time Selection").Length.Nanos);
			// FindSelectionByToString needs the full display text, so "A" alone finds nothing,
			// while FindSelectionByName("A") finds the region.
			Assert.Null(Info.FindSelectionByToString("A"));
			Assert.Null(Info.FindSelectionByName("Nowhere"));
			Assert.True(Info.IsGroupingSupported);
		}

		[Fact]
		public void OpenProjectSkipsTheSameUnmodifiedProjectAndHandlesMissingFiles()
		{
			string path = SaveProject("film.veg", 40);
			Project saved = Vegas.Project;
			// Reopening the same unmodified file keeps the current Project object, and a missing
			// file returns false without replacing it.
			Assert.True(Info.OpenProject(path));
			Assert.Same(saved, Vegas.Project);
			Assert.False(Info.OpenProject(InFolder("missing.veg")));
			Assert.Same(saved, Vegas.Project);
			// After an edit, reopening loads the file again: a new object without the added marker
			// but with the two saved regions.
			saved.Markers.Add(new Marker(Seconds(1), "m"));
			Assert.True(Info.OpenProject(path));
			Assert.NotSame(saved, Vegas.Project);
			Assert.Empty(Vegas.Project.Markers);
			Assert.Equal(2, Vegas.Project.Regions.Count);
			Assert.NotNull(Info.FirstTrackWithEvents);

			// With the second argument true, a failed open leaves a new project with no path and
			// no tracks with events.
			Assert.False(Info.OpenProject(InFolder("missing.veg"), true));
			Assert.Null(Vegas.Project.FilePath);
			Assert.Null(Info.FirstTrackWithEvents);

			AddVideoEvent(0, 5);
			Vegas.SelectionLength = Seconds(2);
			// NewProject also clears the time selection.
			Info.NewProject();
			Assert.Empty(Vegas.Project.Tracks);
			Assert.Equal(0, Vegas.SelectionLength.Nanos);
			Media clip = VegasMedia.AddToMediaPool(InFolder("clip.avi"));
			Assert.True(Info.OpenProject(clip.FilePath));
		}

		[Fact]
		public void TimelineEditsFindSplitAndAddEvents()
		{
			// Index 0 inserts ahead of the existing tracks, so the audio track lists first; a null
			// name is stored as empty, and an Unknown media type gives no track.
			VideoTrack video = (VideoTrack)Info.NewTrack(0, MediaType.Video, null);
			AudioTrack audio = (AudioTrack)Info.NewTrack(0, MediaType.Audio, "Music");
			Assert.Null(Info.NewTrack(0, MediaType.Unknown, "x"));
			Assert.Equal("Music|", Texts(Vegas.Project.Tracks.Select(t => t.Name)));

			Media clip = new Media(InFolder("clip.avi"));
			// Adds one event on each track and returns the audio one. The take is named after the
			// file without its extension and starts 1 s into the media.
			TrackEvent last = Info.AddToTimeline(video, audio, clip, Seconds(5), Seconds(20), Seconds(1));
			TrackEvent first = video.Events[0];
			Assert.Same(audio, last.Track);
			Assert.Equal("clip", first.ActiveTake.Name);
			Assert.Equal(Seconds(1).Nanos, first.ActiveTake.Offset.Nanos);
			Assert.Equal("5-25 5-25", Spans(new[] { first, last }));
			TrackEvent sub = Info.AddToTimeline(video, audio, new Subclip(clip), Seconds(30), Seconds(5));
			Assert.Null(Info.AddToTimeline(video, null, new Media(InFolder("tone.wav")), Seconds(0), Seconds(5)));
			// Four events: the clip's pair plus the subclip's pair, so searching by media includes
			// its subclips.
			Assert.Equal(4, Info.FindEvents(clip).Count);
			Assert.Equal(new[] { last, sub }, Info.FindEvents(audio, clip.FilePath).Cast<TrackEvent>());
			Assert.Empty(Info.FindEvents(video, InFolder("none.avi")));

			first.Selected = last.Selected = true;
			// The audio event comes first because the audio track comes first in the project.
			Assert.Equal(new[] { last, first }, Info.GetSelectedEvents());

			Track cut = Info.NewTrack(2, MediaType.Video, "Cut");
			Put(cut, 5, 20, true);
			Put(cut, 12, 6, true);
			Put(cut, 15, 15, true);
			Put(cut, 0, 15, false);
			Put(cut, 0, 10, true);
			Put(cut, 20, 10, true);
			// For the 10-20 s range, each selected event that crosses an edge is split: 5-25
			// becomes 5-10, 10-20 and 20-25, and 15-30 becomes 15-20 and 20-30. The inner pieces
			// and 12-18 are returned. The unselected 0-15 event is left alone, and 0-10 and 20-30
			// only touch the range, so they are untouched.
			Assert.Equal("10-20 12-18 15-20", Spans(Info.FindEvents(cut, Seconds(10), Seconds(10), true)));
			// Split-off pieces are appended in order: 10-20 and 20-25 from the first event, then
			// 20-30 from the third.
			Assert.Equal("5-10 12-18 15-20 0-15 0-10 20-30 10-20 20-25 20-30", Spans(cut.Events));
			// With false, the unselected 0-15 event is split as well as 0-10, each giving a 0-5
			// piece.
			Assert.Equal("0-5 0-5", Spans(Info.FindEvents(cut, Seconds(0), Seconds(5), false)));

			Assert.Equal("a_b_c_d_e_.avi", ProjectInfo.ReplaceInvalidFileChars("a:b*c?d/e\\.avi"));
			Assert.Equal("a-b", ProjectInfo.ReplaceInvalidFileChars("a:b", '-'));
			// The three checks fit the amplitude ratio 10^(dB/20): 0 dB gives 1, 20 dB gives 10
			// and -6 dB gives about 0.501.
			Assert.Equal(1, ProjectInfo.DbToLevel(0));
			Assert.Equal(10, ProjectInfo.DbToLevel(20), 9);
			Assert.Equal(0.501, ProjectInfo.DbToLevel(-6), 3);
		}

		[Fact]
		public void MarkersAreCreatedFoundAndDeletedForEachType()
		{
			Project p = Vegas.Project;
			// Indexing by (int)type needs the MarkerType values to count from 0 in this list's
			// order.
			Markers[] lists = { p.Markers, p.Regions, p.CDIndices, p.CDTracks, p.CommandMarkers };
			foreach (MarkerType type in Enum.GetValues(typeof(MarkerType)))
			{
				Marker a = VegasMarkers.CreateMarker(type, Seconds(5), "A");
				Marker b = VegasMarkers.CreateMarker(type, Seconds(1), "B");
				Marker c = VegasMarkers.CreateMarker(type, Seconds(9), "C");
				// Created out of order, the markers are kept sorted by position: B at 1 s, A at 5
				// s, C at 9 s.
				Assert.Equal(new[] { b, a, c }, lists[(int)type]);
				if (a is Region)
					Assert.Equal(Seconds(1).Nanos, ((Region)a).Length.Nanos);
				Assert.Same(a, VegasMarkers.FindMarker(type, "A"));
				Assert.Null(VegasMarkers.FindMarker(type, "Z"));
				Assert.Same(c, VegasMarkers.FindMarker(type, Seconds(9)));
				Assert.Null(VegasMarkers.FindMarker(type, Seconds(2)));
				// Deletion works by position, by object and, below, by name.
				VegasMarkers.DeleteMarker(type, Seconds(1));
				VegasMarkers.DeleteMarker(type, c);
				Assert.Equal(new[] { a }, lists[(int)type]);
				Marker d = VegasMarkers.CreateMarker(type, Seconds(2), "D");
				VegasMarkers.DeleteMarker(type, "A");
				Assert.Equal(new[] { d }, lists[(int)type]);
				VegasMarkers.RemoveAllMarkers(type);
				Assert.Empty(lists[(int)type]);
			}
		}

		[Fact]
		public void MediaIsAddedSelectedListedAndRemoved()
		{
			string file = InFolder("clip.avi");
			// The file exists on disk so that RemoveMedia with true can be seen deleting it.
			File.WriteAllText(file, "");
			Media clip = VegasMedia.AddToMediaPool(file);
			// Adding the same path again returns the existing Media.
			Assert.Same(clip, VegasMedia.AddToMediaPool(file));
			Media red = VegasMedia.AddToMediaPool("Sony Solid Color", "Red");
			Assert.Equal("Sony Solid Color<Red>", red.FilePath);
			Assert.Null(VegasMedia.AddToMediaPool("No Such Generator", "Red"));
			Media lost = VegasMedia.AddToMediaPool(InFolder("lost.avi"));
			Media part = new Subclip(clip);
			// With true, only files missing on disk are listed (lost.avi is never written). With
			// false, every file medium is listed, but not the generated colour or the subclip.
			Assert.Equal(new[] { lost }, VegasMedia.GetMediaFiles(true));
			Assert.Equal(new[] { clip, lost }, VegasMedia.GetMediaFiles(false));

			VideoTrack video = (VideoTrack)Info.NewTrack(0, MediaType.Video, "V");
			Assert.Null(VegasMedia.GetFirstMedia(video));
			TrackEvent a = AddVideoEvent(0, 5);
			TrackEvent b = Info.AddToTimeline(video, null, clip, Seconds(5), Seconds(5));
			TrackEvent c = Info.AddToTimeline(video, null, part, Seconds(10), Seconds(5));
			Assert.Equal("Sony Solid Color<Black>", VegasMedia.GetFirstMedia(video).FilePath);
			a.Selected = true;
			// Selecting by media also takes in the subclip's event and clears the earlier
			// selection of the generator event.
			VegasMedia.SelectEventsWithMedia(clip);
			Assert.Equal(new[] { b, c }, Info.GetSelectedEvents());

			// Media that no event uses, the red colour and the lost file, are removed and become
			// invalid.
			VegasMedia.RemoveUnusedMedia();
			Assert.False(red.IsValid() || lost.IsValid());
			// With true, the file is deleted and the clip's events, including the subclip's, leave
			// the track.
			VegasMedia.RemoveMedia(clip, true);
			Assert.False(File.Exists(file));
			Assert.False(clip.IsValid());
			Assert.Equal(new[] { a }, video.Events);
			// An event with no take gives no first media.
			Assert.Null(VegasMedia.GetFirstMedia(Put(Info.NewTrack(1, MediaType.Video, "W"), 0, 1, false).Track));
		}

		[Fact]
		public void RemoveMediaAlsoRemovesItsSubclips()
		{
			VideoTrack video = (VideoTrack)Info.NewTrack(0, MediaType.Video, "V");
			Media clip = new Media(InFolder("clip.avi"));
			Media part = new Subclip(clip);
			Info.AddToTimeline(video, null, clip, Seconds(0), Seconds(5));
			Info.AddToTimeline(video, null, part, Seconds(5), Seconds(5));
			VegasMedia.RemoveMedia(clip, false);
			Assert.Empty(video.Events);
			Assert.False(part.IsValid());
		}

		/// <summary>
		/// A track with an Unknown media type, used to reach the "Unknown Track" label.
		/// </summary>
		private class OtherTrack : Track
		{
			public OtherTrack() : base(0, "Other", MediaType.Unknown) { }
		}

		[Fact]
		public void TracksPlugInsAndTextsServeScripts()
		{
			Track video = Info.NewTrack(0, MediaType.Video, "Pictures");
			Track audio = Info.NewTrack(1, MediaType.Audio, "Sound");
			Assert.Equal("Video Track 1: Pictures|Audio Track 2: Sound|Unknown Track",
				Texts(new[] { video, audio, new OtherTrack() }.Select(t => new VegasTrack(t))));
			TrackEvent a = Put(video, 0, 5, false);
			a.Name = "Intro";
			Media beach = new Media(InFolder("beach.avi"));
			TrackEvent b = Info.AddToTimeline((VideoTrack)video, null, beach, Seconds(5), Seconds(3));
			Assert.Same(a, VegasTrack.FindEvent(video, "Intro"));
			// Name lookup also matches an untitled event by its take name, the file name without
			// extension.
			Assert.Same(b, VegasTrack.FindEvent(video, "beach"));
			Assert.Null(VegasTrack.FindEvent(video, "none"));
			Assert.Same(b, VegasTrack.FindEvent(video, Seconds(5), Seconds(3)));
			// Start and length must both match, so a 2 s length misses the 3 s event.
			Assert.Null(VegasTrack.FindEvent(video, Seconds(5), Seconds(2)));
			Assert.Equal(new[] { a, b }, VegasTrack.FindEvents(video).Cast<TrackEvent>());
			// The event without a take shows as "(None)".
			Assert.Equal("Event: (None)|Event: beach", Texts(Info.GetSelections(SelectionOptions.Events)));
			Assert.Equal("TimeSelection: Clip", new VegasSelection(Seconds(1), Seconds(2), "Clip").ToString());
			Assert.Equal(beach.FilePath, Texts(Info.GetMedia()));
			VegasTrack.DeleteEvents(video);
			Assert.Empty(video.Events);

			// Only plug-ins directly under the node are listed, so the Color folder and its Sepia
			// are left out; FindPlugIn below searches subfolders too.
			Assert.Equal("Blur|Brightness and Contrast", Texts(VegasPlugInNode.GetPlugIns(Vegas.VideoFX)));
			Assert.Equal("Sepia", VegasPlugInNode.FindPlugIn("Sepia", Vegas.VideoFX).Name);
			Assert.Same(Vegas.Transitions.GetChildByName("Push"), VegasPlugInNode.FindPlugIn("Push", Vegas.Transitions));
			Assert.Null(VegasPlugInNode.FindPlugIn("Sepia", Vegas.AudioFX));
			Assert.Equal(new[] { "Soft", "Hard" }, new VegasPlugInNode(VegasPlugInNode.FindPlugIn("Wipe", Vegas.Transitions)).GetPresets());
			Assert.Equal("Stereo DVD|5.1 Surround DVD", Texts(Info.GetTemplates(Info.FindRenderer("Dolby Digital AC-3 (*.ac3)"))));
			// A null renderer gives an empty list.
			Assert.Empty(Info.GetTemplates(null));
		}

		[Fact]
		public void TimecodeArithmeticFramesAndRulerText()
		{
			Vegas.Project.Video.FrameRate = 25;
			VegasTimecode a = new VegasTimecode(Seconds(1.5)), b = new VegasTimecode(VegasTimecode.FromMilliseconds(250));
			// Ticks of 100 ns: 1.5 s + 0.25 s = 17,500,000 and 1.5 s - 0.25 s = 12,500,000.
			Assert.Equal(17500000, (a + b).Nanos);
			Assert.Equal(12500000, (a - b).Nanos);
			Assert.Equal(2500, VegasTimecode.FromMilliseconds(0.25).Nanos);
			Assert.True(a == Seconds(1.5) && Seconds(1.5) == a && a != b && Seconds(1) != a && a != (Timecode)null);
			Assert.True(a.Equals(Seconds(1.5)) && !a.Equals(b));
			Assert.Equal(a.GetHashCode(), new VegasTimecode(Seconds(1.5)).GetHashCode());
			// At 25 fps a frame is 400,000 ticks, and 0.5 s is 12.5 frames. Adding one frame lands
			// on whole frame 13 (5,200,000), not on 0.5 s + 0.04 s.
			Assert.Equal(5200000, new VegasTimecode(Seconds(0.5)).AddFrames(1).Nanos);
			// Quantizing rounds to the nearest frame: 12.25 frames gives 12 (4,800,000), and 12.5
			// and 12.75 frames give 13 (5,200,000).
			Assert.Equal(4800000, VegasTimecode.Quantize(Timecode.FromNanos(4900000)).Nanos);
			Assert.Equal(5200000, VegasTimecode.Quantize(Seconds(0.5)).Nanos);
			Assert.Equal(5200000, VegasTimecode.Quantize(Timecode.FromNanos(5100000)).Nanos);
			VegasTimecode q = new VegasTimecode(Timecode.FromNanos(4900000));
			q.QuantizeToFrames();
			Assert.Equal(4800000, q.Nanos);

			TypeConverter converter = TypeDescriptor.GetConverter(typeof(VegasTimecode));
			// The converter formats and parses in the project's current ruler format: 1.5 s shows
			// as "1.500", and in samples at 48000 per second as 72000, while "24000" samples parse
			// to 0.5 s.
			Assert.Equal("1.500", converter.ConvertToString(a));
			Assert.Equal(123450000, ((Timecode)converter.ConvertFromString("12.345")).Nanos);
			Vegas.Project.Ruler.Format = RulerFormat.Audio_Samples;
			Assert.Equal("72000", converter.ConvertToString(a));
			Assert.Equal(5000000, ((Timecode)converter.ConvertFromString("24000")).Nanos);
		}
	}
}
