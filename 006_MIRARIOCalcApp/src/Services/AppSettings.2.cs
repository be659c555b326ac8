/*
 * Holds the calculator app's user preferences and stores them as JSON in the roaming application
 * data folder. Load reads the file once, falls back to defaults when the file is missing, null or
 * unreadable, fills an empty registration code, and caches the result so later calls return the
 * same instance. Save writes that instance back, creating the folder first.
 */
using System.Text.Json.Serialization;

namespace MIRARIO.Calc.App.Services;

public sealed class AppSettings
{
    /// <summary>
    /// Once set, Load never rereads the file, so outside edits made after the first call are not
    /// seen until the process restarts.
    /// </summary>
    private static AppSettings? _current;

    /// <summary>
    /// Starts null despite the non-nullable type until a loaded file or a caller sets it.
    /// </summary>
    public string DatabasePath { get; set; } = null!;
    public bool UseCurrentStandard { get; set; } = true;
    public bool IsCalcSound { get; set; } = true;
    public bool IsCalcRelated { get; set; } = true;
    public string RegistrationCode { get; set; } = string.Empty;
    public string ServerBaseUrl { get; set; } = "https://api.example";
    public string PrintStationUrl { get; set; } = string.Empty;
    public string PrintStationStandbyUrl { get; set; } = string.Empty;
    public string PrintStationToken { get; set; } = string.Empty;
    public string PrintOperator { get; set; } = string.Empty;
    public string RegionCode { get; set; } = string.Empty;
    public int PrintCopies { get; set; } = 1;
    public string MediationTitle { get; set; } = "人民调解协议书";
    public string MediationNumberTemplate { get; set; } = "xxx调字{date:yyyyMM}{auto:3-0}号";
    public string MediationUnit { get; set; } = "xxx人民调解委员会";
    public string MediationPoliceUnit { get; set; } = "xxx交警大队";
    public string? LastCaseId { get; set; }

    private static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc");
    private static string FilePath => Path.Combine(SettingsDirectory, "settings.json");

    public static AppSettings Load()
    {
        if (_current != null) return _current;
        AppSettings settings;
        try
        {
            // A file holding the JSON literal null deserializes to null and also yields defaults.
            settings = File.Exists(FilePath)
                ? System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(FilePath), AppJsonContext.Default.AppSettings) ?? new AppSettings()
                : new AppSettings();
        }
        catch
        {
            // Any read or parse exception falls back to defaults; the existing file stays
            // untouched until Save overwrites it.
            settings = new AppSettings();
        }
        // The filled code lives only in memory; without a Save, the next launch calls
        // MachineCode.Create again.
        if (string.IsNullOrWhiteSpace(settings.RegistrationCode))
            settings.RegistrationCode = MachineCode.Create();
        _current = settings;
        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            // Overwrites the whole file with every serialized property of this instance.
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this, AppJsonContext.Default.AppSettings));
        }
        catch
        {
            // 设置保存失败时忽略。
        }
    }
}
