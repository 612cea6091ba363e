/*
 * Keeps an ordered list of site handlers and picks one for a page address. Each handler pairs a
 * display name, a regular expression and the downloader type to create. The constructor fills the
 * list once. GetHandlerByURL tries the patterns in the order they were added and returns the first
 * that matches, so the order of the Add calls decides which handler wins when two patterns match.
 * Callers create an instance of the returned Type themselves.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MyDownloader.Extension.Video.Impl;

namespace MyDownloader.Extension.Video
{
    /// <summary>
    /// The registry of the site handlers.
    /// </summary>
    public class VideoDownloadExtension
    {
        #region Fields

        private readonly List<VideoDownloadHandler> handlers = new List<VideoDownloadHandler>();

        #endregion

        #region Constructors

        public VideoDownloadExtension()
        {
            handlers.Add(new VideoDownloadHandler(DailyMotionVideoDownloader.SiteName, DailyMotionVideoDownloader.UrlPattern, typeof(DailyMotionVideoDownloader)));
            handlers.Add(new VideoDownloadHandler(Movie2kVideoDownloader.SiteName, Movie2kVideoDownloader.UrlPattern, typeof(Movie2kVideoDownloader)));
            handlers.Add(new VideoDownloadHandler(RoflVideoDownloader.SiteName, RoflVideoDownloader.UrlPattern, typeof(RoflVideoDownloader)));
            handlers.Add(new VideoDownloadHandler(TooShockingVideoDownloader.SiteName, TooShockingVideoDownloader.UrlPattern, typeof(TooShockingVideoDownloader)));
            handlers.Add(new VideoDownloadHandler(TubelandVideoDownloader.SiteName, TubelandVideoDownloader.UrlPattern, typeof(TubelandVideoDownloader)));
            // UniversalVideoDownloader is added last, so it is only reached when none of the
            // site-specific patterns above it match.
            handlers.Add(new VideoDownloadHandler(UniversalVideoDownloader.SiteName, UniversalVideoDownloader.UrlPattern, typeof(UniversalVideoDownloader)));
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the first handler whose pattern matches anywhere in url, or null.
        /// </summary>
        public VideoDownloadHandler GetHandlerByURL(string url)
        {
            foreach (var handler in handlers)
            {
                // Regex.IsMatch searches anywhere in url unless the pattern anchors itself. A null
                // url throws ArgumentNullException, and an invalid UrlRule throws
                // ArgumentException only here, at lookup time.
                if (Regex.IsMatch(url, handler.UrlRule))
                {
                    return handler;
                }
            }
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Plain holder with public, mutable fields; the constructor does not check the pattern or that
    /// Type can be created.
    /// </summary>
    public class VideoDownloadHandler
    {
        #region Public Fields

        public string Name;
        public string UrlRule;
        public Type Type;

        #endregion

        #region Constructors

        public VideoDownloadHandler(string name, string urlRule, Type type)
        {
            Name = name;
            UrlRule = urlRule;
            Type = type;
        }

        #endregion
    }
}
