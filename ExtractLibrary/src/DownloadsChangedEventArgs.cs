using System;

namespace ExtractLibrary
{
	/// <summary>
	/// Carries the DownloadsLeft value that was just set.
	/// </summary>
	public class DownloadsChangedEventArgs : EventArgs
    {
        public int DownloadsLeft { get; }

        public DownloadsChangedEventArgs(int downloadsLeft)
        {
            DownloadsLeft = downloadsLeft;
        }
    }
}
