/*
 * Sends queued binary messages and receives whole messages over a System.Net.WebSockets client.
 * Send queues each buffer under a one-slot semaphore. It starts a background send loop only when
 * no loop is running, the socket is open and the shared token is not cancelled. Buffers queued
 * before OpenAsync connects wait there, and OpenAsync starts the loop after connecting. The loop
 * drains the queue one message at a time and clears its flag under the same semaphore when it
 * stops, so a later Send can start a new loop.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Api.Client {
  internal class PortableWebSocketClient : WebSocketClientBase, IDisposable {
    public PortableWebSocketClient(string uri, TimeSpan openTimeout, CancellationToken cancellationToken) {
      this.uri = uri;
      this.openTimeout = openTimeout;
      this.cancellationToken = cancellationToken;
    }

    /// <summary>
    /// Close runs first so a running loop finds the socket closed and stops; waiting on sendTask
    /// does not rethrow send errors because SendPendingAsync catches them.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if (!disposed) {
        if (disposing) {
          Close();
          sendTask?.Wait();
          webSocket.Dispose();
          sendSignal.Dispose();
        }
        disposed = true;
      }
    }

    public void Dispose() {
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
    }

    public bool IsOpen => webSocket.State == WebSocketState.Open;

    public void Close() {
      try {
        // Holding the semaphore keeps Abort from landing between a loop's open check and its
        // dequeue; the catch absorbs the error raised once the semaphore has been disposed.
        sendSignal.Wait();
        try {
          webSocket.Abort();
        }
        finally {
          sendSignal.Release();
        }
      }
      catch (Exception) {
        /* Disposed object */
      }
    }

    private bool InterlockedPreparePendingSend() {
      var success = false;
      // A loop is started only when something is queued and none is running; the flag set here is
      // cleared only in InterlockedDequeueSend.
      if (!sending && sendBuff.Count > 0) {
        if (!cancellationToken.IsCancellationRequested && IsOpen) {
          success = true;
          sending = true;
        }
      }
      return success;
    }

    private void StartPendingSend() {
      sendSignal.Wait();
      try {
        if (InterlockedPreparePendingSend()) {
          sendTask = SendPendingAsync();
        }
      }
      finally {
        sendSignal.Release();
      }
    }

    private bool InterlockedPrepareSend(byte[] buff) {
      var success = false;
      // The buffer is queued even when the socket is closed or the token cancelled, so it waits
      // for the next start.
      sendBuff.Enqueue(buff);
      if (!sending) {
        if (!cancellationToken.IsCancellationRequested && IsOpen) {
          success = true;
          sending = true;
        }
      }
      return success;
    }

    private void EnqueueSend(byte[] buff) {
      sendSignal.Wait();
      try {
        if (InterlockedPrepareSend(buff)) {
          sendTask = SendPendingAsync();
        }
      }
      finally {
        sendSignal.Release();
      }
    }

    private byte[] InterlockedDequeueSend() {
      if (sendBuff.Count > 0) {
        if (!cancellationToken.IsCancellationRequested && IsOpen) {
          return sendBuff.Dequeue();
        }
      }
      // Clearing the flag while holding the semaphore means a racing EnqueueSend either runs first
      // and its buffer is dequeued by this loop, or runs after and starts a new loop.
      sending = false;
      return null;
    }

    private async Task<byte[]> DequeueSendAsync() {
      await sendSignal.WaitAsync(cancellationToken);
      try {
        return InterlockedDequeueSend();
      }
      finally {
        sendSignal.Release();
      }
    }

    public async Task OpenAsync() {
      using var timeoutCts = new CancellationTokenSource(openTimeout);
      // The connect is bounded by both the open timeout and the caller's token.
      using var cancelationCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, this.cancellationToken);
      var cancellationToken = cancelationCts.Token;

      await webSocket.ConnectAsync(new Uri(uri), cancellationToken);
      // Starts sending any buffers that were queued before the socket was open.
      StartPendingSend();
    }

    public void Send(byte[] buff) {
      EnqueueSend(buff);
    }

    public async Task<byte[]> ReceiveAsync() {
      // The offset and done flag are fields reset on each call, so receives must not overlap.
      recvOffset = 0;
      recvDone = false;

      do {
        this.cancellationToken.ThrowIfCancellationRequested();

        // When the buffer is full it doubles. For a 3000-byte message it grows from 1024 to 2048
        // to 4096, and the method returns a 3000-byte copy.
        if (recvBuffer.Length == recvOffset) {
          var newSize = 2 * recvBuffer.Length;
          var newBuf = new byte[newSize];
          Array.Copy(recvBuffer, newBuf, recvOffset);
          recvBuffer = newBuf;
        }

        var segment = new ArraySegment<byte>(recvBuffer, recvOffset, recvBuffer.Length - recvOffset);

        // Each frame read gets a fresh open-timeout window, not one window for the whole message.
        using var timeoutCts = new CancellationTokenSource(openTimeout);
        using var cancelationCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, this.cancellationToken);
        var cancellationToken = cancelationCts.Token;

        var result = await webSocket.ReceiveAsync(segment, cancellationToken);
        recvOffset += result.Count;
        recvDone = result.EndOfMessage;

      } while (!recvDone);

      var trimmedBuffer = new byte[recvOffset];
      Array.Copy(recvBuffer, trimmedBuffer, recvOffset);

      return trimmedBuffer;
    }

    private async Task SendLoopAsync() {
      var buffer = await DequeueSendAsync();
      while (buffer != null) {
        // A cancellation thrown here reaches SendPendingAsync, which aborts the socket.
        this.cancellationToken.ThrowIfCancellationRequested();

        var segment = new ArraySegment<byte>(buffer);

        using var timeoutCts = new CancellationTokenSource(openTimeout);
        using var cancelationCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, this.cancellationToken);
        var cancellationToken = cancelationCts.Token;

        await webSocket.SendAsync(segment, WebSocketMessageType.Binary, true, cancellationToken);
        buffer = await DequeueSendAsync();
      }
    }

    private async Task SendPendingAsync() {
      try {
        await SendLoopAsync();
      }
      catch (Exception) {
        Close();
      }
    }

    private readonly TimeSpan openTimeout;
    private readonly CancellationToken cancellationToken;
    private readonly String uri;
    private readonly ClientWebSocket webSocket = new ClientWebSocket();
    private readonly SemaphoreSlim sendSignal = new SemaphoreSlim(1, 1);
    private readonly Queue<byte[]> sendBuff = new Queue<byte[]>();
    private byte[] recvBuffer = new byte[1024];
    private int recvOffset;
    private bool recvDone;
    private Task sendTask;
    private bool sending = false;
    private bool disposed = false;
  }
}
