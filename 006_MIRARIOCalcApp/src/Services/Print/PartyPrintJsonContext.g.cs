#pragma warning disable

namespace MIRARIO.Calc.App.Services.Print
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    internal sealed partial class PartyPrintJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PartyPrintResultRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest)obj).FileId,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest)obj).FileId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FileId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest).GetProperty("FileId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest)obj).Mchid,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest)obj).Mchid = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mchid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest).GetProperty("Mchid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest)obj).Ok,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest)obj).Ok = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ok",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest).GetProperty("Ok", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest)obj).Error,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest)obj).Error = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Error",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest).GetProperty("Error", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            return properties;
        }

        private void PartyPrintResultRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MIRARIO.Calc.App.Services.Print.PartyPrintResultRequest? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __value_FileId = value.FileId;
            if (__value_FileId is not null)
            {
                writer.WriteString(PropName_fileId, __value_FileId);
            }

            var __value_Mchid = value.Mchid;
            if (__value_Mchid is not null)
            {
                writer.WriteString(PropName_mchid, __value_Mchid);
            }

            writer.WriteBoolean(PropName_ok, value.Ok);

            var __value_Error = value.Error;
            if (__value_Error is not null)
            {
                writer.WriteString(PropName_error, __value_Error);
            }

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse> PartyPrintResultResponse => _PartyPrintResultResponse ?? (_PartyPrintResultResponse = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse>)Options.GetTypeInfo(typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse)));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse> Create_PartyPrintResultResponse(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse>
                {
                    ObjectCreator = static () => new global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse(),
                    PropertyMetadataInitializer = (_) => PartyPrintResultResponsePropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = PartyPrintResultResponseSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PartyPrintResultResponsePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse)obj).Ok,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse)obj).Ok = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ok",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse).GetProperty("Ok", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse)obj).AlreadyDone,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse)obj).AlreadyDone = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AlreadyDone",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse).GetProperty("AlreadyDone", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            return properties;
        }

        private void PartyPrintResultResponseSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MIRARIO.Calc.App.Services.Print.PartyPrintResultResponse? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_ok, value.Ok);
            writer.WriteBoolean(PropName_alreadyDone, value.AlreadyDone);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest> PartyPrintSessionRequest => _PartyPrintSessionRequest ?? (_PartyPrintSessionRequest = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest>)Options.GetTypeInfo(typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest)));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest> Create_PartyPrintSessionRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest>
                {
                    ObjectCreator = static () => new global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest(),
                    PropertyMetadataInitializer = (_) => PartyPrintSessionRequestPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = PartyPrintSessionRequestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PartyPrintSessionRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest)obj).Mchid,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest)obj).Mchid = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mchid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest).GetProperty("Mchid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest)obj).ClientId,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest)obj).ClientId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClientId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest).GetProperty("ClientId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest)obj).Ver,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest)obj).Ver = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ver",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest).GetProperty("Ver", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }

        private void PartyPrintSessionRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionRequest? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __value_Mchid = value.Mchid;
            if (__value_Mchid is not null)
            {
                writer.WriteString(PropName_mchid, __value_Mchid);
            }

            var __value_ClientId = value.ClientId;
            if (__value_ClientId is not null)
            {
                writer.WriteString(PropName_clientId, __value_ClientId);
            }

            var __value_Ver = value.Ver;
            if (__value_Ver is not null)
            {
                writer.WriteString(PropName_ver, __value_Ver);
            }

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionResponse> PartyPrintSessionResponse => _PartyPrintSessionResponse ?? (_PartyPrintSessionResponse = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionResponse>)Options.GetTypeInfo(typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionResponse)));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionResponse> Create_PartyPrintSessionResponse(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionResponse>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionResponse> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionResponse>
                {
                    ObjectCreator = static () => new global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionResponse(),
                    PropertyMetadataInitializer = (_) => PartyPrintSessionResponsePropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionResponse).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = PartyPrintSessionResponseSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MIRARIO.Calc.App.Services.Print.PartyPrintSessionResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
