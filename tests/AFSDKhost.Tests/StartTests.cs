/*
 * Starts the built host assembly in a separate dotnet process with one command-line argument, then
 * reads its standard output to check the port it reports.
 */
using System.Diagnostics;
using Xunit;

namespace AFSDKhost.Tests
{
    [Collection(HostCollection.Name)]
    public class StartTests
    {
        [Theory]
        [InlineData("20466", 20466)]
        [InlineData("0", 20401)]
        [InlineData("port", 20401)]
        public void HostListensOnThePortArgumentElseTheDefault(string argument, int port)
        {
            // With stdin redirected, Console.ReadKey throws and the host shuts down.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(PIServersImpl).Assembly.Location);
            start.ArgumentList.Add(argument);
            using var host = Process.Start(start);
            var output = host.StandardOutput.ReadToEnd();
            // The host has 30 seconds to exit before the test fails.
            Assert.True(host.WaitForExit(30000));

            Assert.Contains($"AFSDKhost server listening on port {port}", output);
        }
    }
}
