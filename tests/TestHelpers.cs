/*
 * Shared test helpers: a minimal HTTP server on a loopback port that serves a dictionary of paths
 * and records each request, a Trace listener that keeps the trace text while it is alive, and a
 * temporary folder removed on dispose. The assembly attribute makes all tests in the assembly run
 * one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Several parts keep static state (CheckUpdate's base path, Statistic.Instance, the wizard's pages).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alnotor.Tests
{
    /// <summary>
    /// A request the test server received.
    /// </summary>
    public class ReceivedRequest
    {
        public string Method;
        public Uri Url;
        public string ContentType;
        public byte[] Body;
    }

    /// <summary>
    /// A plain HTTP server on 127.0.0.1 that serves fixed files by path, answers 200 to a POST and
    /// records every request. It also takes requests sent to it as a proxy (absolute URL in the
    /// request line).
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back after the listener starts.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly Dictionary<string, string> Files = new Dictionary<string, string>();
        /// <summary>
        /// A concurrent queue, because the server thread adds requests while the test thread reads
        /// them.
        /// </summary>
        public readonly ConcurrentQueue<ReceivedRequest> Requests = new ConcurrentQueue<ReceivedRequest>();

        public TestServer()
        {
            _listener.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/";
            // A background thread, so a server left open never keeps the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; }

        private void Serve()
        {
            while (true)
            {
                try
                {
                    // Each connection carries one request: the answer says Connection: close, and
                    // the client is closed after it.
                    using (TcpClient client = _listener.AcceptTcpClient())
                    {
                        Answer(client.GetStream());
                    }
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    return;
                }
                catch (IOException)
                {
                }
            }
        }

        private void Answer(NetworkStream stream)
        {
            var head = new StringBuilder();
            // Reads the header one byte at a time up to the blank line, so no body bytes are
            // consumed. If the stream ends before the blank line, no answer is sent.
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return;
                }
                head.Append((char)b);
            }
            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // An absolute URL in the request line, as a proxy request has, is kept as it is, while
            // a bare path is resolved against BaseUrl.
            string[] requestLine = lines[0].Split(' ');
            var request = new ReceivedRequest
            {
                Method = requestLine[0],
                Url = requestLine[1].StartsWith("http") ? new Uri(requestLine[1]) : new Uri(BaseUrl + requestLine[1].TrimStart('/')),
                Body = new byte[0]
            };
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                // Header names are compared case-insensitively, and lines without a colon, such as
                // the request line, get an empty name.
                string name = colon > 0 ? line.Substring(0, colon).Trim().ToLowerInvariant() : "";
                if (name == "content-type")
                {
                    request.ContentType = line.Substring(colon + 1).Trim();
                }
                else if (name == "content-length")
                {
                    // The body length comes only from Content-Length, so without that header the
                    // body stays empty.
                    request.Body = new byte[int.Parse(line.Substring(colon + 1).Trim())];
                }
            }
            int read = 0;
            while (read < request.Body.Length)
            {
                // Reads until the declared length is reached or the stream ends early. In the
                // early case the rest of the buffer stays zero.
                int n = stream.Read(request.Body, read, request.Body.Length - read);
                if (n <= 0)
                {
                    break;
                }
                read += n;
            }
            // The request is recorded before the answer is written, so a test still sees it if the
            // answer fails.
            Requests.Enqueue(request);

            string text;
            string status = "200 OK";
            if (!Files.TryGetValue(request.Url.AbsolutePath, out text))
            {
                // An unknown path gives 404 for every method except POST, which gets 200 with the
                // body OK.
                status = request.Method == "POST" ? status : "404 Not Found";
                text = request.Method == "POST" ? "OK" : "not found";
            }
            byte[] answer = Encoding.UTF8.GetBytes(text);
            // Content-Length counts the UTF-8 bytes of the answer, not its characters.
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(header, 0, header.Length);
            stream.Write(answer, 0, answer.Length);
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    /// <summary>
    /// Collects what goes through System.Diagnostics.Trace while it is alive.
    /// </summary>
    public sealed class TraceCapture : TraceListener
    {
        private readonly StringBuilder _text = new StringBuilder();

        public TraceCapture()
        {
            // Registered on construction and removed in Dispose, so an instance belongs in a using
            // block.
            Trace.Listeners.Add(this);
        }

        public string Text
        {
            // Locked because trace output can come from other threads.
            get { lock (_text) return _text.ToString(); }
        }

        public override void Write(string message)
        {
            lock (_text) _text.Append(message);
        }

        public override void WriteLine(string message)
        {
            lock (_text) _text.AppendLine(message);
        }

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A folder under the temp folder, removed at the end.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            // A new GUID for each instance keeps folders from separate runs or leftovers apart.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "alnotor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        public void Dispose()
        {
            try
            {
                // A failed delete, for example because a file is still open, is ignored.
                Directory.Delete(Path, true);
            }
            catch
            {
            }
        }
    }
}
