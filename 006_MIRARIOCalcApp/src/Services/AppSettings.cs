/*
 * Keeps user preferences and connection settings as one shared instance, read from a JSON file
 * under the user's application data folder and written back on request. Load builds the instance
 * once from the file through a source-generated JSON context, falling back to defaults, then fills
 * in a blank registration code and clears a legacy provide URL. Save writes that same instance
 * back.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace MIRARIO.Calc.App.Services;

public sealed class AppSettings
{
    /// <summary>
    /// Set at the end of the first Load, so every later Load returns this object and never rereads
    /// the file.
    /// </summary>
    private static AppSettings? _current;

    /// <summary>
    /// Starts null on a fresh instance despite its type, unless the file supplies a value.
    /// </summary>
    public string DatabasePath { get; set; } = null!;
    public string? LastCaseId { get; set; }

    public bool ShowTrafficPoliceMediation { get; set; }

    public bool ShowPeopleMediation { get; set; } = true;

    public bool ShowDocumentCustomization { get; set; } = true;

    public bool UseCurrentStandard { get; set; } = true;

    public bool IsCalcSound { get; set; } = true;

    public bool IsCalcRelated { get; set; } = true;

    public string RegistrationCode { get; set; } = string.Empty;

    public string ServerBaseUrl { get; set; } = "https://api.example";

    public string ProvideBaseUrl { get; set; } = string.Empty;

    public string PrintStationUrl { get; set; } = string.Empty;

    public string PrintStationStandbyUrl { get; set; } = string.Empty;

    public string PrintStationToken { get; set; } = string.Empty;

    public string PrintOperator { get; set; } = string.Empty;

    public string QrScanNoticeVersion { get; set; } = string.Empty;

    public bool QrScanNoticeAccepted { get; set; }

    public string RegionCode { get; set; } = string.Empty;

    public int PrintCopies { get; set; } = 1;

    public string MediationTitle { get; set; } = "人民调解协议书";

    public string MediationNumberTemplate { get; set; } = "xxx调字{date:yyyyMM}{auto:3-0}号";

    public string MediationUnit { get; set; } = "xxx人民调解委员会";

    public string MediationPoliceUnit { get; set; } = "xxx交警大队";

    public bool PartyPrintEnabled { get; set; }

    private static string SettingsDirectory =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc");

    private static string FilePath =>
        Path.Combine(SettingsDirectory, "settings.json");

    public static AppSettings Load()
    {
        if (_current != null)
        {
            return _current;
        }

        AppSettings? settings;
        try
        {
            // A file holding JSON null deserializes to null, which the ?? turns into defaults.
            settings = File.Exists(FilePath)
                ? System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(FilePath), AppJsonContext.Default.AppSettings) ?? new AppSettings()
                : new AppSettings();
        }
        catch
        {
            // Any read or parse failure yields defaults, so the broken file gets overwritten on
            // the next Save.
            settings = new AppSettings();
        }

        if (string.IsNullOrWhiteSpace(settings.RegistrationCode))
        {
            // The generated code lives only in memory until Save is called.
            settings.RegistrationCode = MachineCode.Create();
        }

        if (IsLegacyProvideBaseUrl(settings.ProvideBaseUrl))
        {
            settings.ProvideBaseUrl = string.Empty;
        }

        _current = settings;
        return settings;
    }

    public void Save()
    {
        try
        {
            // Needed on first save; does nothing if the folder already exists.
            Directory.CreateDirectory(SettingsDirectory);
            var json = System.Text.Json.JsonSerializer.Serialize(this, AppJsonContext.Default.AppSettings);
            File.WriteAllText(FilePath, json);
        }
        catch
        {
            // Ignore settings persistence errors.
        }
    }

    private static bool IsLegacyProvideBaseUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim().TrimEnd('/');
        return string.Equals(normalized, "https://www.portal.example", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "http://www.portal.example", StringComparison.OrdinalIgnoreCase);
    }
}
