/*
 * Takes the address from the first single-quoted source tag in the downloaded page.
 * ResolveVideoURL2 wraps that address in a ResourceLocation, while ResolveVideoURL uses it
 * together with the page to derive a title.
 */
using System;
using MyDownloader.Core;
using System.Web;

namespace MyDownloader.Extension.Video.Impl
{
    public class RoflVideoDownloader : BaseVideoDownloader
    {
        public const String SiteName = "rofl";
        /// <summary>
        /// Matches a host containing the site name in any case, then a path that contains "clip/"
        /// followed by one non-empty segment.
        /// </summary>
        public const String UrlPattern = @"(?:[^/]*[Rr][Oo][Ff][Ll]\.[a-zA-Z0-9]+/.*?clip/[^/]+)";

        public RoflVideoDownloader() { }

        public override string GetSiteName()
        {
            return "Rofl";
        }

        public override bool OldType()
        {
            return true;
        }
        public override ResourceLocation ResolveVideoURL2(string url, string pageData, string cookies)
        {
            ResourceLocation tmpRet = new ResourceLocation();
            // Empty page data returns null; the page is never fetched here, so the caller must
            // supply it.
            if (pageData.Length > 0)
            {
                // A source tag quoted with double quotes does not match this marker, and the
                // result is null.
                url = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "<source src='");
                if (url == null || url.Length <= 0)
                    return (null);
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
                url = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "<source src='");
                // The title lookup runs before the empty check, so it may receive a null url.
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
