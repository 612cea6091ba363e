/*
 * Follows an embedded player frame in two steps. First it reads the iframe address inside the
 * share div of the page, trying single-quoted and then double-quoted src. It then downloads that
 * frame page with the caller's cookies and takes the address that follows the "default" source
 * marker. ResolveVideoURL2 returns null at any empty step. ResolveVideoURL keeps whatever url it
 * reached and derives the title from it.
 */
using System;
using MyDownloader.Core;
using System.Web;

namespace MyDownloader.Extension.Video.Impl
{
    public class Movie2kVideoDownloader : BaseVideoDownloader
    {
        public const String SiteName = "movie2k";
        /// <summary>
        /// Matches a host containing the site name in any case with an alphanumeric top-level
        /// label, then a path that contains "movie" and later "htm", both matched lazily.
        /// </summary>
        public const String UrlPattern = @"(?:[^/]*[Mm][Oo][Vv][Ii][Ee]2[Kk]\.[a-zA-Z0-9]+/.*?movie.*?htm)";

        public Movie2kVideoDownloader() { }

        public override string GetSiteName()
        {
            return "Movie2k";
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
                // The src attribute can be quoted either way, so the double-quoted marker is
                // searched only when the single-quoted one found nothing.
                url = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "<div class=\"mvshare\"><iframe src='");
                if (url == null || url.Length <= 0)
                {
                    url = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "<div class=\"mvshare\"><iframe src=\"");
                }
                if (url == null || url.Length <= 0)
                    return (null);
                // This is a second network request: the frame page is downloaded with the same
                // cookies the caller supplied, and true is passed through as the third argument.
                String videoPage = Core.UseIE.Program.GetWebsite(url, cookies, true);
                if (videoPage == null || videoPage.Length <= 0)
                    return (null);
                // In the frame page only the single-quoted form of the default marker is searched.
                url = VG.LargeScreenFinder.do_findLargeScreenModern(videoPage, "\"default\" src='");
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
                url = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "<div class=\"mvshare\"><iframe src='");
                if (url == null || url.Length <= 0)
                {
                    url = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "<div class=\"mvshare\"><iframe src=\"");
                }
                // If a step fails, url keeps its last value. For example, when an iframe is found
                // but its page comes back empty, the iframe address itself reaches the title
                // lookup and passes the final check.
                if (url != null && url.Length > 0)
                {
                    String videoPage = Core.UseIE.Program.GetWebsite(url, cookies, true);
                    if (videoPage != null && videoPage.Length > 0)
                    {
                        url = VG.LargeScreenFinder.do_findLargeScreenModern(videoPage, "\"default\" src='");
                    }
                }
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
