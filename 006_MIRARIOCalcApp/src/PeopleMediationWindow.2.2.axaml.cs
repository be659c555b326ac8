/*
 * When the window opens, it starts the view model, awaits its loading, then shows the case badge,
 * selects the first party and refreshes the preview.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using MIRARIO.Calc.App.ViewModels;

namespace MIRARIO.Calc.App;

public partial class PeopleMediationWindow : Window
{
    /// <summary>
    /// Each use of the template builds a new StackPanel with spacing 14.
    /// </summary>
    private static readonly ITemplate<Panel?> StackedItemsPanel =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 14 });

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        _vm?.StartWatching();
        // The later steps wait for this so they read loaded case and party data.
        if (_vm != null) await _vm.InitializeAsync();

        // 案件状态行
        var cid = _vm?.Case.CurrentCaseId;
        // A null or empty case id shows the draft text.
        CaseBadge.Text = string.IsNullOrEmpty(cid) ? "草稿（未入库）" : $"案件 {cid}";

        // 默认激活第一方
        _vm?.SetActiveParty(_vm.Parties.FirstOrDefault());
        // Runs last, once the active party is set.
        ApplyPreview();
    }
}
