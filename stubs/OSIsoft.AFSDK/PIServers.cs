// Stand-in for the OSIsoft AF SDK: the PI Data Archive servers of the data file (see
// PISystemData), their connections, users and point-attribute schema. No network is used; a
// server marked Unreachable fails every connect and data call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json.Serialization;

namespace OSIsoft.AF.PI
{
    public enum PIAuthenticationMode { WindowsAuthentication, PIUserAuthentication }

    public sealed class PIConnectFailedEventArgs : EventArgs
    {
        internal PIConnectFailedEventArgs(Guid id, Exception exception)
        {
            ID = id;
            Exception = exception;
        }

        public Guid ID { get; }
        public Exception Exception { get; }
    }

    /// <summary>
    /// Every instance holds the same PIServer objects, and its events are process-wide.
    /// </summary>
    public sealed class PIServers : IEnumerable<PIServer>
    {
        static event EventHandler<PIConnectFailedEventArgs> s_connectFailed;
        static event EventHandler<AFChangedEventArgs> s_changed;

        public event EventHandler<PIConnectFailedEventArgs> ConnectFailed { add => s_connectFailed += value; remove => s_connectFailed -= value; }
        public event EventHandler<AFChangedEventArgs> Changed { add => s_changed += value; remove => s_changed -= value; }

        public static IList<PIAuthenticationMode> AuthenticationOptions => PISystemData.Current.AuthenticationModes;

        public PIServer this[Guid id] => this.FirstOrDefault(s => s.ID == id) ?? throw new KeyNotFoundException($"No PI server has the ID '{id}'.");

        public PIServer DefaultPIServer => this.FirstOrDefault(s => s.IsDefault);

        public void DisconnectAll()
        {
            foreach (var server in this)
                server.Disconnect();
        }

        public IEnumerator<PIServer> GetEnumerator() => PISystemData.Current.PIServers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal static void OnConnectFailed(PIServer server, Exception exception) => s_connectFailed?.Invoke(server, new PIConnectFailedEventArgs(server.ID, exception));
        internal static void OnChanged(PIServer server, AFChangedEventArgs e) => s_changed?.Invoke(server, e);
    }

    public sealed class PIConnectionInfo
    {
        public static AFConnectionPreference DefaultPreference => PISystemData.Current.DefaultPreference;

        public bool IsConnected { get; internal set; }
        public string Host { get; init; }
        public int Port { get; init; }
        public AFConnectionPreference Preference { get; internal set; }
        public TimeSpan ConnectionTimeOut { get; init; }
        public TimeSpan OperationTimeOut { get; init; }
    }

    internal sealed class PIUser
    {
        public string Name { get; init; }
        public string Password { get; init; }
        public List<string> Identities { get; init; } = new();
    }

    /// <summary>
    /// What GetStreamAttributeIdentifier finds: the attribute's place in the server's schema, its
    /// name and its CLR type.
    /// </summary>
    public sealed class PIStreamAttributeIdentifier
    {
        internal PIStreamAttributeIdentifier(int attribute, string nativeAttributeName, Type attributeType)
        {
            Attribute = attribute;
            NativeAttributeName = nativeAttributeName;
            AttributeType = attributeType;
        }

        public int Attribute { get; }
        public string NativeAttributeName { get; }
        public Type AttributeType { get; }
    }

    public sealed class PIServer
    {
        string m_userName;

        public string Name { get; init; }
        public Guid ID { get; init; }
        public string UniqueID { get; init; }
        public PIConnectionInfo ConnectionInfo { get; init; } = new();
        [JsonInclude] internal bool IsDefault { get; init; }
        [JsonInclude] internal bool Unreachable { get; init; }
        [JsonInclude] internal List<PIUser> Users { get; init; } = new();
        /// <summary>Point-attribute name to CLR type name, in schema order.</summary>
        [JsonInclude] internal Dictionary<string, string> PointAttributes { get; init; } = new();
        [JsonInclude] internal List<PIPoint> Points { get; init; } = new();

        public event EventHandler ConnectChanged;
        public event EventHandler<AFChangedEventArgs> Changed;

        public string CurrentUserName => ConnectionInfo.IsConnected ? m_userName : throw new InvalidOperationException($"Not connected to PI server '{Name}'.");

        public string CurrentUserIdentityString
        {
            get
            {
                var identities = FindUser(CurrentUserName)?.Identities;
                return identities?.Count > 0 ? string.Join(" | ", identities) : "PIWorld";
            }
        }

        /// <summary>
        /// Logs in as the process's user; force makes a new connection when one is open.
        /// </summary>
        public void Connect(bool force)
        {
            CheckReachable();
            if (force)
                Disconnect();
            // No network is used: this stub only records the process's domain and user name and
            // marks the connection open, unlike the AF SDK, whose Connect opens a connection to
            // the PI Data Archive.
            Connect($"{Environment.UserDomainName}\\{Environment.UserName}", ConnectionInfo.Preference);
        }

        public void Connect(NetworkCredential credential, AFConnectionPreference preference, PIAuthenticationMode authenticationMode)
        {
            CheckReachable();
            if (!PIServers.AuthenticationOptions.Contains(authenticationMode))
                throw Fail(new NotSupportedException($"Authentication mode {authenticationMode} is not allowed by PI server '{Name}'."));

            if (authenticationMode == PIAuthenticationMode.WindowsAuthentication)
            {
                Connect(string.IsNullOrEmpty(credential.Domain) ? credential.UserName : $"{credential.Domain}\\{credential.UserName}", preference);
                return;
            }
            var user = FindUser(credential.UserName);
            // This stub checks a PI user login against the user list and password in the data
            // file, where the AF SDK has the server authenticate the credential.
            if (user is null || user.Password != credential.Password)
                throw Fail(new UnauthorizedAccessException($"PI user '{credential.UserName}' could not log in to PI server '{Name}'."));
            Connect(user.Name, preference);
        }

        PIUser FindUser(string userName) => Users.Find(u => string.Equals(u.Name, userName, StringComparison.OrdinalIgnoreCase));

        void Connect(string userName, AFConnectionPreference preference)
        {
            m_userName = userName;
            ConnectionInfo.Preference = preference;
            if (!ConnectionInfo.IsConnected)
                SetConnected(true);
        }

        internal void Disconnect()
        {
            if (ConnectionInfo.IsConnected)
                SetConnected(false);
        }

        void SetConnected(bool connected)
        {
            ConnectionInfo.IsConnected = connected;
            ConnectChanged?.Invoke(this, EventArgs.Empty);
            var args = new AFChangedEventArgs(ID, Guid.Empty, AFChangeInfoAction.Updated, AFIdentity.PIServer);
            Changed?.Invoke(this, args);
            PIServers.OnChanged(this, args);
        }

        /// <summary>
        /// Raises PIServers.ConnectFailed and throws for a server that the data marks unreachable.
        /// </summary>
        internal void CheckReachable()
        {
            if (Unreachable)
                throw Fail(new TimeoutException($"PI server '{Name}' at {ConnectionInfo.Host}:{ConnectionInfo.Port} could not be reached."));
        }

        Exception Fail(Exception exception)
        {
            PIServers.OnConnectFailed(this, exception);
            return exception;
        }

        public List<string> GetPointAttributeNames()
        {
            CheckReachable();
            // This stub takes the names from the data file without asking the server, unlike the
            // AF SDK, which reads the point-attribute schema from the server.
            return PointAttributes.Keys.ToList();
        }

        public PIStreamAttributeIdentifier GetStreamAttributeIdentifier(string attributeName)
        {
            var names = GetPointAttributeNames();
            var index = names.FindIndex(n => string.Equals(n, attributeName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new KeyNotFoundException($"PI server '{Name}' has no point attribute '{attributeName}'.");
            return new PIStreamAttributeIdentifier(index, names[index], Type.GetType(PointAttributes[names[index]], true));
        }
    }
}
