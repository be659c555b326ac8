/*
 * Routes the main window's menu, button, keyboard and pointer events to the view model in
 * _viewModel, and opens modal dialogs for print station setup, templates, saved results, mediation
 * agreements and document customization. Calculation and document generation are gated: licence
 * check first, then validation, and for results also persistence of the case, before any window
 * opens. _resultsWindow tracks the one live results window, so template edits can reload it and a
 * repeated results request reactivates it instead of opening a second one. _syncingStdRadios stops
 * the code that sets the standard radio buttons from being treated as a user choice.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.ViewModels;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    /// <summary>打开打印模板配置页；尚未配置打印站地址时先打开打印站设置。</summary>
    private async void OnOpenPrintStationTemplates(object? sender, RoutedEventArgs e)
    {
        // With no print station address, the setup dialog runs first, and the templates window
        // opens only if that dialog reports Saved.
        if (string.IsNullOrWhiteSpace(_settings.PrintStationUrl))
        {
            var setup = new PrintStationSettingsWindow(_settings);
            await setup.ShowDialog(this);

            // The summary is refreshed before the Saved check, so it reflects _settings even when
            // the setup dialog was cancelled.
            RefreshPrintStationSummary();

            if (!setup.Saved)
            {
                return;
            }
        }

        var window = new PrintStationTemplatesWindow(_settings);
        await window.ShowDialog(this);
    }

    /// <summary>切换到「配置」页，并指明打印服务地址正是当前要填的那一项。</summary>
    public void ShowPrintStationSettingsPage()
    {
        if (NavTabs != null)
        {
            // Index 4 is the config tab named in the summary above; a null NavTabs only skips the
            // tab switch.
            NavTabs.SelectedIndex = 4;
        }

        RefreshPrintStationSummary();
        SetPrintStationState("请在此完成打印站设置。", PrintNeutralBrush);
    }

    /// <summary>手动编辑「计算结果」卡片正文的模板。</summary>
    private async void OnEditResultsTemplate(object? sender, RoutedEventArgs e)
    {
        var dialog = new ResultsTemplateWindow();
        // The dialog starts from the current template text, and only a true dialog result applies
        // the edited text.
        dialog.Load(_viewModel.ResultsTemplateText);

        if (await dialog.ShowDialog<bool>(this))
        {
            _viewModel.ApplyResultsTemplate(dialog.TemplateText);
            // An open results window reloads its template so it shows the new body without being
            // reopened.
            _resultsWindow?.ReloadTemplate();
            _viewModel.SetStatus("结果正文模板已保存。");
        }
        else
        {
            _viewModel.SetStatus("结果正文模板未修改。");
        }
    }

    /// <summary>恢复正文模板为初始状态。</summary>
    private async void OnResetResultsTemplate(object? sender, RoutedEventArgs e)
    {
        var dialog = new ResultsTemplateWindow();
        // Reset does not apply the default directly: it loads the built-in text into the same
        // editor, so the user can still cancel. Cancelling keeps the current template and, unlike
        // the edit handler, sets no status.
        dialog.Load("# 交通事故损害赔偿计算结果\n\n## 一、当事人基本信息\n[jbxx]\n\n## 二、损害赔偿项目及费用\n[pcxm]\n\n## 三、各方损失分担情况\n[ssfd]\n\n## 四、各方最终收支情况\n[zzsz]\n\n## 五、相关提示、说明\n交强险的赔偿义务人为各被保险车辆的保险人，但被保险人或投保人在征得保险人同意之后可以先予以赔偿，事后向保险人索赔；机动车未参加第三者责任强制保险的，原则上应由机动车所有人或者管理人在相当于相应的强制保险责任限额范围内予以赔偿；本软件的算法是基于严格的权利义务关系，在实际操作中，如果满足交强险无责代赔、互碰自赔等前提条件，可考虑选择更加简便的结算方式。\n免责声明：由于交通事故形态的多样性，并非每一起交通事故的赔偿都适合用本软件进行计算，在用软件进行计算之前，请确定各方的互赔关系是否存在。本着科学、严谨的态度，建议各位对本软件的计算结果只作参考。\n--region-------------------说明--------------------------\n\n    1.请不要修改方括号里的内容；\n    2.标题行用「## 」开头，**这样写**是加粗；\n    3.四段数据分别由 [jbxx] 当事人基本信息、[pcxm] 赔偿项目、[ssfd] 损失分担、[zzsz] 最终收支 生成，删掉某个占位符就不输出那段；\n    4.想加自己的固定段落，直接写在两行占位符之间即可；\n    5.本行及以下内容（region 之后）只是说明，不会出现在结果里；\n    6.改乱了可以点「恢复初始模板」。\n--endregion----------------说明--------------------------\n");

        if (await dialog.ShowDialog<bool>(this))
        {
            _viewModel.ApplyResultsTemplate(dialog.TemplateText);
            _resultsWindow?.ReloadTemplate();
            _viewModel.SetStatus("已恢复初始结果正文模板。");
        }
    }

    private async void OnOpenDatabase(object? sender, RoutedEventArgs e)
    {
        // Only one file can be picked, and the All filter lets files without the .db extension
        // through as well.
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "更换案件数据库",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("SQLite 数据库")
                {
                    Patterns = new[] { "*.db" }
                },
                Avalonia.Platform.Storage.FilePickerFileTypes.All
            }
        });

        // A cancelled picker returns an empty list, which leaves the current database and flag
        // unchanged.
        if (files.Count == 0)
        {
            return;
        }

        var path = files[0].Path.LocalPath;
        // Paths that differ only in letter case count as the already open database, so it is not
        // reopened and _databaseChosenByUser is not set.
        if (string.Equals(path, _viewModel.DatabasePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _viewModel.OpenDatabase(path);
        _databaseChosenByUser = true;
        _viewModel.SetStatus("已切换到数据库：" + path);
    }

    private void OnClearSearch(object? sender, RoutedEventArgs e)
    {
        _viewModel.ClearSearch();
        SearchBox?.Focus();
    }

    private void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _viewModel.ClearSearch();
            e.Handled = true;
        }
    }

    private async void OnCaseShowResult(object? sender, RoutedEventArgs e)
    {
        // Case list menu items carry their CaseSummary in Tag; any other sender or tag makes the
        // handler do nothing.
        if (sender is not MenuItem menu || menu.Tag is not CaseSummary summary)
        {
            return;
        }

        // The stored snapshot is shown as saved, without recalculating; null means no calculation
        // was ever saved for this case.
        var saved = CaseEditorViewModel.LoadSavedResult(summary.CaseId);
        if (saved == null)
        {
            await MessageDialog.ShowAsync(
                this,
                "计算结果",
                $"案件 {summary.CaseId} 还没有保存过计算结果。\n\n请先在当事人模块完成一次「简单计算」，之后这里会直接显示那次保存的结果。");
            return;
        }

        // A case with zero parties passes an empty string instead of PartyNamesText.
        var partiesSummary = summary.PartyCount == 0 ? string.Empty : summary.PartyNamesText;
        var window = new ResultsWindow();
        // The history window is shown with InitializeHistory and is not stored in _resultsWindow,
        // so template reloads and OnShowResults never reach it.
        window.InitializeHistory(saved, partiesSummary);
        await window.ShowDialog(this);
    }

    /// <summary>
    /// 看案件已经生成过的人民调解协议书，直接打开那次保存的版本。
    /// </summary>
    private async void OnCaseShowMediation(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menu || menu.Tag is not CaseSummary summary)
        {
            return;
        }

        // A null path means no agreement was generated for this case.
        var previousPath = CaseEditorViewModel.GetSavedMediationPath(summary.CaseId);
        if (previousPath == null)
        {
            await MessageDialog.ShowAsync(
                this,
                "人民调解",
                $"案件 {summary.CaseId} 还没有生成过人民调解协议书。\n\n可在当事人模块用「计算或制作文书 → 人民调解协议」生成后再回来查看。");
            return;
        }

        // The try covers construction, Initialize (including LoadRecordSnapshot) and the dialog
        // itself, so any failure becomes a message instead of escaping this async void handler.
        try
        {
            var window = new SavedMediationWindow();
            window.Initialize(
                summary.CaseId,
                summary.PartyNamesText,
                previousPath,
                _viewModel.LoadRecordSnapshot(summary.CaseId));
            await window.ShowDialog(this);
            _viewModel.SetStatus("已打开人民调解协议书：" + previousPath);
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync(this, "人民调解", "打开协议书失败：" + ex.Message);
        }
    }

    /// <summary>
    /// 删除案件。
    /// 当事人、分项、工作量统计、便笺、计算结果快照一起删。
    /// 已经生成到磁盘上的文书文件（协议书、赔偿清单）不动。
    /// </summary>
    private async void OnCaseDelete(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menu || menu.Tag is not CaseSummary summary)
        {
            return;
        }

        // Ordinal comparison decides whether the case is the active one, which adds the
        // return-to-draft warning.
        var isActive = string.Equals(_viewModel.CurrentCaseId, summary.CaseId, StringComparison.Ordinal);

        var confirmed = await MessageDialog.ConfirmAsync(
            this,
            "删除记录",
            $"确定删除案件 {summary.CaseId}（{summary.PartyNamesText}）吗？\n\n" +
            "· 该案件的当事人、分项金额、工作量统计记录会一并删除；\n" +
            "· 计算结果快照与备忘便笺会一并删除；\n" +
            "· 已生成的协议书 / 赔偿清单文件保留在磁盘上（如需清理请自行删除）。\n\n" +
            (isActive ? "这是当事人模块正在操作的案件，删除后将回到新建草稿。\n\n" : string.Empty) +
            "删除后不可恢复，是否继续？",
            yesText: "删除",
            noText: "取消");

        if (!confirmed)
        {
            _viewModel.SetStatus("已取消删除。");
            return;
        }

        // DeleteCase fills message whether or not it succeeds, and returns true only when the
        // active case was removed, the one case that needs RefreshCaseIdentity.
        var didDeleteActive = _viewModel.DeleteCase(summary.CaseId, out var message);
        if (didDeleteActive)
        {
            _viewModel.RefreshCaseIdentity();
        }

        await MessageDialog.ShowAsync(this, "删除记录", message);
    }

    /// <summary>
    /// 更新核算。
    /// 把历史 case 的当事人 / 分项 / 工作量统计 加载回录入区，
    /// 自动跳到「当事人」那一栏，等用户改完直接点「简单计算」重新保存即可。
    /// </summary>
    private async void OnCaseRecalculate(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menu || menu.Tag is not CaseSummary summary)
        {
            return;
        }

        // Confirmation is asked only when a different case is being edited; declining leaves the
        // current entry data untouched.
        if (_viewModel.IsEditingAnotherCase(summary.CaseId))
        {
            var overwrite = await MessageDialog.ConfirmAsync(
                this,
                "更新核算",
                $"当事人模块正在操作：{_viewModel.CaseIdDisplay}（{_viewModel.PartyNamesHint}）。\n\n" +
                $"继续将切换到案件 {summary.CaseId}，当前录入的核算数据会被该案件的数据覆盖。\n" +
                "（已保存到数据库的内容不会被删除。）\n\n是否覆盖当前核算数据？",
                yesText: "是，覆盖",
                noText: "否");

            if (!overwrite)
            {
                _viewModel.SetStatus("已取消：仍停留在当前案件。");
                return;
            }
        }

        // When activation fails the tab stays where it is and no message is shown here.
        if (!_viewModel.ActivateCase(summary.CaseId))
        {
            return;
        }

        if (NavTabs != null)
        {
            // Tab 1 is the same tab OnNewCase selects, so the loaded case opens where it can be
            // recalculated.
            NavTabs.SelectedIndex = 1;
        }
    }

    /// <summary>
    /// 新建案件按钮的入口。用户主动放弃当前操作的案件，进入一个全新的决策界面。
    /// </summary>
    private void OnNewCase(object? sender, RoutedEventArgs e)
    {
        // Unlike OnCaseRecalculate, the current case is dropped without asking for confirmation.
        _viewModel.StartNewCase();
        if (NavTabs != null)
        {
            NavTabs.SelectedIndex = 1;
        }
    }

    private async void OnAddParty(object? sender, RoutedEventArgs e)
    {
        // On failure the dialog shows StatusText, so it relies on AddParty setting a status before
        // returning false.
        if (!_viewModel.AddParty())
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算（含交强险赔偿计算）软件", _viewModel.StatusText);
        }
    }

    private async void OnRemoveParty(object? sender, RoutedEventArgs e)
    {
        var party = _viewModel.SelectedParty;
        // With no selected party the button does nothing.
        if (party == null)
        {
            return;
        }

        if (!_viewModel.RemoveParty(party))
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算（含交强险赔偿计算）软件", _viewModel.StatusText);
        }
    }

    private void OnApplyRatio(object? sender, RoutedEventArgs e)
    {
        // The Tag must be a numeric string; "70", for example, applies ApplyRatioPreset(70), and
        // any non-numeric tag is ignored.
        if (sender is Button b && b.Tag is string tag && int.TryParse(tag, out var pct))
        {
            _viewModel.ApplyRatioPreset(pct);
        }
    }

    /// <summary>按下预设控件时直接套用其 Tag 中的责任比例。</summary>
    private void OnApplyRatioPreset(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Avalonia.Controls.Control control)
        {
            return;
        }

        // This variant needs an int Tag; a string Tag as in OnApplyRatio is ignored, and the event
        // stays unhandled.
        if (control.Tag is int pct)
        {
            _viewModel.ApplyRatioPreset(pct);
            e.Handled = true;
        }
    }

    private void OnAnonymousName(object? sender, PointerPressedEventArgs e)
    {
        // The pressed control's DataContext must be a PartyRow, which holds the name to replace.
        if (sender is not Avalonia.Controls.Control control
            || control.DataContext is not PartyRow party)
        {
            return;
        }

        party.ApplyAnonymousName();
        e.Handled = true;
    }

    /// <summary>
    /// 当事人表格编辑态下，用「回车」跳到下一行的同类单元格（金额列跳金额列，其它跳普通单元格）。
    /// 没有下一行时停在当前格。
    /// </summary>
    private void OnCellKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter in a TextBox inside a ListBoxItem of a ListBox is handled; every other key
        // passes through.
        if (e.Key != Key.Enter
            || sender is not TextBox textBox
            || textBox.FindLogicalAncestorOfType<ListBoxItem>() is not { } currentRow
            || textBox.FindLogicalAncestorOfType<ListBox>() is not { } list)
        {
            return;
        }

        var index = list.IndexFromContainer(currentRow);
        // The last row stops here: with ItemCount 3 and index 2, 2 >= 2 returns and focus stays in
        // place.
        if (index < 0 || index >= list.ItemCount - 1)
        {
            return;
        }

        // Nothing happens when no container exists for the next row.
        if (list.ContainerFromIndex(index + 1) is not { } nextContainer)
        {
            return;
        }

        // The column is matched by style class: a cellAmount box jumps to the next row's first
        // cellAmount box, and any other box to its first "cell" box.
        var isAmountColumn = textBox.Classes.Contains("cellAmount");
        var targetClass = isAmountColumn ? "cellAmount" : "cell";
        if (nextContainer.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(tb => tb.Classes.Contains(targetClass)) is not { } next)
        {
            return;
        }

        next.Focus();
        // Selecting all lets typing replace the old value at once.
        next.SelectAll();
        // Handled is set only after a successful move, so an Enter that does not move focus is
        // left to other handlers.
        e.Handled = true;
    }

    private async void OnOpenPeopleMediation(object? sender, RoutedEventArgs e)
    {
        // Checks run as licence, then at least one party, then validation; each failure shows its
        // own message and stops.
        if (!LicenseGuard.Ensure(LicenseCapability.GenerateDocument, out var reason))
        {
            await ShowLicenseRequiredAsync("人民调解协议书", reason);
            return;
        }

        if (_viewModel.Parties.Count == 0)
        {
            await MessageDialog.ShowAsync(this, "人民调解协议书", "请先添加当事人，再制作调解协议书。");
            return;
        }

        if (!_viewModel.ValidateBeforeCalculate())
        {
            await MessageDialog.ShowAsync(
                this,
                "人民调解协议书",
                "暂不能制作人民调解协议书：\n\n" + _viewModel.StatusText +
                "\n\n请先补全该项并点「简单计算」通过后，再制作协议书。");
            return;
        }

        var window = new PeopleMediationWindow();
        // 注入当前案件的状态。
        window.Initialize(_viewModel);
        await window.ShowDialog(this);
    }

    /// <summary>
    /// 打开文书定制。用户在窗口中选择隐藏时，关闭菜单入口，
    /// 切到配置页，并在布局落定后把菜单可见性卡片滚动到可见处。
    /// </summary>
    private async void OnOpenDocumentCustomization(object? sender, RoutedEventArgs e)
    {
        var window = new DocumentCustomizationWindow();
        // The window is told whether the menu entry is currently shown.
        window.SetMenuEntryVisible(_viewModel.ShowDocumentCustomization);
        await window.ShowDialog(this);

        if (!window.HideRequested)
        {
            return;
        }

        // The menu entry is hidden only when the window reports HideRequested.
        _viewModel.ShowDocumentCustomization = false;

        // The config tab handler is reused with a null sender to switch tabs.
        OnOpenConfigTab(null, e);

        // Posting at Background priority runs BringIntoView after the tab switch has been laid
        // out, so the card has a position to scroll to.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => MenuVisibilityCard.BringIntoView(),
            Avalonia.Threading.DispatcherPriority.Background);
    }

    private async void OnShowResults(object? sender, RoutedEventArgs e)
    {
        // 权限校验在计算之前完成。
        if (!LicenseGuard.Ensure(LicenseCapability.Calculate, out var reason))
        {
            await ShowLicenseRequiredAsync("交通事故损害赔偿计算（含交强险赔偿计算）软件", reason);
            return;
        }

        if (!_viewModel.ValidateBeforeCalculate())
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算（含交强险赔偿计算）软件", _viewModel.StatusText);
            return;
        }

        // Validation comes first, then saving the case; if either fails, StatusText is shown and
        // no calculation runs.
        if (!_viewModel.EnsureCasePersisted())
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算（含交强险赔偿计算）软件", _viewModel.StatusText);
            return;
        }

        // The calculation is recorded only when RecalculateAsync reports success, but the results
        // window opens either way.
        if (await _viewModel.RecalculateAsync())
        {
            _viewModel.RecordSimpleCalculation();
        }

        var existing = _resultsWindow;
        // A results window that is still visible is bound to the same view model, so it is brought
        // to the front instead of being duplicated.
        if (existing != null && existing.IsVisible)
        {
            existing.Activate();
            return;
        }

        var window = new ResultsWindow
        {
            DataContext = _viewModel
        };
        window.InitializeLatest();
        _resultsWindow = window;
        // The field is cleared only if it still points at this window, so closing an older window
        // cannot drop a newer one.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_resultsWindow, window))
            {
                _resultsWindow = null;
            }
        };
        await window.ShowDialog(this);
    }

    // ── 配置页：交强险标准开关（财产 2000 恒定，不列出） ──

    private void SyncStandardRadios()
    {
        // The previous flag value is restored in finally, so a nested call does not clear the
        // guard early and an exception cannot leave it stuck on.
        var previous = _syncingStdRadios;
        _syncingStdRadios = true;
        try
        {
            if (StdCurrentRadio != null && StdLegacyRadio != null)
            {
                var current = _viewModel.UseCurrentStandard;
                // Setting IsChecked raises the checked events, and the guard makes
                // OnStdRadioChanged ignore them.
                StdCurrentRadio.IsChecked = current;
                StdLegacyRadio.IsChecked = !current;
            }

            // 提示条：标准名 + 恒定限额
            var isCurrentStandard = _viewModel.UseCurrentStandard;
            if (StdStateText != null) StdStateText.Text = isCurrentStandard ? "现行标准" : "历史标准";
            if (StdLimitText != null) StdLimitText.Text = isCurrentStandard ? "18 万 / 1.8 万 / 2000" : "11 万 / 1 万 / 2000";

            // 状态 LED：现行=绿，历史=琥珀
            if (StdStateLed != null)
            {
                StdStateLed.Fill = isCurrentStandard
                    ? CfgOkBrushStatic
                    : CfgAmberBrushStatic;
            }

            // 展开/收起按钮文字
            if (StdToggleButton != null)
            {
                // The button label follows the panel's visibility, and a missing panel counts as
                // closed.
                bool open = StdOptionsPanel?.IsVisible ?? false;
                StdToggleButton.Content = open ? "收起" : "展开";
            }
        }
        finally
        {
            _syncingStdRadios = previous;
        }
    }

    private void OnToggleStdOptions(object? sender, RoutedEventArgs e)
    {
        if (StdOptionsPanel == null) return;
        bool open = !StdOptionsPanel.IsVisible;
        StdOptionsPanel.IsVisible = open;
        if (StdToggleButton != null)
            StdToggleButton.Content = open ? "收起" : "展开";
    }

    private void OnStdRadioChanged(object? sender, RoutedEventArgs e)
    {
        // Changes made by SyncStandardRadios are ignored so they do not write back to the view
        // model.
        if (_syncingStdRadios)
        {
            return;
        }
        // Both radios raise the event; only the one that becomes checked acts, otherwise the
        // unchecked one would flip the standard back.
        if (sender is not RadioButton checkedRadio || checkedRadio.IsChecked != true)
        {
            return;
        }

        // Any checked radio other than StdCurrentRadio means the legacy standard.
        var useCurrent = sender == StdCurrentRadio;
        _viewModel.UseCurrentStandard = useCurrent;
        // Resyncing updates the label texts and LED colour to match the new choice.
        SyncStandardRadios();

        _viewModel.SetStatus(
            _viewModel.UseCurrentStandard
                ? "当前案件已改用现行标准（死亡伤残 18 万 / 医疗 1.8 万 / 财产 2000）。"
                : "当前案件已改用旧标准（2020-09 前：死亡伤残 11 万 / 医疗 1 万 / 财产 2000）。");
    }

    /// <summary>
    /// 把机器码复制到剪贴板；拿不到剪贴板时提示手工抄录。
    /// </summary>
    private async void OnCopyMachineCode(object? sender, RoutedEventArgs e)
    {
        var code = LicenseService.Instance.Hardware.MachineCode;
        // The clipboard comes from the top level and may be null, in which case the user is asked
        // to copy the code by hand.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null)
        {
            await clipboard.SetTextAsync(code);
            // The status shows only the code's length, not the code itself.
            _viewModel.SetStatus($"机器码已复制到剪贴板（{code.Length} 位）。");
        }
        else
        {
            await MessageDialog.ShowAsync(this, "复制机器码", "当前环境拿不到剪贴板，请对照卡片手工抄录。");
        }
    }
}
