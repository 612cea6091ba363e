namespace MyDownloader.Core
{
    public class Downloader
    {
        #region Public Fields

        /// <summary>
        /// Set to stop UseIE.GetFlvLink waiting for the helper.
        /// </summary>
        public bool AbortMainThread;

        #endregion
    }

    public enum DownloaderState
    {
    }
}
