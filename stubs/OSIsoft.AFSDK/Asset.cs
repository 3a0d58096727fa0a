// Stand-in for the OSIsoft AF SDK: values, and the AF elements and attributes of the data file
// (see PISystemData).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;

namespace OSIsoft.AF.Asset
{
    public enum AFValueStatus { Good, Questionable, Bad }

    public sealed class AFValue
    {
        internal AFValue(PIPoint piPoint, AFTime timestamp, object value, AFValueStatus status)
        {
            PIPoint = piPoint;
            Timestamp = timestamp;
            Value = value;
            Status = status;
        }

        public AFTime Timestamp { get; }
        public object Value { get; }
        public AFValueStatus Status { get; }
        public PIPoint PIPoint { get; }
        public Type ValueType => Value?.GetType();
    }

    public sealed class AFValues : ReadOnlyCollection<AFValue>
    {
        internal AFValues(IList<AFValue> values) : base(values)
        {
        }
    }

    public sealed class AFElements : List<AFElement>
    {
    }

    public sealed class AFElement
    {
        public Guid ID { get; init; }
        public string Name { get; init; }
        public AFElements Elements { get; init; } = new();
        public AFAttributes Attributes { get; init; } = new();
    }

    public sealed class AFAttributes : List<AFAttribute>
    {
        public AFAttribute this[string name] => Find(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        public AFAttribute this[Guid id] => Find(a => a.ID == id);
    }

    /// <summary>
    /// Holds either a static value of its type or the path \\server\tag of the PI point that
    /// supplies its value.
    /// </summary>
    public sealed class AFAttribute
    {
        public Guid ID { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        public bool IsDynamic { get; init; }
        public bool IsConfigurationItem { get; init; }
        public bool IsHidden { get; init; }
        public bool IsExcluded { get; init; }
        public bool HasChildren { get; init; }
        public bool IsDataReferenceDefinedByTemplate { get; init; }
        public bool Step { get; init; }
        public string CategoriesString { get; init; }
        public string ConfigString { get; init; }
        [JsonIgnore] public AFTime ServerTime => new AFTime(ServerTimeUtc);
        [JsonIgnore] public Type Type => Type.GetType(TypeName, true);
        [JsonIgnore] public PIPoint PIPoint => PIPointPath is null ? null : PIPoint.Find(PIPointPath, false);
        [JsonInclude, JsonPropertyName("ServerTime")] internal DateTime ServerTimeUtc { get; init; }
        [JsonInclude] internal string TypeName { get; init; }
        [JsonInclude] internal JsonElement Value { get; init; }
        [JsonInclude] internal string PIPointPath { get; init; }

        /// <summary>
        /// The static value, stamped with the server time, or the newest recorded value of the
        /// point at or before now; a point whose server is unreachable throws.
        /// </summary>
        public AFValue GetValue()
        {
            var piPoint = PIPoint;
            if (piPoint is null)
                return new AFValue(null, ServerTime, Value.Deserialize(Type), AFValueStatus.Good);
            piPoint.Server.CheckReachable();
            return piPoint.Values.LastOrDefault(v => v.Timestamp.UtcTime <= DateTime.UtcNow);
        }
    }
}
