/*
 * Starts a gRPC server on localhost hosting the PI servers, PI server and PI points services, runs
 * until a key is pressed, then shuts the server down.
 */
using Grpc.Core;
using System;
using System.Threading.Tasks;
using static AFSDKnetcore.PIServersService;
using static AFSDKnetcore.PIServerService;
using static AFSDKnetcore.PIPointsService;

namespace AFSDKhost
{
    class Program
    {
        static async Task Main(string[] args)
        {
            Server server = null;
            // Port comes from the first argument; a missing, non-numeric, out-of-range or zero
            // value such as "0" or "70000" falls back to DefaultPort, 20401.
            try
            {
                // Determine and validate the port
                if (args.Length == 0 || !ushort.TryParse(args[0], out var PORT) || PORT == 0) PORT = global::Common.Constants.DefaultPort;

                // Create the server and implementation of service interface
                using (var piServers = new PIServersImpl())
                using (var piServer = new PIServerImpl())
                {
                    var piPoints = new PIPointsImpl();
                    server = new Server
                    {
                        Services =
                        {
                            // Bind services
                            BindService(piServers),
                            BindService(piServer),
                            BindService(piPoints)
                        },
                        Ports =
                        {
                            // Bind to localhost
                            new ServerPort("localhost", PORT, ServerCredentials.Insecure)
                        }
                    };
                    server.Start();

                    // Provide an acknowledgement in console
                    await Console.Out.WriteLineAsync($"{nameof(AFSDKhost)} server listening on port {PORT}");
                    await Console.Out.WriteLineAsync("Press any key to stop the server...");
                    // Blocks until a key press; leaving the using blocks then disposes the
                    // services, which cancels open event streams before the server shuts down
                    // below.
                    Console.ReadKey();
                }
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync($"{nameof(AFSDKhost)} server exception: {ex.Message}");
            }
            finally
            {
                // The server stays null if construction failed, so shutdown runs only for a
                // created server and waits for its open calls to finish.
                if (server != null) await server.ShutdownAsync();
            }
        }
    }
}
