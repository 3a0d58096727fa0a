/*
 * Checks the PIPoints gRPC service: PI point lookups by name, ID and \\server\tag path, and
 * recorded values of points on the default server read over a server stream. Requests carry times
 * as UTC ticks and the boundary type as an int. Read collects every streamed AFValuesResponse;
 * with a page size of 1000, the tests expect one response for each requested point, in request
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AFSDKnetcore;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;

namespace AFSDKhost.Tests
{
    [Collection(HostCollection.Name)]
    public class PIPointsTests
    {
        readonly HostFixture m_host;

        public PIPointsTests(HostFixture host)
        {
            m_host = host;
        }

        /// <summary>
        /// Names a point by the default server and its numeric point ID.
        /// </summary>
        static PIPointIDRequest Point(int id) =>
            new PIPointIDRequest { PIServer = PIServerTests.Server(HostFixture.DefaultServerID), PointID = id };

        [Fact]
        public void FindPIPointByNameIDAndPath()
        {
            // The name lookup ignores case: SINUSOID is expected to find sinusoid, point 1.
            var byName = m_host.PIPoints.FindPIPointByName(new PIPointNameRequest { PIServer = PIServerTests.Server(HostFixture.DefaultServerID), PointName = "SINUSOID" });
            var byID = m_host.PIPoints.FindPIPointByID(Point(3));
            var byPath = m_host.PIPoints.FindPIPointByPath(new PIPointPathRequest { Path = @"\\pisrv01\cdt158" });
            var unknown = m_host.PIPoints.FindPIPointByName(new PIPointNameRequest { PIServer = PIServerTests.Server(HostFixture.DefaultServerID), PointName = "nosuchpoint" });
            // A path naming an unknown server is expected to fail with that server's name in the
            // message.
            var unknownServer = m_host.PIPoints.FindPIPointByPath(new PIPointPathRequest { Path = @"\\NOSUCHSERVER\sinusoid" });

            Assert.True(byName.Result.Success, byName.Result.ErrorMessage);
            Assert.Equal((1, "sinusoid", "classic", true, false), (byName.ID, byName.Name, byName.PointClass, byName.IsResolved, byName.Step));
            Assert.Equal(("batchcount", true), (byID.Name, byID.Step));
            Assert.Equal((HostFixture.DefaultServerID, 2, "cdt158"), (byPath.PIServerID, byPath.ID, byPath.Name));
            Assert.Contains("nosuchpoint", unknown.Result.ErrorMessage);
            Assert.Contains("NOSUCHSERVER", unknownServer.Result.ErrorMessage);
        }

        static DateTime At(int hour, int minute = 0) => new DateTime(2026, 1, 1, hour, minute, 0, DateTimeKind.Utc);

        /// <summary>
        /// The ticks are UTC, as the host returns them; test.runsettings runs the host off UTC.
        /// </summary>
        static RecordedValuesRequest Request(DateTime start, DateTime stop, int boundaryType, params PIPointIDRequest[] points)
        {
            var request = new RecordedValuesRequest
            {
                PIPointList = new PIPointListRequest(),
                StartTime = start.Ticks,
                StopTime = stop.Ticks,
                BoundaryType = boundaryType,
                PagingConfig = new PagingConfigRequest
                {
                    PageSize = 1000,
                    OperationTimeoutOverride = new NullableLong { IsNull = true },
                    KeepAliveTimeout = new NullableLong { IsNull = true },
                    BulkPayloadPercentThreshold = new NullableInt { IsNull = true }
                }
            };
            request.PIPointList.PIPoints.Add(points);
            return request;
        }

        async Task<List<AFValuesResponse>> Read(RecordedValuesRequest request)
        {
            using var call = m_host.PIPoints.GetRecordedValues(request);
            var responses = new List<AFValuesResponse>();
            while (await call.ResponseStream.MoveNext())
                responses.Add(call.ResponseStream.Current);
            return responses;
        }

        static IEnumerable<(DateTime, double)> Doubles(AFValuesResponse response) =>
            response.Values.Select(v => (new DateTime(v.Timestamp, DateTimeKind.Utc), v.Value.Is(FloatValue.Descriptor) ? v.Value.Unpack<FloatValue>().Value : v.Value.Unpack<DoubleValue>().Value));

        [Fact]
        public async Task RecordedValuesOfTwoPointsByBoundaryType()
        {
            var inside = await Read(Request(At(0, 30), At(2, 30), 0, Point(1), Point(2)));
            var outside = await Read(Request(At(0, 30), At(2, 30), 1, Point(1)));
            // For point 1, 0:30 lies halfway between 10 at 0:00 and 20 at 1:00, giving 15, and
            // 2:30 lies halfway between 30 at 2:00 and 40 at 3:00, giving 35.
            var interpolated = await Read(Request(At(0, 30), At(2, 30), 2, Point(1), Point(3)));

            Assert.Equal(2, inside.Count);
            Assert.All(inside, r => Assert.True(r.Result.Success, r.Result.ErrorMessage));
            // Inside gives only the recorded values within the window: 20 at 1:00 and 30 at 2:00.
            Assert.Equal(new[] { (At(1), 20.0), (At(2), 30.0) }, Doubles(inside[0]));
            Assert.Equal(new[] { (At(0, 30), 1.5), (At(1, 30), 2.5), (At(2, 30), 3.5) }, Doubles(inside[1]));
            Assert.Equal(new[] { 2 }, inside[1].Values.Select(v => v.PointID).Distinct());
            Assert.Equal(new[] { 0, 0, 2 }, inside[1].Values.Select(v => v.Status));
            // Outside adds the nearest recorded value beyond each end of the window, at 0:00 and
            // 3:00.
            Assert.Equal(new[] { At(0), At(1), At(2), At(3) }, Doubles(outside.Single()).Select(v => v.Item1));
            // Linear for the Float64 point, the value before for the stepped Int32 point.
            Assert.Equal(new[] { (At(0, 30), 15.0), (At(1), 20.0), (At(2), 30.0), (At(2, 30), 35.0) }, Doubles(interpolated[0]));
            // Point 3 is stepped, so each interpolated time is expected to repeat the recorded
            // value before it.
            Assert.Equal(new[] { 7, 8, 8 }, interpolated[1].Values.Select(v => v.Value.Unpack<Int32Value>().Value));
        }

        [Fact]
        public async Task RecordedValuesReversedAndCapped()
        {
            // A start after the stop is expected to return the values newest first, from 3:00 down
            // to 1:00 with both ends included.
            var reversed = await Read(Request(At(3), At(1), 0, Point(1)));
            var capped = Request(At(0), At(4), 0, Point(1), Point(4));
            // MaxCount caps each point separately, keeping its two earliest values.
            capped.MaxCount = 2;
            var cappedValues = await Read(capped);

            Assert.Equal(new[] { (At(3), 40.0), (At(2), 30.0), (At(1), 20.0) }, Doubles(reversed.Single()));
            Assert.Equal(new[] { At(0), At(1) }, Doubles(cappedValues[0]).Select(v => v.Item1));
            Assert.Equal(new[] { "Ada", "Grace" }, cappedValues[1].Values.Select(v => v.Value.Unpack<StringValue>().Value));
        }

        [Fact]
        public async Task RecordedValuesErrors()
        {
            // Point 5 holds Int16 values, which the host cannot serialize; the error is expected
            // to come packed as a ResultResponse in the value's Any.
            var int16 = await Read(Request(At(0), At(4), 0, Point(5)));
            var filtered = Request(At(0), At(4), 0, Point(1));
            // A filter expression is expected to be refused with NotSupportedException, reported
            // in the response's Result.
            filtered.FilterExpression = "'sinusoid' > 20";
            var filteredValues = await Read(filtered);
            var noPageSize = Request(At(0), At(4), 0, Point(1));
            // A page size of 0 is expected to give a single response reporting
            // ArgumentOutOfRangeException.
            noPageSize.PagingConfig.PageSize = 0;
            var noPageSizeValues = await Read(noPageSize);

            var error = int16.Single().Values.Single().Value.Unpack<ResultResponse>();
            Assert.Equal("No serialization method currently defined for type \"System.Int16\".", error.ErrorMessage);
            Assert.Equal(typeof(NotSupportedException).FullName, filteredValues.Single().Result.TypeName);
            Assert.Equal(typeof(ArgumentOutOfRangeException).FullName, noPageSizeValues.Single().Result.TypeName);
        }
    }
}
