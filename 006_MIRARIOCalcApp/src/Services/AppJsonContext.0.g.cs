namespace MIRARIO.Calc.App.Services
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.AppSettings))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Print.StatementPrintData))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Print.ResultsMarkdownPrintData))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Print.ReceiptPrintData))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Print.ApplicationPrintData))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Print.RecordPrintData))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Print.RightsNoticePrintData))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Features.Documents.MediationCaseSettings))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Features.Documents.ReceiptCaseSettings))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Features.Documents.ApplicationCaseSettings))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Features.Documents.MediationRecordCaseSettings))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Features.Documents.RightsNoticeCaseSettings))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Features.Documents.PartyCaseSettings))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.ViewModels.CaseDraftSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Licensing.LicenseCachePayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Licensing.LicensePollRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Licensing.LicensePollResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Licensing.HeartbeatRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Licensing.HeartbeatResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Licensing.RegisterResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Styles.DocumentStyleCatalogResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Styles.DocumentStyleItem))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Styles.StyleSyncState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Update.UpdateBackupManifest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Update.UpdateFileEntry))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Update.UpdateProgramEntry))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Update.UpdateDatabaseInfo))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Update.UpdateSkippedEntry))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Update.UpdatePendingPlan))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Update.UpdatePendingPaths))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.App.Services.Update.UpdateState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.Contracts.Update.AppUpdateManifest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MIRARIO.Calc.Contracts.Update.AppUpdateRelease))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    internal sealed partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void CasePartyRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MIRARIO.Calc.Core.Model.CasePartyRecord? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_Seq, value.Seq);
            writer.WriteString(PropName_Name, value.Name);
            writer.WriteNumber(PropName_TransportMode, value.TransportMode);
            writer.WriteNumber(PropName_LiabilityDegree, value.LiabilityDegree);
            writer.WritePropertyName(PropName_LiabilityRatio);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.LiabilityRatio, NullableDecimal);
            writer.WritePropertyName(PropName_InjuryStatus);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.InjuryStatus, NullableInt32);
            writer.WritePropertyName(PropName_Items);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Items, IReadOnlyDictionaryInt32Decimal);
            writer.WriteString(PropName_Gender, value.Gender);
            writer.WriteString(PropName_BirthDate, value.BirthDate);
            writer.WriteString(PropName_Nation, value.Nation);
            writer.WriteString(PropName_IdCard, value.IdCard);
            writer.WriteString(PropName_Phone, value.Phone);
            writer.WriteString(PropName_Address, value.Address);
            writer.WriteString(PropName_PlateNo, value.PlateNo);
            writer.WriteString(PropName_VehicleModel, value.VehicleModel);
            writer.WriteString(PropName_InsuranceNo, value.InsuranceNo);
            writer.WriteString(PropName_Age, value.Age);
            writer.WriteString(PropName_Agent, value.Agent);
            writer.WriteString(PropName_Other, value.Other);
            writer.WriteBoolean(PropName_RatioSelfOnly, value.RatioSelfOnly);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CasePartyRecordCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Seq",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "TransportMode",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "LiabilityDegree",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "LiabilityRatio",
                ParameterType = typeof(decimal?),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "InjuryStatus",
                ParameterType = typeof(int?),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Items",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyDictionary<int, decimal>),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Gender",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "BirthDate",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Nation",
                ParameterType = typeof(string),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "IdCard",
                ParameterType = typeof(string),
                Position = 10,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Phone",
                ParameterType = typeof(string),
                Position = 11,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Address",
                ParameterType = typeof(string),
                Position = 12,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "PlateNo",
                ParameterType = typeof(string),
                Position = 13,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "VehicleModel",
                ParameterType = typeof(string),
                Position = 14,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "InsuranceNo",
                ParameterType = typeof(string),
                Position = 15,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Age",
                ParameterType = typeof(string),
                Position = 16,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Agent",
                ParameterType = typeof(string),
                Position = 17,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Other",
                ParameterType = typeof(string),
                Position = 18,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "RatioSelfOnly",
                ParameterType = typeof(bool),
                Position = 19,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false,
            },
        };
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Core.Model.CaseRecord> CaseRecord
        {
            get => _CaseRecord ?? (_CaseRecord = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Core.Model.CaseRecord>)Options.GetTypeInfo(typeof(global::MIRARIO.Calc.Core.Model.CaseRecord)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Core.Model.CaseRecord> Create_CaseRecord(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MIRARIO.Calc.Core.Model.CaseRecord>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Core.Model.CaseRecord> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MIRARIO.Calc.Core.Model.CaseRecord> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => 
                    {
                        global::System.Diagnostics.Debug.Assert(args.Length == 7);
                        return new global::MIRARIO.Calc.Core.Model.CaseRecord((string)args[0],(string?)args[1],(string?)args[2],(global::MIRARIO.Calc.Core.Rules.TrafficInsuranceStandard)args[3],(global::System.Collections.Generic.IReadOnlyList<global::MIRARIO.Calc.Core.Model.CasePartyRecord>)args[4],(string?)args[5],(string?)args[6]);
                    },
                    PropertyMetadataInitializer = _ => CaseRecordPropInit(options),
                    ConstructorParameterMetadataInitializer = CaseRecordCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Core.Model.CaseRecord).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(string),typeof(string), typeof(string), typeof(global::MIRARIO.Calc.Core.Rules.TrafficInsuranceStandard), typeof(global::System.Collections.Generic.IReadOnlyList<global::MIRARIO.Calc.Core.Model.CasePartyRecord>),typeof(string), typeof(string) }, null),
                    SerializeHandler = CaseRecordSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CaseRecordPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Core.Model.CaseRecord),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Core.Model.CaseRecord)obj).CaseId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CaseId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Core.Model.CaseRecord).GetProperty("CaseId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Core.Model.CaseRecord),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Core.Model.CaseRecord)obj).AccidentTime,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AccidentTime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Core.Model.CaseRecord).GetProperty("AccidentTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Core.Model.CaseRecord),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Core.Model.CaseRecord)obj).RegionCode,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RegionCode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Core.Model.CaseRecord).GetProperty("RegionCode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MIRARIO.Calc.Core.Rules.TrafficInsuranceStandard>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Core.Model.CaseRecord),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Core.Model.CaseRecord)obj).Standard,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Standard",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Core.Model.CaseRecord).GetProperty("Standard", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::MIRARIO.Calc.Core.Rules.TrafficInsuranceStandard), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MIRARIO.Calc.Core.Rules.TrafficInsuranceStandard>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::MIRARIO.Calc.Core.Model.CasePartyRecord>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Core.Model.CaseRecord),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Core.Model.CaseRecord)obj).Parties,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Parties",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Core.Model.CaseRecord).GetProperty("Parties", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::MIRARIO.Calc.Core.Model.CasePartyRecord>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::MIRARIO.Calc.Core.Model.CasePartyRecord>>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Core.Model.CaseRecord),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Core.Model.CaseRecord)obj).AccidentAddress,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AccidentAddress",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Core.Model.CaseRecord).GetProperty("AccidentAddress", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MIRARIO.Calc.Core.Model.CaseRecord),
                Converter = null,
                Getter = static obj => ((global::MIRARIO.Calc.Core.Model.CaseRecord)obj).Description,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Description",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::MIRARIO.Calc.Core.Model.CaseRecord).GetProperty("Description", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info6);

            return properties;
        }

        private void CaseRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MIRARIO.Calc.Core.Model.CaseRecord? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_CaseId, value.CaseId);
            writer.WriteString(PropName_AccidentTime, value.AccidentTime);
            writer.WriteString(PropName_RegionCode, value.RegionCode);
            writer.WritePropertyName(PropName_Standard);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Standard, TrafficInsuranceStandard);
            writer.WritePropertyName(PropName_Parties);
            IReadOnlyListCasePartyRecordSerializeHandler(writer, value.Parties);
            writer.WriteString(PropName_AccidentAddress, value.AccidentAddress);
            writer.WriteString(PropName_Description, value.Description);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CaseRecordCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "CaseId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "AccidentTime",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "RegionCode",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Standard",
                ParameterType = typeof(global::MIRARIO.Calc.Core.Rules.TrafficInsuranceStandard),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Parties",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::MIRARIO.Calc.Core.Model.CasePartyRecord>),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "AccidentAddress",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Description",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Core.Rules.TrafficInsuranceStandard> TrafficInsuranceStandard
        {
            get => _TrafficInsuranceStandard ?? (_TrafficInsuranceStandard = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MIRARIO.Calc.Core.Rules.TrafficInsuranceStandard>)Options.GetTypeInfo(typeof(global::MIRARIO.Calc.Core.Rules.TrafficInsuranceStandard)));
        }
    }
}
