// Stand-in for the API server that Api.Client talks to, for the example and for trying the client
// by hand: it keeps what it is told in memory and answers the routes the client calls. Bind it to
// loopback with --urls, for example --urls http://127.0.0.1:5080. /ws echoes each WebSocket message.
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.CreateBuilder(args).Build();
var tosVersions = new ConcurrentDictionary<string, string>();

app.UseWebSockets();

app.MapPost("/api/v1/ping", () => Results.Json(new { }));

app.MapPost("/api/v1/vids/{vid}/tos/actions", (string vid, JsonElement body) =>
{
    tosVersions[vid] = body.GetProperty("tos_version").GetString();
    return Results.NoContent();
});

app.MapGet("/api/v1/vids/{vid}/tos", (string vid) =>
    tosVersions.TryGetValue(vid, out var version)
        ? Results.Json(version)
        : Results.Problem(title: "user_not_found", statusCode: 404));

app.MapGet("/api/v1/device", (HttpRequest request) =>
    string.IsNullOrEmpty(request.Headers["x-uid"])
        ? Results.Problem(title: "access_token_expired", statusCode: 401)
        : Results.Json(Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers["x-platform"]))));

app.Map("/ws", async (HttpContext context) =>
{
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[4096];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                break;
            }
            await socket.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count), result.MessageType, result.EndOfMessage, CancellationToken.None);
        }
    }
    catch (WebSocketException)
    {
        // PortableWebSocketClient closes by aborting, without the close handshake.
    }
});

app.Run();
