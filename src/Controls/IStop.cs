namespace QuanoDor.Controls
{
	/// <summary>
	/// Something that runs until it is asked to stop.
	/// </summary>
	public interface IStop
	{
		/// <summary>
		/// Asks the work in progress to stop.
		/// </summary>
		void Stop();
	}
}
