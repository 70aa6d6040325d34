/*
 * Exercises the two WebSocket clients against LoopbackServer's echo endpoint. The portable client
 * must send the messages queued before open and those sent after it in order, and must return a
 * 5000-byte message whole. The WebSocket4Net client is checked for the echo, for receives that
 * fail after either side closes, and for an open that fails where nothing listens. Its opens go
 * through a helper that retries those that time out.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Api.Client;
using Xunit;

namespace Tests
{
    public class WebSocketTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        private readonly string echoUrl = LoopbackServer.Instance.BaseUrl.Replace("http", "ws") + "ws";

        [Fact]
        public async Task PortableClientSendsQueuedMessagesInOrderAndReceivesWholeMessages()
        {
            // The byte values wrap, so 256 becomes 0; at 5000 bytes the message exceeds the
            // server's 4096-byte buffer, so the echo comes back in at least two pieces, such as
            // 4096 and 904, which ReceiveAsync must join.
            byte[] large = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            using (var client = new PortableWebSocketClient(echoUrl, Timeout, CancellationToken.None))
            {
                client.Send(Encoding.UTF8.GetBytes("before"));
                await client.OpenAsync();
                client.Send(Encoding.UTF8.GetBytes("after"));
                client.Send(large);

                Assert.True(client.IsOpen);
                Assert.Equal("before", Encoding.UTF8.GetString(await client.ReceiveAsync()));
                Assert.Equal("after", Encoding.UTF8.GetString(await client.ReceiveAsync()));
                Assert.Equal(large, await client.ReceiveAsync());
            }
        }

        [Fact]
        public async Task WebSocket4NetClientReceivesTheEchoAndFailsOnceClosed()
        {
            (WebSocketClient client, Exception openError) = await OpenWebSocket4NetAsync(echoUrl);
            using (client)
            {
                Assert.Null(openError);
                client.Send(new byte[] { 1, 2, 3 });

                Assert.True(client.IsOpen);
                Assert.Equal(new byte[] { 1, 2, 3 }, await client.ReceiveAsync());
                client.Close();
                Exception error = await Record.ExceptionAsync(() => client.ReceiveAsync());
                // A failure other than cancellation shows that the receive failed at once rather
                // than waiting out the timeout.
                Assert.False(error is null or OperationCanceledException, "a receive on a closed connection fails at once");
            }
        }

        [Fact]
        public async Task WebSocket4NetClientReturnsWhatArrivedBeforeTheServerClosed()
        {
            (WebSocketClient client, Exception openError) = await OpenWebSocket4NetAsync(echoUrl + "close");
            using (client)
            {
                Assert.Null(openError);
                client.Send(new byte[] { 4, 5 });
                // Waits up to five seconds for the server's close to be noticed; the result is not
                // checked here, the next assert checks it.
                SpinWait.SpinUntil(() => !client.IsOpen, Timeout);

                Assert.False(client.IsOpen);
                // A message that arrived before the server closed is still handed out.
                Assert.Equal(new byte[] { 4, 5 }, await client.ReceiveAsync());
                Exception error = await Record.ExceptionAsync(() => client.ReceiveAsync());
                Assert.False(error is null or OperationCanceledException, "the receive after the last message fails at once");
            }
        }

        [Fact]
        public async Task WebSocket4NetClientFailsToOpenWhereNothingListens()
        {
            (WebSocketClient client, Exception error) = await OpenWebSocket4NetAsync($"ws://127.0.0.1:{LoopbackServer.FreePort()}/ws");
            // Disposed before the assert, so a failing assert leaves no client open.
            client.Dispose();

            Assert.False(error is null or OperationCanceledException, "a refused open fails at once");
        }

        /// <summary>
        /// WebSocket4Net now and then loses the outcome of a connect and raises no event for it, so
        /// an open that ends by its timeout is tried again, up to three times, with a new client.
        /// </summary>
        private static async Task<(WebSocketClient, Exception)> OpenWebSocket4NetAsync(string url)
        {
            // Returns the first attempt that succeeds or fails with anything other than a timeout;
            // for example, two timeouts and then a success return the third client, and three
            // timeouts return the third client with its OperationCanceledException.
            for (int attempt = 1; ; attempt++)
            {
                var client = new WebSocketClient(url, Timeout, CancellationToken.None);
                Exception error = await Record.ExceptionAsync(() => client.OpenAsync());
                if (error is not OperationCanceledException || attempt == 3)
                    return (client, error);
                // The timed-out client is disposed before a fresh one is made.
                client.Dispose();
            }
        }
    }
}
