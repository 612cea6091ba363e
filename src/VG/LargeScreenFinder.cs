using System;
using System.Text.RegularExpressions;

namespace VG
{
    /// <summary>
    /// Text lookups the site handlers run on a page.
    /// </summary>
    public static class LargeScreenFinder
    {
        #region Public Methods

        /// <summary>
        /// Returns the text after the first occurrence of start, up to the character that closes
        /// start's last character: the same quote for ' and ", the matching } for {. Null when
        /// start or that closing character is not found.
        /// </summary>
        public static string do_findLargeScreenModern(string data, string start)
        {
            var begin = data.IndexOf(start, StringComparison.Ordinal);
            if (begin == -1)
            {
                return null;
            }
            begin += start.Length;
            var open = start[start.Length - 1];
            var close = open == '{' ? '}' : open;
            var depth = 0;
            for (var x = begin; x < data.Length; x++)
            {
                if (data[x] == close)
                {
                    if (depth == 0)
                    {
                        return data.Substring(begin, x - begin);
                    }
                    depth--;
                }
                else if (data[x] == open)
                {
                    depth++;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the trimmed text of the page's first title element, else the last segment of
        /// url's path, else string.Empty. url may be null.
        /// </summary>
        public static string do_getTitle(string url, string pageData)
        {
            var match = Regex.Match(pageData ?? string.Empty, "<title[^>]*>(?<TITLE>.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (match.Success)
            {
                return match.Groups["TITLE"].Value.Trim();
            }
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }
            Uri uri;
            var path = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.AbsolutePath : url;
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        #endregion
    }
}
