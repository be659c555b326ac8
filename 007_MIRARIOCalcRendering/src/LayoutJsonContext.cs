/*
 * Supplies System.Text.Json with compile-time contracts for the layout and template model types,
 * so serializing them needs no reflection over their members. The explicit
 * IJsonTypeInfoResolver.GetTypeInfo maps each exact known type to a Create_ method. The public
 * GetTypeInfo and the cached typed properties both go through Options, which calls back into that
 * resolver and caches the result. Each primitive factory first checks the options' Converters
 * list, so a user-registered converter overrides the built-in one. For TextStyleSpec,
 * TextStyleSpecPropInit describes its properties for reading, and TextStyleSpecSerializeHandler
 * writes an instance directly without going through those descriptors.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace MIRARIO.Calc.Rendering
{
    public sealed partial class LayoutJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the property descriptors the serializer uses to read and write TextStyleSpec
        /// through its metadata path. Each descriptor pairs a getter and setter lambda with the CLR
        /// property name and type. The lambdas cast the boxed object back to TextStyleSpec, so
        /// passing any other type throws InvalidCastException. With Converter left null, each
        /// property's converter comes from the options for its declared type. JsonPropertyName is
        /// null because no attribute renames the property, so the final JSON name depends on the
        /// options' naming policy.
        /// </summary>
        private static JsonPropertyInfo[] TextStyleSpecPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of descriptors filled below. Adding a
            // property to TextStyleSpec means growing this array and adding the next index, or the
            // new member is silently left out.
            var properties = new JsonPropertyInfo[8];

            // The attribute provider factory is a lambda, so the reflection lookup of FontFamily
            // only runs if the serializer asks for its attributes. It searches public and
            // non-public instance properties of type string with no index parameters.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).FontFamily,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).FontFamily = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FontFamily",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec).GetProperty("FontFamily", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null)
            };

            // CreatePropertyInfo binds the values above to these options, and properties[0]
            // becomes the FontFamily slot. The slot order here also fixes the order the metadata
            // path enumerates properties.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            // SizePt is a double, so the null-forgiving value! in the setter has no effect. The
            // same holds for every value-typed property below.
            var info1 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).SizePt,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).SizePt = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SizePt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec).GetProperty("SizePt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(double), Array.Empty<Type>(), modifiers: null)
            };

            // Slot 1 holds SizePt, built with the double converter resolved from the options.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<double>(options, info1);

            // LineHeight uses the same double pattern as SizePt. Only its name and accessors
            // differ.
            var info2 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).LineHeight,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).LineHeight = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LineHeight",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec).GetProperty("LineHeight", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(double), Array.Empty<Type>(), modifiers: null)
            };

            // Slot 2 holds LineHeight.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<double>(options, info2);

            // Align is a string like FontFamily. Unlike FontFamily, it is followed by the
            // nullability flags set after its creation.
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).Align,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).Align = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Align",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec).GetProperty("Align", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null)
            };

            // Slot 3 holds Align. The two flags below must be set on this returned object, after
            // creation, because they are not part of the init values.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            // With IsGetNullable false, the serializer can refuse to write a null Align when the
            // options enable RespectNullableAnnotations. FontFamily has no such flag, so a null
            // FontFamily passes that check.
            properties[3].IsGetNullable = false;
            // With IsSetNullable false, a JSON null for Align can likewise be rejected on read
            // under RespectNullableAnnotations, instead of being stored in the property.
            properties[3].IsSetNullable = false;

            // Bold is the only boolean property, and it uses the bool converter from the options.
            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).Bold,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).Bold = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Bold",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec).GetProperty("Bold", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), Array.Empty<Type>(), modifiers: null)
            };

            // Slot 4 holds Bold.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            // FirstLineIndentEm, SpacingBeforeMm and SpacingAfterMm repeat the double pattern.
            var info5 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).FirstLineIndentEm,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).FirstLineIndentEm = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FirstLineIndentEm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec).GetProperty("FirstLineIndentEm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(double), Array.Empty<Type>(), modifiers: null)
            };

            // Slot 5 holds FirstLineIndentEm.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<double>(options, info5);

            var info6 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).SpacingBeforeMm,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).SpacingBeforeMm = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SpacingBeforeMm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec).GetProperty("SpacingBeforeMm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(double), Array.Empty<Type>(), modifiers: null)
            };

            // Slot 6 holds SpacingBeforeMm.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<double>(options, info6);

            var info7 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).SpacingAfterMm,
                Setter = static (obj, value) => ((global::MIRARIO.Calc.Rendering.TextStyleSpec)obj).SpacingAfterMm = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SpacingAfterMm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec).GetProperty("SpacingAfterMm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(double), Array.Empty<Type>(), modifiers: null)
            };

            // Slot 7 holds SpacingAfterMm. That fills all eight slots, so no array entry is left
            // null.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<double>(options, info7);
            // The caller receives the array with its order intact. The order matches the write
            // order in TextStyleSpecSerializeHandler.
            return properties;
        }

        /// <summary>
        /// Writes a TextStyleSpec straight to the writer with one call per member. It uses
        /// pre-encoded names from the PropName_ fields and skips the descriptors and per-property
        /// converters above. A custom converter or ignore rule attached through the descriptors
        /// therefore does not affect this path. A property added to TextStyleSpec needs a matching
        /// write here as well as a descriptor.
        /// </summary>
        private void TextStyleSpecSerializeHandler(Utf8JsonWriter writer, global::MIRARIO.Calc.Rendering.TextStyleSpec? value)
        {
            // A null instance becomes the JSON literal null instead of an empty object. Callers
            // can therefore round-trip a missing style.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Members are written in a fixed order, so the JSON output always lists the eight
            // names in this sequence, for example fontFamily first and spacingAfterMm last.
            writer.WriteStartObject();
            // Utf8JsonWriter.WriteString writes a JSON null for a null string, so a null
            // FontFamily still produces its name with a null value. The property is not omitted.
            writer.WriteString(PropName_fontFamily, value.FontFamily);
            writer.WriteNumber(PropName_sizePt, value.SizePt);
            writer.WriteNumber(PropName_lineHeight, value.LineHeight);
            // The non-nullable flags on Align are not consulted on this path, so a null Align is
            // written as null here.
            writer.WriteString(PropName_align, value.Align);
            // Bold is always emitted, including when false. Readers always find all eight members
            // in output from this method.
            writer.WriteBoolean(PropName_bold, value.Bold);
            writer.WriteNumber(PropName_firstLineIndentEm, value.FirstLineIndentEm);
            writer.WriteNumber(PropName_spacingBeforeMm, value.SpacingBeforeMm);
            writer.WriteNumber(PropName_spacingAfterMm, value.SpacingAfterMm);
            // Closing the object is required before the writer is flushed. Without it the output
            // is invalid JSON.
            writer.WriteEndObject();
        }

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public JsonTypeInfo<int> Int32 => _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));

        /// <summary>
        /// Returns the int contract, preferring a converter registered in the options. For example,
        /// if options.Converters holds a converter whose CanConvert(typeof(int)) is true, that
        /// converter serializes every int. Otherwise the built-in Int32Converter is used.
        /// </summary>
        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = (JsonTypeInfo<int>)JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
            }

            // Recording this context as the originating resolver lets the options tie the contract
            // back to its source. That matters when resolvers are combined.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public JsonTypeInfo<int?> NullableInt32 => _NullableInt32 ??= (JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?));

        /// <summary>
        /// For int?, a registered converter that claims int? wins first. Otherwise
        /// GetNullableConverter wraps the int converter from the options, so a custom int converter
        /// also applies to the non-null values of int?.
        /// </summary>
        private JsonTypeInfo<int?> Create_NullableInt32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out JsonTypeInfo<int?>? jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<int>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int?>(options, converter);
            }

            // The nullable contract is tagged with this resolver, the same way as the int one.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public JsonTypeInfo<string> String => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        /// <summary>
        /// Returns the string contract the same way: a user converter for string overrides the
        /// built-in StringConverter.
        /// </summary>
        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>Specifies the options used to generate the source code.</summary>
        protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>Initializes a new instance of the source-generated context with default options.</summary>
        public LayoutJsonContext() : base(null)
        {
        }

        /// <summary>Initializes a new instance of the source-generated context using the specified options.</summary>
        /// <param name="options">The runtime options used by the generated context.</param>
        public LayoutJsonContext(JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// Returns true with a plain value contract wrapping a matching converter from the options.
        /// Returns false when none matches. On false, the out value is null despite its
        /// non-nullable type, so callers must only read it when true.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            // Type is passed as the generic argument, so the match is exact: a converter for int
            // is not consulted for int? unless its CanConvert accepts int?.
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null!;
            return false;
        }

        /// <summary>
        /// Scans options.Converters from index 0 upward, and the first converter whose CanConvert
        /// returns true wins. For example, with [A, B] where both accept string, A is used and B is
        /// never asked. Null entries are skipped by the conditional access, and an empty list
        /// returns null.
        /// </summary>
        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    // CanConvert was just checked in the loop, so validation is turned off to
                    // avoid calling it a second time.
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a matching converter into one usable for the type. A plain converter is returned
        /// unchanged, while a factory is asked to build the type-specific converter.
        /// </summary>
        private static JsonConverter? ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            // Only reached when called with validation on. A converter that cannot handle the type
            // is rejected with a message naming both the converter and the type.
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                // A factory that returns null, or another factory, is rejected. Nested factories
                // are not resolved further, so exactly one expansion step is allowed.
                if (converter is null or JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <summary>Gets the generated JSON type metadata contract metadata for a type known to this context.</summary>
        /// <param name="type">The JSON type contract type</param>
        /// <returns>The associated contract metadata for <paramref name="type"/>, or <see langword="null"/> if <paramref name="type"/> is not known to this context.</returns>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            // Goes through Options so lookups share its cache and its resolver chain, which
            // includes the explicit interface method below. An unknown type yields null here
            // instead of an exception.
            Options.TryGetTypeInfo(type, out JsonTypeInfo? info);
            return info;
        }

        /// <summary>
        /// Dispatches on exact type equality, tested one by one in order. A subclass of a listed
        /// type, or a list type not named here such as List&lt;double&gt;, falls through to null.
        /// Each call builds a fresh contract, so caching is left to the options.
        /// </summary>
        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(bool?))
            {
                return Create_NullableBoolean(options);
            }

            if (type == typeof(double))
            {
                return Create_Double(options);
            }

            if (type == typeof(double?))
            {
                return Create_NullableDouble(options);
            }

            // Nested lists, such as List<List<int>>, are matched as whole closed generic types.
            // Each list shape needs its own branch.
            if (type == typeof(global::System.Collections.Generic.List<global::System.Collections.Generic.List<int>>))
            {
                return Create_ListListInt32(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::System.Collections.Generic.List<string>>))
            {
                return Create_ListListString(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::MIRARIO.Calc.Rendering.BlockSpec>))
            {
                return Create_ListBlockSpec(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::MIRARIO.Calc.Rendering.TableColumnSpec>))
            {
                return Create_ListTableColumnSpec(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::MIRARIO.Calc.Rendering.TableMergeSpec>))
            {
                return Create_ListTableMergeSpec(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::MIRARIO.Calc.Rendering.TableRowAlignSpec>))
            {
                return Create_ListTableRowAlignSpec(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::MIRARIO.Calc.Rendering.TemplateVariantSpec>))
            {
                return Create_ListTemplateVariantSpec(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<int>))
            {
                return Create_ListInt32(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<string>))
            {
                return Create_ListString(options);
            }

            // Model types are matched only when the requested type is exactly that class, and each
            // has its own factory.
            if (type == typeof(global::MIRARIO.Calc.Rendering.BlockSpec))
            {
                return Create_BlockSpec(options);
            }

            if (type == typeof(global::MIRARIO.Calc.Rendering.DocumentLayout))
            {
                return Create_DocumentLayout(options);
            }

            if (type == typeof(global::MIRARIO.Calc.Rendering.FrameSpec))
            {
                return Create_FrameSpec(options);
            }

            if (type == typeof(global::MIRARIO.Calc.Rendering.HeaderFooterSpec))
            {
                return Create_HeaderFooterSpec(options);
            }

            if (type == typeof(global::MIRARIO.Calc.Rendering.PageSpec))
            {
                return Create_PageSpec(options);
            }

            if (type == typeof(global::MIRARIO.Calc.Rendering.RuledPaperSpec))
            {
                return Create_RuledPaperSpec(options);
            }

            if (type == typeof(global::MIRARIO.Calc.Rendering.TableColumnSpec))
            {
                return Create_TableColumnSpec(options);
            }

            if (type == typeof(global::MIRARIO.Calc.Rendering.TableMergeSpec))
            {
                return Create_TableMergeSpec(options);
            }

            if (type == typeof(global::MIRARIO.Calc.Rendering.TableRowAlignSpec))
            {
                return Create_TableRowAlignSpec(options);
            }

            if (type == typeof(global::MIRARIO.Calc.Rendering.TemplateManifest))
            {
                return Create_TemplateManifest(options);
            }

            if (type == typeof(global::MIRARIO.Calc.Rendering.TemplateVariantSpec))
            {
                return Create_TemplateVariantSpec(options);
            }

            // TextStyleSpec's factory is the one whose property array and direct writer are
            // defined at the top of this file.
            if (type == typeof(global::MIRARIO.Calc.Rendering.TextStyleSpec))
            {
                return Create_TextStyleSpec(options);
            }

            // The primitive types handled by the factories defined in this file come last in the
            // chain.
            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(int?))
            {
                return Create_NullableInt32(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            // Returning null, instead of throwing, lets a combined resolver chain try other
            // resolvers for types this context does not know.
            return null;
        }
    }
}
