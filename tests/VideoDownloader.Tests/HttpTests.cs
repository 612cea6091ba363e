/*
 * Tests UseIE.Program's raw HTTP helpers against LocalServer. They cover fetching a page with
 * reuse until forced, saving a response body to a file with progress, and reading response
 * headers. They also cover opening a ranged stream, including a retry that looks up an expired
 * link again from its page. Bodies are compared as ISO-8859-1 bytes, one byte per character, so
 * 0x00, 0x01 and 0xFF pass through unchanged.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using MyDownloader.Core;
using Xunit;

namespace VideoDownloader.Tests
{
    public class HttpTests
    {
        /// <summary>
        /// Fourteen characters, hence fourteen bytes: 0x00, 0x01, the eleven of "video bytes", and
        /// 0xFF. This matches the Content-Length: 14 checked below.
        /// </summary>
        private const string Video = "\x00\x01video bytes\xff";

        [Fact]
        public void GetWebsiteKeepsThePageUntilForced()
        {
            var page = LocalServer.Page("/site/kept", "first");
            Assert.Equal("first", UseIE.Program.GetWebsite(page, string.Empty, false));

            LocalServer.Page("/site/kept", "second");
            Assert.Equal("first", UseIE.Program.GetWebsite(page, string.Empty, false));
            Assert.Equal("second", UseIE.Program.GetWebsite(page, string.Empty, true));

            // A non-http scheme gives an empty string even when forced.
            Assert.Equal(string.Empty, UseIE.Program.GetWebsite("ftp://localhost/site/kept", string.Empty, true));
        }

        [Fact]
        public void HttpreqflvSavesTheFileWithProgressOnlyForStatus200()
        {
            // A large body: the socket's receive buffer may grow while it arrives.
            var body = new string('v', 1 << 20) + Video;
            var address = LocalServer.Page("/files/whole.mp4", body);
            LocalServer.Serve("/files/gone.mp4", "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n");
            var file = Path.GetTempFileName();
            object lk = new object();
            var progress = 0.0;

            // The request uses bare "\n" line endings, and the download must still succeed.
            Assert.True(UseIE.Program.httpreqflv(address, "GET /files/whole.mp4 HTTP/1.1\nHost: localhost\nConnection: close\n\n", file, ref lk, ref progress));
            Assert.Equal(Encoding.GetEncoding("iso-8859-1").GetBytes(body), File.ReadAllBytes(file));
            // Progress ends at exactly 100.0 once the whole body is written.
            Assert.Equal(100.0, progress);

            // A 404 response gives false.
            Assert.False(UseIE.Program.httpreqflv("http://localhost/files/gone.mp4", "GET /files/gone.mp4 HTTP/1.1\r\nHost: localhost\r\n\r\n", file, ref lk, ref progress));
        }

        [Fact]
        public void CheckingALinkGivesTheResponseHeaders()
        {
            var address = LocalServer.Page("/files/checked.mp4", Video);
            var headers = string.Empty;
            var rl = new ResourceLocation();

            Assert.True(UseIE.Program.httpreqflvheaders(address, "GET /files/checked.mp4 HTTP/1.1\r\nHost: localhost\r\n\r\n", ref headers, ref rl, null));
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", headers);
            Assert.Contains("Content-Length: 14\r\n", headers);
        }

        [Fact]
        public void RangedStreamStartsAtTheFirstByteOfTheBody()
        {
            var address = LocalServer.Serve("/files/part.mp4", "HTTP/1.1 206 Partial Content\r\nContent-Range: bytes 0-3/14\r\nContent-Length: 4\r\n\r\nABCD");
            var headers = string.Empty;
            var rl = new ResourceLocation();
            Stream stream = null;
            SslStream ssl = null;
            TcpClient client = null;

            // The returned stream is positioned just past the headers, so its first byte is the
            // 'A' of the body; the caller closes the returned client.
            Assert.True(UseIE.Program.httpreqflvheaders(address, "GET /files/part.mp4 HTTP/1.1\r\nHost: localhost\r\nRange: bytes=0-3\r\n\r\n", ref headers, ref rl, ref stream, ref ssl, 0, 3, ref client, null));
            Assert.Equal('A', stream.ReadByte());
            client.Close();
        }

        [Fact]
        public void RangedRetryAsksTheRefreshedLinkForTheRange()
        {
            var expired = LocalServer.Serve("/files/expired.mp4", "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
            LocalServer.Serve("/files/fresh.mp4", "HTTP/1.1 206 Partial Content\r\nContent-Length: 4\r\n\r\nEFGH");
            var page = LocalServer.Page("/pages/expiring", "<a href='http://localhost/files/fresh.mp4'>");
            // URL holds the page and AdditionalResourceInfo.URL the current link. After the 403,
            // the link is looked up again from the page.
            var rl = new ResourceLocation { URL = page, AdditionalResourceInfo = new ResourceLocation { URL = expired } };
            var headers = string.Empty;
            Stream stream = null;
            SslStream ssl = null;
            TcpClient client = null;

            Assert.True(UseIE.Program.httpreqflvheaders(expired, "GET /files/expired.mp4 HTTP/1.1\r\nHost: localhost\r\n\r\n", ref headers, ref rl, ref stream, ref ssl, 4, 7, ref client, null));
            client.Close();
            // The refreshed link replaces the expired one in rl.
            Assert.Equal("http://localhost/files/fresh.mp4", rl.AdditionalResourceInfo.URL);
            // The range 4-7 given as arguments is added to the request sent to the new link.
            Assert.Contains("\r\nRange: bytes=4-7\r\n", LocalServer.RequestsFor("/files/fresh.mp4")[0]);
        }
    }
}
