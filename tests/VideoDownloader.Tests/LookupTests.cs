/*
 * Tests the lookups that decide how a page is handled. They cover the site handler chosen by URL
 * pattern, the script-table entry VideoConverter.GetJsForPage returns, LargeScreenFinder's text
 * and title extraction, and UseIE.Program.HttpHeaderParser. The expected values follow from the
 * patterns and tables the code registers, so a change to those shows up here.
 */
using MyDownloader.Core;
using MyDownloader.Extension.Video;
using MyDownloader.Extension.Video.Impl;
using VG;
using Xunit;

namespace VideoDownloader.Tests
{
    public class LookupTests
    {
        [Fact]
        public void GetHandlerByURLPicksTheHandlerOfTheSite()
        {
            var vde = (VideoDownloadExtension) AppManager.Instance.Application.GetExtensionByType(typeof (VideoDownloadExtension));

            // Patterns match anywhere in the address, so a site name inside a localhost path is
            // enough to pick the handler.
            Assert.Equal(typeof (DailyMotionVideoDownloader), vde.GetHandlerByURL("http://localhost/www.dailymotion.com/video/x1").Type);
            Assert.Equal(typeof (Movie2kVideoDownloader), vde.GetHandlerByURL("http://www.movie2k.to/a-movie-1.html").Type);
            Assert.Equal(typeof (RoflVideoDownloader), vde.GetHandlerByURL("http://localhost/rofl.to/clip/1").Type);
            Assert.Equal(typeof (TooShockingVideoDownloader), vde.GetHandlerByURL("http://www.tooshocking.com/a/b/c").Type);
            Assert.Equal(typeof (TubelandVideoDownloader), vde.GetHandlerByURL("http://tubeland.com/x/videos/play/1").Type);
            Assert.Equal(typeof (UniversalVideoDownloader), vde.GetHandlerByURL("http://www.break.com/funny-1").Type);
            // A rofl.to address with /watch/ matches no pattern, not even Universal's, so the
            // lookup gives null.
            Assert.Null(vde.GetHandlerByURL("http://localhost/rofl.to/watch/1"));
        }

        [Fact]
        public void GetJsForPageGivesTheFieldsOfTheMatchingEntry()
        {
            // wasjsi is set first so that GenerateInfo fills the table only once across tests.
            if (!UseIE.wasjsi)
            {
                UseIE.wasjsi = true;
                UseIE.GenerateInfo();
            }
            string js, fi, removeaft, addtourl;

            // The entry inherits linkhas from the one added before it.
            VideoConverter.GetJsForPage("http://www.dailymotion.com/video/x1", out js, out fi, "controls();", out removeaft, out addtourl);
            Assert.Equal("controls();", js);
            Assert.Equal("www.dailymotion.com", fi);
            Assert.Equal("parseInt($0) == 0", removeaft);
            Assert.Equal(string.Empty, addtourl);

            // An unmatched address gives four empty strings, not nulls.
            VideoConverter.GetJsForPage("http://example.com/page", out js, out fi, "controls();", out removeaft, out addtourl);
            Assert.Equal(new[] { string.Empty, string.Empty, string.Empty, string.Empty }, new[] { js, fi, removeaft, addtourl });
        }

        [Fact]
        public void FindLargeScreenModernTakesTheTextUpToTheClosingCharacter()
        {
            // Only the first occurrence is used, and the text stops at the closing quote.
            Assert.Equal("a.mp4", LargeScreenFinder.do_findLargeScreenModern("x <source src='a.mp4'> <source src='b.mp4'>", "<source src='"));
            // With "{" the nested braces are counted, so the inner {"b":1} is kept and the text
            // ends before the matching closing brace.
            Assert.Equal("\"a\":{\"b\":1}", LargeScreenFinder.do_findLargeScreenModern("var info = {\"a\":{\"b\":1}};", "var info = {"));
            // Null when the start text is absent.
            Assert.Null(LargeScreenFinder.do_findLargeScreenModern("<source src='a.mp4'>", "<video src='"));
            // Null when the closing character never comes.
            Assert.Null(LargeScreenFinder.do_findLargeScreenModern("<source src='a.mp4>", "<source src='"));
        }

        [Fact]
        public void GetTitleTakesThePageTitleElseThePathsLastSegment()
        {
            // The tag is found regardless of case, the first title wins, and the surrounding
            // newline and spaces are trimmed.
            Assert.Equal("My Clip", LargeScreenFinder.do_getTitle("http://a/b/c.mp4", "<html><TITLE>\n My Clip </TITLE><title>Other</title>"));
            // Without a title, the query is dropped and the last path segment is used.
            Assert.Equal("c.mp4", LargeScreenFinder.do_getTitle("http://a/b/c.mp4?x=1", "<html></html>"));
            Assert.Equal(string.Empty, LargeScreenFinder.do_getTitle(null, "<html></html>"));
        }

        [Fact]
        public void HeaderParserReadsCodeAndHeadersAndAddsALine()
        {
            var sp = new UseIE.Program.HttpHeaderParser("HTTP/1.1 206 Partial Content\r\nContent-Length: 10\r\n\r\n");
            Assert.True(sp.Parse());
            Assert.Equal("206", sp.GetCode());
            var value = "unchanged";
            // Header names are compared without regard to case.
            Assert.True(sp.GetHeader("content-LENGTH", ref value));
            Assert.Equal("10", value);
            Assert.False(sp.GetHeader("Range", ref value));
            // A miss returns false and leaves the value untouched.
            Assert.Equal("10", value);

            sp.AddHeader("Range", "bytes=0-9");
            // AddHeader inserts the new line before the blank line that ends the block.
            Assert.Equal("HTTP/1.1 206 Partial Content\r\nContent-Length: 10\r\nRange: bytes=0-9\r\n\r\n", sp.m_headers);

            // Without the final blank line, Parse fails.
            Assert.False(new UseIE.Program.HttpHeaderParser("HTTP/1.1 200 OK\r\nContent-Length: 10\r\n").Parse());
        }
    }
}
