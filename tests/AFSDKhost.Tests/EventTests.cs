/*
 * Checks the event streams of the PIServer and PIServers services. A background reader copies each
 * streamed EventResponse into a queue, and the tests provoke events by connecting and
 * disconnecting the default server through the same host. A connection change is expected as
 * ConnectChanged and then Changed on the server stream, with the same Changed on the all-servers
 * stream. A failed connect is expected only on the all-servers stream.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using AFSDKnetcore;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;

namespace AFSDKhost.Tests
{
    [Collection(HostCollection.Name)]
    public class EventTests
    {
        readonly HostFixture m_host;

        public EventTests(HostFixture host)
        {
            m_host = host;
            // Events are raised only when the connected state flips, so a test starts disconnected
            // and its first connect is sure to raise events.
            m_host.PIServers.DisconnectAll(new Empty());
        }

        ConnectRequest ConnectDefault => new ConnectRequest { PIServer = PIServerTests.Server(HostFixture.DefaultServerID) };

        /// <summary>
        /// Reads the stream into a queue, and connects and disconnects until the first event shows
        /// that the handlers are attached; the queue is then emptied.
        /// </summary>
        async Task<BlockingCollection<EventResponse>> Subscribe(AsyncServerStreamingCall<EventResponse> call)
        {
            var events = new BlockingCollection<EventResponse>();
            // Cancelling or disposing the call ends the read with RpcException, which is
            // swallowed; CompleteAdding then lets the probing loop below stop early.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (await call.ResponseStream.MoveNext())
                        events.Add(call.ResponseStream.Current);
                }
                catch (RpcException)
                {
                }
                events.CompleteAdding();
            });
            // Events raised before the server has attached its handlers are lost, so each round
            // connects and disconnects, for up to 100 rounds 50 ms apart, until an event arrives
            // or the stream ends.
            for (var i = 0; i < 100 && events.Count == 0 && !events.IsAddingCompleted; i++)
            {
                m_host.PIServer.Connect(ConnectDefault);
                m_host.PIServers.DisconnectAll(new Empty());
                await Task.Delay(50);
            }
            Assert.NotEmpty(events);
            // Waits for the rest of the probe's events, then empties the queue so that a test sees
            // only the events it causes.
            await Task.Delay(200);
            while (events.TryTake(out _))
            {
            }
            return events;
        }

        static EventResponse Next(BlockingCollection<EventResponse> events)
        {
            Assert.True(events.TryTake(out var next, TimeSpan.FromSeconds(5)), "no event came");
            return next;
        }

        [Fact]
        public async Task EventsOfTheDefaultServerAndOfAllServers()
        {
            using var serverCall = m_host.PIServer.EventSubscribe(PIServerTests.Server(HostFixture.DefaultServerID));
            using var serversCall = m_host.PIServers.EventSubscribe(new Empty());
            var serverEvents = await Subscribe(serverCall);
            var serversEvents = await Subscribe(serversCall);
            // Probing the all-servers stream connected the default server again, which put new
            // events into the server queue.
            while (serverEvents.TryTake(out _))
            {
            }

            Assert.True(m_host.PIServer.Connect(ConnectDefault).Success);
            Assert.True(m_host.PIServers.DisconnectAll(new Empty()).Success);
            // CheckReachable throws before any state change, so this raises no ConnectChanged or
            // Changed, only ConnectFailed.
            var unreachable = m_host.PIServer.Connect(new ConnectRequest { PIServer = PIServerTests.Server(HostFixture.UnreachableServerID) });

            Assert.False(unreachable.Success);
            foreach (var _ in new[] { "connect", "disconnect" })
            {
                Assert.Equal("ConnectChanged", Next(serverEvents).Name);
                var changed = Next(serverEvents);
                Assert.Equal("Changed", changed.Name);
                Assert.Contains($"ID={HostFixture.DefaultServerID}", changed.Args);
                Assert.Contains("Action=Updated", changed.Args);
                // PIServer.Changed and PIServers.OnChanged are raised with one args object, so
                // both streams are expected to carry the same Args.
                Assert.Equal(changed.Args, Next(serversEvents).Args);
            }
            var failed = Next(serversEvents);
            Assert.Equal("ConnectFailed", failed.Name);
            // The args are expected in the order ID, Message, Type, and to match the error
            // returned by the failed connect.
            Assert.Equal($"ID={HostFixture.UnreachableServerID}", failed.Args[0]);
            Assert.Equal($"Message={unreachable.ErrorMessage}", failed.Args[1]);
            Assert.Equal($"Type={unreachable.TypeName}", failed.Args[2]);
        }

        [Fact]
        public async Task ACancelledSubscriberLeavesLaterCallsWorking()
        {
            var serversCall = m_host.PIServers.EventSubscribe(new Empty());
            var serverCall = m_host.PIServer.EventSubscribe(PIServerTests.Server(HostFixture.DefaultServerID));
            await Subscribe(serversCall);
            await Subscribe(serverCall);

            // Disposing the calls cancels both streams while the host still has handlers attached.
            serversCall.Dispose();
            serverCall.Dispose();

            // The cancellation reaches the server a moment later.
            var succeeded = false;
            for (var i = 0; i < 50 && !succeeded; i++)
            {
                await Task.Delay(100);
                // The single & runs both calls in every round, so the server is disconnected again
                // even when the connect fails.
                succeeded = m_host.PIServer.Connect(ConnectDefault).Success & m_host.PIServers.DisconnectAll(new Empty()).Success;
            }
            Assert.True(succeeded);
        }
    }
}
