using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SupportTests
    {
        [Fact]
        public void PollingGoesOnAfterAnException()
        {
            int ticks = 0;
            string reported = null;
            using (SOLNOTECPolling polling = new SOLNOTECPolling
            {
                onTimedout = () =>
                {
                    if (Interlocked.Increment(ref ticks) == 1)
                        throw new InvalidOperationException("first");
                },
                onException = (location, e) => reported = e.Message
            })
            {
                polling.Start(1);
                Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref ticks) >= 2, 5000));
            }
            Assert.Equal("first", reported);
        }

        static HttpListener listen(out int port)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            return listener;
        }

        [Fact]
        public async Task SocketExchangesTextAndReportsTheFarClose()
        {
            HttpListener listener = listen(out int port);
            TaskCompletionSource<string> received = new TaskCompletionSource<string>();
            TaskCompletionSource<bool> closed = new TaskCompletionSource<bool>();
            using (CPLLCWS ws = new CPLLCWS { onMessageReceived = m => received.TrySetResult(m), onClosed = () => closed.TrySetResult(true) })
            {
                Assert.False(ws.Link("http://127.0.0.1:" + port + "/"));
                Assert.True(ws.Link("ws://127.0.0.1:" + port + "/"));
                ws.Open();

                WebSocket server = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
                await server.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, CancellationToken.None);
                Assert.Equal("hello", await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));

                ws.Send("ping");
                byte[] buffer = new byte[16];
                WebSocketReceiveResult result = await server.ReceiveAsync(buffer, CancellationToken.None);
                Assert.Equal("ping", Encoding.UTF8.GetString(buffer, 0, result.Count));

                await server.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                Assert.True(await closed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
                Assert.False(ws.Connected);
            }
            listener.Stop();
        }

        [Fact]
        public async Task SilentSocketIsClosed()
        {
            HttpListener listener = listen(out int port);
            TaskCompletionSource<bool> closed = new TaskCompletionSource<bool>();
            using (CPLLCWS ws = new CPLLCWS { SilentSeconds = 1, onClosed = () => closed.TrySetResult(true) })
            {
                Assert.True(ws.Link("ws://127.0.0.1:" + port + "/"));
                ws.Open();
                await (await listener.GetContextAsync()).AcceptWebSocketAsync(null);

                Assert.True(await closed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
                Assert.False(ws.Connected);
            }
            listener.Stop();
        }
    }
}
