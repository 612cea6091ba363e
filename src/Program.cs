/*
 * Runs from the command line: it shows the status window and saves one page's video to a file on a
 * worker thread. Main starts that worker from the form's Load event, runs the message loop, then
 * joins the worker and turns its result into the exit code. Download uses a site handler only to
 * get a title, asks UseIE.GetFlvLink for the actual link, and builds a plain GET request when none
 * comes back. It then streams the file on a second thread and polls the progress value they share
 * under a lock. The window is closed on every path, which is what lets Application.Run return.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using MyDownloader.Core;
using MyDownloader.Core.UI;
using MyDownloader.Extension.Video;

namespace MyDownloader
{
    public static class Program
    {
        /// <summary>
        /// VideoDownloader.exe [-debug] &lt;page address&gt; &lt;file&gt;: shows the status window
        /// and saves the page's video to file. Returns 0 when the file was written, else 1.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var arguments = new List<string>(args);
            // List.Remove drops only the first "-debug". For example, {"-debug", page} leaves one
            // argument, so the usage message is printed and 1 is returned.
            arguments.Remove("-debug");
            if (arguments.Count < 2)
            {
                Console.Error.WriteLine("usage: VideoDownloader.exe [-debug] <page address> <file>");
                return 1;
            }
            var form = new Form1();
            var saved = false;
            // saved is captured by the closure and written on the worker; it is read only after
            // Join at the end of Main.
            var worker = new Thread(delegate() { saved = Download(form, arguments[0], arguments[1]); });
            // Starting the worker in Load means its status and close calls happen only after the
            // window exists.
            form.Load += delegate { worker.Start(); };
            Application.Run(form);
            worker.Join();
            return saved ? 0 : 1;
        }

        /// <summary>
        /// Runs on a worker thread once the window has loaded, and closes the window at the end.
        /// </summary>
        private static bool Download(Form1 form, string address, string file)
        {
            var saved = false;
            try
            {
                var vde = (VideoDownloadExtension) AppManager.Instance.Application.GetExtensionByType(typeof (VideoDownloadExtension));
                // A null handler only skips the title; the link lookup below still runs.
                var vdh = vde.GetHandlerByURL(address);
                if (vdh != null)
                {
                    var title = string.Empty;
                    // Activator.CreateInstance needs a public parameterless constructor on the
                    // handler type. The link ResolveVideoURL returns is discarded; only its title
                    // is used.
                    var bb = (BaseVideoDownloader) Activator.CreateInstance(vdh.Type);
                    // Passing false lets a page fetched earlier for this address be reused instead
                    // of downloaded again.
                    bb.ResolveVideoURL(address, UseIE.Program.GetWebsite(address, string.Empty, false), out title, string.Empty);
                    if (!string.IsNullOrEmpty(title))
                    {
                        form.SetMainTextDel(title);
                    }
                }
                // A fresh Downloader is passed and nothing here sets its abort flag, so the lookup
                // runs until it ends by itself.
                var rl = UseIE.GetFlvLink(address, string.Empty, false, new Downloader());
                if (rl == null || string.IsNullOrEmpty(rl.URL))
                {
                    form.SetSmallTextDel("No video link found");
                }
                else
                {
                    // TubelandVideoDownloader joins the address and its type with this marker.
                    var link = rl.URL;
                    if (link.IndexOf("SPLITFROMHERE") != -1)
                    {
                        link = link.Substring(0, link.IndexOf("SPLITFROMHERE"));
                    }
                    var request = rl.HEADERS;
                    if (string.IsNullOrEmpty(request))
                    {
                        // A relative or malformed link throws UriFormatException here. It is
                        // caught below, so the file is not saved.
                        var uri = new Uri(link);
                        request = "GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Host + "\r\nConnection: close\r\n\r\n";
                    }
                    // lockProgress is passed by ref so that httpreqflv and this loop lock the same
                    // object around progress.
                    var lockProgress = new object();
                    var progress = 0.0;
                    var worker = new Thread(delegate() { saved = UseIE.Program.httpreqflv(link, request, file, ref lockProgress, ref progress); });
                    worker.Start();
                    // Join(200) wakes every 200 ms to refresh the status line until the download
                    // thread ends.
                    while (!worker.Join(200))
                    {
                        double percent;
                        lock (lockProgress)
                        {
                            percent = progress;
                        }
                        // The cast truncates, so 99.9 shows as "99%".
                        form.SetSmallTextDel((int) percent + "%");
                    }
                    form.SetSmallTextDel(saved ? "Done" : "Download failed");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the handler or the lookups, is only logged,
                // and the window is still closed below.
                UseIE.Log(ex.ToString());
            }
            // This must run on every path; otherwise Application.Run in Main would never return.
            form.CloseDel();
            return saved;
        }
    }
}
