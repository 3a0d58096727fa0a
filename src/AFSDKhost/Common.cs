/*
 * Converts between the host's protobuf messages and .NET values. It builds the result envelope for
 * a success or for a caught exception, fills repeated protobuf fields from any sequence through a
 * selector, and unwraps the nullable wrapper messages into nullable .NET values. Each wrapper
 * carries an IsNull flag, so every unwrapper checks IsNull first and reads Value only when it is
 * false.
 */
using System;
using System.Collections.Generic;

using Google.Protobuf.Collections;

namespace AFSDKhost
{
    using AFSDKnetcore;

    public static class Common
    {
        public static ResultResponse Error(Exception ex)
        {
            return new ResultResponse()
            {
                Success = false,
                ErrorMessage = ex.Message,
                TypeName = ex.GetType().FullName
            };
        }

        /// <summary>
        /// A single shared instance that every successful response assigns, rather than a new
        /// object per response.
        /// </summary>
        public static ResultResponse Success = new ResultResponse() { Success = true };

        /// <summary>
        /// Appends in source order without clearing target first, so an empty source leaves target
        /// unchanged and existing items stay in front.
        /// </summary>
        public static void CopyFrom<T, TResult>(this RepeatedField<TResult> target, IEnumerable<T> source, Func<T, TResult> selector)
        {
            foreach (var item in source)
                target.Add(selector(item));
        }

        public static string GetNullableValue(this NullableString result)
        {
            return result.IsNull ? null : result.Value;
        }

        public static bool? GetNullableValue(this NullableBool result)
        {
            return result.IsNull ? (bool?)null : result.Value;
        }

        public static int? GetNullableValue(this NullableInt result)
        {
            return result.IsNull ? (int?)null : result.Value;
        }

        public static long? GetNullableValue(this NullableLong result)
        {
            return result.IsNull ? (long?)null : result.Value;
        }

        public static TimeSpan? GetNullableTimeSpan(this NullableLong result)
        {
            // Value is read as ticks of 100 nanoseconds, so 10,000,000 becomes a one-second
            // TimeSpan.
            return result.IsNull ? (TimeSpan?)null : new TimeSpan(result.Value);
        }

        public static double? GetNullableValue(this NullableDouble result)
        {
            return result.IsNull ? (double?)null : result.Value;
        }

        public static DateTime? GetNullableDateTime(this NullableLong result)
        {
            // Ticks are tagged DateTimeKind.Utc, so no local offset is applied when the value is
            // used.
            return result.IsNull ? (DateTime?)null : new DateTime(result.Value, DateTimeKind.Utc);
        }

        public static Guid? GetNullableGuid(this NullableString result)
        {
            // Guid.Parse throws when a non-null Value is not a valid GUID string.
            return result.IsNull ? (Guid?)null : Guid.Parse(result.Value);
        }
    }
}
