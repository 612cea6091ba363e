/*
 * Turns video page URLs into direct media links and fetches HTTP content for a downloader.
 * GetFlvLink first asks a video handler extension to resolve the link from the fetched page, then
 * checks its cache, then runs an external console helper whose standard output carries the link
 * and request headers between markers. Program sends caller-built requests over raw TCP or TLS,
 * reads the headers byte by byte and parses them with HttpHeaderParser, calling GetFlvLink again
 * once when the status is wrong. IeInstance binds a native library's exports to delegates.
 * Shutdown flags shared under _objIsClosing end the polling waits.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using MyDownloader.Core.UI;
using MyDownloader.Extension.Video;
using MyDownloader.Extension.Video.Impl;
using New_Desktop;
using Downloader = MyDownloader.Core.Downloader;
using DownloaderState = MyDownloader.Core.DownloaderState;
// ReSharper disable ImplicitlyCapturedClosure

#endregion

namespace MyDownloader.Core
{
    /// <summary>
    /// Every member is static, so the caches, the helper counter and the shutdown flags are shared
    /// process-wide by every thread that calls in.
    /// </summary>
    public static class UseIE
    {
        #region Import Functions

        /// <summary>
        /// Loads a native library by ANSI file name and returns its module handle, or a zero handle
        /// on failure; IeInstance's constructor is the caller here.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibraryA(string dllToLoad);

        /// <summary>
        /// Returns the address of a named export, or zero when the module has no such export;
        /// IeInstance checks each result against zero before wrapping it in a delegate.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        /// <summary>
        /// Releases a handle from LoadLibraryA; IeInstance calls it from DeInitialize and from its
        /// finalizer.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        #endregion

        #region Public Fields

        /// <summary>
        /// Serializes the open-append-close sequence in Log, so concurrent log calls never have the
        /// file open twice at once.
        /// </summary>
        public static object lockk = new object();

        /// <summary>
        /// Sent to the helper as the -domain argument and used as the host of the rewritten embed
        /// URLs in both GetFlvLink methods, so changing it affects both paths.
        /// </summary>
        public static string Domain = "accounts.google.com";
        /// <summary>
        /// Guards srun and isclosingA; all four accessors below take it, so a flag set on one
        /// thread is seen by polling loops on others.
        /// </summary>
        private static readonly object _objIsClosing = new object();
        /// <summary>
        /// Watched by WaitThread; while it is null that loop only sleeps and re-checks ShouldRun.
        /// </summary>
        private static Process p2 = null;
        private static ThreadStart PROD = null;
        private static Thread PROD2 = null;
        private static ThreadStart PROD3 = null;
        private static Thread PROD4 = null;
        /// <summary>
        /// Starts true and is cleared by ShouldRunSetFalse; WaitThread and GetFlvLink's helper wait
        /// read it through ShouldRun and stop waiting once it is false.
        /// </summary>
        public static bool srun = true;
        public static bool firstload = true;
        /// <summary>
        /// Guards countie, first and listcache; WaitForFree, ReleaseIe and the cache reads and
        /// writes in GetFlvLink all lock it.
        /// </summary>
        public static object obj = new object();
        public static List<msgA> msglst = new List<msgA>();
        /// <summary>
        /// Read through isclosing(); while it is true, the paths that kill the process skip their
        /// message box.
        /// </summary>
        public static bool isclosingA = false;
        public static bool first = true;
        public static IeInstance ie1 = null;

        /// <summary>
        /// Resolved links cached by the URL a helper pass used; GetFlvLink removes any entry with
        /// the same URL before adding a new one.
        /// </summary>
        public static List<CacheLinks> listcache = new List<CacheLinks>();
        /// <summary>
        /// Number of GetFlvLink calls holding a helper slot; WaitForFree only raises it while it is
        /// below 5 and ReleaseIe lowers it.
        /// </summary>
        public static int countie = 0;
        public static WindowDesktop _d = null;
        public static object objl1 = new object();
        public static bool firstd = true;
        /// <summary>
        /// Set on the first GetFlvLink call under VideoConverter.obj2, so GenerateInfo fills
        /// VideoConverter.listjs only once per process.
        /// </summary>
        public static bool wasjsi = false;

        #endregion

        #region Structs

        /// <summary>
        /// Switches the process error mode for the span of a using block and puts the previous mode
        /// back on dispose. GetFlvLink wraps only the helper's Start in it; a child process
        /// inherits its parent's error mode when created, so the helper starts with system fault
        /// dialogs suppressed while the downloader's own mode is restored right after.
        /// </summary>
        public struct ChangeErrorMode : IDisposable
        {
            #region Variables

            /// <summary>
            /// The mode SetErrorMode reported as active before construction; Dispose writes it
            /// back.
            /// </summary>
            private readonly int oldMode;

            #endregion

            #region Constructors

            /// <summary>
            /// The new mode applies from this call on; a default-constructed value has oldMode 0,
            /// so disposing it sets Default.
            /// </summary>
            public ChangeErrorMode(ErrorModes mode)
            {
                oldMode = SetErrorMode((int) mode);
            }

            #endregion

            #region IDisposable Implementation

            /// <summary>
            /// Explicit implementation, reachable only through IDisposable, which is how the using
            /// statement calls it.
            /// </summary>
            void IDisposable.Dispose()
            {
                SetErrorMode(oldMode);
            }

            #endregion

            #region Import Functions

            /// <summary>
            /// Sets the new mode and returns the one it replaces, which the constructor keeps.
            /// </summary>
            [DllImport("kernel32.dll")]
            private static extern int SetErrorMode(int newMode);

            #endregion

            #region Enums

            /// <summary>
            /// Bit flags meant to be OR-ed; GetFlvLink combines FailCriticalErrors and
            /// NoGpFaultErrorBox into 0x0003.
            /// </summary>
            public enum ErrorModes : int
            {
                Default = 0x0,
                FailCriticalErrors = 0x0001,
                NoGpFaultErrorBox = 0x0002,
                NoAlignmentFaultExcept = 0x0004,
                NoOpenFileErrorBox = 0x8000
            }

            #endregion
        }

        /// <summary>
        /// Pairs a message text with its detail text.
        /// </summary>
        public struct msgA
        {
            #region Public Fields

            public string msg;
            public string details;

            #endregion
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Appends the text wrapped in backticks to downrev.txt in the working directory, only when
        /// -debug is among the command-line arguments. Each call opens, writes and closes the file,
        /// so nothing stays open between calls. Every exception is swallowed, so the many catch
        /// blocks that call Log never throw a second time.
        /// </summary>
        public static void Log(string log)
        {
            try
            {
                if (GetArg("-debug"))
                {
                    StreamWriter w;
                    lock (lockk)
                    {
                        // The true argument opens in append mode, creating the file when it is
                        // missing.
                        w = new StreamWriter("downrev.txt", true);
                        w.WriteLine("`" + log + "`");
                        w.Close();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exact, case-sensitive comparison against each command-line argument, including the
        /// program path at index 0, so "-Debug" does not match "-debug". An empty argument array
        /// gives false.
        /// </summary>
        public static bool GetArg(string arg)
        {
            var sret = false;
            var arrArgs = Environment.GetCommandLineArgs();
            if (arrArgs != null)
            {
                if (arrArgs.Length > 0)
                {
                    foreach (var s in arrArgs)
                    {
                        if (s == arg)
                        {
                            sret = true;
                            break;
                        }
                    }
                }
            }
            return sret;
        }

        /// <summary>
        /// Puts a carriage return before each line feed that lacks one, so "A\nB\r\n" becomes
        /// "A\r\nB\r\n". A line feed at index 0 is left bare, since x &gt; 0 is required. The HTTP
        /// methods below write Data to the socket as is, so this keeps their request lines ending
        /// in CRLF. A null string throws at headers.Length.
        /// </summary>
        public static void EnsureCLRF(ref string headers)
        {
            var newheaders = string.Empty;

            for (var x = 0; x < headers.Length; x++)
            {
                if (headers[x] == '\n' && x > 0)
                {
                    if (headers[x - 1] != '\r')
                    {
                        newheaders += '\r';
                    }
                }
                newheaders += headers[x];
            }

            headers = newheaders;
        }

        /// <summary>
        /// Prepares a value that the caller wraps in double quotes on the helper's command line.
        /// Each quote gets a backslash and the backslashes before it are doubled, and trailing
        /// backslashes are doubled so they don't escape the closing quote: a"b becomes a\"b and x\
        /// becomes x\\. Null or empty input gives an empty string.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Trace for input \" (one backslash, one quote): group 1 captures the backslash, $1$1
            // gives two, and \" is appended, giving three backslashes and the quote.
            var escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            // Runs after the first replace, so the backslashes it doubles are only the ones at the
            // very end of the value.
            return Regex.Replace(escaped, "(\\\\+)$", "$1$1");
        }

        /// <summary>
        /// Polls p2 every 100 ms until it exits or a shutdown is requested, then kills this
        /// process. With no p2 to watch it waits for the shutdown alone. The message box appears
        /// only when the wait did not end because of a shutdown.
        /// </summary>
        public static void WaitThread()
        {
            do
            {
                if (p2 == null)
                {
                    Thread.Sleep(100);
                }
            } while ((p2 == null || !p2.WaitForExit(100)) && ShouldRun());
            // Both exits of the loop lead here: the watched process ended, or ShouldRun turned
            // false.
            if (!isclosing())
            {
                MessageBox.Show("**1");
            }
            // Ends this process at once; finally blocks on other threads don't run.
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Copies isclosingA while holding _objIsClosing, so a value set by SetIsClosing on another
        /// thread is observed.
        /// </summary>
        public static bool isclosing()
        {
            Monitor.Enter(_objIsClosing);
            var b = isclosingA;
            Monitor.Exit(_objIsClosing);
            return b;
        }

        /// <summary>
        /// One-way switch: nothing here sets isclosingA back to false.
        /// </summary>
        public static void SetIsClosing()
        {
            Monitor.Enter(_objIsClosing);
            isclosingA = true;
            Monitor.Exit(_objIsClosing);
        }

        /// <summary>
        /// True until ShouldRunSetFalse runs; every polling wait in this file checks it between
        /// sleeps.
        /// </summary>
        public static bool ShouldRun()
        {
            Monitor.Enter(_objIsClosing);
            var b = srun;
            Monitor.Exit(_objIsClosing);
            return b;
        }

        /// <summary>
        /// One-way switch as well; once called, helper waits in GetFlvLink end early and their
        /// helpers are killed.
        /// </summary>
        public static void ShouldRunSetFalse()
        {
            Monitor.Enter(_objIsClosing);
            srun = false;
            Monitor.Exit(_objIsClosing);
        }

        /// <summary>
        /// Spins until countie is below 5, then takes a slot by raising it. The count is read
        /// only under obj, and flag1 makes the thread sleep between checks instead of spinning.
        /// </summary>
        public static void WaitForFree()
        {
            // flag1 is only set when the count was full, and the loop leaves on success, so every
            // repeat iteration sleeps 500 ms.
            var flag1 = false;
            for (;;)
            {

                lock (obj)
                {
                    if (countie < 5)
                    {
                        countie++;
                        break;
                    }
                    flag1 = true;
                }
                // The sleep is outside the lock, so ReleaseIe on other threads can lower countie
                // meanwhile. There is no timeout and no ShouldRun check, so a caller waits until a
                // slot is released.
                if (flag1)
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Gives back one slot from WaitForFree; each successful WaitForFree needs exactly one
        /// matching call, which GetFlvLink makes in its finally block. An extra call would let more
        /// than five callers through.
        /// </summary>
        public static void ReleaseIe()
        {
            lock (obj)
            {
                countie--;
            }
        }

        /// <summary>
        /// Appends site entries to VideoConverter.listjs, each keyed by a URL fragment. Before each
        /// Add only some fields are set; the rest keep the values from the preceding Add.
        /// GetFlvLink calls this once, guarded by wasjsi.
        /// </summary>
        public static void GenerateInfo()
        {
            VideoConverter.JsList jsl = new VideoConverter.JsList();
            jsl.js = "document.addEventListener('DOMNodeRemoved', function(e) { if (typeof e.target['nextSibling'] != 'undefined' && e.target.nextSibling != null && e.target.nextSibling.innerHTML == 'IE DETECTED') { history.back(); history.forward(); } });";
            jsl.url = "https://www.?";
            VideoConverter.listjs.Add(jsl);
            jsl.js = string.Empty;
            // linkhas set here stays in force for the next two Adds, until it is cleared before
            // the /mobile entry.
            jsl.linkhas = "www.dailymotion.com";
            jsl.url = "dailymotion.com/embed/video/";
            VideoConverter.listjs.Add(jsl);
            jsl.js = string.Empty;
            jsl.url = "dailymotion.com/video/";
            jsl.inputf = "parseInt($0) == 0";
            VideoConverter.listjs.Add(jsl);
            // Only url changes here, so this entry carries the inputf and linkhas of the one
            // before it.
            jsl.url = "metacafe.com/watch/";
            VideoConverter.listjs.Add(jsl);
            jsl.url = "userporn.com/video/";
            jsl.inputf = string.Empty;
            jsl.linkhas = string.Empty;
            jsl.js = "return document['querySelector']('#mChooserElement')['outerHTML'];";
            // The addtourl suffix is appended by GetFlvLink to the URL of a pass that matches this
            // entry.
            jsl.addtourl = "/mobile";
            VideoConverter.listjs.Add(jsl);
            // These four assignments reset every field changed for the previous entry, so the last
            // two entries differ only in url.
            jsl.inputf = "parseInt($0) == 0";
            jsl.linkhas = string.Empty;
            jsl.js = string.Empty;
            jsl.addtourl = string.Empty;
            jsl.url = "wsj.com/video/";
            VideoConverter.listjs.Add(jsl);
            jsl.url = "wsj.com/articles/";
            VideoConverter.listjs.Add(jsl);
        }

        /// <summary>
        /// Resolves a page URL to a media link in three stages: a matching video handler, then the
        /// cache in listcache, then up to two runs of the external helper. force skips a cache hit
        /// but not the handler. Returns null only when an exception ends a helper pass; a failed
        /// resolution otherwise returns a ResourceLocation with URL and HEADERS unset.
        /// </summary>
        public static ResourceLocation GetFlvLink(string url, string cookies, bool force, Downloader d)
        {
            // The wasjsi test and GenerateInfo run under VideoConverter.obj2, so two concurrent
            // first calls add the entries only once.
            lock (VideoConverter.obj2)
            {
                if (!wasjsi)
                {
                    wasjsi = true;
                    GenerateInfo();
                }
            }
            // The handler type is built fresh with Activator on each call, so it needs a public
            // parameterless constructor. The page text comes from GetWebsite with force false, so
            // a cached copy is reused. A null result falls through to the helper.
            var vde = (VideoDownloadExtension) AppManager.Instance.Application.GetExtensionByType(typeof (VideoDownloadExtension));

            if (vde != null)
            {

                var vdh = vde.GetHandlerByURL(url);

                if (vdh != null)
                {
                    var type = vdh.Type;
                    var bb = (BaseVideoDownloader) Activator.CreateInstance(type);
                    var cccc = string.Empty;
                    cccc = Program.GetWebsite(url, cookies, false);
                    var rl = bb.ResolveVideoURL2(url, cccc, string.Empty);
                    if (rl != null)
                    {
                        return rl;
                    }
                }
            }

            // Called before the try, so the finally's ReleaseIe only runs once a slot has really
            // been taken.
            WaitForFree();

            try
            {
                var notinitialized = false;
                // notinitialized always becomes true, so the loop below runs at least once and
                // ends only through return or break.
                lock (obj)
                {
                    first = false;
                    notinitialized = true;
                }
                var url2 = string.Empty;
                if (url.IndexOf("http://foxnews.com/video/") == 0 || url.IndexOf("http://www.foxnews.com/video/") == 0 ||
                    url.IndexOf("http://video.globalpost.com/v/") == 0 ||
                    url.IndexOf("http://www.wsj.com/video/") == 0)
                {
                    try
                    {
                        var uu = new Uri(url);
                        var mm = HttpUtility.ParseQueryString(uu.Query).Get("play");
                        if (mm.Length > 0)
                        {
                            url2 = "http://" + Domain + "/embed.html?videoId=" + mm;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(ex.ToString());
                    }
                }

                // The first pass uses url2 when it is non-empty, the second always uses url; a
                // failed second pass returns, so the helper runs at most twice per call. With url2
                // empty both passes use the same URL.
                var firsttry = true;
                while (notinitialized)
                {


                    // Sent to the helper as the -timementionedinjs value.
                    const int marker = 1;

                    try
                    {

                        var rl = new ResourceLocation();
                        var ch = false;
                        lock (obj)
                        {
                            // An entry matches the page URL, or url2 on the first pass only; when
                            // several match, the last one wins.
                            foreach (var r in listcache)
                            {
                                if (r.url == url || (firsttry && r.url == url2 && url2.Length > 0))
                                {
                                    rl = r.rl;
                                    ch = true;
                                }
                            }
                        }


                        // With force set, a cache hit still leads to a helper run, whose result
                        // replaces the entry.
                        if (ch && !force)
                        {
                            return rl;
                        }
                        // No shell and no window, with standard output redirected so the helper's
                        // text can be read once it exits.
                        var p = new Process();
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.RedirectStandardOutput = true;
                        p.StartInfo.FileName = "FlvSharp-Console.exe";
                        p.StartInfo.Arguments = string.Empty;
                        var js = string.Empty;
                        var fi = string.Empty;
                        var jscontrols = string.Empty;
                        var removeaft = string.Empty;
                        var addtourl = string.Empty;
                        // Looks up the script, the find pattern and the URL suffix for the URL
                        // this pass uses; jscontrols goes in empty.
                        VideoConverter.GetJsForPage(url2.Length > 0 && firsttry != false ? url2 : url, out js, out fi, jscontrols, out removeaft, out addtourl);
                        // The suffix is added to whichever URL this pass uses, so later lookups
                        // and the cache key see the extended URL. A retry of the page URL that
                        // already has it doesn't add it again.
                        if (addtourl.Length > 0)
                        {
                            if (url2.Length > 0 && firsttry != false)
                            {
                                url2 += addtourl;
                            }
                            else if (firsttry || url2.Length > 0)
                            {
                                url += addtourl;
                            }
                        }
                        // A value starting with the 11-character prefix "FlashVideo:" holds a
                        // regex up to its last '#'. It runs against this pass's URL and its
                        // findurl group becomes fi: "FlashVideo:id=(?<findurl>\d+)#x" on a URL
                        // containing id=42 gives "42". No '#', an empty pattern, or no match leave
                        // fi empty.
                        if (fi.IndexOf("FlashVideo:") == 0)
                        {
                            try
                            {
                                fi = fi.Substring(11, fi.Length - 11);
                                if (fi.LastIndexOf("#") != -1)
                                {
                                    fi = fi.Substring(0, fi.LastIndexOf("#"));
                                    if (fi.Length > 0)
                                    {
                                        var objelements = Regex.Match((url2.Length > 0 && firsttry != false ? url2 : url), fi, RegexOptions.Singleline);
                                        if (objelements.Success)
                                        {
                                            fi = objelements.Groups["findurl"].Value;
                                        }
                                        else
                                        {
                                            fi = string.Empty;
                                        }
                                    }
                                    else
                                    {
                                        fi = string.Empty;
                                    }
                                }
                                else
                                {
                                    fi = string.Empty;
                                }
                            }
                            catch (Exception ex)
                            {
                                Log(ex.ToString());
                            }
                        }
                        // The URL, cookies, script and find value are quoted and escaped; the
                        // marker and Domain are not quoted, so Domain must not contain spaces.
                        p.StartInfo.Arguments += "-url \"" + EscapeArgument((url2.Length > 0 && firsttry != false) ? url2 : url) +
                                                 "\" -cookies \"" +
                                                 EscapeArgument(cookies) +
                                                 "\" -subthis \"" + EscapeArgument(js) +
                                                 "\" -findurl \"" +
                                                 EscapeArgument(fi) +
                                                 "\" -timementionedinjs " + marker.ToString() + " -domain " + Domain +
                                                 " ";
                        // With isfornontray false, the block below starts the helper and collects
                        // its output.
                        var isfornontray = false;
                        lock (objl1)
                        {
                        }
                        string outputre = string.Empty;
                        if (!isfornontray)
                        {
                            // The error mode is changed only around Start, and the using block
                            // restores it as soon as the process exists.
                            using (new ChangeErrorMode(
                                ChangeErrorMode.ErrorModes.FailCriticalErrors |
                                ChangeErrorMode.ErrorModes.NoGpFaultErrorBox))
                            {
                                p.Start();
                            }
                            var waitor = DateTime.Now;
                            var exited = false;
                            // The helper gets up to 80 seconds, polled every 100 ms. A shutdown
                            // request or an aborted download stops the wait early. A wait that
                            // ends without the helper's exit leaves outputre empty, so no link is
                            // parsed, and stops the helper.
                            while ((DateTime.Now - waitor).TotalSeconds < 80)
                            {
                                if (p.WaitForExit(100))
                                {
                                    exited = true;
                                    break;
                                }
                                if (!ShouldRun() || (d != null && d.AbortMainThread))
                                {
                                    exited = false;
                                    break;
                                }
                            }
                            if (exited)
                            {
                                // Output is read in one go after exit; a killed helper leaves
                                // outputre empty.
                                outputre = p.StandardOutput.ReadToEnd();
                            }
                            else
                            {
                                p.Kill();
                            }
                            p.Dispose();
                        }
                        var sm = Regex.Matches(outputre, "### HTML_URL:`(?<urlf>.*?)`:URL_END.*?### HTML_HEADERS:`(?<headers>.*?)`:HEADERS_END",
                                               RegexOptions.Singleline);
                        if (sm.Count >= 1)
                        {
                            rl.URL = sm[0].Groups["urlf"].Value;
                            rl.HEADERS = sm[0].Groups["headers"].Value;
                            // The cache key is this pass's URL, including any suffix added above;
                            // cookies are stored but play no part in lookups.
                            CacheLinks cl;
                            cl.cookies = cookies;
                            cl.url = (url2.Length > 0 && firsttry != false) ? url2 : url;
                            cl.rl = rl;
                            lock (obj)
                            {
                                try
                                {
                                    // ToArray copies the list so Remove doesn't break the
                                    // enumeration; older entries for the same URL go before the
                                    // new one is added.
                                    foreach (var ct in listcache.ToArray())
                                    {
                                        if (ct.url == ((url2.Length > 0 && firsttry != false) ? url2 : url))
                                        {
                                            listcache.Remove(ct);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log(ex.ToString());
                                }
                                listcache.Add(cl);
                            }
                            return rl;
                        }
                        // After a failed first pass the loop retries with the page URL unless a
                        // shutdown or abort was requested; with firsttry false, url2 is no longer
                        // used or matched in the cache.
                        if (firsttry)
                        {
                            firsttry = false;
                            if (ShouldRun() && (d != null ? !d.AbortMainThread : true))
                            {
                                continue;
                            }
                            return rl;
                        }
                        return rl;

                    }
                    catch (Exception ex)
                    {
                        // Any exception inside a pass breaks out of the loop, and the method then
                        // returns null.
                        Log(ex.ToString());
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
            finally
            {
                // Runs on every exit after WaitForFree, including the returns inside the loop.
                ReleaseIe();
            }
            return null;
        }
        #endregion

        #region Public Class

        /// <summary>
        /// Sends requests over raw sockets and fetches whole pages over HTTP, with a page cache
        /// shared under objcache.
        /// </summary>
        public class Program
        {
            #region Static Fields

            /// <summary>
            /// Guards listwebsite in GetWebsite's lookup and update.
            /// </summary>
            public static object objcache = new object();
            public static List<CacheWebsite> listwebsite = new List<CacheWebsite>();

            #endregion

            #region Static Methods

            /// <summary>
            /// Accepts a server certificate only when SslPolicyErrors is None; all three TLS paths
            /// below use it.
            /// </summary>
            private static bool MyRemoteCertificateValidationCallback(object sender, X509Certificate certificate,
                                                                      X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            }

            public static string ExtractDomainNameFromURL(string Url)
            {
                try
                {
                    if (!Url.Contains("://"))
                    {
                        Url = "http://" + Url;
                    }
                    return new Uri(Url).Host;
                }
                catch (Exception ex)
                {
                    Log(ex.ToString());
                }
                return string.Empty;
            }

            public static string ExtractScheme(string Url)
            {
                try
                {
                    if (!Url.Contains("://"))
                    {
                        Url = "http://" + Url;
                    }
                    return new Uri(Url).Scheme;
                }
                catch (Exception ex)
                {
                    Log(ex.ToString());
                }
                return string.Empty;
            }

            /// <summary>
            /// Reads one byte at a time until a blank line (CRLF or bare LF pair) appears, so no
            /// byte after the header block is consumed and the stream is left at the start of the
            /// body, which httpreqflv then copies. Returns true only when the terminator arrived;
            /// end of stream or an exception such as a receive timeout gives false.
            /// </summary>
            private static bool ReadFromNetworkStream(NetworkStream nws, ref string bufferread)
            {
                var ret = false;
                try
                {
                    var bufferReads = new byte[1];
                    bufferread = string.Empty;
                    while (bufferread.IndexOf("\r\n\r\n") == -1 &&
                           bufferread.IndexOf("\n\n") == -1 &&
                           nws.Read(bufferReads, 0, 1) == 1)
                    {
                        // ASCII decoding turns each byte above 127 into '?', so header text is
                        // only exact for 7-bit input.
                        var s = Encoding.ASCII.GetString(bufferReads);
                        bufferread += s;
                    }
                    if (bufferread.IndexOf("\r\n\r\n") != -1 ||
                        bufferread.IndexOf("\n\n") != -1)
                    {
                        ret = true;
                    }
                }
                catch (Exception ex)
                {
                    Log(ex.ToString());
                }
                return ret;
            }

            /// <summary>
            /// Same header read as ReadFromNetworkStream, over the decrypted TLS stream, leaving it
            /// positioned at the body.
            /// </summary>
            private static bool ReadFromSslStream(SslStream nws, ref string bufferread)
            {
                var ret = false;
                try
                {
                    var bufferReads = new byte[1];
                    bufferread = string.Empty;
                    while (bufferread.IndexOf("\r\n\r\n") == -1 &&
                           bufferread.IndexOf("\n\n") == -1 &&
                           nws.Read(bufferReads, 0, 1) == 1)
                    {
                        var s = Encoding.ASCII.GetString(bufferReads);
                        bufferread += s;
                    }
                    if (bufferread.IndexOf("\r\n\r\n") != -1 ||
                        bufferread.IndexOf("\n\n") != -1)
                    {
                        ret = true;
                    }
                }
                catch (Exception ex)
                {
                    Log(ex.ToString());
                }
                return ret;
            }

            /// <summary>
            /// Returns the page text for url, from listwebsite unless force is set. Otherwise it
            /// resolves the host, tries its addresses in turn, caches a non-empty body and returns
            /// it. An empty string means failure or a scheme other than http and https; null comes
            /// back when resolution yields no addresses.
            /// </summary>
            public static string GetWebsite(string url, string cookies, bool force)
            {
                if (url == null || url.Length <= 0)
                {
                    return string.Empty;
                }
                var bufferout = string.Empty;
                var foundinbuffer = false;
                lock (objcache)
                {
                    foreach (var cw in listwebsite)
                    {
                        if (cw.url == url)
                        {
                            bufferout = cw.data;
                            foundinbuffer = true;
                        }
                    }
                }

                if (foundinbuffer && !force)
                {
                    return bufferout;
                }
                try
                {
                    var domainname = ExtractDomainNameFromURL(url);
                    var scheme = ExtractScheme(url);
                    if (scheme != "http" && scheme != "https")
                    {
                        return string.Empty;
                    }
                    var ips = Dns.GetHostAddresses(domainname);

                    // Adds the addresses of the last two host labels after the host's own:
                    // "video.example.com" also looks up "example.com". A host with one dot, such
                    // as "example.com", skips this. A failed second lookup is logged and the first
                    // list kept.
                    if (domainname.LastIndexOf('.') != -1)
                    {
                        var ss = domainname.Substring(domainname.LastIndexOf('.') + 1,
                                                      domainname.Length - domainname.LastIndexOf('.') - 1);
                        domainname = domainname.Substring(0, domainname.LastIndexOf('.'));
                        if (domainname.LastIndexOf('.') != -1)
                        {
                            var ss2 = domainname.Substring(domainname.LastIndexOf('.') + 1,
                                                           domainname.Length - domainname.LastIndexOf('.') - 1);
                            var domainr = ss2 + "." + ss;
                            try
                            {
                                var ipss = Dns.GetHostAddresses(domainr);
                                if (ipss != null)
                                {
                                    if (ipss.Length > 0)
                                    {
                                        var F = new IPAddress[ips.Length + ipss.Length];

                                        for (var i = 0; i < ips.Length; i++)
                                        {
                                            F[i] = ips[i];
                                        }

                                        for (var j = ips.Length; j < ips.Length + ipss.Length; j++)
                                            F[j] = ipss[j - ips.Length];
                                        ips = F;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log(ex.ToString());
                            }
                        }
                    }

                    if (ips == null || ips.Length <= 0)
                    {
                        return null;
                    }
                    // The TcpClient connection to each address is only opened and closed; the page
                    // itself is fetched by HttpWebRequest from url. A connect or request failure
                    // falls to the next address, so the same request may be sent once per address.
                    foreach (var ip in ips)
                    {
                        TcpClient tcpClient = null;
                        HttpWebResponse response = null;
                        Stream stream = null;
                        try
                        {
                            tcpClient = new TcpClient(ip.ToString(), scheme == "http" ? 80 : 443);
                            tcpClient.SendTimeout = 1000;
                            tcpClient.ReceiveTimeout = 1000;
                            var sb = new StringBuilder();
                            var buf = new byte[8192];
                            var request = (HttpWebRequest) WebRequest.Create(url);
                            // The request has a 4-second timeout and a fixed user agent string.
                            request.Timeout = 4000;
                            request.UserAgent = "Tiffany 2";
                            response = (HttpWebResponse) request.GetResponse();
                            stream = response.GetResponseStream();

                            string tempString = null;
                            int count = 0;

                            // Reads 8192-byte chunks until Read returns 0; ASCII decoding per
                            // chunk turns any byte above 127 into '?'.
                            do
                            {
                                count = stream.Read(buf, 0, buf.Length);

                                if (count != 0)
                                {
                                    tempString = Encoding.ASCII.GetString(buf, 0, count);
                                    sb.Append(tempString);
                                }
                            } while (count > 0);
                            // Only a non-empty body is cached; an empty body is returned but not
                            // stored, so the next call fetches again.
                            if (sb.ToString().Length > 0)
                            {
                                CacheWebsite cw;
                                cw.data = sb.ToString();
                                cw.url = url;
                                lock (objcache)
                                {
                                    try
                                    {
                                        // Copies the list with ToArray so entries for the same URL
                                        // can be removed while iterating, leaving one per URL
                                        // after the Add.
                                        foreach (var cw2 in listwebsite.ToArray())
                                        {
                                            if (cw2.url == url)
                                            {
                                                listwebsite.Remove(cw2);
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    listwebsite.Add(cw);
                                }
                            }
                            return sb.ToString();
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            if (response != null)
                            {
                                response.Close();
                            }
                            if (stream != null)
                            {
                                stream.Close();
                            }
                            if (tcpClient != null)
                            {
                                tcpClient.Close();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log(ex.ToString());
                }
                return string.Empty;
            }

            /// <summary>
            /// Sends Data to the URL's host and reads the response headers. On 200 or 206 the open
            /// stream and client go out through the ref parameters and the caller owns them. On any
            /// other status the first time, GetFlvLink re-resolves rlorg.URL with force and the
            /// loop retries; otherwise it returns false.
            /// </summary>
            public static bool httpreqflvheaders(string url, string Data, ref string Headers, ref ResourceLocation rlorg,
                                                 ref Stream streamout,
                                                 ref SslStream sslstreamout, long initialPosition, long endPosition,
                                                 ref TcpClient tcpclientout, Downloader d)
            {
                // Every finally block sets firstcall false, so re-resolution happens at most once
                // per call and a second bad status ends in false.
                bool firstcall = true;
                // Cleared just before a successful return, so the finally blocks leave the
                // handed-out stream and client open.
                var remainingopen = true;
                while (true)
                {
                    if (url == null || Data == null || url.Length < 0 ||
                        Data.Length < 0)
                    {
                        return false;
                    }

                    try
                    {
                        try
                        {
                            var domainname = ExtractDomainNameFromURL(url);
                            var scheme = ExtractScheme(url);
                            if (scheme != "http" && scheme != "https")
                            {
                                return false;
                            }

                            // Connects by host name with no send or receive timeout set, unlike
                            // the other overload's 2 seconds.
                            var tcpClient = new TcpClient(domainname, scheme == "http" ? 80 : 443);
                            if (scheme == "http")
                            {
                                NetworkStream networkStream = null;
                                try
                                {
                                    networkStream = tcpClient.GetStream();
                                    // Data must be a complete request ending in a blank line; this
                                    // turns its bare line feeds into CRLF before sending.
                                    EnsureCLRF(ref Data);
                                    var bufferWrite = Encoding.ASCII.GetBytes(Data);
                                    networkStream.Write(bufferWrite, 0, bufferWrite.Length);
                                    var bufferRead = new byte[tcpClient.ReceiveBufferSize];
                                    var output = string.Empty;

                                    if (!ReadFromNetworkStream(networkStream, ref output))
                                    {
                                        throw new Exception();
                                    }

                                    // Headers gets the raw response header text even when the
                                    // status then proves wrong.
                                    Headers = output;

                                    // The Parse result isn't checked; GetCode gives an empty
                                    // string when the status line didn't match, which counts as a
                                    // bad status.
                                    var sp = new HttpHeaderParser(output);
                                    sp.Parse();
                                    if (sp.GetCode() != "200" && sp.GetCode() != "206")
                                    {
                                        if (firstcall)
                                        {
                                            firstcall = false;
                                            // When GetFlvLink returns null, reading its URL
                                            // throws; the catch logs it and the method returns
                                            // false.
                                            rlorg.AdditionalResourceInfo = UseIE.GetFlvLink(rlorg.URL, string.Empty, true, d);
                                            url = rlorg.AdditionalResourceInfo.URL;
                                            sp = new HttpHeaderParser(rlorg.AdditionalResourceInfo.HEADERS);
                                            if (sp.Parse())
                                            {
                                                // AddHeader inserts the line before the blank line:
                                                // positions 0 and 999 give "Range: bytes=0-999".
                                                // When the new headers don't parse, the throw below
                                                // ends the call with false.
                                                sp.AddHeader("Range",
                                                             "bytes=" + initialPosition.ToString() + "-" +
                                                             endPosition.ToString());
                                                var kk = sp.m_headers;
                                                // The retry sends the new link's headers with the
                                                // Range line, and url now points at the new link.
                                                Data = kk;
                                                continue;
                                            }
                                        }
                                        throw new Exception();
                                    }
                                    // The caller must close these; this method no longer touches
                                    // them.
                                    streamout = networkStream;
                                    tcpclientout = tcpClient;
                                    remainingopen = false;
                                    return true;
                                }
                                catch (Exception ex)
                                {
                                    Log(ex.ToString());
                                }
                                finally
                                {
                                    // Closes only when the stream was not handed out, that is on
                                    // every failure path.
                                    if (remainingopen)
                                    {
                                        networkStream.Close();
                                        tcpClient.Close();
                                    }
                                    firstcall = false;
                                }
                            }
                            else
                            {
                                // Same flow over TLS: the handshake uses the host name as the
                                // target, and the certificate must pass
                                // MyRemoteCertificateValidationCallback.
                                SslStream sslStream = null;
                                try
                                {
                                    sslStream = new SslStream(tcpClient.GetStream(), false,
                                                              MyRemoteCertificateValidationCallback);

                                    sslStream.AuthenticateAsClient(domainname);
                                    EnsureCLRF(ref Data);
                                    var bufferWrite = Encoding.ASCII.GetBytes(Data);
                                    sslStream.Write(bufferWrite, 0, bufferWrite.Length);
                                    var bufferRead = new byte[tcpClient.ReceiveBufferSize];
                                    var output = string.Empty;

                                    if (!ReadFromSslStream(sslStream, ref output))
                                    {
                                        throw new Exception();
                                    }
                                    Headers = output;
                                    var sp = new HttpHeaderParser(output);
                                    sp.Parse();

                                    if (sp.GetCode() != "200" && sp.GetCode() != "206")
                                    {
                                        if (firstcall)
                                        {
                                            firstcall = false;
                                            rlorg.AdditionalResourceInfo =
                                                GetFlvLink(rlorg.URL, string.Empty, true, d);
                                            url = rlorg.AdditionalResourceInfo.URL;
                                            sp =
                                                new HttpHeaderParser(rlorg.AdditionalResourceInfo.HEADERS);
                                            if (sp.Parse())
                                            {
                                                sp.AddHeader("Range",
                                                             "bytes=" + initialPosition.ToString() + "-" +
                                                             endPosition.ToString());
                                                var kk = sp.m_headers;
                                                Data = kk;
                                                continue;
                                            }
                                        }
                                        throw new Exception();
                                    }
                                    sslstreamout = sslStream;
                                    tcpclientout = tcpClient;
                                    remainingopen = false;
                                    return true;
                                }
                                catch (Exception ex)
                                {
                                    Log(ex.ToString());
                                }
                                finally
                                {
                                    if (remainingopen)
                                    {
                                        sslStream.Close();
                                        tcpClient.Close();
                                    }
                                    firstcall = false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(ex.ToString());
                        }
                    }
                    finally
                    {
                        firstcall = false;
                    }
                    break;
                }
                return false;
            }

            /// <summary>
            /// Checks that a request succeeds without keeping the connection: only status 200
            /// passes, and the stream and client are closed on every path. On a bad first status it
            /// re-resolves with GetFlvLink and resends the resolved HEADERS verbatim, with no Range
            /// line.
            /// </summary>
            public static bool httpreqflvheaders(string url, string Data, ref string Headers, ref ResourceLocation rlorg, Downloader d)
            {
                bool firstcall = true;
                while (true)
                {
                    if (url == null || Data == null || url.Length < 0 ||
                        Data.Length < 0)
                    {
                        return false;
                    }

                    try
                    {
                        try
                        {
                            var domainname = ExtractDomainNameFromURL(url);
                            var scheme = ExtractScheme(url);
                            if (scheme != "http" && scheme != "https")
                            {
                                return false;
                            }

                            var tcpClient = new TcpClient(domainname, scheme == "http" ? 80 : 443);
                            // Sends and header reads give up after 2 seconds, surfacing as an
                            // exception that makes the call return false.
                            tcpClient.SendTimeout = 2000;
                            tcpClient.ReceiveTimeout = 2000;
                            if (scheme == "http")
                            {
                                NetworkStream networkStream = null;
                                try
                                {
                                    networkStream = tcpClient.GetStream();
                                    EnsureCLRF(ref Data);
                                    var bufferWrite = Encoding.ASCII.GetBytes(Data);
                                    networkStream.Write(bufferWrite, 0, bufferWrite.Length);
                                    var bufferRead = new byte[tcpClient.ReceiveBufferSize];
                                    var output = string.Empty;

                                    if (!ReadFromNetworkStream(networkStream, ref output))
                                    {
                                        throw new Exception();
                                    }

                                    Headers = output;
                                    var sp = new HttpHeaderParser(output);
                                    sp.Parse();
                                    if (sp.GetCode() != "200")
                                    {
                                        if (firstcall)
                                        {
                                            firstcall = false;
                                            rlorg.AdditionalResourceInfo = UseIE.GetFlvLink(rlorg.URL, string.Empty, true, d);
                                            url = rlorg.AdditionalResourceInfo.URL;
                                            // The resolved request text becomes Data as is;
                                            // EnsureCLRF normalizes it at the top of the next
                                            // pass.
                                            Data = rlorg.AdditionalResourceInfo.HEADERS;
                                            continue;
                                        }
                                        throw new Exception();
                                    }
                                    networkStream.Close();
                                    tcpClient.Close();
                                    return true;
                                }
                                catch (Exception ex)
                                {
                                    Log(ex.ToString());
                                }
                                finally
                                {
                                    networkStream.Close();
                                    tcpClient.Close();
                                    firstcall = false;
                                }
                            }
                            else
                            {
                                SslStream sslStream = null;
                                try
                                {
                                    sslStream = new SslStream(tcpClient.GetStream(), false,
                                                              MyRemoteCertificateValidationCallback);

                                    sslStream.AuthenticateAsClient(domainname);
                                    EnsureCLRF(ref Data);
                                    var bufferWrite = Encoding.ASCII.GetBytes(Data);
                                    sslStream.Write(bufferWrite, 0, bufferWrite.Length);
                                    var bufferRead = new byte[tcpClient.ReceiveBufferSize];
                                    var output = string.Empty;

                                    if (!ReadFromSslStream(sslStream, ref output))
                                    {
                                        throw new Exception();
                                    }

                                    Headers = output;
                                    var sp = new HttpHeaderParser(output);
                                    sp.Parse();
                                    if (sp.GetCode() != "200")
                                    {
                                        if (firstcall)
                                        {
                                            firstcall = false;
                                            rlorg.AdditionalResourceInfo = UseIE.GetFlvLink(rlorg.URL, string.Empty, true, d);
                                            url = rlorg.AdditionalResourceInfo.URL;
                                            Data = rlorg.AdditionalResourceInfo.HEADERS;
                                            continue;
                                        }
                                        throw new Exception();
                                    }
                                    sslStream.Close();
                                    tcpClient.Close();
                                    return true;
                                }
                                catch (Exception ex)
                                {
                                    Log(ex.ToString());
                                }
                                finally
                                {
                                    sslStream.Close();
                                    tcpClient.Close();
                                    firstcall = false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(ex.ToString());
                        }
                    }
                    finally
                    {
                        firstcall = false;
                    }
                    break;
                }
                return false;
            }

            /// <summary>
            /// Sends Data, requires status 200, then writes the whole body to SaveFileName and
            /// returns true at end of stream. progress holds a percentage, written under Monitor on
            /// obj, only when Content-Length is a positive integer. There is no re-resolution here;
            /// any failure is logged and gives false.
            /// </summary>
            public static bool httpreqflv(string url, string Data, string SaveFileName, ref object obj, ref double progress)
            {
                var firstcall = true;
                var lockedm = false;
                var haveprogress = false;
                try
                {
                    try
                    {
                        var domainname = ExtractDomainNameFromURL(url);
                        var scheme = ExtractScheme(url);
                        if (scheme != "http" && scheme != "https")
                        {
                            return false;
                        }

                        var tcpClient = new TcpClient(domainname, scheme == "http" ? 80 : 443);
                        if (scheme == "http")
                        {
                            NetworkStream networkStream = null;
                            BinaryWriter wr = null;
                            try
                            {
                                networkStream = tcpClient.GetStream();
                                EnsureCLRF(ref Data);
                                var bufferWrite = Encoding.ASCII.GetBytes(Data);
                                networkStream.Write(bufferWrite, 0, bufferWrite.Length);
                                var bufferRead = new byte[tcpClient.ReceiveBufferSize];
                                var output = string.Empty;

                                if (!ReadFromNetworkStream(networkStream, ref output))
                                {
                                    throw new Exception();
                                }
                                var sp = new HttpHeaderParser(output);
                                sp.Parse();
                                if (sp.GetCode() != "200")
                                {
                                    throw new Exception();
                                }

                                output = string.Empty;
                                var contentlength = 0;
                                if (sp.GetHeader("Content-Length", ref output))
                                {
                                    haveprogress = true;
                                    try
                                    {
                                        // A value that isn't an int, including one above
                                        // int.MaxValue, throws and turns progress reporting off;
                                        // zero or less is rejected the same way.
                                        contentlength = int.Parse(output);
                                        if (contentlength <= 0)
                                        {
                                            throw new Exception();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        haveprogress = false;
                                        Log(ex.ToString());
                                    }
                                }
                                var read = 0;
                                var total = 0;
                                // FileMode.Create truncates an existing file, so a failed download
                                // leaves a partial or empty file behind.
                                wr = new BinaryWriter(File.Open(SaveFileName, FileMode.Create));
                                // Copies until the peer closes the connection; Content-Length is
                                // only used for progress, not to stop reading.
                                while ((read = networkStream.Read(bufferRead, 0, bufferRead.Length)) > 0)
                                {
                                    total += read;
                                    if (haveprogress)
                                    {
                                        try
                                        {
                                            // If Enter throws, for example on a null obj, the
                                            // error is logged and progress is still written
                                            // without the lock.
                                            Monitor.Enter(obj);
                                            lockedm = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            Log(ex.ToString());
                                        }
                                        // Percentage of bytes received: 5000 of 20000 gives 25.
                                        progress = (double.Parse(total.ToString())/
                                                    double.Parse(contentlength.ToString()))*
                                                   double.Parse(100.ToString());
                                        try
                                        {
                                            if (lockedm)
                                            {
                                                Monitor.Exit(obj);
                                            }
                                            lockedm = false;
                                        }
                                        catch (Exception ex)
                                        {
                                            lockedm = false;
                                            Log(ex.ToString());
                                        }
                                    }
                                    wr.Write(bufferRead, 0, read);
                                }
                                wr.Close();

                                networkStream.Close();
                                tcpClient.Close();
                                return true;
                            }
                            catch (Exception ex)
                            {
                                Log(ex.ToString());
                            }
                            finally
                            {
                                if (wr != null)
                                {
                                    wr.Close();
                                }
                                // lockedm is only still true when an exception came between Enter
                                // and Exit, so the lock is released here.
                                if (lockedm)
                                {
                                    Monitor.Exit(obj);
                                }
                                networkStream.Close();
                                tcpClient.Close();
                                firstcall = false;
                            }
                        }
                        else
                        {
                            // Same download over TLS, with the handshake against the host name and
                            // the body copied from the decrypted stream.
                            SslStream sslStream = null;
                            BinaryWriter wr = null;
                            try
                            {
                                sslStream = new SslStream(tcpClient.GetStream(), false,
                                                          MyRemoteCertificateValidationCallback);

                                sslStream.AuthenticateAsClient(domainname);
                                EnsureCLRF(ref Data);
                                var bufferWrite = Encoding.ASCII.GetBytes(Data);
                                sslStream.Write(bufferWrite, 0, bufferWrite.Length);
                                var bufferRead = new byte[tcpClient.ReceiveBufferSize];
                                var output = string.Empty;

                                if (!ReadFromSslStream(sslStream, ref output))
                                {
                                    throw new Exception();
                                }

                                var sp = new HttpHeaderParser(output);
                                sp.Parse();
                                if (sp.GetCode() != "200")
                                {
                                    throw new Exception();
                                }

                                output = string.Empty;
                                var contentlength = 0;
                                if (sp.GetHeader("Content-Length", ref output))
                                {
                                    haveprogress = true;
                                    try
                                    {
                                        contentlength = int.Parse(output);
                                        if (contentlength <= 0)
                                        {
                                            throw new Exception();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        haveprogress = false;
                                        Log(ex.ToString());
                                    }
                                }
                                var read = 0;
                                var total = 0;
                                wr = new BinaryWriter(File.Open(SaveFileName, FileMode.Create));
                                while ((read = sslStream.Read(bufferRead, 0, bufferRead.Length)) > 0)
                                {
                                    total += read;
                                    if (haveprogress)
                                    {
                                        try
                                        {
                                            Monitor.Enter(obj);
                                            lockedm = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            Log(ex.ToString());
                                        }
                                        progress = (double.Parse(total.ToString())/
                                                    double.Parse(contentlength.ToString()))*
                                                   double.Parse(100.ToString());
                                        try
                                        {
                                            if (lockedm)
                                            {
                                                Monitor.Exit(obj);
                                            }
                                            lockedm = false;
                                        }
                                        catch (Exception ex)
                                        {
                                            lockedm = false;
                                            Log(ex.ToString());
                                        }
                                    }
                                    wr.Write(bufferRead, 0, read);
                                }
                                wr.Close();

                                sslStream.Close();
                                tcpClient.Close();
                                return true;
                            }
                            catch (Exception ex)
                            {
                                Log(ex.ToString());
                            }
                            finally
                            {
                                if (wr != null)
                                {
                                    wr.Close();
                                }
                                sslStream.Close();
                                tcpClient.Close();
                                firstcall = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(ex.ToString());
                    }
                }
                finally
                {
                    firstcall = false;
                }
                return false;
            }
            #endregion
            #region Public Classes

            /// <summary>
            /// Holds raw header text in m_headers; Parse fills code and headersparsed from it,
            /// while AddHeader edits only the text, so headers added afterwards don't appear in
            /// GetHeader until a new parser parses the text.
            /// </summary>
            public class HttpHeaderParser
            {
                #region Fields

                public string code;
                public string m_headers;
                public List<structHTTPheader> headersparsed = new List<structHTTPheader>();

                #endregion

                #region Constructors

                public HttpHeaderParser(string headers)
                {
                    m_headers = headers;
                }

                #endregion
                #region Public Methods

                /// <summary>
                /// Same rule as Program.ExtractScheme: a missing scheme means "http", and a bad or
                /// null URL gives an empty string after logging.
                /// </summary>
                public static string ExtractScheme(string Url)
                {
                    try
                    {
                        if (!Url.Contains("://"))
                        {
                            Url = "http://" + Url;
                        }
                        return new Uri(Url).Scheme;
                    }
                    catch (Exception ex)
                    {
                        Log(ex.ToString());
                    }
                    return string.Empty;
                }

                /// <summary>
                /// Replaces every CRLF CRLF pair, normally only the one that ends the headers: "GET
                /// / HTTP/1.1\r\nHost: a\r\n\r\n" with Range bytes=0-9 becomes "...Host:
                /// a\r\nRange: bytes=0-9\r\n\r\n". Text ending in bare line feeds is left
                /// unchanged.
                /// </summary>
                public void AddHeader(string HeaderName, string HeaderValue)
                {
                    m_headers = m_headers.Replace("\r\n\r\n", "\r\n" + HeaderName + ": " + HeaderValue + "\r\n\r\n");
                }

                public string GetCode()
                {
                    return code;
                }

                /// <summary>
                /// Case-insensitive match by name; the first match wins, and value is left
                /// untouched when no header matches.
                /// </summary>
                public bool GetHeader(string HeaderName, ref string value)
                {
                    var ret = false;
                    for (var irt3 = 0; irt3 < headersparsed.Count; irt3++)
                    {
                        if (headersparsed[irt3].HeaderName.ToLower() == HeaderName.ToLower())
                        {
                            value = headersparsed[irt3].HeaderValue;
                            ret = true;
                            break;
                        }
                    }
                    return ret;
                }

                /// <summary>
                /// Requires a blank line in the text, then reads lines until the first empty one.
                /// The first line is the status line and each later one must be "Name: value". A
                /// line that doesn't match returns false with the headers read so far kept. True
                /// only when at least one header was stored; a second call appends duplicates.
                /// </summary>
                public bool Parse()
                {
                    var ret = false;
                    if (
                        m_headers.IndexOf("\n\n") == -1 &&
                        m_headers.IndexOf("\r\n\r\n") == -1
                        )
                    {
                        return false;
                    }

                    using (var stringreader = new StringReader(m_headers))
                    {
                        var line = string.Empty;
                        var count2 = 0;
                        while ((line = stringreader.ReadLine()) != null && line.Length > 0)
                        {
                            var match = Regex.Match(line,
                                                    "^(?<NAME>(.*?))\\x3A[ ]+(?<VALUE>.*)$");
                            if (!match.Success && count2 > 0)
                            {
                                return false;
                            }
                            structHTTPheader sp;
                            if (count2 > 0)
                            {
                                sp.HeaderName = match.Groups["NAME"].Value;
                                sp.HeaderValue = match.Groups["VALUE"].Value;
                                headersparsed.Add(sp);
                            }
                            else
                            {
                                // code holds the three-digit status after the HTTP version and
                                // its space on the status line. A status line that doesn't match
                                // gives an empty code, because count2 is still 0 here.
                                var mmm = Regex.Match(line, @"^[A-Z/1-9]+\x2E[0-9]+\x20(?<VALUE>[0-9]{3})");
                                if (!mmm.Success && count2 > 0)
                                {
                                    return false;
                                }
                                code = mmm.Groups["VALUE"].Value;
                            }
                            count2++;
                        }
                        if (headersparsed.Count > 0)
                        {
                            ret = true;
                        }
                    }
                    return ret;
                }

                #endregion
                #region Structs

                public struct structHTTPheader
                {
                    #region Public Fields

                    public string HeaderName;
                    public string HeaderValue;

                    #endregion
                }

                #endregion
            }

            /// <summary>
            /// One cached page: the URL requested and the body text returned for it.
            /// </summary>
            public struct CacheWebsite
            {
                #region Public Fields

                public string url;
                public string data;

                #endregion
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// One cached resolution: the URL a helper pass used, the cookies sent, and the link and
        /// headers it produced.
        /// </summary>
        public struct CacheLinks
        {
            #region Public Fields

            public string url;
            public string cookies;
            public ResourceLocation rl;

            #endregion
        }

        /// <summary>
        /// Loads a native library in its constructor, wraps its exports in cdecl delegates, and
        /// starts it through StartIeInstance. WasAllInit ends up false when any export is missing
        /// or startup did not complete, though a failed startup kills the process before the
        /// constructor returns.
        /// </summary>
        public class IeInstance
        {

            #region Public Fields

            public bool wasinitialized = false;
            public string htm = string.Empty;
            public string url = string.Empty;
            public bool loaded = false;
 
            #endregion
            #region Delegates

            /// <summary>
            /// Each delegate uses the cdecl convention; StringBuilder arguments are marshaled as
            /// buffers the native side can fill.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate int Initialize(int sw);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void EnterM();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void ReleaseM();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate int loadedM();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void loadpageM(StringBuilder bb, StringBuilder bb1, StringBuilder bb2);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate int WaitForLoadPageM(int timeoutsec);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate int WaitForUrlM(int timeoutsec, StringBuilder bb, int cap);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate int RecvMessageFromClientcs(StringBuilder b, int timeout, int maxcount);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate int SendMessageToClientcs(StringBuilder b, int timeout);

            #endregion

            #region Fields
            public Initialize InitializePtr = null;
            public RecvMessageFromClientcs RecvMessageFromClientcsPtr = null;
            public SendMessageToClientcs SendMessageToClientcsPtr = null;
            public EnterM EnterMPtr = null;
            public ReleaseM ReleaseMPtr = null;
            public loadedM loadedMPtr = null;
            public loadpageM loadpageMPtr = null;
            public WaitForLoadPageM WaitForLoadPageMPtr = null;
            public WaitForUrlM WaitForUrlMPtr = null;
            public bool WasAllInit = false;

            /// <summary>
            /// Polled by WaitForLoadPage under msgIE; GetFlvLink resets it to false before loading
            /// a page.
            /// </summary>
            private bool pageloaded = false;

            private bool busy = false;

            private IntPtr libaryHandle = IntPtr.Zero;

            private object msgIE = new object();

            #endregion
            #region Constructors and Destructors
            /// <summary>
            /// A missing export leaves its delegate null and clears WasAllInit, but StartIeInstance
            /// still runs; without Initialize the call throws, retcode stays 0 and the process is
            /// killed.
            /// </summary>
            public IeInstance(int sw)
            {
                libaryHandle = LoadLibraryA("FlvSharp-Webbrowser-Program.dll");
                WasAllInit = true;
                var ptr = GetProcAddress(libaryHandle, "Initialize");
                if (ptr != IntPtr.Zero)
                {
                    InitializePtr = (Initialize)Marshal.GetDelegateForFunctionPointer(ptr, typeof(Initialize));
                }
                else
                {
                    WasAllInit = false;
                }
                ptr = GetProcAddress(libaryHandle, "RecvMessageFromClientcs");
                if (ptr != IntPtr.Zero)
                {
                    RecvMessageFromClientcsPtr = (RecvMessageFromClientcs)Marshal.GetDelegateForFunctionPointer(ptr, typeof(RecvMessageFromClientcs));
                }
                else
                {
                    WasAllInit = false;
                }

                ptr = GetProcAddress(libaryHandle, "SendMessageToClientcs");
                if (ptr != IntPtr.Zero)
                {
                    SendMessageToClientcsPtr = (SendMessageToClientcs)Marshal.GetDelegateForFunctionPointer(ptr, typeof(SendMessageToClientcs));
                }
                else
                {
                    WasAllInit = false;
                }
                ptr = GetProcAddress(libaryHandle, "EnterM");
                if (ptr != IntPtr.Zero)
                {
                    EnterMPtr = (EnterM)Marshal.GetDelegateForFunctionPointer(ptr, typeof(EnterM));
                }
                else
                {
                    WasAllInit = false;
                }
                ptr = GetProcAddress(libaryHandle, "ReleaseM");
                if (ptr != IntPtr.Zero)
                {
                    ReleaseMPtr = (ReleaseM)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ReleaseM));
                }
                else
                {
                    WasAllInit = false;
                }
                ptr = GetProcAddress(libaryHandle, "loadedM");
                if (ptr != IntPtr.Zero)
                {
                    loadedMPtr = (loadedM)Marshal.GetDelegateForFunctionPointer(ptr, typeof(loadedM));
                }
                else
                {
                    WasAllInit = false;
                }
                ptr = GetProcAddress(libaryHandle, "loadpageM");
                if (ptr != IntPtr.Zero)
                {
                    loadpageMPtr = (loadpageM)Marshal.GetDelegateForFunctionPointer(ptr, typeof(loadpageM));
                }
                else
                {
                    WasAllInit = false;
                }
                ptr = GetProcAddress(libaryHandle, "WaitForLoadPageM");
                if (ptr != IntPtr.Zero)
                {
                    WaitForLoadPageMPtr = (WaitForLoadPageM)Marshal.GetDelegateForFunctionPointer(ptr, typeof(WaitForLoadPageM));
                }
                else
                {
                    WasAllInit = false;
                }
                ptr = GetProcAddress(libaryHandle, "WaitForUrlM");
                if (ptr != IntPtr.Zero)
                {
                    WaitForUrlMPtr = (WaitForUrlM)Marshal.GetDelegateForFunctionPointer(ptr, typeof(WaitForUrlM));
                }
                else
                {
                    WasAllInit = false;
                }
                // Runs Initialize and waits for the load flag; after it, wasinitialized tells
                // whether startup finished.
                StartIeInstance(sw);
                if (!wasinitialized)
                {
                    WasAllInit = false;
                }
            }
            #endregion
            #region Public Methods

            /// <summary>
            /// Passes url, cookies and js to the native loader as separate buffers; a managed
            /// exception from the call is logged and gives false. cookies comes in by reference but
            /// is not written back.
            /// </summary>
            public bool LoadPage(string url, ref string cookies, string js)
            {

                var ret = false;
                busy = false;
                try
                {
                    loadpageMPtr(new StringBuilder(url), new StringBuilder(cookies), new StringBuilder(js));
                    ret = true;
                }
                catch (Exception ex)
                {
                    UseIE.Log(ex.ToString());
                }
                return ret;
            }

            public ResourceLocation GetFlvLink(string url, string cookies)
            {
                var rl = new ResourceLocation();
                if (url.IndexOf("http://foxnews.com/video/") == 0 || url.IndexOf("http://www.foxnews.com/video/") == 0 ||
                    url.IndexOf("http://video.globalpost.com/v/") == 0 ||
                    url.IndexOf("http://www.wsj.com/video/") == 0)
                {
                    try
                    {
                        var uu = new Uri(url);
                        var mm = HttpUtility.ParseQueryString(uu.Query).Get("play");
                        if (mm.Length > 0)
                        {
                            var strurl = "http://" + UseIE.Domain + "/v/" + mm;
                            var rl1 = GetFlvLink(strurl, cookies);
                            if (rl1.URL != null && rl1.HEADERS != null && rl1.URL.Length > 0 && rl1.HEADERS.Length > 0)
                            {
                                rl = rl1;
                                return rl;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        UseIE.Log(ex.ToString());
                    }
                }
                try
                {
                    htm = string.Empty;
                    pageloaded = false;
                    var sb = new StringBuilder(50000);
                    var strhtml = string.Empty;
                    var js = string.Empty;
                    var fi2 = string.Empty;
                    var jscontrols = string.Empty;
                    var jsmore = string.Empty;
                    var addtourl = string.Empty;
                    // Only the script is used from this lookup; the find pattern and URL suffix
                    // are ignored on this path.
                    VideoConverter.GetJsForPage(url, out js, out fi2, jscontrols, out jsmore, out addtourl);                   
                    if (LoadPage(url, ref cookies, js))
                    {
                        if (WaitForUrl(20, ref strhtml))
                        {
                            var m = Regex.Matches(strhtml, "### HTML_URL:`(?<urlf>.*?)`:URL_END.*?### HTML_HEADERS:`(?<headers>.*?)`:HEADERS_END",
                                               RegexOptions.Singleline);
                            if (m.Count >= 1)
                            {
                                rl.URL = m[0].Groups["urlf"].Value;
                                rl.HEADERS = m[0].Groups["headers"].Value;
                            }
                            else
                            {
                                // Text without both markers returns rl with URL and HEADERS unset,
                                // the same as a timeout.
                                return rl;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    UseIE.Log(ex.ToString());
                }
                return rl;
            }
            /// <summary>
            /// Polls pageloaded every 50 ms under msgIE until it is true or timeoutsec seconds have
            /// passed; returns whether it was seen true.
            /// </summary>
            public bool WaitForLoadPage(int timeoutsec)
            {
                var now = DateTime.Now;
                var ret = false;
                while ((DateTime.Now - now).TotalSeconds < timeoutsec)
                {
                    Monitor.Enter(msgIE);
                    if (pageloaded)
                    {
                        ret = true;
                        Monitor.Exit(msgIE);
                        break;
                    }
                    Thread.Sleep(50);
                    Monitor.Exit(msgIE);
                }
                return ret;
            }

            /// <summary>
            /// Lends a 20000-character buffer and passes its capacity, so the native side knows how
            /// much it may write; only a return of 1 counts as success and copies the text out.
            /// </summary>
            public bool WaitForUrl(int timeoutsec, ref string urll)
            {
                var sb = new StringBuilder(20000);
                if (WaitForUrlMPtr(timeoutsec, sb, sb.Capacity) == 1)
                {
                    urll = sb.ToString();
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Each loadedM check is bracketed by EnterM and ReleaseM, polling every 50 ms for up
            /// to timeoutsec seconds.
            /// </summary>
            public bool WaitForLoad(int timeoutsec)
            {
                var now = DateTime.Now;
                var ret = false;
                while ((DateTime.Now - now).TotalSeconds < timeoutsec)
                {
                    EnterMPtr();
                    if (loadedMPtr() == 1)
                    {
                        ret = true;
                        ReleaseMPtr();
                        break;
                    }
                    Thread.Sleep(50);
                    ReleaseMPtr();
                }
                return ret;
            }

            /// <summary>
            /// Runs the startup once per instance: Initialize must return 1 and the component must
            /// report loaded within 25 seconds, or the process kills itself, showing a message box
            /// unless a close is under way. When it returns, the result is true.
            /// </summary>
            public bool StartIeInstance(int sw)
            {
                if (!wasinitialized)
                {
                    int retcode = 0;
                    try
                    {
                        retcode = InitializePtr(sw);
                    }
                    catch (Exception ex)
                    {
                        UseIE.Log(ex.ToString());
                    }
                    if (retcode != 1)
                    {
                        if (!UseIE.isclosing())
                        {
                            MessageBox.Show("**2");
                        }
                        Process.GetCurrentProcess().Kill();
                    }
                    if (!WaitForLoad(25))
                    {
                        if (!UseIE.isclosing())
                        {
                            MessageBox.Show("**5");
                        }
                        Process.GetCurrentProcess().Kill();
                    }
                    wasinitialized = true;
                }
                return true;
            }

            /// <summary>
            /// Frees the library and zeroes the handle, so the finalizer does not free it a second
            /// time.
            /// </summary>
            public void DeInitialize()
            {
                if (libaryHandle != IntPtr.Zero)
                {
                    FreeLibrary(libaryHandle); 
                }
                libaryHandle = IntPtr.Zero;
            }

            #endregion
            #region Destructors

            /// <summary>
            /// Frees the library when DeInitialize was never called; it does nothing once the
            /// handle is zero.
            /// </summary>
            ~IeInstance()
            {
                if (libaryHandle != IntPtr.Zero)
                {
                    FreeLibrary(libaryHandle);
                }
            }

            #endregion
        }
    }
}
