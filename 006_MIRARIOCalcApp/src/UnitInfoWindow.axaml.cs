using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App;

public partial class UnitInfoWindow : Window
{
    public UnitInfoWindow()
    {
        InitializeComponent();
        MediationSettings settings = MediationStore.LoadSettings();
        UnitBox.Text = settings.Unit;
        PoliceUnitBox.Text = settings.PoliceUnit;
    }

    public bool Saved { get; private set; }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        string v = (UnitBox.Text ?? string.Empty).Trim();
        string v2 = (PoliceUnitBox.Text ?? string.Empty).Trim();
        // Only the unit is required; an empty police unit still saves.
        if (v.Length == 0)
        {
            UnitBox.Watermark = "调解单位不能为空";
            return;
        }
        // Reloading keeps every stored field except the two units unchanged.
        MediationStore.SaveSettings(MediationStore.LoadSettings() with { Unit = v, PoliceUnit = v2 });
        // Stays false when the window closes any other way.
        this.Saved = true;
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(); // Saved stays false
}
