using System;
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
            string vid = args[0], tosVersion = args[1], uid = args[2];
            CancellationToken cancellationToken = CancellationToken.None;
            var client = new HttpApiClient();
            try
            {
                await client.PingAsync(vid, cancellationToken);
                Console.WriteLine("ping: ok");
                await client.AcceptTosAsync(vid, tosVersion, cancellationToken);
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
        }
    }
}
