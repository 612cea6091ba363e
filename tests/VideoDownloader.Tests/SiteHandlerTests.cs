/*
 * Tests each site handler's link and title extraction, mostly end to end through UseIE.GetFlvLink.
 * The pages are served by LocalServer under paths that contain the site names, so each handler's
 * URL pattern selects it. In these cases, a link found by a handler comes back with null HEADERS,
 * while one found by the helper carries a built request.
 */
using MyDownloader.Core;
using MyDownloader.Extension.Video.Impl;
using Xunit;

namespace VideoDownloader.Tests
{
    public class SiteHandlerTests
    {
        [Fact]
        public void RoflLinkIsTheSourceOfThePage()
        {
            var page = LocalServer.Page("/rofl.to/clip/links", "<video><source src='http://localhost/rofl.mp4' type='video/mp4'></video>");

            var rl = UseIE.GetFlvLink(page, string.Empty, false, null);

            Assert.Equal("http://localhost/rofl.mp4", rl.URL);
            Assert.Null(rl.HEADERS);
        }

        [Fact]
        public void TooShockingLinkIsTheDecodedConfigValue()
        {
            // The config value is percent-encoded, and the handler decodes it.
            var page = LocalServer.Page("/www.tooshocking.com/videos/1/clip", "{\"flashvars.config\":\"http%3A%2F%2Flocalhost%2Fshock.mp4%3Fa%3D1\"}");

            Assert.Equal("http://localhost/shock.mp4?a=1", UseIE.GetFlvLink(page, string.Empty, false, null).URL);
        }

        [Fact]
        public void TubelandLinkJoinsAddressAndTypeOrHandsOnToTheHelper()
        {
            var page = LocalServer.Page("/www.tubeland.com/videos/play/1", "playlist: [{file: 'http%3A%2F%2Flocalhost%2Ftube.mp4', type: 'mp4'}]");
            // Address and type are joined with SPLITFROMHERE; Program.Download cuts the link at
            // this marker.
            Assert.Equal("http://localhost/tube.mp4SPLITFROMHEREmp4", UseIE.GetFlvLink(page, string.Empty, false, null).URL);

            // Without a type the handler gives null, and the helper finds the link in the page.
            page = LocalServer.Page("/www.tubeland.com/videos/play/2", "playlist: [{file: 'http://localhost/tube2.mp4'}]");
            var rl = UseIE.GetFlvLink(page, string.Empty, false, null);
            Assert.Equal("http://localhost/tube2.mp4", rl.URL);
            Assert.Equal("GET /tube2.mp4 HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\n\r\n", rl.HEADERS);
        }

        [Fact]
        public void Movie2kLinkIsTheDefaultSourceOfTheIframePage()
        {
            var player = LocalServer.Page("/movie2k-player/1", "<video><source label=\"default\" src='http://localhost/movie.mp4'></video>");
            // The handler follows the iframe inside the mvshare div to the player page and takes
            // the source labelled default.
            var page = LocalServer.Page("/www.movie2k.to/movie-1.htm", "<div class=\"mvshare\"><iframe src=\"" + player + "\"></iframe></div>");

            Assert.Equal("http://localhost/movie.mp4", UseIE.GetFlvLink(page, string.Empty, false, null).URL);
        }

        [Fact]
        public void DailymotionLinkHasItsEscapedSlashesMadePlain()
        {
            // The page has two spaces before "=" and JSON-escaped slashes; the hq stream is taken
            // over the plain one.
            var page = LocalServer.Page("/www.dailymotion.com/video/x1", "<script>var info  = {\"stream_h264_url\":\"x\",\"stream_h264_hq_url\":\"http:\\/\\/www.dailymotion.com\\/cdn\\/x.mp4\"};</script>");

            Assert.Equal("http://www.dailymotion.com/cdn/x.mp4", UseIE.GetFlvLink(page, string.Empty, false, null).URL);
        }

        [Fact]
        public void UniversalTitleFollowsItsRules()
        {
            var handler = new UniversalVideoDownloader();
            string title;

            // A wallpaper address gives no link, and the title is built from the
            // "nature-wallpapers" segment as "Nature 1024x768".
            Assert.Null(handler.ResolveVideoURL("http://www.breakwallpapers.com/abstract/nature-wallpapers/img.jpg", "<title>Page</title>", out title, string.Empty));
            Assert.Equal("Nature 1024x768", title);
            // The title tag is found regardless of case, and the newline inside it is kept.
            handler.ResolveVideoURL("http://www.break.com/clip-1", "<html><TITLE>A\nClip</TITLE>", out title, string.Empty);
            Assert.Equal("A\nClip", title);
            // Without a title, the host followed by " Link Video" is used.
            handler.ResolveVideoURL("http://www.break.com/clip-1", string.Empty, out title, string.Empty);
            Assert.Equal("www.break.com Link Video", title);
            // An address that cannot be parsed gives an empty host, leaving " Link Video".
            handler.ResolveVideoURL("not an address", string.Empty, out title, string.Empty);
            Assert.Equal(" Link Video", title);
        }

        [Fact]
        public void SiteHandlerTitleIsThePageTitle()
        {
            string title;

            // The Rofl handler returns null here while the title is trimmed to "Funny".
            Assert.Null(new RoflVideoDownloader().ResolveVideoURL("http://localhost/rofl.to/clip/1", "<title> Funny </title><source src='http://localhost/r.mp4'>", out title, string.Empty));
            Assert.Equal("Funny", title);
        }
    }
}
