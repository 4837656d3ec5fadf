using System;
using System.IO;

namespace QuanoDor.Controls.IO
{
	/// <summary>
	/// File search helpers.
	/// </summary>
	public class FileUtilities
	{
		#region Methods
		/// <summary>
		/// The full paths of the files in the directory that match the pattern, sorted by path.
		/// A missing directory gives an empty array.
		/// </summary>
		/// <param name="directory">The folder to search.</param>
		/// <param name="pattern">A file name pattern such as *.veg.</param>
		/// <param name="searchSubfolders">True to search the subfolders too.</param>
		public static string[] FindAllFileMatch(string directory, string pattern, bool searchSubfolders)
		{
			if(!Directory.Exists(directory))
			{
				return new string[0];
			}

			SearchOption option = searchSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
			string[] files = Directory.GetFiles(Path.GetFullPath(directory), pattern, option);
			Array.Sort(files, StringComparer.Ordinal);
			return files;
		}
		#endregion
	}
}
