/*
 * Serves scripted HTTP answers on a loopback port so WebApiClientManager can be tested over a real
 * socket. The constructor picks a free port and starts listening. A background task then answers
 * exactly as many requests as answers were given, in order, recording each request before it
 * replies.
 */
namespace XeroOAuth.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// An HttpListener on 127.0.0.1 that gives the listed answers in turn and keeps what each request carried.
    /// </summary>
    public sealed class TmsServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public TmsServer(params (int StatusCode, string Body)[] answers)
        {
            // Binding to port 0 lets the OS choose a free port, which is then released so
            // HttpListener can use it.
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            var port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();

            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(async () =>
            {
                foreach (var (statusCode, body) in answers)
                {
                    var context = await _listener.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        // Recorded before the reply is written, so once a client call returns,
                        // Requests.Take finds its entry without waiting.
                        Requests.Add((context.Request.Url.AbsolutePath, context.Request.Url.Query, context.Request.Headers["Authorization"], await reader.ReadToEndAsync()));
                    }

                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = statusCode;
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public string BaseUrl { get; }

        /// <summary>
        /// Take blocks until the next request arrives.
        /// </summary>
        public BlockingCollection<(string Path, string Query, string Authorization, string Body)> Requests { get; } = new BlockingCollection<(string, string, string, string)>();

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
