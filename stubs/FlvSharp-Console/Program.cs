// Stand-in for FlvSharp-Console.exe, the browser helper that UseIE.GetFlvLink starts. It runs
// no script (-subthis) and renders nothing: it fetches the page at -url with -cookies, takes the
// first absolute http(s) address of a video file that holds the -findurl text, and prints it
// with the GET request a browser sends for it, between the markers GetFlvLink reads.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace FlvSharpConsole
{
    public static class Program
    {
        private static readonly Regex VideoPath = new Regex(@"\.(flv|mp4|webm|m4v|mov|3gp)$", RegexOptions.IgnoreCase);

        public static int Main(string[] args)
        {
            var url = GetValue(args, "-url");
            var cookies = GetValue(args, "-cookies");
            var findurl = GetValue(args, "-findurl");
            string page;
            try
            {
                var request = (HttpWebRequest) WebRequest.Create(url);
                if (cookies.Length > 0)
                {
                    request.Headers[HttpRequestHeader.Cookie] = cookies;
                }
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    page = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            foreach (Match match in Regex.Matches(page, "https?://[^\\s'\"<>`]+"))
            {
                var address = match.Value;
                var query = address.IndexOf('?');
                if (!VideoPath.IsMatch(query == -1 ? address : address.Substring(0, query)) || address.IndexOf(findurl, StringComparison.Ordinal) == -1)
                {
                    continue;
                }
                var uri = new Uri(address);
                var headers = "GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Authority + "\r\n" +
                              (cookies.Length > 0 ? "Cookie: " + cookies + "\r\n" : string.Empty) +
                              "Connection: close\r\n\r\n";
                Console.Write("### HTML_URL:`" + address + "`:URL_END\n### HTML_HEADERS:`" + headers + "`:HEADERS_END\n");
                break;
            }
            return 0;
        }

        private static string GetValue(string[] args, string name)
        {
            var index = Array.IndexOf(args, name);
            return index != -1 && index + 1 < args.Length ? args[index + 1] : string.Empty;
        }
    }
}
