using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoDownloader.Tests
{
    /// <summary>
    /// Serves pages on this machine's loopback at port 80, as the program's HTTP code needs, and
    /// keeps the requests it was sent. Routes are keyed by the unescaped path and query.
    /// </summary>
    public static class LocalServer
    {
        private static readonly Dictionary<string, string> Responses = new Dictionary<string, string>();
        private static readonly List<string> Received = new List<string>();
        private static readonly Dictionary<string, KeyValuePair<int, ManualResetEvent>> Held = new Dictionary<string, KeyValuePair<int, ManualResetEvent>>();
        private static readonly Encoding Bytes = Encoding.GetEncoding("iso-8859-1");

        static LocalServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 80);
            listener.Start();
            new Thread(delegate()
            {
                for (;;)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(delegate() { Answer(client); }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Serves body with status 200 and its Content-Length, and returns the page's address.
        /// </summary>
        public static string Page(string path, string body)
        {
            return Serve(path, "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
        }

        /// <summary>
        /// Serves a raw response, and returns the address of path.
        /// </summary>
        public static string Serve(string path, string response)
        {
            lock (Responses)
            {
                Responses[path] = response;
            }
            return "http://localhost" + path;
        }

        /// <summary>
        /// Serves body with status 200 only after ms, unless the client closes the connection
        /// first. The event is set when a client closes a connection held this way.
        /// </summary>
        public static ManualResetEvent Hold(string path, string body, int ms)
        {
            var closed = new ManualResetEvent(false);
            lock (Responses)
            {
                Held[path] = new KeyValuePair<int, ManualResetEvent>(ms, closed);
            }
            Page(path, body);
            return closed;
        }

        /// <summary>
        /// The requests received for path.
        /// </summary>
        public static List<string> RequestsFor(string path)
        {
            lock (Responses)
            {
                return Received.FindAll(request => request.StartsWith(path + "\n", StringComparison.Ordinal));
            }
        }

        private static void Answer(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = 5000;
                    var request = new StringBuilder();
                    int next;
                    while (request.ToString().IndexOf("\r\n\r\n", StringComparison.Ordinal) == -1 && (next = stream.ReadByte()) != -1)
                    {
                        request.Append((char) next);
                    }
                    var target = request.ToString().Split(' ');
                    if (target.Length < 2)
                    {
                        return;
                    }
                    var path = Uri.UnescapeDataString(target[1]);
                    string response;
                    KeyValuePair<int, ManualResetEvent> held;
                    lock (Responses)
                    {
                        Received.Add(path + "\n" + request);
                        Held.TryGetValue(path, out held);
                        if (!Responses.TryGetValue(path, out response))
                        {
                            response = "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                        }
                    }
                    if (held.Value != null && client.Client.Poll(held.Key * 1000, SelectMode.SelectRead) && client.Available == 0)
                    {
                        held.Value.Set();
                        return;
                    }
                    var bytes = Bytes.GetBytes(response);
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
