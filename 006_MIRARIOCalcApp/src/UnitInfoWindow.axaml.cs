/*
 * Dialog that edits the stored mediation unit and police unit, writing them back on save; Saved
 * tells the caller whether that happened.
 */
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
        string unit = (UnitBox.Text ?? string.Empty).Trim();
        string policeUnit = (PoliceUnitBox.Text ?? string.Empty).Trim();
        // A blank unit blocks saving, shows a hint as the watermark and leaves the window open.
        if (unit.Length == 0)
        {
            UnitBox.Watermark = "调解单位不能为空";
            return;
        }
        // Reloading and copying with only these two fields changed keeps the other stored
        // settings.
        MediationStore.SaveSettings(MediationStore.LoadSettings() with { Unit = unit, PoliceUnit = policeUnit });
        this.Saved = true;
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(); // Saved stays false
}
