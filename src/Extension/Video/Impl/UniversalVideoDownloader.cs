/*
 * Fallback handler that resolves no stream address and only produces a title. ResolveVideoURL2
 * always returns null. ResolveVideoURL tries three title sources in order: a title built from the
 * path of a wallpaper-site URL, then the page's title element, then the host name plus " Link
 * Video". Each later source is used only while the title is still empty.
 */
using System;

using System.Diagnostics;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using MyDownloader.Core;

namespace MyDownloader.Extension.Video.Impl
{
    public class UniversalVideoDownloader : BaseVideoDownloader
    {
        public const String SiteName = "Universal";
        /// <summary>
        /// Captures the first path segment after the domain, which must start with a word
        /// character. The bracket class also admits hyphens and the literal "|".
        /// </summary>
        public const String UrlPattern = @"(?:[Bb][Rr][Ee][Aa][Kk]\.[Cc][Oo][Mm]/)(\w[\w|-]*)";

        public UniversalVideoDownloader() { }

        public override String GetSiteName()
        {
            return "Universal";
        }

        public override bool OldType()
        {
            return false;
        }
        public override ResourceLocation ResolveVideoURL2(String url, string pageData, string cookies)
        {
            return (null);
        }

        public override ResourceLocation ResolveVideoURL(string url, string pageData, out String videoTitle, string cookies)
        {
            videoTitle = String.Empty;
            try
            {
                Uri myUri = new Uri(url);
                // The host is compared exactly, so any other subdomain skips the path-based title.
                if (myUri.Host == "www.breakwallpapers.com" || myUri.Host == "breakwallpapers.com")
                {
                    String tmpString = myUri.AbsolutePath;
                    if (tmpString.LastIndexOf("/") != -1)
                    {
                        // Drops the last segment, then keeps the one before it. For example,
                        // "/abstract-wallpapers/img.jpg" gives "abstract-wallpapers", which
                        // becomes "abstract 1024x768" and then "Abstract 1024x768" after the first
                        // letter is capitalized.
                        tmpString = tmpString.Substring(0, tmpString.LastIndexOf("/"));
                        if (tmpString.LastIndexOf("/") != -1)
                        {
                            tmpString = tmpString.Substring(tmpString.LastIndexOf("/") + 1, tmpString.Length - tmpString.LastIndexOf("/") - 1);
                            tmpString = tmpString.Replace("-wallpapers", " 1024x768");
                            if (tmpString.Length > 0)
                            {
                                Char tmpCaseC;
                                tmpCaseC = Char.ToUpper(tmpString[0]);
                                tmpString = tmpString.Substring(1, tmpString.Length - 1);
                                tmpString = tmpCaseC + tmpString;
                                videoTitle = tmpString;
                            }
                        }
                    }
                }
            }
            catch { }
            if (pageData.Length > 0)
            {
                // The inline flags make the match case-insensitive and let the lazy group span
                // line breaks. An empty title element still leaves videoTitle empty, so the host
                // fallback runs.
                Match tmpMatch = Regex.Match(pageData, @"(?isn:<title>(?<TITLE>.*?)</title>)", RegexOptions.Singleline);
                if (tmpMatch.Success && videoTitle.Length <= 0)
                {
                    videoTitle = tmpMatch.Groups["TITLE"].Value;
                }
            }
            if (videoTitle.Length <= 0)
            {
                try
                {
                    Uri myUri = new Uri(url);
                    videoTitle = myUri.Host + " Link Video";
                }
                catch
                {
                    // When a debugger is attached, the url that failed to parse is shown in a
                    // message box before the bare " Link Video" title is used.
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        MessageBox.Show(url);
                    }
                    videoTitle = " Link Video";
                }
            }
            return (null);
        }
    }
}
