// Stand-in for the OSIsoft AF SDK, which no registry serves: the PI servers, points, recorded
// values and AF systems that the real SDK reads from PI and AF servers are loaded here, once per
// process, from the JSON file named by AFSDK_DATA, else from PISystem.json beside this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using OSIsoft.AF.PI;

namespace OSIsoft.AF
{
    internal sealed class PISystemData
    {
        static readonly Lazy<PISystemData> s_current = new Lazy<PISystemData>(Load);

        internal static PISystemData Current => s_current.Value;

        public List<PIAuthenticationMode> AuthenticationModes { get; init; } = new();
        public AFConnectionPreference DefaultPreference { get; init; }
        public List<PIServer> PIServers { get; init; } = new();
        public List<PISystem> PISystems { get; init; } = new();

        static PISystemData Load()
        {
            var path = Environment.GetEnvironmentVariable("AFSDK_DATA");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Path.GetDirectoryName(typeof(PISystemData).Assembly.Location), "PISystem.json");

            var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
            var data = JsonSerializer.Deserialize<PISystemData>(File.ReadAllText(path), options);
            foreach (var server in data.PIServers)
            {
                server.ConnectionInfo.Preference = data.DefaultPreference;
                foreach (var point in server.Points)
                    point.Loaded(server);
            }
            return data;
        }
    }
}
