/*
 * Tests the host's PIServers and PIServer services through a shared HostFixture: server listing,
 * static defaults, connecting with API and Windows identities, failed connects and point attribute
 * lookups. xUnit builds a new instance for each test, and the constructor disconnects every server
 * first, so a connection one test leaves behind cannot change another test's results. Requests
 * name a server only by its ID, and failures come back as result messages with Success, TypeName
 * and ErrorMessage instead of thrown exceptions.
 */
using System;
using System.Linq;
using AFSDKnetcore;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace AFSDKhost.Tests
{
    [Collection(HostCollection.Name)]
    public class PIServerTests
    {
        /// <summary>
        /// Shared request for the fixture's default server, reused by every test that targets it.
        /// </summary>
        static readonly PIServerRequest s_default = Server(HostFixture.DefaultServerID);
        readonly HostFixture m_host;

        public PIServerTests(HostFixture host)
        {
            m_host = host;
            // The reset is needed because the fixture, and the connections it holds, outlive each
            // test.
            m_host.PIServers.DisconnectAll(new Empty());
        }

        /// <summary>
        /// Builds a request that sets only the server ID, the sole field these tests need to pick a
        /// server.
        /// </summary>
        internal static PIServerRequest Server(string id) => new PIServerRequest { ID = id };

        [Fact]
        public void GetPIServersListsEveryServerAndTheDefault()
        {
            var response = m_host.PIServers.GetPIServers(new Empty());

            Assert.True(response.Result.Success);
            Assert.Equal("PISRV01", response.Default.Name);
            Assert.Equal(HostFixture.DefaultServerID, response.Default.ID);
            // Assert.Equal on sequences compares element by element, so the host must also keep
            // this order.
            Assert.Equal(new[] { "PISRV01", "PISRV02" }, response.PIServers.Select(s => s.Name));
        }

        [Fact]
        public void StaticDefaultsAndAuthenticationOptionsComeFromTheData()
        {
            var defaults = m_host.PIServers.GetStaticDefaults(new Empty());
            var options = m_host.PIServers.GetAuthenticationOptions(new Empty());

            Assert.True(defaults.Result.Success);
            Assert.Equal(1, defaults.ConnectionInfoPreference);
            Assert.False(string.IsNullOrEmpty(defaults.SDKVersion));
            // The authentication options are compared as an ordered list of numeric codes.
            Assert.Equal(new[] { 0, 1 }, options.AuthenticationOptions);
        }

        [Fact]
        public void ConnectWithAPIUserThenDisconnectAll()
        {
            // Connects with a user name and password under authentication mode 1 and connection
            // preference 2; the preference is read back below.
            var connect = m_host.PIServer.Connect(new ConnectRequest
            {
                PIServer = s_default,
                UserName = "PIADMIN",
                Password = "Secret-1",
                ConnectionPreference = 2,
                AuthenticationMode = 1
            });
            var info = m_host.PIServer.GetConnnectionInfo(s_default);
            var userName = m_host.PIServer.GetCurrentUserName(s_default);
            var identities = m_host.PIServer.GetCurrentUserIdentityString(s_default);

            Assert.True(connect.Success, connect.ErrorMessage);
            Assert.True(info.IsConnected);
            // A tuple checks all five connection fields in one assertion, with the timeouts
            // compared as doubles.
            Assert.Equal(("localhost", 5450, 2, 10.0, 60.0), (info.Host, info.Port, info.Preference, info.ConnectionTimeOut, info.OperationTimeout));
            // The name was sent as upper case but comes back in lower case.
            Assert.Equal("piadmin", userName.Value);
            Assert.Equal("piadmins | PIEngineers", identities.Value);

            Assert.True(m_host.PIServers.DisconnectAll(new Empty()).Success);
            Assert.False(m_host.PIServer.GetConnnectionInfo(s_default).IsConnected);
            // With no connection, asking for the user name gives a failed result, not an empty
            // value.
            Assert.False(m_host.PIServer.GetCurrentUserName(s_default).Result.Success);
        }

        [Fact]
        public void ConnectAsTheProcessUserOrAWindowsUserMapsNoIdentities()
        {
            Assert.True(m_host.PIServer.Connect(new ConnectRequest { PIServer = s_default }).Success);
            Assert.Equal($"{Environment.UserDomainName}\\{Environment.UserName}", m_host.PIServer.GetCurrentUserName(s_default).Value);

            // Authentication mode 0 with a domain and user name is reported back as "PLANT\ada"
            // and maps to the single identity "PIWorld".
            var windows = new ConnectRequest { PIServer = s_default, UserName = "ada", Domain = "PLANT", AuthenticationMode = 0 };
            Assert.True(m_host.PIServer.Connect(windows).Success);
            Assert.Equal("PLANT\\ada", m_host.PIServer.GetCurrentUserName(s_default).Value);
            Assert.Equal("PIWorld", m_host.PIServer.GetCurrentUserIdentityString(s_default).Value);
        }

        [Fact]
        public void FailedConnectsComeBackAsErrorResults()
        {
            var wrongPassword = m_host.PIServer.Connect(new ConnectRequest
            {
                PIServer = s_default, UserName = "piadmin", Password = "wrong", AuthenticationMode = 1
            });
            var unknownMode = m_host.PIServer.Connect(new ConnectRequest
            {
                PIServer = s_default, UserName = "piadmin", Password = "Secret-1", AuthenticationMode = 7
            });
            var unreachable = m_host.PIServer.Connect(new ConnectRequest { PIServer = Server(HostFixture.UnreachableServerID) });
            // Guid.Empty is an ID the host does not know, so the error message must echo it.
            var unknownServer = m_host.PIServer.Connect(new ConnectRequest { PIServer = Server(Guid.Empty.ToString()) });

            // TypeName carries the full name of the exception type the host caught.
            Assert.Equal(typeof(UnauthorizedAccessException).FullName, wrongPassword.TypeName);
            Assert.Equal(typeof(NotSupportedException).FullName, unknownMode.TypeName);
            Assert.False(unreachable.Success);
            Assert.Contains("PISRV02", unreachable.ErrorMessage);
            Assert.Contains(Guid.Empty.ToString(), unknownServer.ErrorMessage);
            // None of the four failed connects may leave the default server connected.
            Assert.False(m_host.PIServer.GetConnnectionInfo(s_default).IsConnected);
        }

        [Fact]
        public void PointAttributeSchema()
        {
            var names = m_host.PIServer.GetPointAttributeNames(s_default);
            var span = m_host.PIServer.GetStreamAttributeIdentifier(new StreamAttributeIdentifierRequest
            {
                PIServer = s_default, AttributeName = "Span"
            });
            var unknown = m_host.PIServer.GetStreamAttributeIdentifier(new StreamAttributeIdentifierRequest
            {
                PIServer = s_default, AttributeName = "nosuchattribute"
            });
            var unreachable = m_host.PIServer.GetPointAttributeNames(Server(HostFixture.UnreachableServerID));

            Assert.Equal(new[] { "tag", "descriptor", "engunits", "pointtype", "zero", "span", "step" }, names.Values);
            Assert.True(span.Result.Success, span.Result.ErrorMessage);
            // The lookup matches "Span" to the stored name "span", and its ID 5 equals span's
            // zero-based position in the names list above (tag 0 … zero 4, span 5).
            Assert.Equal((5, "span", "System.Single"), (span.AttributeID, span.Name, span.Type));
            Assert.False(unknown.Result.Success);
            Assert.Contains("PISRV02", unreachable.Result.ErrorMessage);
        }
    }
}
