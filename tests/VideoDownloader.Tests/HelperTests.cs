using MyDownloader.Core;
using Xunit;

namespace VideoDownloader.Tests
{
    public class HelperTests
    {
        [Fact]
        public void GetFlvLinkKeepsTheHelpersLinkUntilForcedAndGivesBackItsSlot()
        {
            var page = LocalServer.Page("/pages/helper", "<video src=\"http://localhost/files/one.webm\"></video>");
            var slots = UseIE.countie;

            var rl = UseIE.GetFlvLink(page, "id=7", false, null);
            Assert.Equal("http://localhost/files/one.webm", rl.URL);
            Assert.Equal("GET /files/one.webm HTTP/1.1\r\nHost: localhost\r\nCookie: id=7\r\nConnection: close\r\n\r\n", rl.HEADERS);
            Assert.Equal(slots, UseIE.countie);

            LocalServer.Page("/pages/helper", "<video src=\"http://localhost/files/two.webm\"></video>");
            Assert.Equal("http://localhost/files/one.webm", UseIE.GetFlvLink(page, "id=7", false, null).URL);
            Assert.Equal("http://localhost/files/two.webm", UseIE.GetFlvLink(page, "id=7", true, null).URL);
        }

        [Fact]
        public void HelperGetsAnAddressWithSpaceAndQuoteWhole()
        {
            var page = LocalServer.Page("/pages/odd name\"1", "<a href='http://localhost/files/odd.mp4'>");

            Assert.Equal("http://localhost/files/odd.mp4", UseIE.GetFlvLink(page, string.Empty, false, null).URL);
        }

        [Fact]
        public void PlayIdTriesTheEmbedAddressOnDomainFirst()
        {
            LocalServer.Page("/embed.html?videoId=42", "<a href='http://localhost/files/embed42.mp4'>");
            var domain = UseIE.Domain;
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
        public void EmbeddedBrowserLoadsAndFindsTheLink()
        {
            var page = LocalServer.Page("/pages/browser", "<video src='http://localhost/files/browser.flv'></video>");

            var ie = new UseIE.IeInstance(0);
            Assert.True(ie.WasAllInit);
            Assert.Equal("http://localhost/files/browser.flv", ie.GetFlvLink(page, string.Empty).URL);
            ie.DeInitialize();
        }
    }
}
