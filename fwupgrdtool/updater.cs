using System;

namespace fwupgrdtool
{
	/// <summary>
	/// Body of the worker thread that the window's Start runs the upgrade on.
	/// </summary>
	public class updater
	{
		/// <summary>
		/// the upgrade step; steps is the progress to start from
		/// </summary>
		public delegate bool UpdateHandler(int steps);

		/// <summary>
		/// raised on the worker thread to run the upgrade
		/// </summary>
		public event UpdateHandler Update;

		/// <summary>
		/// thread start: runs the upgrade
		/// </summary>
		public void updaterThread()
		{
			if (Update != null)
			{
				Update(0);
			}
		}
	}
}
