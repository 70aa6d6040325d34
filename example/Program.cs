/*
 * Runs the client against a live server. It pings, accepts the terms for a vid, reads them back
 * and fetches the device view with a uid, then echoes messages through each of the two WebSocket
 * clients. API errors and status errors from the HTTP calls are printed and the run goes on. Any
 * other exception ends the run before the WebSocket part.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Api.Client;
using Api.Errors;

namespace Example
{
    /// <summary>
    /// Arguments: vid, terms version, uid, WebSocket URL. API_BASE_URL names the API server.
    /// </summary>
    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            // Fewer than four arguments throws IndexOutOfRangeException before anything is sent.
            string vid = args[0], tosVersion = args[1], uid = args[2], webSocketUrl = args[3];
            CancellationToken cancellationToken = CancellationToken.None;
            var client = new HttpApiClient();
            try
            {
                await client.PingAsync(vid, cancellationToken);
                Console.WriteLine("ping: ok");
                await client.AcceptTosAsync(vid, tosVersion, cancellationToken);
                // The terms are read back only after AcceptTosAsync completes, so a server that
                // stores them answers with the version just accepted.
                Console.WriteLine("terms accepted: " + await client.GetTextAsync($"api/v1/vids/{vid}/tos", cancellationToken));
                Console.WriteLine("device: " + await client.GetTextWithTokenAsync("api/v1/device", uid, cancellationToken));
            }
            catch (ApiError e)
            {
                Console.WriteLine($"{e.GetType().Name}: {e.Title}");
            }
            catch (StatusCodeError e)
            {
                Console.WriteLine($"{e.GetType().Name}: {e.StatusCode}");
            }

            TimeSpan timeout = TimeSpan.FromSeconds(10);
            using (var portable = new PortableWebSocketClient(webSocketUrl, timeout, cancellationToken))
            {
                // This message is sent before OpenAsync, so the portable client must queue it; the
                // tests expect it to arrive ahead of the one sent after open, so the two receives
                // print them in that order.
                portable.Send(Encoding.UTF8.GetBytes("queued before open"));
                await portable.OpenAsync();
                portable.Send(Encoding.UTF8.GetBytes("sent after open"));
                Console.WriteLine("portable echo: " + Encoding.UTF8.GetString(await portable.ReceiveAsync()));
                Console.WriteLine("portable echo: " + Encoding.UTF8.GetString(await portable.ReceiveAsync()));
            }
            using (var webSocket4Net = new WebSocketClient(webSocketUrl, timeout, cancellationToken))
            {
                // Unlike the portable client, this one is opened before anything is sent.
                await webSocket4Net.OpenAsync();
                webSocket4Net.Send(Encoding.UTF8.GetBytes("through WebSocket4Net"));
                Console.WriteLine("WebSocket4Net echo: " + Encoding.UTF8.GetString(await webSocket4Net.ReceiveAsync()));
            }
        }
    }
}
