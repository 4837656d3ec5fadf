namespace QuanoDor.Controls.IO
{
	/// <summary>
	/// Helpers for paths that hold wild cards.
	/// </summary>
	public class WildCardPath
	{
		#region Constants
		private static readonly char[] WildCards = new char[] { '*', '?' };
		#endregion

		#region Methods
		/// <summary>
		/// True when the path holds a * or a ?.
		/// </summary>
		/// <param name="path">The path to test.</param>
		public static bool HasWildCard(string path)
		{
			return path.IndexOfAny(WildCards) >= 0;
		}
		#endregion
	}
}
