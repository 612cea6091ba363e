/*
 * Resolves a video's stream address from the page HTML that the caller has already downloaded.
 * ResolveVideoURL2 pulls the inline info object from the page and URL-decodes it. It then looks up
 * three stream keys from highest to lowest quality and unescapes the JSON slashes of the first key
 * that is found. ResolveVideoURL looks up a different marker and derives a title from it. Both
 * methods return null when the page data is empty or a required lookup comes back empty.
 */
using System;
using MyDownloader.Core;
using System.Web;

namespace MyDownloader.Extension.Video.Impl
{
    public class DailyMotionVideoDownloader : BaseVideoDownloader
    {
        public const String SiteName = "Dailymotion";
        /// <summary>
        /// Matches a host containing the site name in any letter case, followed by one letter-only
        /// top-level label, then captures "video/" plus an alphanumeric id.
        /// </summary>
        public const String UrlPattern = @"(?:[^/]*[Dd][Aa][Ii][Ll][Yy][Mm][Oo][Tt][Ii][Oo][Nn]\.[a-zA-Z]+/)([Vv][Ii][Dd][Ee][Oo]/[a-zA-Z0-9]+)";

        public DailyMotionVideoDownloader() { }

        public override string GetSiteName()
        {
            return "Dailymotion";
        }

        public override bool OldType()
        {
            return true;
        }
        public override ResourceLocation ResolveVideoURL2(string url, string pageData, string cookies)
        {
            ResourceLocation tmpRet = new ResourceLocation();
            // Empty page data yields null without any lookup, because this class never fetches the
            // page itself.
            if (pageData.Length > 0)
            {
                url = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "var info  = {");
                if (url == null || url.Length <= 0)
                    return (null);
                // Decoding happens before the key lookups, so the quoted key markers are searched
                // in the decoded text, not the encoded one.
                url = HttpUtility.UrlDecode(url);
                // Quality fallback: the hd1080 key is tried first, then hd, then hq. A page with
                // only the hq key still resolves, and a page with none of the three returns null.
                String tmp = VG.LargeScreenFinder.do_findLargeScreenModern(url, "\"stream_h264_hd1080_url\":\"");
                if (tmp == null || tmp.Length <= 0)
                {
                    tmp = VG.LargeScreenFinder.do_findLargeScreenModern(url, "\"stream_h264_hd_url\":\"");
                }
                if (tmp == null || tmp.Length <= 0)
                {
                    tmp = VG.LargeScreenFinder.do_findLargeScreenModern(url, "\"stream_h264_hq_url\":\"");
                }
                if (tmp == null || tmp.Length <= 0)
                    return (null);
                url = tmp.Replace(@"\/", "/");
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
                url = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "\"sd\": \"");
                // The title is requested before the empty check, so do_getTitle can receive a null
                // or empty url.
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
