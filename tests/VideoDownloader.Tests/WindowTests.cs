/*
 * Tests the status window on its own UI thread, and the whole program end to end. The window test
 * drives Form1 from the test thread through its *Del methods and reads label text back through
 * Invoke. It checks truncation with an ellipsis, hiding, forced hiding and closing. The Main test
 * serves a page and a six-byte file, then checks the saved contents and both exit codes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MyDownloader.Core.UI;
using Xunit;

namespace VideoDownloader.Tests
{
    public class WindowTests
    {
        [Fact]
        public void StatusWindowShowsFitsHidesAndCloses()
        {
            Form1 form = null;
            var loaded = new ManualResetEvent(false);
            // The form runs its own message loop on this thread, so every call from the test
            // thread crosses threads.
            var ui = new Thread(delegate()
            {
                form = new Form1();
                form.Load += delegate { loaded.Set(); };
                Application.Run(form);
            });
            ui.Start();
            Assert.True(loaded.WaitOne(20000));
            Assert.Equal(new Size(642, 109), ((PictureBox) form.Controls["pictureBox1"]).Image.Size);
            Assert.NotNull(form.Icon);

            form.SetMainTextDel("Clip");
            form.SetSmallTextDel("25%");
            Assert.Equal("Clip", Text(form, "tl1"));
            Assert.Equal("25%", Text(form, "tl2"));
            var tooLong = new string('W', 80);
            form.SetMainTextDel(tooLong);
            form.SetSmallTextDel(tooLong);
            // Eighty 'W' characters are too wide, so the text is shortened and ends with "...".
            Assert.EndsWith("...", Text(form, "tl1"));
            Assert.True(Text(form, "tl1").Length < tooLong.Length);
            Assert.EndsWith("...", Text(form, "tl2"));

            Assert.True(form.VisibleDel());
            form.HideDel();
            Assert.True(SpinWait.SpinUntil(() => !form.VisibleDel(), 5000));

            // While forced hidden, ShowDel leaves the window hidden.
            form.ForceHidden(true);
            form.ShowDel();
            Assert.False(form.VisibleDel());
            form.ForceHidden(false);
            form.ShowDel();
            Assert.True(form.VisibleDel());

            form.CloseDel();
            // CloseDel ends Application.Run, so the UI thread exits.
            Assert.True(ui.Join(10000));
        }

        [Fact]
        public void MainSavesTheVideoOfThePage()
        {
            LocalServer.Serve("/files/main.mp4", "HTTP/1.1 200 OK\r\nContent-Length: 6\r\nConnection: close\r\n\r\nMOVIE!");
            var page = LocalServer.Page("/rofl.to/clip/main", "<title>Main Clip</title><source src='http://localhost/files/main.mp4'>");
            var file = Path.GetTempFileName();

            // The rofl.to path selects the Rofl handler; exit code 0 means the six bytes were
            // written.
            Assert.Equal(0, MyDownloader.Program.Main(new[] { page, file }));
            Assert.Equal("MOVIE!", File.ReadAllText(file));
            // After "-debug" is removed only one argument is left, so Main prints usage and
            // returns 1.
            Assert.Equal(1, MyDownloader.Program.Main(new[] { "-debug", page }));
        }

        private static string Text(Form1 form, string label)
        {
            var text = string.Empty;
            // Invoke reads the label on the UI thread, which owns the control.
            form.Invoke(new MethodInvoker(delegate { text = form.Controls[label].Text; }));
            return text;
        }
    }
}
