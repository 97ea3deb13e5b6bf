/*
 * Integration tests that run the app on an in-memory test server and drive SignalRHub through real
 * hub clients. ConnectAsync opens a long-polling connection through the test server's handler and
 * waits for the hub's Connected message, which carries the connection id. WaitUntil polls a
 * condition until the shared timeout. Each test reads SignalRHub's static Connections and calls
 * its static methods directly, so that state is shared by every connection the tests make.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using StateHasChanged2.SignalR;
using Xunit;
using static StateHasChanged2.Utils.Utils;

namespace StateHasChanged2.Tests
{
    public class SignalRHubTests : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// Shared limit for every wait, both the awaited messages and the WaitUntil polling, so a
        /// lost message fails the test after ten seconds.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly WebApplicationFactory<Program> m_factory;

        public SignalRHubTests(WebApplicationFactory<Program> factory)
        {
            m_factory = factory;
        }

        private async Task<(HubConnection Connection, string ConnectedId)> ConnectAsync()
        {
            // Long polling runs over plain HTTP requests, and the handler factory sends them into
            // the in-memory test server instead of over a network socket.
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(m_factory.Server.BaseAddress, "signalrhub"), HttpTransportType.LongPolling,
                    o => o.HttpMessageHandlerFactory = _ => m_factory.Server.CreateHandler())
                .Build();
            var connected = new TaskCompletionSource<string>();
            // Registered before StartAsync so a Connected message sent as soon as the hub accepts
            // the connection is not missed; TrySetResult ignores any repeat.
            connection.On<string>("Connected", id => connected.TrySetResult(id));
            await connection.StartAsync();
            // WaitAsync throws TimeoutException if no Connected message arrives within the
            // timeout.
            return (connection, await connected.Task.WaitAsync(Timeout));
        }

        private static async Task WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow + Timeout;
            // The condition is checked before the deadline each round, so a condition that is
            // already true returns at once; otherwise it polls every 20 ms.
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                await Task.Delay(20);
            }
        }

        [Fact]
        public async Task ClientsConnectReceiveEveryMessageAndLeaveOnDisconnect()
        {
            var (sender, senderId) = await ConnectAsync();
            var (other, otherId) = await ConnectAsync();
            // The id pushed by the hub must equal the client's own ConnectionId, and Connections
            // is keyed by that id.
            Assert.Equal(sender.ConnectionId, senderId);
            Assert.True(SignalRHub.Connections.ContainsKey(senderId));
            Assert.True(SignalRHub.Connections.ContainsKey(otherId));

            var toSender = new TaskCompletionSource<(string, string)>();
            var toOther = new TaskCompletionSource<(string, string)>();
            // Both handlers are set before the invoke, and the sender also expects the message, so
            // the broadcast must include the caller.
            sender.On<string, string>("ReceiveMessage", (u, m) => toSender.TrySetResult((u, m)));
            other.On<string, string>("ReceiveMessage", (u, m) => toOther.TrySetResult((u, m)));
            await sender.InvokeAsync("SendMessage", "alice", "hello");
            Assert.Equal(("alice", "hello"), await toSender.Task.WaitAsync(Timeout));
            Assert.Equal(("alice", "hello"), await toOther.Task.WaitAsync(Timeout));

            await sender.DisposeAsync();
            // The entry is removed on the server after the disconnect, so the test polls for it,
            // and the other client's entry must still be there.
            await WaitUntil(() => !SignalRHub.Connections.ContainsKey(senderId));
            Assert.True(SignalRHub.Connections.ContainsKey(otherId));
            await other.DisposeAsync();
        }

        [Fact]
        public async Task SetConnectionTiesUserAndSessionAndRemoveConnectionDropsIt()
        {
            var (client, id) = await ConnectAsync();
            var userId = Guid.NewGuid();
            var sessionId = Guid.NewGuid();

            // Called statically, outside any hub invocation, with the id returned by ConnectAsync.
            SignalRHub.SetConnection(id, userId, sessionId);
            Assert.Equal(userId, SignalRHub.Connections[id].UserId);
            Assert.Equal(sessionId, SignalRHub.Connections[id].SessionId);

            SignalRHub.RemoveConnection(id);
            Assert.False(SignalRHub.Connections.ContainsKey(id));
            await client.DisposeAsync();
        }

        [Fact]
        public async Task NotifyProgressReachesEveryClient()
        {
            var (first, _) = await ConnectAsync();
            var (second, _) = await ConnectAsync();
            var toFirst = new TaskCompletionSource<ProgressEventArgs>();
            var toSecond = new TaskCompletionSource<ProgressEventArgs>();
            first.On<ProgressEventArgs>("Progress", e => toFirst.TrySetResult(e));
            second.On<ProgressEventArgs>("Progress", e => toSecond.TrySetResult(e));

            // Raised from test code rather than from a client call. Example: step 2 of 5 of a
            // ProcessDomain background task on "example.org".
            SignalRHub.NotifyProgress(new ProgressEventArgs(2, 5, ProgressEventArgs.ActionContextType.BackgroundServiceTask,
                (int)ProgressEventArgs.BackgroundServiceTaskAction.ProcessDomain, "example.org"));

            // Each task is awaited in turn within the timeout, and each received copy is then
            // checked field by field after the round trip.
            foreach (var received in new[] { await toFirst.Task.WaitAsync(Timeout), await toSecond.Task.WaitAsync(Timeout) })
            {
                Assert.Equal(2, received.CurrentStep);
                Assert.Equal(5, received.StepCount);
                Assert.Equal(ProgressEventArgs.ActionContextType.BackgroundServiceTask, received.ContextType);
                Assert.Equal((int)ProgressEventArgs.BackgroundServiceTaskAction.ProcessDomain, received.ActionType);
                Assert.Equal("example.org", received.ActionDescription);
            }
            await first.DisposeAsync();
            await second.DisposeAsync();
        }
    }
}
