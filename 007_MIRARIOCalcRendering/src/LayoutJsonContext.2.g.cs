#pragma warning disable CS0612, CS0618, CS0162

namespace MIRARIO.Calc.Rendering
{
    public sealed partial class LayoutJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TableColumnSpecPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TableColumnSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TableColumnSpec)obj).Title,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TableColumnSpec)obj).Title = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Title",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TableColumnSpec).GetProperty("Title", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TableColumnSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TableColumnSpec)obj).Width,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TableColumnSpec)obj).Width = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Width",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TableColumnSpec).GetProperty("Width", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TableColumnSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TableColumnSpec)obj).Align,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TableColumnSpec)obj).Align = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Align",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TableColumnSpec).GetProperty("Align", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TableColumnSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TableColumnSpec)obj).VAlign,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TableColumnSpec)obj).VAlign = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "VAlign",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TableColumnSpec).GetProperty("VAlign", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void TableColumnSpecSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MIRARIO.Calc.Rendering.TableColumnSpec? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_title, value.Title);
            writer.WriteNumber(PropName_width, value.Width);
            writer.WriteString(PropName_align, value.Align);
            writer.WriteString(PropName_vAlign, value.VAlign);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Rendering.TableMergeSpec> TableMergeSpec
        {
            get => _TableMergeSpec ?? (_TableMergeSpec = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Rendering.TableMergeSpec>)Options.GetTypeInfo(typeof(global::MIRARIO.Calc.Rendering.TableMergeSpec)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Rendering.TableMergeSpec> Create_TableMergeSpec(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MIRARIO.Calc.Rendering.TableMergeSpec>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Rendering.TableMergeSpec> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MIRARIO.Calc.Rendering.TableMergeSpec>
                {
                    ObjectCreator = static () => new global::MIRARIO.Calc.Rendering.TableMergeSpec(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TableMergeSpecPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TableMergeSpec).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = TableMergeSpecSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MIRARIO.Calc.Rendering.TableMergeSpec>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TableMergeSpecPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TableMergeSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TableMergeSpec)obj).Row,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TableMergeSpec)obj).Row = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Row",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TableMergeSpec).GetProperty("Row", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TableMergeSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TableMergeSpec)obj).Col,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TableMergeSpec)obj).Col = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Col",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TableMergeSpec).GetProperty("Col", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TableMergeSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TableMergeSpec)obj).RowSpan,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TableMergeSpec)obj).RowSpan = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RowSpan",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TableMergeSpec).GetProperty("RowSpan", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void TableMergeSpecSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MIRARIO.Calc.Rendering.TableMergeSpec? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_row, value.Row);
            writer.WriteNumber(PropName_col, value.Col);
            writer.WriteNumber(PropName_rowSpan, value.RowSpan);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Rendering.TableRowAlignSpec> TableRowAlignSpec
        {
            get => _TableRowAlignSpec ?? (_TableRowAlignSpec = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Rendering.TableRowAlignSpec>)Options.GetTypeInfo(typeof(global::MIRARIO.Calc.Rendering.TableRowAlignSpec)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Rendering.TableRowAlignSpec> Create_TableRowAlignSpec(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MIRARIO.Calc.Rendering.TableRowAlignSpec>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Rendering.TableRowAlignSpec> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MIRARIO.Calc.Rendering.TableRowAlignSpec>
                {
                    ObjectCreator = static () => new global::MIRARIO.Calc.Rendering.TableRowAlignSpec(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TableRowAlignSpecPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TableRowAlignSpec).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = TableRowAlignSpecSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MIRARIO.Calc.Rendering.TableRowAlignSpec>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TableRowAlignSpecPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TableRowAlignSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TableRowAlignSpec)obj).Row,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TableRowAlignSpec)obj).Row = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Row",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TableRowAlignSpec).GetProperty("Row", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TableRowAlignSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TableRowAlignSpec)obj).Cells,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TableRowAlignSpec)obj).Cells = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Cells",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TableRowAlignSpec).GetProperty("Cells", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<string>), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        private void TableRowAlignSpecSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MIRARIO.Calc.Rendering.TableRowAlignSpec? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_row, value.Row);
            writer.WritePropertyName(PropName_cells);
            ListStringSerializeHandler(writer, value.Cells);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Rendering.TemplateManifest> TemplateManifest
        {
            get => _TemplateManifest ?? (_TemplateManifest = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Rendering.TemplateManifest>)Options.GetTypeInfo(typeof(global::MIRARIO.Calc.Rendering.TemplateManifest)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Rendering.TemplateManifest> Create_TemplateManifest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MIRARIO.Calc.Rendering.TemplateManifest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Rendering.TemplateManifest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MIRARIO.Calc.Rendering.TemplateManifest>
                {
                    ObjectCreator = static () => new global::MIRARIO.Calc.Rendering.TemplateManifest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TemplateManifestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TemplateManifest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = TemplateManifestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MIRARIO.Calc.Rendering.TemplateManifest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0612, CS0618, CS0162
