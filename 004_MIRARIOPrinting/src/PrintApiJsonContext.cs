#pragma warning disable CS0612, CS0618, CS1591, CS3016, CS8669, SYSLIB1104, SYSLIB1105
namespace MIRARIO.Printing
{
    public sealed partial class PrintApiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Typed entry point for PrintJobStatus metadata that callers hand to JsonSerializer calls.
        /// It is resolved through this context's Options, so the type info reflects those options
        /// and this context as resolver.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Printing.PrintJobStatus> PrintJobStatus
        {
            // The `??=` stores the first resolved instance in _PrintJobStatus, so later reads skip
            // the options lookup. If two threads race on the first read, both may resolve it, but
            // only a single value stays in the field afterwards.
            get => _PrintJobStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Printing.PrintJobStatus>)Options.GetTypeInfo(typeof(global::MIRARIO.Printing.PrintJobStatus));
        }

        /// <summary>
        /// Builds PrintJobStatus type info for the given options. A converter registered on the
        /// options takes precedence, and only when none is found is the object info assembled from
        /// the creator, property initializer and serialize handler below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Printing.PrintJobStatus> Create_PrintJobStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options carry a custom converter for PrintJobStatus, jsonTypeInfo comes
            // back already built around it and the whole object-info block is skipped. Removing
            // this check would silently override a converter the application registered on
            // purpose.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MIRARIO.Printing.PrintJobStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Printing.PrintJobStatus> jsonTypeInfo))
            {
                // Deserialization goes through ObjectCreator: it calls the parameterless
                // constructor, and each property setter then fills the new instance. Members
                // absent from the JSON keep whatever the constructor gave them. The
                // constructor-parameter fields are null because no parameterized constructor is
                // used.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MIRARIO.Printing.PrintJobStatus> objectInfo = new()
                {
                    ObjectCreator = static () => new global::MIRARIO.Printing.PrintJobStatus(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (_) => PrintJobStatusPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobStatus).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = PrintJobStatusSerializeHandler
                };

                // Turns the assembled values into the type info. The property initializer is
                // stored as a delegate, so PrintJobStatusPropInit runs only when the library first
                // needs the property list, not here.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MIRARIO.Printing.PrintJobStatus>(options, objectInfo);
                // Null means no type-level number-handling override, so the number handling
                // configured on the options applies to the int members.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the resolver that produced the info, on both the
            // custom-converter path and the object-info path, so the library can tell which
            // resolver owns the metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the twelve PrintJobStatus property descriptors in a fixed order. Each entry pairs
        /// a CLR name with a typed getter and setter. Round-trip example: {"JobId":"j1","Copies":2}
        /// creates a new PrintJobStatus, then the JobId setter receives "j1" and the Copies setter
        /// receives 2, while the other ten members keep their constructor values.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PrintJobStatusPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of entries filled below. Adding a member
            // means raising this size and appending a new index. A shorter array would throw
            // IndexOutOfRangeException, and a longer one would leave a null slot in the property
            // list.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];

            // With JsonPropertyName left null, the JSON name comes from PropertyName ("JobId"),
            // adjusted by any naming policy on the options. For example, a camel-case policy would
            // read and write "jobId".
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobStatus),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobStatus)obj).JobId,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobStatus)obj).JobId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "JobId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobStatus).GetProperty("JobId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // CreatePropertyInfo binds the descriptor to the options, which supplies the converter
            // for string because Converter is null.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Setting both flags to false marks JobId as non-nullable on read and write. The
            // serializer rejects a null here only when the options enforce nullable annotations.
            // Otherwise a JSON null still reaches the setter, because `value!` silences only the
            // compiler warning.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobStatus),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobStatus)obj).Status,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobStatus)obj).Status = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobStatus).GetProperty("Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Status follows the same pattern as JobId: a string member read and written through
            // its own typed delegates under its CLR name.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Status is marked non-nullable on both sides, just like JobId.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobStatus),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobStatus)obj).TemplateId,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobStatus)obj).TemplateId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TemplateId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobStatus).GetProperty("TemplateId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // TemplateId is another string member added with the default converter and no custom
            // name.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            // TemplateId is also marked non-nullable for get and set.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobStatus),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobStatus)obj).TemplateVersion,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobStatus)obj).TemplateVersion = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TemplateVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobStatus).GetProperty("TemplateVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // TemplateVersion is a string in this table, so it is written and read as a JSON
            // string, never as a number.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            // TemplateVersion is the last string member marked non-nullable. The Printer and Error
            // entries below leave these flags at their defaults.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobStatus),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobStatus)obj).Printer,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobStatus)obj).Printer = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Printer",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobStatus).GetProperty("Printer", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Printer sets no nullability flags, so a null Printer is written as JSON null, and
            // JSON null is accepted on read even when nullable annotations are enforced.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Copies is an int with NumberHandling left at default, so it inherits the options'
            // number handling. With default options a quoted "2" is rejected, and only a bare 2 is
            // accepted.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobStatus),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobStatus)obj).Copies,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobStatus)obj).Copies = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Copies",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobStatus).GetProperty("Copies", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Copies, Attempts and PrintSeq need no nullability flags: as value types they can
            // never hold null, and a JSON null for them fails to deserialize.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // Attempts is read and written exactly like Copies, as a plain JSON number.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobStatus),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobStatus)obj).Attempts,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobStatus)obj).Attempts = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Attempts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobStatus).GetProperty("Attempts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            // PrintSeq sits at index 7 here. The same member also appears in the PrintJobAccepted
            // table and in its direct writer.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobStatus),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobStatus)obj).PrintSeq,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobStatus)obj).PrintSeq = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PrintSeq",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobStatus).GetProperty("PrintSeq", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            // Error is a string whose nullability flags are left unset, like Printer, so a null
            // Error round-trips as JSON null.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobStatus),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobStatus)obj).Error,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobStatus)obj).Error = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Error",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobStatus).GetProperty("Error", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            // CreatedAt is a non-nullable DateTimeOffset. It is written as an ISO 8601 string, and
            // a JSON null for it fails to deserialize instead of producing a default value.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobStatus),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobStatus)obj).CreatedAt,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobStatus)obj).CreatedAt = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CreatedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobStatus).GetProperty("CreatedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTimeOffset), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

            // StartedAt is a nullable DateTimeOffset. Null is written as JSON null, and a JSON
            // null reads back as a property with no value.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobStatus),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobStatus)obj).StartedAt,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobStatus)obj).StartedAt = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "StartedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobStatus).GetProperty("StartedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Nullable<global::System.DateTimeOffset>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

            // FinishedAt follows the same nullable pattern as StartedAt, so an unset time stays
            // null through a round trip.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobStatus),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobStatus)obj).FinishedAt,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobStatus)obj).FinishedAt = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FinishedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobStatus).GetProperty("FinishedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Nullable<global::System.DateTimeOffset>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // FinishedAt fills the last slot, index 11, which matches the array size of 12.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);

            // The order of this array is the order in which metadata-based serialization emits the
            // members.
            return properties;
        }

        /// <summary>
        /// Writes a PrintJobAccepted directly with Utf8JsonWriter, bypassing per-property metadata.
        /// The JSON names come from the PropName_ fields rather than from the PropertyName strings
        /// in PrintJobAcceptedPropInit, so the names this method writes may differ from the names
        /// that reading expects.
        /// </summary>
        private void PrintJobAcceptedSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MIRARIO.Printing.PrintJobAccepted value)
        {
            // A null instance becomes the JSON literal null, not an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
            }
            else
            {
                // Every WriteStartObject must be matched by the WriteEndObject below. Leaving one
                // unmatched would produce malformed JSON or an invalid-state exception from the
                // writer.
                writer.WriteStartObject();

                // Each string is read into a local once, then tested and written from that local,
                // so the getter runs a single time.
                string? jobId = value.JobId;
                // A null JobId is omitted from the object entirely, not written as null. For
                // example, JobId null with Status "queued" yields an object holding only the
                // status, acceptedAt and printSeq entries.
                if (jobId is not null)
                {
                    writer.WriteString(PropName_jobId, jobId);
                }

                // Status gets the same omit-when-null treatment as JobId.
                string? status = value.Status;
                if (status is not null)
                {
                    writer.WriteString(PropName_status, status);
                }

                // AcceptedAt and PrintSeq are value types and are always written, even at their
                // defaults. For example, a default AcceptedAt is still written as an ISO 8601 date
                // string.
                writer.WriteString(PropName_acceptedAt, value.AcceptedAt);
                // PrintSeq is written as a bare JSON number, so 5 becomes 5, not "5".
                writer.WriteNumber(PropName_printSeq, value.PrintSeq);

                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Property table for reading PrintJobAccepted, with four entries in declaration order.
        /// Deserialization uses these CLR names, adjusted by any naming policy on the options.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PrintJobAcceptedPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size 4 must match the number of entries filled below.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobAccepted),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobAccepted)obj).JobId,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobAccepted)obj).JobId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "JobId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobAccepted).GetProperty("JobId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // JobId is registered with the options-supplied string converter.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marking JobId non-nullable has the same effect as in PrintJobStatus: the check takes
            // effect only when the options enforce nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobAccepted),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobAccepted)obj).Status,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobAccepted)obj).Status = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobAccepted).GetProperty("Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Status is registered in the same way as JobId.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Status is also marked non-nullable for get and set.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // AcceptedAt is a non-nullable DateTimeOffset, so a JSON null for it fails to
            // deserialize.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobAccepted),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobAccepted)obj).AcceptedAt,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobAccepted)obj).AcceptedAt = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AcceptedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobAccepted).GetProperty("AcceptedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTimeOffset), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // AcceptedAt needs no nullability flags because a value type cannot be null.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // PrintSeq inherits the options' number handling, matching the bare number that
            // PrintJobAcceptedSerializeHandler writes.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Printing.PrintJobAccepted),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Printing.PrintJobAccepted)obj).PrintSeq,
                Setter = static (obj, value) => ((global::MIRARIO.Printing.PrintJobAccepted)obj).PrintSeq = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PrintSeq",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Printing.PrintJobAccepted).GetProperty("PrintSeq", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // PrintSeq fills the fourth and final slot of the array.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // The array comes back fully populated, with no null slots, which the library expects
            // of a property initializer.
            return properties;
        }
    }
}
#pragma warning restore CS0612, CS0618, CS1591, CS3016, CS8669, SYSLIB1104, SYSLIB1105
