/*
 * Wraps a Vegas Media object so it displays as its file path, and adds static helpers for the
 * current project's media pool. These helpers can remove unused media, or remove one media item
 * together with its timeline events and subclips and optionally its file. They can also select the
 * events that use a media item, find or create media for a file or a generator preset, and list
 * file-based media. RemoveMedia calls RemoveMediaEvents first, so events using the media are
 * removed before its pool entry.
 */
using System.Collections;
using Sony.Vegas;
using QuanoDor.Controls.Diags;

namespace QuanoDor.SoltaDor
{
	public class VegasMedia
	{
		//
		//	Construction
		//
		private Media media;
		public Media Media { get { return media; } }

		public VegasMedia(Media media)
		{
			this.media = media;
		}

		public override string ToString()
		{
			return media.FilePath;
		}

		public static void RemoveUnusedMedia()
		{
			VegasInfo.Vegas.Project.MediaPool.RemoveUnusedMedia();
			VegasInfo.Vegas.UpdateUI();
		}

		public void ReplaceWith(Media media)
		{
			this.media.ReplaceWith(media);
		}

		public static void RemoveMedia(Media media, bool deleteFile)
		{
			RemoveMediaEvents(media);

			if(media.UseCount > 0)
			{
				// Subclips are gathered into a separate list and removed afterwards, so the media
				// pool is not changed while it is being enumerated.
				ArrayList list = new ArrayList();

				foreach(Media tempMedia in VegasInfo.Vegas.Project.MediaPool)
					if(tempMedia is Subclip && ((Subclip)tempMedia).ParentMedia.FilePath.Equals(media.FilePath))
						list.Add(tempMedia);
				
				foreach(Media tempMedia in list)
					VegasInfo.Vegas.Project.MediaPool.Remove(tempMedia.KeyString);
			}

			Tracer.WriteLine("Media: " + media.FilePath + " Use Count: " + media.UseCount);
					
			// A file is deleted from disk only for media that is neither generated nor a subclip
			// and whose path exists.
			if(deleteFile && ! media.IsGenerated() && ! media.IsSubclip() && System.IO.File.Exists(media.FilePath))
				System.IO.File.Delete(media.FilePath);

			VegasInfo.Vegas.Project.MediaPool.Remove(media.KeyString);
		}

		public static void RemoveMediaEvents(Media media)
		{
			if(media.UseCount > 0)
			{
				ArrayList list = VegasInfo.ProjectInfo.FindEvents(media);

				foreach(TrackEvent  trackEvent in list)
					trackEvent.Track.Events.Remove(trackEvent);
			}

			VegasInfo.Vegas.UpdateUI();
		}

		public static void SelectEventsWithMedia(Media media)
		{
			// All currently selected events are deselected first, so afterwards the selection
			// holds exactly the events that use the media.
			TrackEvent[] selectedEvents = VegasInfo.ProjectInfo.GetSelectedEvents();

			foreach(TrackEvent tempTrackEvent in selectedEvents)
				tempTrackEvent.Selected = false;

			ArrayList list = VegasInfo.ProjectInfo.FindEvents(media);

			foreach(TrackEvent tempTrackEvent in list)
				tempTrackEvent.Selected = true;
		}
		
		public static Media AddToMediaPool(string mediaFile)
		{
			// An existing pool entry for the same file is reused, so a new Media is created only
			// when Find returns null.
			Media media = VegasInfo.Vegas.Project.MediaPool.Find(mediaFile);
			if(media == null)
				media = new Media(mediaFile);

			return media;
		}
		
		public static Media AddToMediaPool(string generatorName, string preset)
		{
			PlugInNode generator = VegasInfo.Vegas.Generators.GetChildByName(generatorName);
			// An unknown generator name gives null rather than an exception.
			if(generator != null)
				return AddToMediaPool(generator,preset);
			
			return null;
		}

		public static Media AddToMediaPool(PlugInNode generator,string preset)
		{
			return new Media(generator,preset);
		}

		public static Media GetFirstMedia(Track track)
		{
			// Only the first event is checked. The result is null when the track has no events or
			// when that event has no active take.
			if(track.Events.Count > 0)
			{
				TrackEvent trackEvent = (TrackEvent)track.Events[0];

				if(trackEvent.ActiveTake == null)
					return null;

				return trackEvent.ActiveTake.Media;
			}

			return null;
		}

		public static Media[] GetMediaFiles(bool offline)
		{
			ArrayList list = new ArrayList();

			foreach(Media media in VegasInfo.Vegas.Project.MediaPool)
				if(media.IsValid() && ! media.IsGenerated() && ! media.IsSubclip())
					if(! offline || media.IsOffline())
						list.Add(media);

			return (Media[])list.ToArray(typeof(Media));
		}
	}
}
