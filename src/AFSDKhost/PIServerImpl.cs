/*
 * Exposes AF SDK PI server and AF database operations as a gRPC service. Each unary call does its
 * work on a thread-pool task and catches every exception, returning it through Common.Error in the
 * Result field, so the RPC itself still completes normally. PI servers are looked up by GUID in a
 * PIServers collection that lives as long as the service. AF databases are looked up by system and
 * database GUID from a new PISystems object on each call. EventSubscribe keeps a response stream
 * open until Dispose cancels a shared completion source, and FindElement walks the element tree
 * for GetAttribute and GetElement.
 */
namespace AFSDKhost {
    using System;
    using System.Net;
    using System.Threading.Tasks;
    using AFSDKnetcore;
    using Google.Protobuf.WellKnownTypes;
    using Grpc.Core;
    using OSIsoft.AF;
    using OSIsoft.AF.Asset;
    using OSIsoft.AF.PI;
    using OSIsoft.AF.Search;

    public sealed class PIServerImpl : PIServerService.PIServerServiceBase, IDisposable {
        /// <summary>
        /// Returned when the element or attribute cannot be found. Result is Success and IsNull is
        /// true, so a client can tell "not found" apart from an error. This one static instance is
        /// handed back to every such caller.
        /// </summary>
        public static readonly AttributeResponse NullAttributeResponse = new AttributeResponse {
            Result = Common.Success,
            ID = new GuidValue { Value = string.Empty },
            Name = string.Empty,
            Description = string.Empty,
            Type = string.Empty,
            CategoriesString = string.Empty,
            ConfigString = string.Empty,
            Value = Any.Pack(new DoubleValue { Value = double.NaN }),
            IsNull = true
        };

        private readonly PIServers m_piServers = new PIServers();
        /// <summary>
        /// Never given a result. Only Dispose cancels it, and that releases every EventSubscribe
        /// call that is waiting on its Task.
        /// </summary>
        private readonly TaskCompletionSource<object> m_eventSubscribe = new TaskCompletionSource<object>();
        private bool m_disposed;

        /// <summary>
        /// The m_disposed guard makes a second call do nothing, so SetCanceled never runs twice.
        /// The finally block sets the flag even if SetCanceled throws.
        /// </summary>
        public void Dispose() {
            if (m_disposed) {
                return;
            }

            try {
                m_eventSubscribe.SetCanceled();
            }
            finally {
                m_disposed = true;
            }
        }

        /// <summary>
        /// Guid.Parse throws on a malformed ID. The unary callers catch this and turn it into an
        /// error Result; in EventSubscribe the exception ends the returned task instead.
        /// </summary>
        private PIServer GetPIServer(AFSDKnetcore.PIServerRequest request) {
            return m_piServers[Guid.Parse(request.ID)];
        }

        /// <summary>
        /// Each subscriber attaches its own handlers to the shared server object, and they stay
        /// attached until the client cancels the call. Only Dispose completes m_eventSubscribe, so
        /// one Dispose ends every subscription at once.
        /// </summary>
        public override Task EventSubscribe(AFSDKnetcore.PIServerRequest request, IServerStreamWriter<EventResponse> responseStream, ServerCallContext context) {
            // StartNew with an async lambda yields Task<Task>. Unwrap returns the inner task, so
            // the gRPC call stays open until the awaited completion source ends. The LongRunning
            // hint only covers the synchronous setup that runs before the first await.
            return Task.Factory.StartNew(async () => {
                var server = GetPIServer(request);

                // Blocks on Wait until the message is written, so the thread raising the event
                // waits for the stream write.
                void OnConnectChanged(object sender, EventArgs e) {
                    responseStream.WriteAsync(new EventResponse {
                        Name = "ConnectChanged"
                    }).Wait();
                }

                server.ConnectChanged += OnConnectChanged;

                void OnChanged(object sender, AFChangedEventArgs e) {
                    EventResponse response = new EventResponse {
                        Name = "Changed"
                    };
                    // Each argument is sent as a "key=value" string, for example "Action="
                    // followed by the change action, and the client must parse it.
                    response.Args.Add($"ID={e.ID}");
                    response.Args.Add($"ParentID={e.ParentID}");
                    response.Args.Add($"Action={e.Action}");
                    response.Args.Add($"Identity={e.Identity}");
                    responseStream.WriteAsync(response).Wait();
                }

                server.Changed += OnChanged;
                // When the client cancels, this only detaches the two handlers. It does not
                // complete the awaited task below.
                context.CancellationToken.Register(() => {
                    server.ConnectChanged -= OnConnectChanged;
                    server.Changed -= OnChanged;
                });
                // Nothing after this await runs until Dispose cancels the task. Until then, or
                // until the client cancels, the handlers keep writing to this response stream.
                await m_eventSubscribe.Task;
            }, 
            TaskCreationOptions.LongRunning).Unwrap();
        }

        public override Task<ResultResponse> Connect(AFSDKnetcore.ConnectRequest request, ServerCallContext context) {
            return Task.Run(() => {
                try {
                    PIServer server = GetPIServer(request.PIServer);

                    // Force takes precedence over credentials. Explicit credentials are used only
                    // when UserName is not blank or whitespace. Otherwise the server connects with
                    // false.
                    if (request.Force) {
                        server.Connect(true);
                    }
                    else if (!string.IsNullOrWhiteSpace(request.UserName)) {
                        // The connection preference and authentication mode arrive as integers and
                        // are cast straight to the SDK enums, so their numeric values must match
                        // those enums.
                        server.Connect(new NetworkCredential(request.UserName, request.Password, request.Domain), (AFConnectionPreference)request.ConnectionPreference, (PIAuthenticationMode)request.AuthenticationMode);
                    }
                    else {
                        server.Connect(false);
                    }

                    return Common.Success;
                }
                catch (Exception ex) {
                    return Common.Error(ex);
                }
            });
        }

        public override Task<PIConnectionInfoResponse> GetConnnectionInfo(AFSDKnetcore.PIServerRequest request, ServerCallContext context) {
            return Task.Run(() => {
                try {
                    PIConnectionInfo info = GetPIServer(request).ConnectionInfo;

                    // TimeSpan timeouts are sent as fractional seconds, so a 30-second timeout
                    // becomes 30.0. The preference enum is sent as its integer value.
                    return new PIConnectionInfoResponse {
                        Result = Common.Success,
                        IsConnected = info.IsConnected,
                        Host = info.Host,
                        Port = info.Port,
                        Preference = (int)info.Preference,
                        ConnectionTimeOut = info.ConnectionTimeOut.TotalSeconds,
                        OperationTimeout = info.OperationTimeOut.TotalSeconds
                    };
                }
                catch (Exception ex) {
                    return new PIConnectionInfoResponse {
                        Result = Common.Error(ex)
                    };
                }
            });
        }

        public override Task<StringResponse> GetCurrentUserName(AFSDKnetcore.PIServerRequest request, ServerCallContext context) {
            return Task.Run(() => {
                try {
                    return new StringResponse {
                        Result = Common.Success,
                        Value = GetPIServer(request).CurrentUserName
                    };
                }
                catch (Exception ex) {
                    return new StringResponse {
                        Result = Common.Error(ex)
                    };
                }
            });
        }

        public override Task<StringResponse> GetCurrentUserIdentityString(AFSDKnetcore.PIServerRequest request, ServerCallContext context) {
            return Task.Run(() => {
                try {
                    return new StringResponse {
                        Result = Common.Success,
                        Value = GetPIServer(request).CurrentUserIdentityString
                    };
                }
                catch (Exception ex) {
                    return new StringResponse {
                        Result = Common.Error(ex)
                    };
                }
            });
        }

        public override Task<StringArrayResponse> GetPointAttributeNames(AFSDKnetcore.PIServerRequest request, ServerCallContext context) {
            return Task.Run(() => {
                try {
                    StringArrayResponse response = new StringArrayResponse {
                        Result = Common.Success
                    };

                    // The identity projection copies each point attribute name unchanged into the
                    // repeated Values field.
                    Common.CopyFrom(response.Values, GetPIServer(request).GetPointAttributeNames(), value => value);

                    return response;
                }
                catch (Exception ex) {
                    return new StringArrayResponse {
                        Result = Common.Error(ex)
                    };
                }
            });
        }

        /// <summary>
        /// Reports the numeric attribute ID, the native attribute name and the .NET type name for a
        /// named stream attribute.
        /// </summary>
        public override Task<StreamAttributeIdentifierResponse> GetStreamAttributeIdentifier(StreamAttributeIdentifierRequest request, ServerCallContext context) {
            return Task.Run(() => {
                try {
                    PIServer server = GetPIServer(request.PIServer);

                    // This method is not exposed by OSISoft - so use reflection to access
                    dynamic identifier = typeof(PIServer).GetMethod("GetStreamAttributeIdentifier").Invoke(server, new object[] { request.AttributeName });

                    // identifier is dynamic, so Attribute, NativeAttributeName and AttributeType
                    // are bound at run time. A missing method or member throws, and the outer
                    // catch turns that into an error Result.
                    return new StreamAttributeIdentifierResponse {
                        Result = Common.Success,
                        AttributeID = (int)identifier.Attribute,
                        Name = identifier.NativeAttributeName,
                        Type = ((System.Type)identifier.AttributeType).FullName
                    };
                }
                catch (Exception ex) {
                    return new StreamAttributeIdentifierResponse {
                        Result = Common.Error(ex)
                    };
                }
            });
        }

        /// <summary>
        /// Resolves a system and database by name and returns their GUIDs. The other database calls
        /// need these GUIDs, so a client normally calls this first.
        /// </summary>
        public override Task<DatabaseResponse> GetDatabase(DatabaseRequest request, ServerCallContext context) {
            return Task.Run(() => {
                try {
                    PISystem system = new PISystems()[request.ServerName];
                    AFDatabase database = system.Databases[request.DatabaseName];

                    return new DatabaseResponse {
                        Result = Common.Success,
                        SystemID = new GuidValue { Value = system.ID.ToString() },
                        DatabaseID = new GuidValue { Value = database.ID.ToString() }
                    };
                }
                catch (Exception ex) {
                    return new DatabaseResponse {
                        Result = Common.Error(ex)
                    };
                }
            });
        }

        public override Task<AttributeResponse> GetAttribute(AttributeRequest request, ServerCallContext context) {
            return Task.Run(() => {
                try {
                    // new Guid throws on a malformed ID, so a bad SystemID or DatabaseID becomes
                    // an error Result, not a null response.
                    AFDatabase database = new PISystems()[new Guid(request.SystemID.Value)].Databases[new Guid(request.DatabaseID.Value)];
                    AFElement element = FindElement(new Guid(request.ElementID.Value), database.Elements);

                    if (element is null) {
                        return NullAttributeResponse;
                    }

                    // A blank AttributeID means the attribute is looked up by AttributeName.
                    // Otherwise the GUID wins and the name is ignored.
                    AFAttribute attribute = string.IsNullOrWhiteSpace(request.AttributeID.Value) ?
                        element.Attributes[request.AttributeName] :
                        element.Attributes[new Guid(request.AttributeID.Value)];

                    if (attribute is null) {
                        return NullAttributeResponse;
                    }

                    AttributeResponse response = new AttributeResponse {
                        Result = Common.Success,
                        ID = new GuidValue { Value = attribute.ID.ToString() },
                        Name = attribute.Name,
                        Description = attribute.Description,
                        IsDynamic = attribute.IsDynamic,
                        IsConfigurationItem = attribute.IsConfigurationItem,
                        IsHidden = attribute.IsHidden,
                        IsExcluded = attribute.IsExcluded,
                        Type = attribute.Type.FullName,
                        CategoriesString = attribute.CategoriesString,
                        HasChildren = attribute.HasChildren,
                        ConfigString = attribute.ConfigString,
                        IsDataReferenceDefinedByTemplate = attribute.IsDataReferenceDefinedByTemplate,
                        Step = attribute.Step,
                        ServerTime = attribute.ServerTime.UtcTime.Ticks,
                        PointID = attribute.PIPoint?.ID ?? 0,
                        IsNull = false
                    };

                    // A failure while reading the value does not fail the whole call. The metadata
                    // is still returned, with a NaN double as the value. Timestamp and Status may
                    // already be set if the failure happens after them.
                    try {
                        AFValue value = attribute.GetValue();

                        if (value is null) {
                            response.Value = Any.Pack(new DoubleValue { Value = double.NaN });
                        }
                        else {
                            response.Timestamp = value.Timestamp.UtcTime.Ticks;
                            response.Status = (int)value.Status;

                            // Picks a wrapper by the value's run-time type. For example, an int 5
                            // is packed as Int32Value 5, and the client unpacks the Any by its
                            // type URL. An Exception value, or any type not listed, is packed as
                            // an error Result instead of a value.
                            response.Value = value.Value switch
                            {
                                double doubleValue => Any.Pack(new DoubleValue { Value = doubleValue }),
                                float floatValue => Any.Pack(new FloatValue { Value = floatValue }),
                                long longValue => Any.Pack(new Int64Value { Value = longValue }),
                                int intValue => Any.Pack(new Int32Value { Value = intValue }),
                                bool boolValue => Any.Pack(new BoolValue { Value = boolValue }),
                                string text => Any.Pack(new StringValue { Value = text }),
                                Guid guid => Any.Pack(new GuidValue { Value = guid.ToString() }),
                                Exception ex => Any.Pack(Common.Error(ex)),
                                _ => Any.Pack(Common.Error(new InvalidCastException($"No serialization method currently defined for type \"{value.ValueType.FullName}\".")))
                            };
                        }
                    }
                    catch {
                        response.Value = Any.Pack(new DoubleValue { Value = double.NaN });
                    }

                    return response;
                }
                catch (Exception ex) {
                    return new AttributeResponse {
                        Result = Common.Error(ex)
                    };
                }
            });
        }

        /// <summary>
        /// Returns the element's name and the GUIDs of its direct children only. A missing element
        /// still gives Success, with an empty Name and no children.
        /// </summary>
        public override Task<ElementResponse> GetElement(AFSDKnetcore.ElementRequest request, ServerCallContext context) {
            return Task.Run(() => {
                try {
                    AFDatabase database = new PISystems()[new Guid(request.SystemID.Value)].Databases[new Guid(request.DatabaseID.Value)];

                    AFElement element = FindElement(new Guid(request.ElementID.Value), database.Elements);

                    ElementResponse response = new ElementResponse {
                        Result = Common.Success,
                        Name = element?.Name ?? string.Empty
                    };

                    // When element is null, the lifted comparison null > 0 is false, so no
                    // children are copied.
                    if (element?.Elements.Count > 0) {
                        Common.CopyFrom(response.Values, element.Elements, childElem => new GuidValue { Value = childElem.ID.ToString() });
                    }

                    return response;
                }
                catch (Exception ex) {
                    return new ElementResponse {
                        Result = Common.Error(ex)
                    };
                }
            });
        }

        public override Task<ElementSearchResponse> ElementSearch(ElementSearchRequest request, ServerCallContext context) {
            return Task.Run(() => {
                try {
                    AFDatabase database = new PISystems()[new Guid(request.SystemID.Value)].Databases[new Guid(request.DatabaseID.Value)];
                    // Builds the search from the request's name and query string and runs it
                    // against the resolved database.
                    AFElementSearch search = new AFElementSearch(database, request.Name, request.Query);
                    ElementSearchResponse response = new ElementSearchResponse {
                        Result = Common.Success
                    };

                    // Each element found is projected to its GUID and name.
                    Common.CopyFrom(response.Values, search.FindObjects(0, false, 0), element => new ElementValue { ID = new GuidValue { Value = element.ID.ToString() }, Name = element.Name });
                    
                    return response;
                }
                catch (Exception ex) {
                    return new ElementSearchResponse {
                        Result = Common.Error(ex)
                    };
                }
            });
        }

        /// <summary>
        /// Depth-first, pre-order search that checks each element before its subtree and returns
        /// the first match. With root A, children B and C, and D under B, the visit order is A, B,
        /// D, C. It returns null for a null collection or when nothing matches, and skips null
        /// entries. The recursion depth equals the depth of the tree.
        /// </summary>
        public static AFElement FindElement(Guid elementID, AFElements elements) {
            if (elements is not null) {
                foreach (AFElement element in elements) {
                    if (element is not null) {
                        if (element.ID == elementID) {
                            return element;
                        }

                        AFElement child = FindElement(elementID, element.Elements);

                        if (child is not null) {
                            return child;
                        }
                    }
                }
            }

            return null;
        }
    }
}
