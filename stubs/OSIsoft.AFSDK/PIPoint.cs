// Stand-in for the OSIsoft AF SDK: the PI points of the data file (see PISystemData) and reads of
// their recorded values, worked out on the values held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.Time;

namespace OSIsoft.AF.PI
{
    /// <summary>
    /// Only these five types exist here, while the AF SDK also has types such as Digital, Timestamp
    /// and Blob. A data file that names one of those fails to load under the string enum converter.
    /// </summary>
    public enum PIPointType { Int16, Int32, Float32, Float64, String }

    public enum PIPageType { TagCount, EventCount }

    public sealed class PIPointClass
    {
        public string Name { get; init; }
    }

    internal sealed record RecordedValue(DateTime Time, JsonElement Value, AFValueStatus Status);

    public sealed class PIPoint
    {
        public int ID { get; init; }
        public string Name { get; init; }
        public PIPointType PointType { get; init; }
        public PIPointClass PointClass { get; init; }
        public bool Step { get; init; }
        public bool Future { get; init; }
        public bool IsResolved => Server != null;
        public PIServer Server { get; private set; }
        [JsonInclude, JsonPropertyName("Values")] internal List<RecordedValue> RecordedData { get; init; } = new();
        /// <summary>The recorded values in time order, typed by the point type.</summary>
        internal List<AFValue> Values { get; private set; }

        Type ValueType => PointType switch
        {
            PIPointType.Float64 => typeof(double),
            PIPointType.Float32 => typeof(float),
            PIPointType.Int32 => typeof(int),
            PIPointType.Int16 => typeof(short),
            _ => typeof(string)
        };

        internal void Loaded(PIServer server)
        {
            Server = server;
            Values = RecordedData.OrderBy(v => v.Time)
                .Select(v => new AFValue(this, new AFTime(v.Time), v.Value.Deserialize(ValueType), v.Status))
                .ToList();
        }

        /// <summary>
        /// A missing point throws KeyNotFoundException from Find below, where the AF SDK throws
        /// PIPointInvalidException.
        /// </summary>
        public static PIPoint FindPIPoint(PIServer piServer, string pointName)
        {
            piServer.CheckReachable();
            return FindByName(piServer, pointName);
        }

        public static PIPoint FindPIPoint(PIServer piServer, int pointID)
        {
            piServer.CheckReachable();
            return Find(piServer, p => p.ID == pointID, pointID);
        }

        /// <summary>
        /// Finds the point of a path \\server\tag.
        /// </summary>
        public static PIPoint FindPIPoint(string path) => Find(path, true);

        /// <summary>
        /// Resolves a path from the data alone when checkReachable is false, as an attribute does
        /// before it reads a value.
        /// </summary>
        internal static PIPoint Find(string path, bool checkReachable)
        {
            var parts = path.TrimStart('\\').Split('\\', 2);
            if (parts.Length != 2)
                throw new FormatException($"'{path}' is not a PI point path of the form \\\\server\\tag.");
            var server = new PIServers().FirstOrDefault(s => string.Equals(s.Name, parts[0], StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException($"PI server '{parts[0]}' was not found.");
            if (checkReachable)
                server.CheckReachable();
            return FindByName(server, parts[1]);
        }

        static PIPoint FindByName(PIServer server, string pointName) =>
            Find(server, p => string.Equals(p.Name, pointName, StringComparison.OrdinalIgnoreCase), pointName);

        static PIPoint Find(PIServer server, Func<PIPoint, bool> match, object key) =>
            server.Points.FirstOrDefault(match) ?? throw new KeyNotFoundException($"PI point '{key}' was not found on PI server '{server.Name}'.");

        /// <summary>
        /// The recorded values in the range, in time order, descending when the start is after the
        /// end; maxCount above zero caps their count.
        /// </summary>
        internal List<AFValue> RecordedValues(AFTimeRange timeRange, AFBoundaryType boundaryType, int maxCount)
        {
            Server.CheckReachable();
            DateTime start = timeRange.StartTime.UtcTime, end = timeRange.EndTime.UtcTime;
            DateTime from = start < end ? start : end, to = start < end ? end : start;
            var values = Values.Where(v => v.Timestamp.UtcTime >= from && v.Timestamp.UtcTime <= to).ToList();

            if (boundaryType == AFBoundaryType.Outside)
            {
                var before = Values.LastOrDefault(v => v.Timestamp.UtcTime < from);
                var after = Values.FirstOrDefault(v => v.Timestamp.UtcTime > to);
                if (before != null)
                    values.Insert(0, before);
                if (after != null)
                    values.Add(after);
            }
            else if (boundaryType == AFBoundaryType.Interpolated)
            {
                if (values.FirstOrDefault()?.Timestamp.UtcTime != from && InterpolatedValue(from) is AFValue first)
                    values.Insert(0, first);
                if (values.LastOrDefault()?.Timestamp.UtcTime != to && InterpolatedValue(to) is AFValue last)
                    values.Add(last);
            }

            if (start > end)
                values.Reverse();
            return maxCount > 0 ? values.Take(maxCount).ToList() : values;
        }

        /// <summary>
        /// Linear between the neighbouring values for a numeric point that is not stepped, else the
        /// value before; null when no value comes before the time.
        /// </summary>
        AFValue InterpolatedValue(DateTime time)
        {
            var before = Values.LastOrDefault(v => v.Timestamp.UtcTime <= time);
            var after = Values.FirstOrDefault(v => v.Timestamp.UtcTime > time);
            if (before is null)
                return null;

            var value = before.Value;
            if (after != null && !Step && PointType != PIPointType.String)
            {
                double b = Convert.ToDouble(before.Value), a = Convert.ToDouble(after.Value);
                var fraction = (time - before.Timestamp.UtcTime) / (after.Timestamp.UtcTime - before.Timestamp.UtcTime);
                value = Convert.ChangeType(b + (a - b) * fraction, ValueType);
            }
            return new AFValue(this, new AFTime(time), value, before.Status);
        }
    }

    public sealed class PIPagingConfiguration
    {
        /// <summary>
        /// Only the page size is kept. The page type, timeouts and payload threshold are ignored,
        /// while the AF SDK applies them to its server calls.
        /// </summary>
        public PIPagingConfiguration(PIPageType pageType, int pageSize, TimeSpan? operationTimeoutOverride = null, TimeSpan? keepAliveTimeout = null, int? bulkPayloadPercentThreshold = null)
        {
            PageSize = pageSize;
        }

        internal int PageSize { get; }
    }

    public sealed class PIPointList
    {
        readonly List<PIPoint> m_points;

        public PIPointList(IEnumerable<PIPoint> piPoints)
        {
            m_points = piPoints.ToList();
        }

        /// <summary>
        /// One AFValues per point, in list order, each read when the enumeration reaches it.
        /// </summary>
        public IEnumerable<AFValues> RecordedValues(AFTimeRange timeRange, AFBoundaryType boundaryType, string filterExpression, bool includeFilteredValues, PIPagingConfiguration pagingConfig, int maxCount)
        {
            if (!string.IsNullOrEmpty(filterExpression))
                throw new NotSupportedException("Filter expressions are performance equations, which the AF SDK stand-in does not evaluate.");
            if (pagingConfig.PageSize < 1)
                throw new ArgumentOutOfRangeException(nameof(pagingConfig), $"The page size must be at least 1, not {pagingConfig.PageSize}.");

            // Each point is read in full and includeFilteredValues is ignored. The page size is
            // only checked above, not used to split the reads as the AF SDK does.
            foreach (var point in m_points)
                yield return new AFValues(point.RecordedValues(timeRange, boundaryType, maxCount));
        }
    }
}
