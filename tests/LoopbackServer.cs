/*
 * Runs one HttpListener on a free loopback port for the whole test run, started the first time
 * Instance is used. A single loop takes requests in turn. Plain HTTP requests have their body and
 * request stored, then get the status and body last set by Respond. WebSocket requests go to a
 * separate echo task so the loop can continue. Respond's values and the stored request are plain
 * fields with no locking, so each test must make its call and read the results before another test
 * uses the server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// The tests' own server on 127.0.0.1: answers what a test sets, records the last request and
    /// echoes each WebSocket message; on a path ending in "close" it closes after the first echo.
    /// API_BASE_URL points at it from its first use on.
    /// </summary>
    internal class LoopbackServer
    {
        public static readonly LoopbackServer Instance = new LoopbackServer();

        private readonly HttpListener listener = new HttpListener();
        private int statusCode;
        private string responseBody;

        private LoopbackServer()
        {
            // BaseUrl ends in a slash, so relative paths such as "api/v1/ping" resolve under it.
            BaseUrl = $"http://127.0.0.1:{FreePort()}/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            // From here on, ApiConfig.api_base_url returns this server's URL.
            Environment.SetEnvironmentVariable("API_BASE_URL", BaseUrl);
            // The serving loop runs for the life of the test process, and its task is not awaited.
            Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        public HttpListenerRequest Request { get; private set; }

        public string RequestBody { get; private set; }

        /// <summary>
        /// A port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 asks the OS for any unused port, and LocalEndpoint reveals which one it
            // chose; stopping the listener releases the port for a caller to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Respond(int statusCode, string responseBody)
        {
            // The loop reads these fields on the next request, so a test sets them before calling
            // the client.
            this.statusCode = statusCode;
            this.responseBody = responseBody;
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                if (context.Request.IsWebSocketRequest)
                {
                    // Not awaited, so a long-lived socket does not hold up the HTTP requests that
                    // follow.
                    _ = EchoAsync(context);
                    continue;
                }
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    RequestBody = await reader.ReadToEndAsync();
                }
                // Stored only after the body is read, and before the response is closed, so both
                // are in place by the time the client's call returns.
                Request = context.Request;
                context.Response.StatusCode = statusCode;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(responseBody));
                // Closing the response ends it, which lets the client's awaited call complete.
                context.Response.Close();
            }
        }

        private static async Task EchoAsync(HttpListenerContext context)
        {
            WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[4096];
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                await socket.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count), result.MessageType, result.EndOfMessage, CancellationToken.None);
                // On a path such as "/wsclose", the server closes after the first echo; the state
                // is then no longer Open, so the loop ends.
                if (context.Request.Url.AbsolutePath.EndsWith("close"))
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    context.Response.Close();
                }
            }
        }
    }
}
