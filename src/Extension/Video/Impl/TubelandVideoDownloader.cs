/*
 * Builds an address from a player playlist in the downloaded page. The file entry is URL-decoded
 * and joined to the media type with a fixed separator. ResolveVideoURL2 requires both parts.
 * ResolveVideoURL accepts a missing type and then uses the address to derive a title.
 */
using System;
using MyDownloader.Core;
using System.Web;

namespace MyDownloader.Extension.Video.Impl
{
    public class TubelandVideoDownloader : BaseVideoDownloader
    {
        public const String SiteName = "TubeLand";
        /// <summary>
        /// Matches a host containing the site name in any case, followed somewhere in the path by
        /// "videos/play".
        /// </summary>
        public const String UrlPattern = @"(?:[^/]*[Tt][Uu][Bb][Ee][Ll][Aa][Nn][Dd]\.[a-zA-Z]+/.*?videos/play)";

        public TubelandVideoDownloader() { }

        public override string GetSiteName()
        {
            return "TubeLand";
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
                url = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "playlist: [{file: '");
                if (url == null || url.Length <= 0)
                    return (null);
                url = HttpUtility.UrlDecode(url);
                // The type marker is searched across the whole page, so its first occurrence
                // anywhere is used, even if it is not next to the file entry.
                String tmpType = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "type: '");
                if (tmpType == null || tmpType.Length <= 0)
                    return (null);
                // Joins the two values with the literal SPLITFROMHERE, so a.flv plus mp4 becomes
                // a.flvSPLITFROMHEREmp4; splitting on that text recovers both parts.
                url = url + "SPLITFROMHERE" + tmpType;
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
                url = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "playlist: [{file: '");
                // Unlike ResolveVideoURL2, a missing type does not fail here: the decoded address
                // is kept without the suffix.
                if (url != null && url.Length > 0)
                {
                    url = HttpUtility.UrlDecode(url);
                    String tmpType = VG.LargeScreenFinder.do_findLargeScreenModern(pageData, "type: '");
                    if (tmpType != null && tmpType.Length > 0)
                    {
                        url = url + "SPLITFROMHERE" + tmpType;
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
