using System;
using MyDownloader.Core;

namespace MyDownloader.Extension.Video
{
    /// <summary>
    /// Base of the site handlers. UseIE.GetFlvLink creates them with Activator.CreateInstance.
    /// </summary>
    public abstract class BaseVideoDownloader
    {
        public BaseVideoDownloader() { }

        public abstract String GetSiteName();

        public abstract bool OldType();

        /// <summary>
        /// Returns the direct video link found in pageData, or null.
        /// </summary>
        public abstract ResourceLocation ResolveVideoURL2(string url, string pageData, string cookies);

        /// <summary>
        /// Works out the video's title from the page.
        /// </summary>
        public abstract ResourceLocation ResolveVideoURL(string url, string pageData, out String videoTitle, string cookies);
    }
}
