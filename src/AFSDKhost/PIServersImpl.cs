/*
 * Serves a PI server collection over gRPC: unary calls read the collection's servers, default
 * server, authentication options and SDK defaults, or disconnect all servers, while EventSubscribe
 * streams the collection's ConnectFailed and Changed events to each subscriber. Every unary call
 * runs its SDK work on the thread pool and turns any exception into an error Result in the reply
 * instead of a failed call. One PIServers instance is shared by all calls, and Dispose cancels the
 * shared completion source that every open event stream waits on, so all streams end then.
 */
using AFSDKnetcore;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using System;
using System.Threading.Tasks;
using OSIsoft.AF;
using OSIsoft.AF.PI;
namespace AFSDKhost
{
    public sealed class PIServersImpl : PIServersService.PIServersServiceBase, IDisposable
    {
        private readonly PIServers m_piServers = new PIServers();
        /// <summary>
        /// Completed only by Dispose; every EventSubscribe call awaits its task, so it keeps those
        /// streams open until then.
        /// </summary>
        private readonly TaskCompletionSource<object> m_eventSubscribe = new TaskCompletionSource<object>();

        private bool m_disposed;
        public void Dispose()
        {
            // SetCanceled throws on a source that is already completed, so a second Dispose must
            // return here.
            if (m_disposed) return;
            try
            {
                m_eventSubscribe.SetCanceled();
            }
            finally
            {
                // Set in finally so the object counts as disposed even if cancelling throws.
                m_disposed = true;
            }
        }
        /// <summary>
        /// Each call adds another pair of handlers to the shared collection; they are removed when
        /// the client cancels the call.
        /// </summary>
        public override Task EventSubscribe(Empty request, IServerStreamWriter<EventResponse> responseStream, ServerCallContext context)
        {
            // StartNew with an async lambda yields a task of a task; Unwrap makes the returned
            // task finish only when the lambda's final await ends.
            return Task.Factory.StartNew(async () =>
            {
                // Subscribe handlers (PIServers)
                EventHandler<PIConnectFailedEventArgs> onConnectFailed = (_, e) =>
                {
                    var message = new EventResponse { Name = "ConnectFailed" };
                    message.Args.Add($"ID={e.ID}");
                    message.Args.Add($"Message={e.Exception.Message}");
                    message.Args.Add($"Type={e.Exception.GetType().FullName}");
                    // Blocks the SDK thread raising the event until the message has been written
                    // to the stream.
                    responseStream.WriteAsync(message).Wait();
                };
                EventHandler<AFChangedEventArgs> onChanged = (_, e) =>
                {
                    var message = new EventResponse { Name = "Changed" };
                    message.Args.Add($"ID={e.ID}");
                    message.Args.Add($"ParentID={e.ParentID}");
                    message.Args.Add($"Action={e.Action}");
                    message.Args.Add($"Identity={e.Identity}");
                    responseStream.WriteAsync(message).Wait();
                };
                m_piServers.ConnectFailed += onConnectFailed;
                m_piServers.Changed += onChanged;
                // Unsubscribing on cancel stops writes to a stream the client has left; the call
                // itself still waits for Dispose to cancel the shared source.
                context.CancellationToken.Register(() =>
                {
                    m_piServers.ConnectFailed -= onConnectFailed;
                    m_piServers.Changed -= onChanged;
                });

                // Wait until cancelled
                await m_eventSubscribe.Task;
            }, TaskCreationOptions.LongRunning).Unwrap();
        }

        public override Task<StaticDefaultsResponse> GetStaticDefaults(Empty request, ServerCallContext context) => Task.Run(() =>
        {
            try
            {
                return new StaticDefaultsResponse
                {
                    Result = AFSDKhost.Common.Success,
                    ConnectionInfoPreference = (int)PIConnectionInfo.DefaultPreference,
                    SDKVersion = AFGlobalSettings.SDKVersion
                };
            }
            catch (Exception ex)
            {
                return new StaticDefaultsResponse { Result = AFSDKhost.Common.Error(ex) };
            }
        });
        public override Task<PIServersResponse> GetPIServers(Empty request, ServerCallContext context) => Task.Run(() =>
        {
            try
            {
                // Map dereferences its argument, so a null default server ends in the catch below
                // with an error Result.
                var response = new PIServersResponse
                {
                    Result = AFSDKhost.Common.Success,
                    Default = Map(m_piServers.DefaultPIServer)
                };
                // Fills the repeated field from the collection, passing Map as the per-server
                // conversion.
                response.PIServers.CopyFrom(m_piServers, Map);
                return response;
            }
            catch (Exception ex)
            {
                return new PIServersResponse { Result = AFSDKhost.Common.Error(ex) };
            }
        });
        public override Task<AuthenticationOptionsResponse> GetAuthenticationOptions(Empty request, ServerCallContext context) => Task.Run(() =>
        {
            try
            {
                var response = new AuthenticationOptionsResponse
                {
                    Result = AFSDKhost.Common.Success
                };
                // Each option enum value is sent as its integer.
                response.AuthenticationOptions.CopyFrom(PIServers.AuthenticationOptions, opt => (int)opt);
                return response;
            }
            catch (Exception ex)
            {
                return new AuthenticationOptionsResponse { Result = AFSDKhost.Common.Error(ex) };
            }
        });
        public override Task<ResultResponse> DisconnectAll(Empty request, ServerCallContext context) => Task.Run(() =>
        {
            try
            {
                m_piServers.DisconnectAll();
                return AFSDKhost.Common.Success;
            }
            catch (Exception ex)
            {
                return AFSDKhost.Common.Error(ex);
            }
        });

        /// <summary>
        /// Copies name, ID as text and unique ID; throws on a null server.
        /// </summary>
        internal static PIServerResponse Map(PIServer piServer) => new PIServerResponse
        {
            Name = piServer.Name,
            ID = piServer.ID.ToString(),
            UniqueID = piServer.UniqueID
        };
    }
}
