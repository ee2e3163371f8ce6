using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// The driver's WebSocket client. Link keeps the address, Open connects and then receives text
    /// messages until the socket closes. Nothing is raised after Dispose.
    /// </summary>
    public class CPLLCWS : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onOpened;
        public Action onClosed;
        public Action<string> onError;
        public Action<string> onMessageReceived;
        /// <summary>
        /// When above 0, an open socket that receives nothing for this long is closed.
        /// </summary>
        public int SilentSeconds;

        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private Uri uri;
        private volatile bool disposed;

        public bool Connected => !disposed && socket.State == WebSocketState.Open;

        /// <summary>
        /// Only keeps the address; returns false, opening nothing, unless it is an absolute ws://
        /// or wss:// URI.
        /// </summary>
        public bool Link(string url)
        {
            onConsole?.Invoke("Link: " + url);

            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri parsed) || (parsed.Scheme != "ws" && parsed.Scheme != "wss"))
                return false;

            uri = parsed;
            return true;
        }

        public void Open()
        {
            onConsole?.Invoke("Open: " + uri);

            Task.Run(receive);
        }

        private async Task receive()
        {
            onConsole?.Invoke("Receive: " + uri);

            byte[] buffer = new byte[8192];
            MemoryStream message = new MemoryStream();

            try
            {
                await socket.ConnectAsync(uri, cancel.Token);
                if (!disposed)
                    onOpened?.Invoke();

                while (true)
                {
                    WebSocketReceiveResult result;

                    // A silent time-out cancels the receive, which aborts the socket.
                    using (CancellationTokenSource silent = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token))
                    {
                        if (SilentSeconds > 0)
                            silent.CancelAfter(TimeSpan.FromSeconds(SilentSeconds));
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), silent.Token);
                    }

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                        if (!disposed)
                            onClosed?.Invoke();
                        return;
                    }

                    message.Write(buffer, 0, result.Count);

                    if (!result.EndOfMessage)
                        continue;

                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);

                    if (result.MessageType == WebSocketMessageType.Text && !disposed)
                        onMessageReceived?.Invoke(text);
                }
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                onConsole?.Invoke("Silent for " + SilentSeconds + " s: " + uri);
                if (!disposed)
                    onClosed?.Invoke();
            }
            catch (Exception e)
            {
                if (!disposed)
                    onError?.Invoke(e.Message);
            }
        }

        /// <summary>
        /// Sends one text message; one send at a time, from any thread.
        /// </summary>
        public void Send(string text)
        {
            onConsole?.Invoke("Send: " + text);

            byte[] bytes = Encoding.UTF8.GetBytes(text);
            try
            {
                sendLock.Wait(cancel.Token);
                try
                {
                    socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancel.Token).GetAwaiter().GetResult();
                }
                finally
                {
                    sendLock.Release();
                }
            }
            catch (Exception e)
            {
                if (!disposed)
                    onError?.Invoke(e.Message);
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke("Dispose: " + uri);

            disposed = true;
            cancel.Cancel();
            socket.Dispose();
        }
    }
}
