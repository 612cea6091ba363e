/*
 * Tests UseIE's link lookup against pages served by LocalServer. GetFlvLink must reuse a result
 * for an address until forced, and build request headers that carry the cookie argument. It must
 * leave the slot counter countie where it was, accept addresses with odd characters, and apply
 * script-table rules from VideoConverter.listjs. It must give up on abort or after 80 seconds.
 * WaitThread and the embedded IeInstance are checked too. Tests that change static state (Domain,
 * listjs) restore it in finally blocks so that later tests see the usual values.
 */
using System.Threading;
using MyDownloader.Core;
using MyDownloader.Extension.Video;
using Xunit;

namespace VideoDownloader.Tests
{
    public class HelperTests
    {
        [Fact]
        public void GetFlvLinkKeepsTheHelpersLinkUntilForcedAndGivesBackItsSlot()
        {
            var page = LocalServer.Page("/pages/helper", "<video src=\"http://localhost/files/one.webm\"></video>");
            // The slot count is taken before the call, and it must be the same afterwards.
            var slots = UseIE.countie;

            var rl = UseIE.GetFlvLink(page, "id=7", false, null);
            Assert.Equal("http://localhost/files/one.webm", rl.URL);
            // The cookie "id=7" becomes a Cookie header placed between Host and Connection.
            Assert.Equal("GET /files/one.webm HTTP/1.1\r\nHost: localhost\r\nCookie: id=7\r\nConnection: close\r\n\r\n", rl.HEADERS);
            Assert.Equal(slots, UseIE.countie);

            // The page changes under the same address: without forcing, the earlier one.webm comes
            // back; with true, the new two.webm.
            LocalServer.Page("/pages/helper", "<video src=\"http://localhost/files/two.webm\"></video>");
            Assert.Equal("http://localhost/files/one.webm", UseIE.GetFlvLink(page, "id=7", false, null).URL);
            Assert.Equal("http://localhost/files/two.webm", UseIE.GetFlvLink(page, "id=7", true, null).URL);
        }

        [Fact]
        public void WaitThreadWithNoWatchedProcessWaitsForTheShutdown()
        {
            // Nothing asks for a shutdown here, so the thread must keep waiting; it would kill
            // this process if it stopped.
            var watcher = new Thread(UseIE.WaitThread) { IsBackground = true };
            // IsBackground keeps the waiting thread from holding the test process open.
            watcher.Start();
            // Join(500) returning false means the thread is still waiting after half a second.
            Assert.False(watcher.Join(500));
        }

        [Fact]
        public void HelperGetsAnAddressWithSpaceAndQuoteWhole()
        {
            // The path holds a space and a double quote, and the link is only found if the whole
            // address reaches the helper.
            var page = LocalServer.Page("/pages/odd name\"1", "<a href='http://localhost/files/odd.mp4'>");

            Assert.Equal("http://localhost/files/odd.mp4", UseIE.GetFlvLink(page, string.Empty, false, null).URL);
        }

        [Fact]
        public void PlayIdTriesTheEmbedAddressOnDomainFirst()
        {
            LocalServer.Page("/embed.html?videoId=42", "<a href='http://localhost/files/embed42.mp4'>");
            var domain = UseIE.Domain;
            // Domain is pointed at localhost so the embed page for play=42,
            // /embed.html?videoId=42, is served by LocalServer.
            UseIE.Domain = "localhost";
            try
            {
                Assert.Equal("http://localhost/files/embed42.mp4", UseIE.GetFlvLink("http://www.wsj.com/video/clip?play=42", string.Empty, false, null).URL);
            }
            finally
            {
                UseIE.Domain = domain;
            }
        }

        [Fact]
        public void ScriptTableRulesShapeWhatTheHelperIsAsked()
        {
            // The FlashVideo pattern takes the text the link must hold from the page address.
            var page = LocalServer.Page("/pages/flash/clip7", "<a href='http://localhost/files/other.mp4'><a href='http://localhost/files/clip7.mp4'>");
            // The findurl group takes "clip7" from the address, so of the two links on the page
            // only the one containing clip7 is accepted.
            var flash = new VideoConverter.JsList { url = "pages/flash/", linkhas = "FlashVideo:(?<findurl>clip[0-9]+)#" };
            // The suffix is put on the address once, also when the lookup tries it again.
            var suffixed = LocalServer.Page("/pages/suffix", "no video");
            LocalServer.Page("/pages/suffix/m", "no video either");
            // addtourl appends "/m" to addresses that match this entry.
            var suffix = new VideoConverter.JsList { url = "pages/suffix", addtourl = "/m" };
            VideoConverter.listjs.Add(flash);
            VideoConverter.listjs.Add(suffix);
            try
            {
                Assert.Equal("http://localhost/files/clip7.mp4", UseIE.GetFlvLink(page, string.Empty, false, null).URL);
                Assert.Null(UseIE.GetFlvLink(suffixed, string.Empty, false, null).URL);
                // Two requests to /pages/suffix/m mean the lookup tried twice, each time with the
                // suffix added once.
                Assert.Equal(2, LocalServer.RequestsFor("/pages/suffix/m").Count);
            }
            finally
            {
                // Removing both entries in finally keeps listjs as it was for other tests.
                VideoConverter.listjs.Remove(flash);
                VideoConverter.listjs.Remove(suffix);
            }
        }

        [Fact]
        public void HelperIsStoppedOnAbortAndAfter80Seconds()
        {
            // The page is held back for 60 seconds, so the lookup can only return sooner by being
            // aborted.
            var slow = LocalServer.Hold("/pages/slow", "<a href='http://localhost/files/slow.mp4'>", 60000);
            var aborted = new Downloader();
            new Thread(delegate()
            {
                // Abort is set only after the page has been requested, so it lands while the
                // helper is fetching; the wait is capped at 20 s.
                SpinWait.SpinUntil(() => LocalServer.RequestsFor("/pages/slow").Count > 0, 20000);
                aborted.AbortMainThread = true;
            }).Start();
            Assert.Null(UseIE.GetFlvLink("http://localhost/pages/slow", string.Empty, false, aborted).URL);
            // The held request must finish within 10 s, showing the helper was stopped and did not
            // keep waiting for the page.
            Assert.True(slow.WaitOne(10000));

            // The page comes after 85 seconds: the helper is stopped at 80, and its answer is
            // not waited for.
            var late = LocalServer.Hold("/pages/late", "<a href='http://localhost/files/late.mp4'>", 85000);
            var waiting = new Downloader();
            // This abort is set only after the held request ends, so the null result must come
            // from the 80-second limit.
            new Thread(delegate()
            {
                late.WaitOne();
                waiting.AbortMainThread = true;
            }) { IsBackground = true }.Start();
            Assert.Null(UseIE.GetFlvLink("http://localhost/pages/late", string.Empty, false, waiting).URL);
        }

        [Fact]
        public void EmbeddedBrowserLoadsAndFindsTheLink()
        {
            var page = LocalServer.Page("/pages/browser", "<video src='http://localhost/files/browser.flv'></video>");

            var ie = new UseIE.IeInstance(0);
            Assert.True(ie.WasAllInit);
            // The embedded browser loads the page itself and finds the link in the video element.
            Assert.Equal("http://localhost/files/browser.flv", ie.GetFlvLink(page, string.Empty).URL);
            ie.DeInitialize();
        }
    }
}
