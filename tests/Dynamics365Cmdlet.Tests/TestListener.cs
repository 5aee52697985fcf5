/*
 * Serves each request in turn on a background task, using whatever StatusCode and Body the test
 * last set. Dispose closes the listener, which ends that loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Dynamics365Cmdlet.Tests
{
    /// <summary>
    /// The far side for the tests: an HttpListener on 127.0.0.1 that records every request and
    /// answers with the status and body the test gives it.
    /// </summary>
    public sealed class TestListener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public TestListener()
        {
            // Port 0 lets the OS pick a free port; the probe then releases it so HttpListener can
            // bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseAddress = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(BaseAddress + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public string BaseAddress { get; }
        public int StatusCode { get; set; } = 200;
        public string Body { get; set; } = "";
        public ConcurrentQueue<RecordedRequest> Requests { get; } = new ConcurrentQueue<RecordedRequest>();

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // GetContextAsync throws once Dispose closes the listener, and that ends the
                    // loop.
                    return;
                }

                // The request is queued before the response is sent, so by the time a cmdlet
                // returns, a test can dequeue it.
                using (var reader = new StreamReader(context.Request.InputStream))
                    Requests.Enqueue(new RecordedRequest(context.Request.HttpMethod, context.Request.RawUrl, context.Request.Headers, reader.ReadToEnd()));

                context.Response.StatusCode = StatusCode;
                // An empty Body sends no content and no Content-Type header.
                if (Body.Length > 0)
                {
                    var bytes = Encoding.UTF8.GetBytes(Body);
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public record RecordedRequest(string Method, string RawUrl, NameValueCollection Headers, string Body);
}
