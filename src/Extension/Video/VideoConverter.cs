using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MyDownloader.Extension.Video
{
    /// <summary>
    /// The table of scripts and link rules for the browser helper, filled by UseIE.GenerateInfo.
    /// </summary>
    public static class VideoConverter
    {
        #region Structs

        public struct JsList
        {
            public string js;
            public string url;
            public string linkhas;
            public string inputf;
            public string addtourl;
        }

        #endregion

        #region Public Fields

        public static List<JsList> listjs = new List<JsList>();
        public static object obj2 = new object();

        #endregion

        #region Public Methods

        /// <summary>
        /// Takes the entry whose url, read as a regular expression, matches the page address; the
        /// last one wins. js is the entry's script followed by jscontrols, fi the text the found
        /// link must hold. Each out is string.Empty where the entry leaves it unset or none matches.
        /// </summary>
        public static void GetJsForPage(string url, out string js, out string fi, string jscontrols, out string removeaft, out string addtourl)
        {
            js = string.Empty;
            fi = string.Empty;
            removeaft = string.Empty;
            addtourl = string.Empty;
            foreach (var jsl in listjs)
            {
                if (jsl.url != null && Regex.IsMatch(url, jsl.url))
                {
                    js = jsl.js + jscontrols;
                    fi = jsl.linkhas ?? string.Empty;
                    removeaft = jsl.inputf ?? string.Empty;
                    addtourl = jsl.addtourl ?? string.Empty;
                }
            }
        }

        #endregion
    }
}
