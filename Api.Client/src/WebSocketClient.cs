/*
 * Wraps the event-driven WebSocket4Net client in an awaitable open, receive and send API. Socket
 * events drive two semaphores. Opened, Closed and Error release the open signal. DataReceived
 * queues the payload and releases the receive signal, and Closed and Error release that signal
 * too, with no data queued. OpenAsync and ReceiveAsync wait on these signals under the open
 * timeout linked with the shared token. They then decide the outcome from the stored error, the
 * cancellation, and the socket state or queue contents.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

using SuperSocket.ClientEngine;

using WebSocket4Net;

namespace Api.Client {
  using WebSocket = WebSocket4Net.WebSocket;

  internal class WebSocketClient : WebSocketClientBase, IDisposable {
    public WebSocketClient(string uri, TimeSpan openTimeout, CancellationToken cancellationToken) {
      this.uri = uri;
      this.openTimeout = openTimeout;
      this.cancellationToken = cancellationToken;
      webSocket = new WebSocket(uri);
      webSocket.Opened += WebSocket_Opened;
      webSocket.Closed += WebSocket_Closed;
      webSocket.Error += WebSocket_Error;
      webSocket.DataReceived += WebSocket_DataReceived;
    }

    protected virtual void Dispose(bool disposing) {
      if (!disposed) {
        if (disposing) {
          Close();
          webSocket.Dispose();
          openSignal.Dispose();
          recvSignal.Dispose();
        }
        disposed = true;
      }
    }

    public void Dispose() {
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
    }

    private void WebSocket_Opened(object sender, EventArgs e) {
      try {
        openSignal.Release();
      }
      catch (Exception) {
        /* Disposed object */
      }
    }

    /// <summary>
    /// The exception is stored before the release so the woken waiter can report it; it is never
    /// cleared, so every later open or receive fails with it.
    /// </summary>
    private void WebSocket_Error(object sender, ErrorEventArgs e) {
      try {
        failReason = e.Exception;
        openSignal.Release();
        recvSignal.Release();
      }
      catch (Exception) {
        /* Disposed object */
      }
    }

    /// <summary>
    /// Releasing the receive signal without queuing data wakes a pending receive, which then finds
    /// the queue empty and fails.
    /// </summary>
    private void WebSocket_Closed(object sender, EventArgs e) {
      try {
        openSignal.Release();
        recvSignal.Release();
      }
      catch (Exception) {
        /* Disposed object */
      }
    }

    /// <summary>
    /// One release per message keeps the semaphore count equal to the number of queued payloads,
    /// until a close or error adds a wake-up with no payload behind it.
    /// </summary>
    private void WebSocket_DataReceived(object sender, DataReceivedEventArgs e) {
      try {
        recvBuff.Enqueue(e.Data);
        recvSignal.Release();
      }
      catch (Exception) {
        /* Disposed object */
      }
    }

    public bool IsOpen => webSocket.State == WebSocketState.Open;

    public void Close() {
      webSocket.Close();
    }

    public async Task OpenAsync() {
      // Open returns before the connection is made; the event handlers signal the outcome.
      webSocket.Open();
      using var timeoutCts = new CancellationTokenSource(openTimeout);
      using var cancelationCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, this.cancellationToken);
      var cancellationToken = cancelationCts.Token;
      await openSignal.WaitAsync(cancellationToken);
      // Any release wakes this wait, so a Closed event also lands here and is reported through the
      // IsOpen check.
      if (failReason != null)
        await Task.FromException(failReason);
      else if (cancellationToken.IsCancellationRequested)
        await Task.FromCanceled(cancellationToken);
      else if (!IsOpen)
        await Task.FromException(new Exception("WebSocket is failed."));
    }

    public async Task<byte[]> ReceiveAsync() {
      using var timeoutCts = new CancellationTokenSource(openTimeout);
      using var cancelationCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, this.cancellationToken);
      var cancellationToken = cancelationCts.Token;
      // Each call waits at most the open timeout for one message.
      await recvSignal.WaitAsync(cancellationToken);
      if (failReason != null)
        return await Task.FromException<byte[]>(failReason);
      else if (cancellationToken.IsCancellationRequested)
        return await Task.FromCanceled<byte[]>(cancellationToken);
      else if (!recvBuff.TryDequeue(out var buff))
        return await Task.FromException<byte[]>(new Exception("WebSocket is failed."));
      else
        return buff;
    }

    /// <summary>
    /// The whole buffer is handed to the library at once; nothing is queued here.
    /// </summary>
    public void Send(byte[] buff) {
      webSocket.Send(buff, 0, buff.Length);
    }

    private readonly TimeSpan openTimeout;

    private readonly CancellationToken cancellationToken;

    private readonly string uri;

    private readonly WebSocket webSocket;

    /// <summary>
    /// Both semaphores start at zero, so each wait blocks until an event releases it.
    /// </summary>
    private readonly SemaphoreSlim openSignal = new SemaphoreSlim(0);

    private readonly SemaphoreSlim recvSignal = new SemaphoreSlim(0);

    private readonly ConcurrentQueue<byte[]> recvBuff = new ConcurrentQueue<byte[]>();

    private Exception failReason;

    private bool disposed = false;
  }
}
