/*
 * Declares small immutable records that hold window state: locale and section choices as
 * code/label pairs, and snapshots of aspect settings, update-check status and user modes. As
 * records, each compares by value over all its fields.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using MIRARIO.Calc.App.Chips;
using MIRARIO.Calc.App.Localization;
using MIRARIO.Calc.App.NumberChips;
using MIRARIO.Calc.App.Share;
using MIRARIO.Calc.Contracts;
using MIRARIO.Calc.Data;
using MIRARIO.Calc.Units;
using MIRARIO.Calc.Vocabulary;
using MIRARIO.Printing;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    private sealed record LocaleOption(string Code, string Label);

    private sealed record SectionOption(string Code, string Label);

    /// <summary>
    /// Groups the layout, paper size, reference side, reference value, factor, scenario and
    /// derivation basis into one value that can be held and compared as a unit.
    /// </summary>
    private sealed record AspectStateSnapshot(
        LayoutPreset Layout,
        string PaperSizeCode,
        CustomPaperDimensions CustomPaperDimensions,
        bool LockAspectFromRef,
        bool WidthIsReference,
        decimal ReferenceValue,
        decimal Factor,
        string SelectedScenarioCode,
        AspectDerivationBasis Basis);

    /// <summary>
    /// CheckedAt is nullable, so the snapshot can carry a status even when no check time is set.
    /// </summary>
    private sealed record UpdateStateSnapshot(DateTimeOffset? CheckedAt, string Status);

    private sealed record UserModesSnapshot(IReadOnlyList<UserMode> Modes, string ActiveName);
}
