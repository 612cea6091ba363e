/*
 * Reads the value that follows the quoted flashvars.config key in the downloaded page.
 * ResolveVideoURL2 URL-decodes that value and returns it as the address. ResolveVideoURL uses the
 * raw value only to derive a title.
 */
using System;
using MyDownloader.Core;
using System.Web;

namespace MyDownloader.Extension.Video.Impl
{
    public class TooShockingVideoDownloader : BaseVideoDownloader
    {
        public const String SiteName = "TooShocking";
        /// <summary>
        /// Matches a host containing the site name in any case with a letter-only top-level label,
        /// followed by at least three non-empty path segments.
        /// </summary>
        public const String UrlPattern = @"(?:[^/]*[Tt][Oo][Oo][Ss][Hh][Oo][Cc][Kk][Ii][Nn][Gg]\.[a-zA-Z]+/[^/]+/[^/]+/[^/]+)";

        public TooShockingVideoDownloader() { }

        public override string GetSiteName()
        {
            return "TooShocking";
        }

        public override bool OldType()
        {
            return true;
        }
        public override ResourceLocation ResolveVideoURL2(string url, string pageData, string cookies)
        {
            ResourceLocation tmpRet = new ResourceLocation();
            if (pageData.Length > 0)
            {
                url = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "\"flashvars.config\":\"");
                if (url == null || url.Length <= 0)
                    return (null);
                // The value is decoded only in this method, so an encoded %2F becomes / here but
                // stays encoded in the url that ResolveVideoURL passes to do_getTitle.
                url = HttpUtility.UrlDecode(url);
                tmpRet.URL = url;
                return tmpRet;
            }
            return (null);
        }

        public override ResourceLocation ResolveVideoURL(string url, string pageData, out String videoTitle, string cookies)
        {
            videoTitle = String.Empty;
            ResourceLocation tmpRet = new ResourceLocation();
            if (pageData.Length > 0)
            {
                url = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "\"flashvars.config\":\"");
                // Runs before the empty check, so do_getTitle can be called with null.
                videoTitle = VG.LargeScreenFinder.do_getTitle(url, pageData);
                if (url == null || url.Length <= 0)
                    return (null);
                tmpRet.URL = url;
                return null;
            }
            return (null);
        }
    }
}
