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
    /// An HttpListener on 127.0.0.1 that serves fixed files by path, answers 200 to a POST and
    /// records every request.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly Dictionary<string, string> Files = new Dictionary<string, string>();
        public readonly ConcurrentQueue<ReceivedRequest> Requests = new ConcurrentQueue<ReceivedRequest>();

        public TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch
                {
                    return;
                }
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                Requests.Enqueue(new ReceivedRequest
                {
                    Method = context.Request.HttpMethod,
                    Url = context.Request.Url,
                    ContentType = context.Request.ContentType,
                    Body = body.ToArray()
                });
                string text;
                int status = 200;
                if (context.Request.HttpMethod != "POST" && !Files.TryGetValue(context.Request.Url.AbsolutePath, out text))
                {
                    status = 404;
                    text = "not found";
                }
                else
                {
                    Files.TryGetValue(context.Request.Url.AbsolutePath, out text);
                }
                byte[] answer = Encoding.UTF8.GetBytes(text ?? "OK");
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = answer.Length;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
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
            Trace.Listeners.Add(this);
        }

        public string Text
        {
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
                Directory.Delete(Path, true);
            }
            catch
            {
            }
        }
    }
}
