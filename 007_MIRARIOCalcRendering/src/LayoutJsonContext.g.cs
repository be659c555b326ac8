namespace MIRARIO.Calc.Rendering
{
    using global::System;
    using global::System.Buffers;
    using global::System.CodeDom.Compiler;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.ComponentModel;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.Reflection;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class LayoutJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] FrameSpecPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[5];

            var info0 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.FrameSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.FrameSpec)obj).LineWidthPt,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.FrameSpec)obj).LineWidthPt = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LineWidthPt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.FrameSpec).GetProperty("LineWidthPt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<double>(options, info0);

            var info1 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.FrameSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.FrameSpec)obj).InsetMm,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.FrameSpec)obj).InsetMm = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InsetMm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.FrameSpec).GetProperty("InsetMm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<double>(options, info1);

            var info2 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.FrameSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.FrameSpec)obj).PaddingMm,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.FrameSpec)obj).PaddingMm = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PaddingMm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.FrameSpec).GetProperty("PaddingMm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<double>(options, info2);

            var info3 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.FrameSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.FrameSpec)obj).PaddingTopMm,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.FrameSpec)obj).PaddingTopMm = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PaddingTopMm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.FrameSpec).GetProperty("PaddingTopMm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info3);

            var info4 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.FrameSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.FrameSpec)obj).PaddingBottomMm,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.FrameSpec)obj).PaddingBottomMm = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PaddingBottomMm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.FrameSpec).GetProperty("PaddingBottomMm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info4);

            return properties;
        }

        private void FrameSpecSerializeHandler(Utf8JsonWriter writer, global::MIRARIO.Calc.Rendering.FrameSpec? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_lineWidthPt, value.LineWidthPt);
            writer.WriteNumber(PropName_insetMm, value.InsetMm);
            writer.WriteNumber(PropName_paddingMm, value.PaddingMm);
            writer.WritePropertyName(PropName_paddingTopMm);
            JsonSerializer.Serialize(writer, value.PaddingTopMm, NullableDouble);
            writer.WritePropertyName(PropName_paddingBottomMm);
            JsonSerializer.Serialize(writer, value.PaddingBottomMm, NullableDouble);
            writer.WriteEndObject();
        }

        public JsonTypeInfo<HeaderFooterSpec> HeaderFooterSpec => _HeaderFooterSpec ?? (_HeaderFooterSpec = (JsonTypeInfo<HeaderFooterSpec>)Options.GetTypeInfo(typeof(HeaderFooterSpec)));

        private JsonTypeInfo<global::MIRARIO.Calc.Rendering.HeaderFooterSpec> Create_HeaderFooterSpec(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MIRARIO.Calc.Rendering.HeaderFooterSpec>(options, out JsonTypeInfo<global::MIRARIO.Calc.Rendering.HeaderFooterSpec> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::MIRARIO.Calc.Rendering.HeaderFooterSpec> objectInfo = new JsonObjectInfoValues<global::MIRARIO.Calc.Rendering.HeaderFooterSpec>
                {
                    ObjectCreator = static () => new global::MIRARIO.Calc.Rendering.HeaderFooterSpec(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => HeaderFooterSpecPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = HeaderFooterSpecSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] HeaderFooterSpecPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[6];

            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.HeaderFooterSpec)obj).Text,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.HeaderFooterSpec)obj).Text = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec).GetProperty("Text", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);

            var info1 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.HeaderFooterSpec)obj).ShowPageNumber,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.HeaderFooterSpec)obj).ShowPageNumber = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShowPageNumber",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec).GetProperty("ShowPageNumber", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.HeaderFooterSpec)obj).PageNumberFormat,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.HeaderFooterSpec)obj).PageNumberFormat = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PageNumberFormat",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec).GetProperty("PageNumberFormat", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.HeaderFooterSpec)obj).Align,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.HeaderFooterSpec)obj).Align = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Align",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec).GetProperty("Align", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.HeaderFooterSpec)obj).SizePt,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.HeaderFooterSpec)obj).SizePt = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SizePt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec).GetProperty("SizePt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<double>(options, info4);

            var info5 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.HeaderFooterSpec)obj).GapMm,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.HeaderFooterSpec)obj).GapMm = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GapMm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec).GetProperty("GapMm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo<double>(options, info5);

            return properties;
        }

        private void HeaderFooterSpecSerializeHandler(Utf8JsonWriter writer, global::MIRARIO.Calc.Rendering.HeaderFooterSpec? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_text, value.Text);
            writer.WriteBoolean(PropName_showPageNumber, value.ShowPageNumber);
            writer.WriteString(PropName_pageNumberFormat, value.PageNumberFormat);
            writer.WriteString(PropName_align, value.Align);
            writer.WriteNumber(PropName_sizePt, value.SizePt);
            writer.WriteNumber(PropName_gapMm, value.GapMm);
            writer.WriteEndObject();
        }

        public JsonTypeInfo<PageSpec> PageSpec => _PageSpec ?? (_PageSpec = (JsonTypeInfo<PageSpec>)Options.GetTypeInfo(typeof(PageSpec)));

        private JsonTypeInfo<global::MIRARIO.Calc.Rendering.PageSpec> Create_PageSpec(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MIRARIO.Calc.Rendering.PageSpec>(options, out JsonTypeInfo<global::MIRARIO.Calc.Rendering.PageSpec> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::MIRARIO.Calc.Rendering.PageSpec> objectInfo = new JsonObjectInfoValues<global::MIRARIO.Calc.Rendering.PageSpec>
                {
                    ObjectCreator = static () => new global::MIRARIO.Calc.Rendering.PageSpec(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PageSpecPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.PageSpec).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = PageSpecSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
