// Left out of the build: a repeat of PartyFieldSetting in PartyFields.cs (moved out of PartyModels.cs).
namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>
/// This is the shape DefaultSchema produces. PartyFieldState holds the same fields and is stored
/// per case.
/// </summary>
public sealed class PartyFieldSetting
{
    public string Key { get; set; } = string.Empty;
    public bool Visible { get; set; } = true;
    public bool Required { get; set; }
}

