namespace Api.Client
{
    /// <summary>
    /// The common base of the WebSocket clients.
    /// </summary>
    internal abstract class WebSocketClientBase
    {
    }
}
