using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Zendetec.Connectivitizer.Protocol
{
    /// <summary>
    /// Provides metadata for the Zendetec.Connectivitizer.Protocol protocol message types.
    /// </summary>
    public sealed partial class ProtocolJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer> SignalConnectAnswer
        {
            get => _SignalConnectAnswer ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer>)Options.GetTypeInfo(typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer> Create_SignalConnectAnswer(global::System.Text.Json.JsonSerializerOptions options
)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer> jsonTypeInfo))
            {
                var __info = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer() { SessionId = (string)args[0], Accept = (bool)args[1], Error = (string?)args[2] },
                    PropertyMetadataInitializer = _ => SignalConnectAnswerPropInit(options),
                    ConstructorParameterMetadataInitializer = SignalConnectAnswerCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, global::System.Type.EmptyTypes),
                    SerializeHandler = SignalConnectAnswerSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, __info
);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SignalConnectAnswerPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer)obj).SessionId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "SessionId",
                JsonPropertyName = "sid",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer).GetProperty("SessionId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0
);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer)obj).Accept,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Accept",
                JsonPropertyName = "accept",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer).GetProperty("Accept", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Type.EmptyTypes, null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1
);
            properties[1].IsRequired = true;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer)obj).Error,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Error",
                JsonPropertyName = "error",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer).GetProperty("Error", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2
);

            return properties;
        }

        private
void SignalConnectAnswerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zendetec.Connectivitizer.Protocol.SignalConnectAnswer value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? string_SessionId = value.SessionId;
            if (string_SessionId != null)
            {
                writer.WriteString(PropName_sid, string_SessionId);
            }

            writer.WriteBoolean(PropName_accept, value.Accept);

            string? string_Error = value.Error;
            if (string_Error != null)
            {
                writer.WriteString(PropName_error, string_Error);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SignalConnectAnswerCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "SessionId",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Accept",
                ParameterType = typeof(bool),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Error",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant> SignalConnectGrant
        {
            get => _SignalConnectGrant ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant>)Options.GetTypeInfo(typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant> Create_SignalConnectGrant(global::System.Text.Json.JsonSerializerOptions options
)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant> jsonTypeInfo))
            {
                var __info = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant() { SessionId = (string)args[0], GrantToken = (string)args[1], Peer = (global::Zendetec.Connectivitizer.Protocol.SignalPeer)args[2] },
                    PropertyMetadataInitializer = _ => SignalConnectGrantPropInit(options),
                    ConstructorParameterMetadataInitializer = SignalConnectGrantCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, global::System.Type.EmptyTypes),
                    SerializeHandler = SignalConnectGrantSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, __info
);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SignalConnectGrantPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant)obj).SessionId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "SessionId",
                JsonPropertyName = "sid",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant).GetProperty("SessionId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0
);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant)obj).GrantToken,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "GrantToken",
                JsonPropertyName = "grant",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant).GetProperty("GrantToken", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1
);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Zendetec.Connectivitizer.Protocol.SignalPeer>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant)obj).Peer,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Peer",
                JsonPropertyName = "peer",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant).GetProperty("Peer", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Zendetec.Connectivitizer.Protocol.SignalPeer), global::System.Type.EmptyTypes, null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2
);
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }

        private
void SignalConnectGrantSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zendetec.Connectivitizer.Protocol.SignalConnectGrant value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? string_SessionId = value.SessionId;
            if (string_SessionId != null)
            {
                writer.WriteString(PropName_sid, string_SessionId);
            }

            string? string_GrantToken = value.GrantToken;
            if (string_GrantToken != null)
            {
                writer.WriteString(PropName_grant, string_GrantToken);
            }

            global::Zendetec.Connectivitizer.Protocol.SignalPeer? value_Peer = value.Peer;
            if (value_Peer != null)
            {
                writer.WritePropertyName(PropName_peer);
                SignalPeerSerializeHandler(writer, value_Peer);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SignalConnectGrantCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "SessionId",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "GrantToken",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
        {
                Name = "Peer",
                ParameterType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalPeer),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest> SignalConnectRequest
        {
            get => _SignalConnectRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest>)Options.GetTypeInfo(typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest> Create_SignalConnectRequest(global::System.Text.Json.JsonSerializerOptions options
)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest> jsonTypeInfo))
            {
                var __info = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest() { Device = (string)args[0], Services = (string[])args[1], Modes = (string[])args[2], E2e = (string[])args[3] },
                    PropertyMetadataInitializer = _ => SignalConnectRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = SignalConnectRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, global::System.Type.EmptyTypes),
                    SerializeHandler = SignalConnectRequestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, __info
);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SignalConnectRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest)obj).Device,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Device",
                JsonPropertyName = "device",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest).GetProperty("Device", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0
);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest)obj).Services,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Services",
                JsonPropertyName = "services",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest).GetProperty("Services", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string[]), global::System.Type.EmptyTypes, null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1
);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest)obj).Modes,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Modes",
                JsonPropertyName = "modes",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest).GetProperty("Modes", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string[]), global::System.Type.EmptyTypes, null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2
);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest),
                Converter = null,
                Getter = static obj => ((global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest)obj).E2e,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "E2e",
                JsonPropertyName = "e2e",
                AttributeProviderFactory = static () => typeof(global::Zendetec.Connectivitizer.Protocol.SignalConnectRequest).GetProperty("E2e", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string[]), global::System.Type.EmptyTypes, null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3
);

            return properties;
        }
    }
}
