// Stand-in for the OSIsoft AF SDK: global settings, change events and the AF systems and
// databases of the data file (see PISystemData).
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using OSIsoft.AF.Asset;

namespace OSIsoft.AF
{
    public static class AFGlobalSettings
    {
        public static string SDKVersion => typeof(AFGlobalSettings).Assembly.GetName().Version.ToString();
    }

    public enum AFConnectionPreference { Any, PreferPrimary, RequirePrimary }

    /// <summary>
    /// Only Updated is defined here, whereas the AF SDK enum also has actions such as Added and
    /// Removed.
    /// </summary>
    public enum AFChangeInfoAction { Updated }

    public enum AFIdentity { PIServer }

    public sealed class AFChangedEventArgs : EventArgs
    {
        internal AFChangedEventArgs(Guid id, Guid parentID, AFChangeInfoAction action, AFIdentity identity)
        {
            ID = id;
            ParentID = parentID;
            Action = action;
            Identity = identity;
        }

        public Guid ID { get; }
        public Guid ParentID { get; }
        public AFChangeInfoAction Action { get; }
        public AFIdentity Identity { get; }
    }

    /// <summary>
    /// The AF systems of the data file; an unknown name or ID gives null.
    /// </summary>
    public sealed class PISystems
    {
        public PISystem this[string name] => PISystemData.Current.PISystems.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        public PISystem this[Guid id] => PISystemData.Current.PISystems.Find(s => s.ID == id);
    }

    public sealed class PISystem
    {
        [JsonInclude] internal string Name { get; init; }
        public Guid ID { get; init; }
        public AFDatabases Databases { get; init; } = new();
    }

    public sealed class AFDatabases : List<AFDatabase>
    {
        public AFDatabase this[string name] => Find(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        public AFDatabase this[Guid id] => Find(d => d.ID == id);
    }

    public sealed class AFDatabase
    {
        [JsonInclude] internal string Name { get; init; }
        public Guid ID { get; init; }
        public AFElements Elements { get; init; } = new();
    }
}
