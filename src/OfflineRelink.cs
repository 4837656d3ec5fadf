using System.IO;
using Sony.Vegas;
using QuanoDor.Controls;
using QuanoDor.Controls.Diags;
using QuanoDor.Controls.IO;

namespace QuanoDor.SoltaDor
{
	/// <summary>
	/// Finds offline media files again by name and relinks the project to them.
	/// </summary>
	public class OfflineRelink : IStop
	{
		private bool stop = false;

		/// <summary>
		/// True when the current project has offline file media.
		/// </summary>
		public static bool HasOfflineMedia
		{
			get { return VegasMedia.GetMediaFiles(true).Length > 0; }
		}

		/// <summary>
		/// The folder of the current project's file.
		/// </summary>
		public string[] SearchPaths
		{
			get { return new string[] { Path.GetDirectoryName(VegasInfo.Vegas.Project.FilePath) }; }
		}

		/// <summary>
		/// Each offline media is replaced by the first file of the same name found under the paths.
		/// Stop ends the search before the next media.
		/// </summary>
		public void ResolveAllOfflineMedia(string[] paths, bool searchSubfolders)
		{
			foreach(Media media in VegasMedia.GetMediaFiles(true))
			{
				if(stop)
					return;

				string fileName = Path.GetFileName(media.FilePath);
				foreach(string path in paths)
				{
					string[] found = FileUtilities.FindAllFileMatch(path, fileName, searchSubfolders);
					if(found.Length > 0)
					{
						Tracer.WriteLine("Relinked " + media.FilePath + " to " + found[0]);
						media.ReplaceWith(new Media(found[0]));
						break;
					}
				}
			}
		}

		public void Stop()
		{
			stop = true;
		}
	}
}
