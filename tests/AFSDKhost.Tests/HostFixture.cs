/*
 * Starts one in-process gRPC server that hosts the PIServers, PIServer and PIPoints services, and
 * hands tests typed clients over an insecure localhost channel. xUnit builds one HostFixture for
 * the Host collection and disposes it after the last test of the collection.
 */
using System;
using System.Linq;
using AFSDKnetcore;
using Grpc.Core;
using Xunit;

namespace AFSDKhost.Tests
{
    /// <summary>
    /// Binds the three services as Program does, on a free localhost port, and holds a client of
    /// each. The stand-in's state is process-wide, so every test class joins one collection.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        /// <summary>
        /// IDs of the default server and of the server marked Unreachable in the data file; tests
        /// send them as GuidValue strings.
        /// </summary>
        public const string DefaultServerID = "1f97ab79-7fbc-4cf9-ba26-2267fbc35e35";
        public const string UnreachableServerID = "8b14bb75-5b62-466c-9f81-48ad9bb42d73";

        /// <summary>
        /// These two are kept as fields so that Dispose can release them; the PIPointsImpl instance
        /// is not kept.
        /// </summary>
        readonly PIServersImpl m_piServers = new PIServersImpl();
        readonly PIServerImpl m_piServer = new PIServerImpl();
        readonly Server m_server;
        readonly Channel m_channel;

        public HostFixture()
        {
            m_server = new Server
            {
                Services =
                {
                    PIServersService.BindService(m_piServers),
                    PIServerService.BindService(m_piServer),
                    PIPointsService.BindService(new PIPointsImpl())
                },
                Ports = { new ServerPort("localhost", ServerPort.PickUnused, ServerCredentials.Insecure) }
            };
            m_server.Start();
            // PickUnused lets the system choose a port, so the real port is read from the bound
            // port after Start.
            m_channel = new Channel("localhost", m_server.Ports.Single().BoundPort, ChannelCredentials.Insecure);
            PIServers = new PIServersService.PIServersServiceClient(m_channel);
            PIServer = new PIServerService.PIServerServiceClient(m_channel);
            PIPoints = new PIPointsService.PIPointsServiceClient(m_channel);
        }

        public PIServersService.PIServersServiceClient PIServers { get; }
        public PIServerService.PIServerServiceClient PIServer { get; }
        public PIPointsService.PIPointsServiceClient PIPoints { get; }

        public void Dispose()
        {
            // The service objects are disposed first, then the channel is shut down; KillAsync
            // then cancels calls still open, such as event streams, instead of waiting for them.
            m_piServers.Dispose();
            m_piServer.Dispose();
            m_channel.ShutdownAsync().Wait();
            m_server.KillAsync().Wait();
        }
    }

    [CollectionDefinition(Name)]
    public sealed class HostCollection : ICollectionFixture<HostFixture>
    {
        public const string Name = "Host";
    }
}
