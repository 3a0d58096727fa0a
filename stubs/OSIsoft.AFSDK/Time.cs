// Stand-in for the OSIsoft AF SDK: points in time and time ranges.
using System;

namespace OSIsoft.AF.Time
{
    public sealed class AFTime
    {
        /// <summary>
        /// A time of unspecified kind is taken as local, as DateTime.ToUniversalTime does.
        /// </summary>
        public AFTime(DateTime time)
        {
            UtcTime = time.ToUniversalTime();
        }

        public DateTime UtcTime { get; }
    }

    public sealed class AFTimeRange
    {
        public AFTimeRange(AFTime startTime, AFTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        internal AFTime StartTime { get; }
        internal AFTime EndTime { get; }
    }
}

namespace OSIsoft.AF.Data
{
    public enum AFBoundaryType { Inside, Outside, Interpolated }
}
