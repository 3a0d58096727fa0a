/*
 * Exposes PI point lookup and recorded-value reads as a gRPC service. The three lookups resolve a
 * point by name, ID or full path and copy its properties into a PIPointResponse. Any exception is
 * caught and sent back as a Common.Error result inside the response, not as a gRPC fault.
 * GetRecordedValues resolves every requested point and reads a time range with paging. It streams
 * one AFValuesResponse per value collection returned and packs each value into a protobuf Any
 * according to its runtime type.
 */
using System;
using System.Threading.Tasks;
using System.Linq;

using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace AFSDKhost
{
    using AFSDKnetcore;
    using OSIsoft.AF.Asset;
    using OSIsoft.AF.Data;
    using OSIsoft.AF.PI;
    using OSIsoft.AF.Time;

    using static AFSDKnetcore.PIPointsService;

    public sealed class PIPointsImpl : PIPointsServiceBase
    {
        /// <summary>
        /// One server collection per service instance, shared by every call that resolves a server
        /// by ID.
        /// </summary>
        readonly PIServers m_piServers = new PIServers();

        private PIServer GetPIServer(PIServerRequest request)
        {
            // Guid.Parse throws on a malformed ID, and the exception reaches the caller's catch
            // block, which turns it into an error response.
            return m_piServers[Guid.Parse(request.ID)];
        }

        public override Task<PIPointResponse> FindPIPointByName(PIPointNameRequest request, ServerCallContext context)
        {
            // Task.Run moves the blocking AF SDK lookup onto the thread pool, so the gRPC handler
            // returns a task at once.
            return Task.Run(() =>
            {
                try
                {
                    var piPoint = PIPoint.FindPIPoint(GetPIServer(request.PIServer), request.PointName);
                    return new PIPointResponse()
                    {
                        Result = Common.Success,
                        PIServerID = request.PIServer.ID,
                        ID = piPoint.ID,
                        Name = piPoint.Name,
                        PointType = (int)piPoint.PointType,
                        PointClass = piPoint.PointClass.Name,
                        IsResolved = piPoint.IsResolved,
                        Step = piPoint.Step,
                        Future = piPoint.Future
                    };
                }
                catch (Exception ex)
                {
                    // On failure only Result is set, and the point fields keep their protobuf
                    // defaults.
                    return new PIPointResponse() { Result = Common.Error(ex) };
                }
            });
        }
        public override Task<PIPointResponse> FindPIPointByID(PIPointIDRequest request, ServerCallContext context)
        {
            return Task.Run(() =>
            {
                try
                {
                    var piPoint = PIPoint.FindPIPoint(GetPIServer(request.PIServer), request.PointID);
                    return new PIPointResponse()
                    {
                        Result = Common.Success,
                        PIServerID = request.PIServer.ID,
                        ID = piPoint.ID,
                        Name = piPoint.Name,
                        PointType = (int)piPoint.PointType,
                        PointClass = piPoint.PointClass.Name,
                        IsResolved = piPoint.IsResolved,
                        Step = piPoint.Step,
                        Future = piPoint.Future
                    };
                }
                catch (Exception ex)
                {
                    return new PIPointResponse() { Result = Common.Error(ex) };
                }
            });
        }
        public override Task<PIPointResponse> FindPIPointByPath(PIPointPathRequest request, ServerCallContext context)
        {
            return Task.Run(() =>
            {
                try
                {
                    // The path names the server itself, so no server lookup is needed, and the
                    // server ID is read back from the found point as a string to match the format
                    // of the other lookups.
                    var piPoint = PIPoint.FindPIPoint(request.Path);
                    return new PIPointResponse()
                    {
                        Result = Common.Success,
                        PIServerID = piPoint.Server.ID.ToString(),
                        ID = piPoint.ID,
                        Name = piPoint.Name,
                        PointType = (int)piPoint.PointType,
                        PointClass = piPoint.PointClass.Name,
                        IsResolved = piPoint.IsResolved,
                        Step = piPoint.Step,
                        Future = piPoint.Future
                    };
                }
                catch (Exception ex)
                {
                    return new PIPointResponse() { Result = Common.Error(ex) };
                }
            });
        }

        public override Task GetRecordedValues(RecordedValuesRequest request, IServerStreamWriter<AFValuesResponse> responseStream, ServerCallContext context)
        {
            // StartNew with an async lambda returns a Task of Task, and the Unwrap at the end
            // makes the returned task finish only when the whole stream is written, not at the
            // first await. LongRunning suits the blocking, paged enumeration.
            return Task.Factory.StartNew(async () =>
            {
                try
                {
                    // Every point is resolved before any value is read, so one bad ID ends the
                    // call with a single error response and no value responses.
                    var piPointList = new PIPointList(request.PIPointList.PIPoints.Select(GetPIPoint));

                    var pagingConfigRequest = request.PagingConfig;
                    // Null timeouts and a null threshold in the request reach the paging
                    // configuration as null, and PageType is cast straight from its integer.
                    var pagingConfig = new PIPagingConfiguration(
                        (PIPageType)pagingConfigRequest.PageType,
                        pagingConfigRequest.PageSize,
                        pagingConfigRequest.OperationTimeoutOverride.GetNullableTimeSpan(),
                        pagingConfigRequest.KeepAliveTimeout.GetNullableTimeSpan(),
                        pagingConfigRequest.BulkPayloadPercentThreshold.GetNullableValue());

                    // StartTime and StopTime are UTC ticks, in the same convention as the
                    // Timestamp sent back with each value.
                    var valuesCollection = piPointList.RecordedValues(
                       new AFTimeRange(new AFTime(new DateTime(request.StartTime, DateTimeKind.Utc)), new AFTime(new DateTime(request.StopTime, DateTimeKind.Utc))),
                       (AFBoundaryType)request.BoundaryType,
                       request.FilterExpression,
                       request.IncludeFilteredValues,
                       pagingConfig,
                       request.MaxCount
                       );

                    // Each item the read yields becomes its own response message on the stream.
                    foreach (var values in valuesCollection)
                    {
                        var valuesResponse = new AFValuesResponse()
                        {
                            Result = Common.Success
                        };

                        // Cases are tried in order on the runtime type. A value that is an
                        // Exception is packed as an error result. An unmatched type is packed as
                        // an InvalidCastException naming the type, so one odd value does not end
                        // the stream.
                        valuesResponse.Values.CopyFrom(values, value => new AFValueResponse()
                        {
                            Timestamp = value.Timestamp.UtcTime.Ticks,
                            PointID = value.PIPoint.ID,
                            Status = (int)value.Status,
                            Value = value.Value switch
                            {
                                double doubleValue => Any.Pack(new DoubleValue() { Value = doubleValue }),
                                float floatValue => Any.Pack(new FloatValue() { Value = floatValue }),
                                long longValue => Any.Pack(new Int64Value() { Value = longValue }),
                                int intValue => Any.Pack(new Int32Value() { Value = intValue }),
                                bool boolValue => Any.Pack(new BoolValue() { Value = boolValue }),
                                string stringValue => Any.Pack(new StringValue() { Value = stringValue }),
                                Guid guidValue => Any.Pack(new GuidValue() { Value = guidValue.ToString() }),
                                Exception exceptionValue => Any.Pack(Common.Error(exceptionValue)),
                                _ => Any.Pack(Common.Error(new InvalidCastException($"No serialization method currently defined for type \"{value.ValueType.FullName}\".")))
                            }
                        });

                        // Each write is awaited before the next one, because a gRPC stream writer
                        // allows only one pending write.
                        await responseStream.WriteAsync(valuesResponse);
                    }
                }
                catch (Exception ex)
                {
                    // If responses were already written, the client gets those first and then this
                    // error, and the call still completes normally.
                    await responseStream.WriteAsync(new AFValuesResponse()
                    {
                        Result = Common.Error(ex)
                    });
                }
            },
               TaskCreationOptions.LongRunning).Unwrap();
        }


        /// <summary>
        /// Serves as the selector for building the point list and uses the same server-and-ID
        /// lookup as FindPIPointByID.
        /// </summary>
        PIPoint GetPIPoint(PIPointIDRequest request)
        {
            return PIPoint.FindPIPoint(GetPIServer(request.PIServer), request.PointID);
        }
    }
}
