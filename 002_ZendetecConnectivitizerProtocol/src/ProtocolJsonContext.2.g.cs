#nullable enable annotations

namespace Zendetec.Connectivitizer.Protocol
{
    public sealed partial class ProtocolJsonContext :
        global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void SignalSessionUpdateSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zendetec.Connectivitizer.Protocol.SignalSessionUpdate? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? valueSessionId = value.SessionId;
            if (valueSessionId != null)
            {
                writer.WriteString(PropName_sid, valueSessionId);
            }

            string? valueState = value.State;
            if (valueState != null)
            {
                writer.WriteString(PropName_state, valueState);
            }

            string? valueMode = value.Mode;
            if (valueMode != null)
            {
                writer.WriteString(PropName_mode, valueMode);
            }

            string? valueTrust = value.Trust;
            if (valueTrust != null)
            {
                writer.WriteString(PropName_trust, valueTrust);
            }

            string? valueDirectFailureReason = value.DirectFailureReason;
            if (valueDirectFailureReason != null)
            {
                writer.WriteString(PropName_directFailureReason, valueDirectFailureReason);
            }

            string? valueTransport = value.Transport;
            if (valueTransport != null)
            {
                writer.WriteString(PropName_transport, valueTransport);
            }

            string? valueError = value.Error;
            if (valueError != null)
            {
                writer.WriteString(PropName_error, valueError);
            }

            long? valueBytesSent = value.BytesSent;
            if (valueBytesSent != null)
            {
                writer.WritePropertyName(PropName_bytesSent);
                global::System.Text.Json.JsonSerializer.Serialize<long?>(writer, valueBytesSent, NullableInt64);
            }

            long? valueBytesReceived = value.BytesReceived;
            if (valueBytesReceived != null)
            {
                writer.WritePropertyName(PropName_bytesReceived);
                global::System.Text.Json.JsonSerializer.Serialize<long?>(writer, valueBytesReceived, NullableInt64);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SignalSessionUpdateCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "SessionId",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "State",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Mode",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Trust",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "DirectFailureReason",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Transport",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Error",
                ParameterType = typeof(string),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "BytesSent",
                ParameterType = typeof(long?),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "BytesReceived",
                ParameterType = typeof(long?),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalWelcome> SignalWelcome
        {
            get => _SignalWelcome ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalWelcome>)Options.GetTypeInfo(typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalWelcome> Create_SignalWelcome(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zendetec.Connectivitizer.Protocol.SignalWelcome>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalWelcome>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zendetec.Connectivitizer.Protocol.SignalWelcome>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zendetec.Connectivitizer.Protocol.SignalWelcome() { EndpointType = (string)args[0], EndpointId = (string)args[1], WorkspaceId = (string)args[2], HeartbeatSeconds = (int)args[3], StunServers = (string[])args[4], ServerTime = (long?)args[5], GrantKeys = (string[]?)args[6] },
                    PropertyMetadataInitializer = _ => SignalWelcomePropInit(options),
                    ConstructorParameterMetadataInitializer = SignalWelcomeCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = SignalWelcomeSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Zendetec.Connectivitizer.Protocol.SignalWelcome>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SignalWelcomePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalWelcome)obj).EndpointType,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EndpointType",
                JsonPropertyName = "endpointType",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome).GetProperty("EndpointType", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalWelcome)obj).EndpointId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EndpointId",
                JsonPropertyName = "endpointId",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome).GetProperty("EndpointId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalWelcome)obj).WorkspaceId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WorkspaceId",
                JsonPropertyName = "workspaceId",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome).GetProperty("WorkspaceId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalWelcome)obj).HeartbeatSeconds,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HeartbeatSeconds",
                JsonPropertyName = "heartbeatSeconds",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome).GetProperty("HeartbeatSeconds", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalWelcome)obj).StunServers,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StunServers",
                JsonPropertyName = "stunServers",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome).GetProperty("StunServers", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string[]), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string[]>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalWelcome)obj).ServerTime,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ServerTime",
                JsonPropertyName = "serverTime",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome).GetProperty("ServerTime", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalWelcome)obj).GrantKeys,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GrantKeys",
                JsonPropertyName = "grantKeys",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalWelcome).GetProperty("GrantKeys", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string[]), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string[]>(options, info6);

            return properties;
        }

        private void SignalWelcomeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zendetec.Connectivitizer.Protocol.SignalWelcome? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string valueEndpointType = value.EndpointType;
            if (valueEndpointType != null)
            {
                writer.WriteString(PropName_endpointType, valueEndpointType);
            }

            string valueEndpointId = value.EndpointId;
            if (valueEndpointId != null)
            {
                writer.WriteString(PropName_endpointId, valueEndpointId);
            }

            string valueWorkspaceId = value.WorkspaceId;
            if (valueWorkspaceId != null)
            {
                writer.WriteString(PropName_workspaceId, valueWorkspaceId);
            }

            writer.WriteNumber(PropName_heartbeatSeconds, value.HeartbeatSeconds);

            string[] valueStunServers = value.StunServers;
            if (valueStunServers != null)
            {
                writer.WritePropertyName(PropName_stunServers);
                StringArraySerializeHandler(writer, valueStunServers);
            }

            long? valueServerTime = value.ServerTime;
            if (valueServerTime != null)
            {
                writer.WritePropertyName(PropName_serverTime);
                global::System.Text.Json.JsonSerializer.Serialize<long?>(writer, valueServerTime, NullableInt64);
            }

            string[]? valueGrantKeys = value.GrantKeys;
            if (valueGrantKeys != null)
            {
                writer.WritePropertyName(PropName_grantKeys);
                StringArraySerializeHandler(writer, valueGrantKeys);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SignalWelcomeCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "EndpointType",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "EndpointId",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "WorkspaceId",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "HeartbeatSeconds",
                ParameterType = typeof(int),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "StunServers",
                ParameterType = typeof(string[]),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "ServerTime",
                ParameterType = typeof(long?),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "GrantKeys",
                ParameterType = typeof(string[]),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.TokenResponse> TokenResponse
        {
            get => _TokenResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.TokenResponse>)Options.GetTypeInfo(typeof(global::Zendetec.Connectivitizer.Protocol.TokenResponse));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.TokenResponse> Create_TokenResponse(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zendetec.Connectivitizer.Protocol.TokenResponse>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.TokenResponse>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zendetec.Connectivitizer.Protocol.TokenResponse>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zendetec.Connectivitizer.Protocol.TokenResponse() { AccessToken = (string)args[0], ExpiresIn = (int)args[1], EndpointType = (string)args[2], EndpointId = (string)args[3], WorkspaceId = (string)args[4], ServerTime = (long?)args[5], Slug = (string?)args[6] },
                    PropertyMetadataInitializer = _ => TokenResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = TokenResponseCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.TokenResponse).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = TokenResponseSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Zendetec.Connectivitizer.Protocol.TokenResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
