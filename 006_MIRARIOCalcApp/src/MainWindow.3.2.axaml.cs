/*
 * Event handlers for the main window of a traffic-accident compensation calculator. They cover
 * testing the print station, editing or resetting the results text template, switching the case
 * database, the case list's context-menu actions, editing parties and ratios, moving between list
 * cells with Enter, opening the mediation document and results windows, syncing the
 * compensation-standard radios, and copying the machine code. All handlers share `_viewModel`.
 * `_resultsWindow` is the one non-modal results window, which is reused while it is visible.
 * `_syncingStdRadios` guards the standard radios against re-entry. Actions that produce output
 * check the license first, then validate, and only then open the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.ViewModels;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tests the station only after a URL exists. If none is set, it opens the settings dialog
    /// first and continues only when that dialog reports Saved; otherwise it returns without
    /// changing the state line.
    /// </summary>
    private async void OnTestPrintStation(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_settings.PrintStationUrl))
        {
            var setup = new PrintStationSettingsWindow(_settings);
            await setup.ShowDialog(this);
            // The summary is refreshed even when the dialog was cancelled, so it always reflects
            // the current settings.
            RefreshPrintStationSummary();

            // 没填完整就关掉设置窗 —— 直接放行去测连接只会冒一条没头没尾的「缺 X」。
            if (!setup.Saved)
            {
                return;
            }
        }

        // This progress text is shown before the awaited request, and it is the one call that
        // passes no brush.
        SetPrintStationState("正在连接…");
        try
        {
            // A service is created for each test and disposed when the try block ends, whether the
            // call succeeds or throws.
            using var service = Services.Print.StationPrintService.Create(_settings);
            var caps = await service.GetCapabilitiesAsync();

            // Each printer becomes its name, plus a not-ready suffix when Ready is false, joined
            // with the enumeration comma; printers A (ready) and B (not ready) give "A、B（未就绪）".
            var printers = caps.Printers.Count == 0
                ? "没有可用打印机"
                : string.Join("、", caps.Printers.Select(p => p.Name + (p.Ready ? string.Empty : "（未就绪）")));
            // Each template renders as id@version, so id "receipt" with version 3 becomes
            // "receipt@3".
            var templates = caps.Templates.Count == 0
                ? "没有模板"
                : string.Join("、", caps.Templates.Select(t => t.TemplateId + "@" + t.Version));

            SetPrintStationState(
                $"连接成功：{caps.StationId} · v{caps.Version}\n"
                + $"打印机：{printers}\n"
                + $"模板：{templates}",
                PrintOkBrush);
        }
        catch (Printing.PrintStationException ex)
        {
            // Station errors carry their own code, which is shown in brackets. Any other exception
            // falls through to the general catch, which shows only the message.
            SetPrintStationState($"连接失败：[{ex.Code}] {ex.Message}", PrintErrorBrush);
        }
        catch (Exception ex)
        {
            SetPrintStationState($"连接失败：{ex.Message}", PrintErrorBrush);
        }
    }

    // 打印站设置进了导航；样式头命令条上那颗齿轮改为跳到该页。
    public void ShowPrintStationSettingsPage()
    {
        if (NavTabs is not null)
        {
            // The index must follow the navigation tab order; reordering the tabs means changing
            // this number too.
            NavTabs.SelectedIndex = 4; // 打印站设置
        }

        RefreshPrintStationSummary();
        // The neutral prompt overwrites any earlier success or failure text left by a connection
        // test.
        SetPrintStationState("请在此完成打印站设置。", PrintNeutralBrush);
    }

    private async void OnEditResultsTemplate(object? sender, RoutedEventArgs e)
    {
        // The editor is preloaded with the current template. A false dialog result, such as a
        // cancel, leaves the template untouched.
        var dialog = new ResultsTemplateWindow();
        dialog.Load(_viewModel.ResultsTemplateText);
        var ok = await dialog.ShowDialog<bool>(this);
        if (!ok)
        {
            _viewModel.SetStatus("结果正文模板未修改。");
            return;
        }

        // The view model applies the text before the results window reloads, so the window reads
        // the new template. The null-conditional call covers the case where OnShowResults has not
        // opened a window yet.
        _viewModel.ApplyResultsTemplate(dialog.TemplateText);
        _resultsWindow?.ReloadTemplate();
        _viewModel.SetStatus("结果正文模板已保存。");
    }

    private async void OnResetResultsTemplate(object? sender, RoutedEventArgs e)
    {
        // Reset does not apply the default directly. It opens the same editor preloaded with the
        // default text, so the user can still cancel and keep the current template. The default
        // contains the four placeholders [jbxx], [pcxm], [ssfd] and [zzsz], fixed notes, and a
        // region block of instructions.
        var dialog = new ResultsTemplateWindow();
        dialog.Load(
            "# 交通事故损害赔偿计算结果\n\n"
            + "## 一、当事人基本信息\n[jbxx]\n\n"
            + "## 二、损害赔偿项目及费用\n[pcxm]\n\n"
            + "## 三、各方损失分担情况\n[ssfd]\n\n"
            + "## 四、各方最终收支情况\n[zzsz]\n\n"
            + "## 五、相关提示、说明\n"
            + "交强险的赔偿义务人为各被保险车辆的保险人，但被保险人或投保人在征得保险人同意之后可以先予以赔偿，事后向保险人索赔；机动车未参加第三者责任强制保险的，原则上应由机动车所有人或者管理人在相当于相应的强制保险责任限额范围内予以赔偿；本软件的算法是基于严格的权利义务关系，在实际操作中，如果满足交强险无责代赔、互碰自赔等前提条件，可考虑选择更加简便的结算方式。\n"
            + "免责声明：由于交通事故形态的多样性，并非每一起交通事故的赔偿都适合用本软件进行计算，在用软件进行计算之前，请确定各方的互赔关系是否存在。本着科学、严谨的态度，建议各位对本软件的计算结果只作参考。\n"
            + "--region-------------------说明--------------------------\n\n"
            + "    1.请不要修改方括号里的内容；\n"
            + "    2.标题行用「## 」开头，**这样写**是加粗；\n"
            + "    3.四段数据分别由 [jbxx] 当事人基本信息、[pcxm] 赔偿项目、[ssfd] 损失分担、[zzsz] 最终收支 生成，删掉某个占位符就不输出那段；\n"
            + "    4.想加自己的固定段落，直接写在两行占位符之间即可；\n"
            + "    5.本行及以下内容（region 之后）只是说明，不会出现在结果里；\n"
            + "    6.改乱了可以点「恢复初始模板」。\n"
            + "--endregion----------------说明--------------------------\n");
        var ok = await dialog.ShowDialog<bool>(this);
        if (!ok)
        {
            // Cancelling a reset returns silently, unlike OnEditResultsTemplate, which reports
            // that nothing changed.
            return;
        }

        _viewModel.ApplyResultsTemplate(dialog.TemplateText);
        _resultsWindow?.ReloadTemplate();
        _viewModel.SetStatus("已恢复初始结果正文模板。");
    }

    private async void OnOpenDatabase(object? sender, RoutedEventArgs e)
    {
        IStorageProvider storageProvider = StorageProvider;
        // The picker allows one file and lists the *.db filter ahead of all files.
        IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "更换案件数据库",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("SQLite 数据库") { Patterns = ["*.db"] },
                FilePickerFileTypes.All
            ]
        });
        // An empty list means the picker was dismissed.
        if (files.Count == 0)
        {
            return;
        }

        var path = files[0].Path.LocalPath;
        // LocalPath turns the file URI into an OS path. The comparison ignores case, so picking
        // the current database again, even in different casing, changes nothing and leaves
        // `_databaseChosenByUser` as it was.
        if (string.Equals(path, _viewModel.DatabasePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _viewModel.OpenDatabase(path);
        // The flag is set only after OpenDatabase returns, so it is not set if that call throws.
        _databaseChosenByUser = true;
        _viewModel.SetStatus($"已切换到数据库：{path}");
    }

    private void OnClearSearch(object? sender, RoutedEventArgs e)
    {
        // The discards only mark the parameters as unused.
        _ = sender;
        _ = e;
        _viewModel.ClearSearch();
        // The search box gets focus back so the user can type a new query straight away.
        SearchBox?.Focus();
    }

    private void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        _ = sender;
        // Only Escape clears the search. Other keys pass through unhandled, while Escape is marked
        // handled so it stops here.
        if (e.Key != Key.Escape)
        {
            return;
        }

        _viewModel.ClearSearch();
        e.Handled = true;
    }

    private async void OnCaseShowResult(object? sender, RoutedEventArgs e)
    {
        _ = e;

        // Case-menu handlers identify the case through the MenuItem's Tag being a CaseSummary; any
        // other sender is ignored.
        if (sender is not MenuItem { Tag: CaseSummary summary })
        {
            return;
        }

        var saved = CaseEditorViewModel.LoadSavedResult(summary.CaseId);
        // A null result means this case has never saved a calculation, and the message points the
        // user to running a simple calculation first.
        if (saved is null)
        {
            await MessageDialog.ShowAsync(
                this,
                "计算结果",
                "案件 " + summary.CaseId + " 还没有保存过计算结果。\n\n"
                + "请先在当事人模块完成一次「简单计算」，之后这里会直接显示那次保存的结果。");
            return;
        }

        var window = new SavedResultWindow();
        window.Initialize(saved, summary.PartyNamesText);
        await window.ShowDialog(this);
    }

    private async void OnCaseShowMediation(object? sender, RoutedEventArgs e)
    {
        _ = e;
        if (sender is not MenuItem { Tag: CaseSummary summary })
        {
            return;
        }

        var path = CaseEditorViewModel.GetSavedMediationPath(summary.CaseId);
        // A null path means no mediation agreement was generated for the case.
        if (path is null)
        {
            await MessageDialog.ShowAsync(
                this,
                "人民调解",
                "案件 " + summary.CaseId + " 还没有生成过人民调解协议书。\n\n"
                + "可在当事人模块用「计算或制作文书 → 人民调解协议」生成后再回来查看。");
            return;
        }

        // Any exception while building or showing the window is reported in a dialog, and the
        // status line is then left unchanged.
        try
        {
            var window = new SavedMediationWindow();
            window.Initialize(
                summary.CaseId,
                summary.PartyNamesText,
                path,
                _viewModel.LoadRecordSnapshot(summary.CaseId));
            await window.ShowDialog(this);
            _viewModel.SetStatus("已打开人民调解协议书：" + path);
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync(this, "人民调解", "打开协议书失败：" + ex.Message);
        }
    }

    private async void OnCaseDelete(object? sender, RoutedEventArgs e)
    {
        _ = e;
        if (sender is not MenuItem { Tag: CaseSummary summary })
        {
            return;
        }

        // An exact ordinal match with the case being edited adds the notice that the editor will
        // fall back to a new draft.
        var editingThis = string.Equals(_viewModel.CurrentCaseId, summary.CaseId, StringComparison.Ordinal);

        var ok = await MessageDialog.ConfirmAsync(
            this,
            "删除记录",
            $"确定删除案件 {summary.CaseId}（{summary.PartyNamesText}）吗？\n\n"
            + "· 该案件的当事人、分项金额、工作量统计记录会一并删除；\n"
            + "· 计算结果快照与备忘便笺会一并删除；\n"
            + "· 已生成的协议书 / 赔偿清单文件保留在磁盘上（如需清理请自行删除）。\n\n"
            + (editingThis ? "这是当事人模块正在操作的案件，删除后将回到新建草稿。\n\n" : string.Empty)
            + "删除后不可恢复，是否继续？",
            confirmText: "删除",
            cancelText: "取消");
        if (!ok)
        {
            _viewModel.SetStatus("已取消删除。");
            return;
        }

        // DeleteCase returns its message through out on both success and failure. Case identity is
        // refreshed only on success, but the message is always shown.
        if (_viewModel.DeleteCase(summary.CaseId, out var message))
        {
            _viewModel.RefreshCaseIdentity();
        }

        await MessageDialog.ShowAsync(this, "删除记录", message);
    }

    private async void OnCaseRecalculate(object? sender, RoutedEventArgs e)
    {
        _ = e;
        if (sender is not MenuItem { Tag: CaseSummary summary })
        {
            return;
        }

        // Confirmation is needed only when the editor holds a different case, because activating
        // this one overwrites the unsaved inputs.
        if (_viewModel.IsEditingAnotherCase(summary.CaseId))
        {
            var confirm = await MessageDialog.ConfirmAsync(
                this,
                "更新核算",
                $"当事人模块正在操作：{_viewModel.CaseIdDisplay}（{_viewModel.PartyNamesHint}）。\n\n"
                + $"继续将切换到案件 {summary.CaseId}，当前录入的核算数据会被该案件的数据覆盖。\n"
                + "（已保存到数据库的内容不会被删除。）\n\n是否覆盖当前核算数据？",
                confirmText: "是，覆盖",
                cancelText: "否");
            if (!confirm)
            {
                _viewModel.SetStatus("已取消：仍停留在当前案件。");
                return;
            }
        }

        // If activation fails, the selected tab stays where it is.
        if (!_viewModel.ActivateCase(summary.CaseId))
        {
            return;
        }

        if (NavTabs is not null)
        {
            NavTabs.SelectedIndex = 1; // 当事人
        }
    }

    private void OnNewCase(object? sender, RoutedEventArgs e)
    {
        _ = sender;
        _ = e;
        _viewModel.StartNewCase();
        if (NavTabs is not null)
        {
            // This is the same party tab index that OnCaseRecalculate uses.
            NavTabs.SelectedIndex = 1;
        }
    }

    private async void OnAddParty(object? sender, RoutedEventArgs e)
    {
        // AddParty and RemoveParty return false when they refuse, leaving the reason in
        // StatusText, which is then shown as a dialog.
        if (!_viewModel.AddParty())
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算系统", _viewModel.StatusText);
        }
    }

    private async void OnRemoveParty(object? sender, RoutedEventArgs e)
    {
        var row = _viewModel.SelectedParty;
        // With no selected row there is nothing to remove, so the handler returns without a
        // message.
        if (row is null)
        {
            return;
        }

        if (!_viewModel.RemoveParty(row))
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算系统", _viewModel.StatusText);
        }
    }

    private void OnApplyRatio(object? sender, RoutedEventArgs e)
    {
        _ = e;
        // The Button's Tag is a string parsed to an int, and a non-numeric tag is ignored. The
        // pointer variant below needs the Tag to already be an int.
        if (sender is Button { Tag: string tag } && int.TryParse(tag, out var value))
        {
            _viewModel.ApplyRatioPreset(value);
        }
    }

    private void OnApplyRatioPreset(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { Tag: int value })
        {
            _viewModel.ApplyRatioPreset(value);
            e.Handled = true;
        }
    }

    private void OnAnonymousName(object? sender, PointerPressedEventArgs e)
    {
        // The row comes from the control's DataContext. Marking the press handled stops it from
        // bubbling further.
        if (sender is Control { DataContext: PartyRow row })
        {
            row.ApplyAnonymousName();
            e.Handled = true;
        }
    }

    private void OnCellKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox editor)
        {
            return;
        }

        // The containing ListBoxItem and ListBox are found through logical ancestors, and the row
        // index comes from the container.
        var item = editor.FindLogicalAncestorOfType<ListBoxItem>();
        var list = editor.FindLogicalAncestorOfType<ListBox>();
        if (item is null || list is null)
        {
            return;
        }

        var index = list.IndexFromContainer(item);
        // An unknown container (-1) or the last row stops the handler. With 3 rows, Enter at index
        // 1 moves to index 2, while Enter at index 2 does nothing.
        if (index < 0 || index >= list.ItemCount - 1)
        {
            return;
        }

        if (list.ContainerFromIndex(index + 1) is not Control nextRow)
        {
            return;
        }

        // .Cell 名字格与金额格都能下钻；责任比例（.CellNarrow）回车保持原状。
        var targetClass = editor.Classes.Contains("cellAmount") ? "cellAmount" : "cell";
        // The first matching TextBox in visual order is taken, so a row with several boxes of that
        // class always lands on the first one.
        var next = nextRow.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(tb => tb.Classes.Contains(targetClass));
        if (next is null)
        {
            return;
        }

        next.Focus();
        // Selecting all lets typing replace the old value, and marking the event handled keeps
        // Enter from going further up the route.
        next.SelectAll();
        e.Handled = true;
    }

    private async void OnOpenPeopleMediation(object? sender, RoutedEventArgs e)
    {
        _ = sender;
        _ = e;
        // The checks run in order: document license, at least one party, then calculation
        // validation. Each failure shows its reason and stops before the window opens.
        if (!MIRARIO.Calc.App.Licensing.LicenseGuard.Ensure(
                MIRARIO.Calc.App.Licensing.LicenseCapability.GenerateDocument,
                out var denial))
        {
            await MessageDialog.ShowAsync(this, "人民调解协议书", denial);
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
                "暂不能制作人民调解协议书：\n\n" + _viewModel.StatusText
                + "\n\n请先补全该项并点「简单计算」通过后，再制作协议书。");
            return;
        }

        var window = new PeopleMediationWindow();
        window.Initialize(_viewModel);
        await window.ShowDialog(this);
    }

    private async void OnShowResults(object? sender, RoutedEventArgs e)
    {
        _ = sender;
        _ = e;
        // Order matters here. The license and validation checks come first, and
        // EnsureCasePersisted must succeed before RecalculateAsync runs, so the case is saved
        // before the calculation is recorded.
        if (!LicenseGuard.Ensure(LicenseCapability.Calculate, out var reason))
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算系统", reason);
            return;
        }

        if (!_viewModel.ValidateBeforeCalculate())
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算系统", _viewModel.StatusText);
            return;
        }

        if (!_viewModel.EnsureCasePersisted())
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算系统", _viewModel.StatusText);
            return;
        }

        var recalculated = await _viewModel.RecalculateAsync();
        // The simple calculation is recorded only when recalculation reports success.
        if (recalculated)
        {
            _viewModel.RecordSimpleCalculation();
        }

        // A window that is hidden or closed fails IsVisible, so a new non-modal window replaces
        // it. A visible window reloads only after a successful recalculation and is then brought
        // to the front.
        if (_resultsWindow is { IsVisible: true })
        {
            if (recalculated)
            {
                _resultsWindow.ReloadAfterCalculate();
            }

            _resultsWindow.Activate();
            return;
        }

        // The new window shares the main view model as its DataContext and is owned by this
        // window.
        _resultsWindow = new ResultsWindow { DataContext = _viewModel };
        _resultsWindow.Show(this);
    }

    private void SyncStandardRadios()
    {
        // The flag is set while IsChecked is written, so OnStdRadioChanged ignores the change
        // events this causes. The finally block restores the previous value, not false, so a
        // nested call cannot clear the guard early.
        var wasSyncing = _syncingStdRadios;
        _syncingStdRadios = true;
        try
        {
            if (StdCurrentRadio is not null && StdLegacyRadio is not null)
            {
                var current = _viewModel.UseCurrentStandard;
                StdCurrentRadio.IsChecked = current;
                StdLegacyRadio.IsChecked = !current;
            }

            var isCurrent = _viewModel.UseCurrentStandard;
            if (StdStateText is not null)
            {
                StdStateText.Text = isCurrent ? "现行标准" : "历史标准";
            }

            if (StdLimitText is not null)
            {
                // These limit figures must stay in step with the status messages in
                // OnStdRadioChanged.
                StdLimitText.Text = isCurrent ? "18 万 / 1.8 万 / 2000" : "11 万 / 1 万 / 2000";
            }

            if (StdStateLed is not null)
            {
                StdStateLed.Fill = isCurrent ? CfgOkBrushStatic : CfgAmberBrushStatic;
            }

            if (StdToggleButton is not null)
            {
                // The button label is worked out from the panel's visibility, the same rule
                // OnToggleStdOptions uses.
                StdToggleButton.Content = StdOptionsPanel?.IsVisible == true ? "收起" : "展开";
            }
        }
        finally
        {
            _syncingStdRadios = wasSyncing;
        }
    }

    private void OnToggleStdOptions(object? sender, RoutedEventArgs e)
    {
        _ = sender;
        _ = e;
        if (StdOptionsPanel is null)
        {
            return;
        }

        // The new visibility is the opposite of the current one, and the button label follows it.
        var opening = !StdOptionsPanel.IsVisible;
        StdOptionsPanel.IsVisible = opening;
        if (StdToggleButton is not null)
        {
            StdToggleButton.Content = opening ? "收起" : "展开";
        }
    }

    private void OnStdRadioChanged(object? sender, RoutedEventArgs e)
    {
        _ = e;
        if (_syncingStdRadios)
        {
            return;
        }

        // Only the radio that becomes checked acts; the uncheck event from the other radio is
        // ignored. The current standard is chosen only when the sender is StdCurrentRadio.
        if (sender is not RadioButton { IsChecked: true })
        {
            return;
        }

        _viewModel.UseCurrentStandard = sender == StdCurrentRadio;
        // Resyncing updates the state text, limits and LED. The guard flag keeps the radio writes
        // inside it from calling back into this handler.
        SyncStandardRadios();
        _viewModel.SetStatus(_viewModel.UseCurrentStandard
            ? "当前案件已改用现行标准（死亡伤残 18 万 / 医疗 1.8 万 / 财产 2000）。"
            : "当前案件已改用旧标准（2020-09 前：死亡伤残 11 万 / 医疗 1 万 / 财产 2000）。");
    }

    private async void OnCopyMachineCode(object? sender, RoutedEventArgs e)
    {
        _ = sender;
        _ = e;
        var code = LicenseService.Instance.Hardware.MachineCode;
        // The clipboard comes from the top level and may be null. In that case the user is told to
        // copy the code by hand, and the status line shows the code length only after a successful
        // copy.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(code);
            _viewModel.SetStatus($"机器码已复制到剪贴板（{code.Length} 位）。");
        }
        else
        {
            await MessageDialog.ShowAsync(this, "复制机器码", "当前环境拿不到剪贴板，请对照卡片手工抄录。");
        }
    }
}
