/*
 * Backs a dialog that edits the mediation document settings: title, number template and body
 * template, with a live preview beside them. Load reads the stored settings and template into the
 * editors and must run before the dialog is useful. Edits to the number template refresh the
 * number preview at once, and every edit restarts a shared debounce timer that re-renders the
 * whole sample page. Unit and PoliceUnit are never edited here; they are reread from the store and
 * carried into both the preview and the saved settings. Saving checks the inputs, writes the
 * settings and then the template, and closes with true; cancel paths close with false.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App;

/// <summary>
/// 人民调解文书设置：左侧是规则（抬头、编号模板、正文模板），右侧即时预览排版结果。
/// </summary>
public partial class MediationTemplateWindow : Window
{
    /// <summary>
    /// Single-shot debounce: each edit stops and restarts it, so the full-page render runs once,
    /// 260 ms after typing pauses.
    /// </summary>
    private readonly DispatcherTimer _previewDebounce;
    /// <summary>
    /// Template text as last loaded; OnTemplateChanged compares the editor against it with ordinal
    /// comparison to decide whether to show the unsaved notice.
    /// </summary>
    private string _baselineTemplate = string.Empty;

    public MediationTemplateWindow()
    {
        InitializeComponent(loadXaml: true);
        _previewDebounce = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(260) };
        _previewDebounce.Tick += (_, _) =>
        {
            // Stopped before rendering so one pause yields exactly one render rather than a
            // repeating one every 260 ms.
            _previewDebounce.Stop();
            UpdateTemplatePreview();
        };
    }

    /// <summary>模板预览只用于排版。</summary>
    private void UpdateTemplatePreview()
    {
        try
        {
            var settings = MIRARIO.Calc.App.Features.Documents.MediationStore.LoadSettings();
            // Blank title or number fields fall back to built-in defaults, so a half-cleared form
            // still previews.
            var draft = new MediationSettings(
                string.IsNullOrWhiteSpace(TitleBox.Text) ? "人民调解协议书" : TitleBox.Text.Trim(),
                string.IsNullOrWhiteSpace(NumberTemplateBox.Text) ? "xxx调字{date:yyyyMM}{auto:3-0}号" : NumberTemplateBox.Text.Trim(),
                settings.Unit,
                settings.PoliceUnit);

            var document = PeopleMediationAgreement.RenderSample(TemplateEditor.Text, draft);
            TemplatePreview.SetDocument(document);
            PreviewHint.Text = "样例案卷 · 与实际出文同源";
        }
        catch (System.Exception ex)
        {
            // Any render exception turns into an empty state showing its message rather than
            // escaping the event handler.
            TemplatePreview.SetEmptyState("模板无法渲染", ex.Message);
            PreviewHint.Text = "渲染失败";
        }
    }

    public void Load()
    {
        var settings = MIRARIO.Calc.App.Features.Documents.MediationStore.LoadSettings();

        TitleBox.Text = settings.Title;
        NumberTemplateBox.Text = settings.NumberTemplate;
        // Kept as the baseline so later edits can be recognised as unsaved.
        _baselineTemplate = MIRARIO.Calc.App.Features.Documents.MediationStore.LoadTemplate();
        TemplateEditor.Text = _baselineTemplate;
        TemplatePathText.Text = MIRARIO.Calc.App.Features.Documents.MediationStore.TemplatePath;

        // Each placeholder pair is shown as its first and second items joined by a space.
        PlaceholderList.ItemsSource = PeopleMediationAgreement.Placeholders
            .Select(p => p.Item1 + " " + p.Item2)
            .ToArray();

        UpdateNumberPreview();
        UpdateTemplatePreview();
        FooterText.Text = "修改只在点「保存设置」后生效。";
    }

    private void OnTemplateChanged(object? sender, TextChangedEventArgs e)
    {
        // The notice is only ever set here; typing back to the baseline does not clear it.
        if (!string.Equals(TemplateEditor.Text ?? string.Empty, _baselineTemplate, System.StringComparison.Ordinal))
        {
            FooterText.Text = "正文模板已修改，尚未保存。";
        }

        // 防抖：多段落协议书每键盘排版会卡顿，停手后再触发整页预览
        _previewDebounce.Stop();
        _previewDebounce.Start();
    }

    private void OnHeaderChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateNumberPreview();
        _previewDebounce.Stop();
        _previewDebounce.Start();
    }

    // ---- 轻量排版工具栏：给当前行/选中文字套 Markdown 标记 ----

    /// <summary>有选中文字就囿住选中；没有选中就囿住整行（排版场景里整行换格式最常见）。</summary>
    private void WrapSelection(string openTag, string closeTag)
    {
        var text = TemplateEditor.Text ?? string.Empty;
        // Min/Max order the ends of a selection made right to left, and the clamps keep Substring
        // in range.
        var selectionStart = System.Math.Min(TemplateEditor.SelectionStart, TemplateEditor.SelectionEnd);
        var selectionEnd = System.Math.Max(TemplateEditor.SelectionStart, TemplateEditor.SelectionEnd);
        var start = System.Math.Clamp(selectionStart, 0, text.Length);
        var length = System.Math.Clamp(selectionEnd - start, 0, text.Length - start);

        if (length == 0)
        {
            // 无选中：取光标所在整行
            var lineStart = text.LastIndexOf('\n', System.Math.Max(0, start - 1)) + 1;
            var lineEnd = text.IndexOf('\n', start);
            if (lineEnd < 0)
            {
                lineEnd = text.Length;
            }
            start = lineStart;
            length = lineEnd - lineStart;
        }

        // Trim drops surrounding whitespace, so full-width indentation on a wrapped line is
        // removed along with it.
        var original = text.Substring(start, length).Trim();
        var replacement = openTag + original + closeTag;
        TemplateEditor.Text = text.Substring(0, start) + replacement + text.Substring(start + length);
        // The caret lands right after the inserted closing tag, with no selection.
        TemplateEditor.SelectionStart = start + replacement.Length;
        TemplateEditor.SelectionEnd = TemplateEditor.SelectionStart;
        TemplateEditor.Focus();
    }

    private void OnInsertCenter(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => WrapSelection("[center]", "[/center]");

    private void OnInsertRight(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => WrapSelection("[right]", "[/right]");

    private void OnInsertHeading(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => WrapSelection("# ", string.Empty);

    private void OnInsertDivider(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var text = TemplateEditor.Text ?? string.Empty;
        var caret = System.Math.Clamp(TemplateEditor.SelectionStart, 0, text.Length);
        TemplateEditor.Text = text.Substring(0, caret) + "\n---\n" + text.Substring(caret);
        TemplateEditor.SelectionStart = caret + 6;
        TemplateEditor.SelectionEnd = TemplateEditor.SelectionStart;
        TemplateEditor.Focus();
    }

    private void UpdateNumberPreview()
    {
        // Returns early when either control field is still null.
        if (NumberPreview == null || NumberTemplateBox == null)
        {
            return;
        }

        var template = NumberTemplateBox.Text ?? string.Empty;
        try
        {
            // Blank text goes through as null instead of as whitespace, and today's date feeds the
            // sample number.
            NumberPreview.Text = PeopleMediationAgreement.ResolveNumber(
                string.IsNullOrWhiteSpace(template) ? null : template,
                System.DateTime.Today);
        }
        catch (System.Exception ex)
        {
            NumberPreview.Text = "模板无法解析：" + ex.Message;
        }
    }

    private void OnResetTemplate(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Loads the built-in body into the editor only; nothing is stored until OnSave.
        TemplateEditor.Text = "[tjsbt]\n[right][tjsbh][/right]\n\n# 当事人\n[dsrxx]\n\u3000\u3000纠纷事实：[jfss]\n\u3000\u3000调解前，我委已告知各方当事人有关人民调解的性质、原则、效力和参与调解的权利、义务。经过调解，各方自愿达成如下协议：\n\u3000\u3000# 一、损害赔偿项目与费用\n\u3000\u3000根据有关规定，并经各方核对与认可，此次事故的损害赔偿项目和费用如下：\n\u3000\u3000[pcxm]\n\u3000\u3000# 二、损害赔偿分担\n\u3000\u3000根据《中华人民共和国道路交通安全法》第七十六条等法律、法规之规定，对此次事故的损失进行如下分担：\n\u3000\u3000[ssfd]\n\u3000\u3000# 三、事故赔偿款的结算\n\u3000\u3000[zzsz]\n\u3000\u3000涉及交强险责任限额赔款的，肇事方当事人愿意先行垫付。赔偿款的实际交付见赔偿凭证。\n\u3000\u3000# 协议履行方式、时间、地点\n\u3000\u3000协议生效后，当场结清全部费用，并制作赔偿凭证。\n\u3000\u3000# 本协议具有法律约束力，当事人各方签字或捺印后即生效。本协议一式[sl]份，当事人、人民调解委员会各执一份。\n\u3000\u3000当事人或代理人（签字或捺印）：\n[qm]\n\n\u3000\u3000调解员：\n\n\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000（人民调解委员会印）\n[tjsj]\n";
        FooterText.Text = "已载入出厂正文模板；点「保存设置」才会覆盖现有模板。";
        UpdateTemplatePreview();
    }

    private void OnSave(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var title = (TitleBox.Text ?? string.Empty).Trim();
        var template = TemplateEditor.Text ?? string.Empty;
        // The title is checked after trimming, but the template only needs some non-whitespace; it
        // is saved untrimmed.
        if (title.Length == 0)
        {
            FooterText.Text = "文书标题不能为空。";
            return;
        }
        if (string.IsNullOrWhiteSpace(template))
        {
            FooterText.Text = "协议正文模板不能为空，可点「恢复初始正文」。";
            return;
        }

        try
        {
            // Unit and PoliceUnit are reread from the store so saving does not change them.
            var settings = MIRARIO.Calc.App.Features.Documents.MediationStore.LoadSettings();
            MIRARIO.Calc.App.Features.Documents.MediationStore.SaveSettings(new MediationSettings(
                title,
                (NumberTemplateBox.Text ?? string.Empty).Trim(),
                settings.Unit,
                settings.PoliceUnit));
            // Settings are written first; an exception from either write shows its message and
            // leaves the window open.
            MIRARIO.Calc.App.Features.Documents.MediationStore.SaveTemplate(template);
            // true tells the caller the changes were saved.
            Close(true);
        }
        catch (System.Exception ex)
        {
            FooterText.Text = "保存失败：" + ex.Message;
        }
    }

    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close(false);
    }

    private void OnTitleBarPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // Only a left-button press drags the borderless window.
            BeginMoveDrag(e);
        }
    }

    private void OnWindowKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape)
        {
            // Marked handled so Escape closes this dialog without reaching other handlers.
            e.Handled = true;
            Close(false);
        }
    }
}
