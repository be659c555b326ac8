/*
 * Renders a mediation-agreement document as a scrollable white sheet of styled paragraphs and,
 * when editing is on, lets each paragraph be clicked and edited in place. SetDocument or SetRows
 * rebuilds the whole sheet from row views; ReplaceRow swaps one paragraph, which works only
 * because _rowKeys and the sheet's children are kept index-aligned. BuildRow builds each paragraph
 * with BuildBlock, and in editable mode wraps it with hover and restore decoration and wires
 * click-to-edit through AttachEdit. The view never changes its own text: commits raise BlockEdited
 * and restore clicks raise ResetRequested, and the host is expected to answer with ReplaceRow or
 * SetRows.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using Documents = MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Controls;

/// <summary>
/// 「人民调解协议书」文档预览 —— 把真实的 docx（见
/// 《人民调解协议书_定稿.docx》）恢复出来，并把每一段的位置 / 字号 / 字体 / 字距 /
/// 对齐 / 段距全部对齐到原文件。<see cref="IsEditable"/> 为 true 时，点击任意
/// 段落变成可编辑的文本框（失去焦点或回车即提交），编辑会经 BlockEdited 上送。
/// </summary>
public sealed class AgreementPreviewView : UserControl
{
    /// <summary>
    /// The font list falls back in order, so the sheet still renders with a generic serif when the
    /// earlier families are not installed.
    /// </summary>
    private static readonly FontFamily PaperFont = new("SimSun, 宋体, Noto Serif CJK SC, Source Han Serif SC, serif");
    private static readonly IBrush HintForeground = new SolidColorBrush(Color.Parse("#9CA3AF"));
    private static readonly IBrush EditedAccent = new SolidColorBrush(Color.Parse("#F59E0B"));
    private static readonly IBrush RestoreForeground = new SolidColorBrush(Color.Parse("#B45309"));
    private static readonly IBrush RestoreHoverBackground = new SolidColorBrush(Color.Parse("#FEF3C7"));
    private static readonly IBrush PlainHoverBackground = new SolidColorBrush(Color.Parse("#F1F5F9"));
    private static readonly IBrush EditorBorder = new SolidColorBrush(Color.Parse("#2563EB"));
    private static readonly IBrush SelectionBackground = new SolidColorBrush(Color.Parse("#BFDBFE"));
    /// <summary>
    /// Editor that turns Enter into a commit and Escape into a cancel. Both keys are marked handled
    /// before the base runs, so even with AcceptsReturn set, Enter never inserts a line break.
    /// </summary>
    private sealed class BlockEditBox : TextBox
    {
        /// <summary>
        /// Returning the TextBox type makes this subclass pick up the stock TextBox theme instead
        /// of having no style.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(TextBox);
        public event Action? CommitRequested;
        public event Action? CancelRequested;
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CommitRequested?.Invoke();
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CancelRequested?.Invoke();
                return;
            }
            base.OnKeyDown(e);
        }
    }
    /// <summary>
    /// BodySize and BodyLineHeight are the defaults for every styled paragraph. The editor always
    /// uses BodySize, whatever size the paragraph it replaces was given.
    /// </summary>
    private const double BodySize = 15;
    private const double BodyLineHeight = 30;

    private readonly StackPanel _paper = new()
    {
        MaxWidth = 660,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Top,
    };

    /// <summary>
    /// Index i here is the key of child i in _paper. SetRows fills both together, and ReplaceRow
    /// depends on that alignment.
    /// </summary>
    private readonly List<string> _rowKeys = new();

    public event EventHandler<BlockEditedEventArgs>? BlockEdited;
    public event EventHandler<BlockResetEventArgs>? ResetRequested;
    public IReadOnlyList<string> RowKeys => _rowKeys;

    public AgreementPreviewView()
    {
        // With horizontal scrolling disabled, the sheet is held to the viewport width, so
        // paragraphs wrap instead of scrolling sideways.
        var scroller = new ScrollViewer
        {
            Background = new SolidColorBrush(Color.Parse("#E9ECF1")),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // The 46px left padding is the margin that edited rows pull their 26px restore rail into.
        var sheet = new Border
        {
            Background = Brushes.White,
            Margin = new Thickness(18, 14),
            Padding = new Thickness(46, 40, 46, 52),
            BoxShadow = BoxShadows.Parse("0 2 10 0 #16000000"),
            Child = _paper,
        };
        scroller.Content = sheet;
        Content = scroller;
    }

    /// <summary>设置是否可以点击编辑。</summary>
    public bool IsEditable { get; set; }

    /// <summary>
    /// The placeholder is drawn first, so a null document leaves it showing. Otherwise SetRows
    /// replaces it and, because editable is false, also turns editing off.
    /// </summary>
    public void SetDocument(Documents.PeopleMediationDocument? document)
    {
        SetEmptyState("尚未生成协议内容。", "完成计算并填写要素后，这里会按模板排出协议正文。");
        if (document is null)
        {
            return;
        }
        var rows = Documents.PeopleMediationEdits.BuildViews(document, null, out _);
        SetRows(rows, editable: false);
    }

    /// <summary>按一批已合并的行视图重建文档稿面。</summary>
    public void SetRows(IReadOnlyList<Documents.PeopleMediationBlockView> rows, bool editable)
    {
        // IsEditable is read by BuildRow and BuildBlock while the rows are built, so changing it
        // later has no effect until the rows are rebuilt.
        IsEditable = editable;
        _rowKeys.Clear();
        _paper.Children.Clear();
        if (rows.Count == 0)
        {
            SetEmptyState("尚未生成协议内容。", "完成计算并填写要素后，这里会按模板排出协议正文。");
            return;
        }
        foreach (var row in rows)
        {
            // Keys and children are appended in the same step to keep them index-aligned.
            _rowKeys.Add(row.Key);
            _paper.Children.Add(BuildRow(row));
        }
    }

    /// <summary>只换掉一行在稿面上的样子（编辑 / 恢复后用）。</summary>
    public bool ReplaceRow(Documents.PeopleMediationBlockView row)
    {
        // IndexOf finds the first matching key, so with duplicate keys only the first row is
        // replaced. The count check stops a stale key from indexing past the current children.
        var index = _rowKeys.IndexOf(row.Key);
        if (index < 0 || index >= _paper.Children.Count)
        {
            return false;
        }
        _paper.Children[index] = BuildRow(row);
        return true;
    }

    /// <summary>
    /// This clears the children but leaves _rowKeys as they are.
    /// </summary>
    public void SetEmptyState(string title, string hint)
    {
        _paper.Children.Clear();
        _paper.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#6B7280")),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 60, 0, 6),
        });
        _paper.Children.Add(new TextBlock
        {
            Text = hint,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Foreground = HintForeground,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
    }

    /// <summary>
    /// 一行稿面：只读时就是那段文字本身；可编辑时段落本身仍是一个 TextBlock ——
    /// 点一下变成可改的 TextBox（同一字号 / 字体 / 行距 / 段距，看起来就是
    /// 原文件能直接改）。被改过的段落左边另带一条琥珀色竖线 + 「↺」恢复钮。
    /// </summary>
    private Control BuildRow(Documents.PeopleMediationBlockView row)
    {
        // The edited bar and tooltip only appear in editable mode. A read-only sheet shows edited
        // rows exactly like untouched ones.
        var block = BuildBlock(row.Block, IsEditable);
        var edited = row.IsEdited && IsEditable;
        if (!IsEditable)
        {
            var viewPanel = new StackPanel { Spacing = 0 };
            viewPanel.Children.Add(block);
            return viewPanel;
        }
        // 带「可编辑」光标的那一块（段落文本框 / 编辑框）。
        var body = new Grid();
        body.Children.Add(block);
        AttachEdit(block, body, row);
        if (!edited)
        {
            // The -4 margin cancels the 4px padding, so the text stays in place while the hover
            // background extends 4px on each side.
            var plain = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(-4, 0, -4, 0),
                Child = body,
            };
            plain.PointerEntered += (_, _) => plain.Background = PlainHoverBackground;
            plain.PointerExited += (_, _) => plain.Background = Brushes.Transparent;
            return plain;
        }
        // 左侧装订痕：琥珀色竖线 + 「↺ 恢复」按钮。边注（redline）放在稿面 padding
        // 区（左边距 46px）里，不侵入中间的文字区。
        var rail = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*") };
        rail.Children.Add(BuildRestoreButton(row));
        var bar = new Border
        {
            Width = 2,
            Background = EditedAccent,
            CornerRadius = new CornerRadius(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, 2, 0, 2),
        };
        Grid.SetColumn(bar, 1);
        rail.Children.Add(bar);
        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("26,*") };
        // A -26 left margin shifts the 26px rail column out of the text column, so the body text
        // lines up with unedited rows.
        line.Margin = new Thickness(-26, 0, 0, 0);
        line.Children.Add(rail);
        Grid.SetColumn(body, 1);
        line.Children.Add(body);
        // The tooltip text depends on whether the block's source is Linked.
        ToolTip.SetTip(line, row.Block.Source == Documents.AgreementBlockSource.Linked
            ? "这一段已人工修改，不再随要素联动（改当事人 / 改金额 / 重算都不会覆盖它）。点左边 ↺ 可恢复自动生成。"
            : "这一段（模板文字）已人工修改。点左边 ↺ 可恢复。");
        return line;
    }

    private Button BuildRestoreButton(Documents.PeopleMediationBlockView row)
    {
        var restore = new Button
        {
            Content = "↺",
            FontSize = 12,
            Width = 16,
            Height = 16,
            MinHeight = 0,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = RestoreForeground,
            Opacity = 0.55,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(2, 4, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        ToolTip.SetTip(restore, "恢复为自动生成");
        restore.PointerEntered += (_, _) =>
        {
            restore.Opacity = 1;
            restore.Background = RestoreHoverBackground;
        };
        restore.PointerExited += (_, _) =>
        {
            restore.Opacity = 0.55;
            restore.Background = Brushes.Transparent;
        };
        // This only reports the row key. Clearing the edited state and rebuilding the row is left
        // to the ResetRequested handler.
        restore.Click += (_, _) => ResetRequested?.Invoke(this, new BlockResetEventArgs(row.Key));
        return restore;
    }

    private BlockEditBox BuildEditor(Documents.PeopleMediationBlockView row, TextBlock display)
    {
        // 编辑框的样子必须和它代替的那个 TextBlock **一模一样**（同字号 / 字体 /
        // 行距 / 加粗 / 列宽 / 对齐）—— 原文件里改字不会让行高 / 版面跳动。
        var editor = new BlockEditBox
        {
            Text = row.Block.Text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Background = Brushes.White,
            BorderBrush = EditorBorder,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 1),
            FontFamily = PaperFont,
            FontSize = BodySize,
            Foreground = new SolidColorBrush(Color.Parse("#111827")),
            LineHeight = display.LineHeight,
            TextAlignment = TextAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CaretBrush = EditorBorder,
        };
        // The display is still visible and laid out at this point, so its height keeps the editor
        // from being shorter than the paragraph. A height of 1 or less means no layout has
        // happened yet, and the minimum is skipped.
        var displayHeight = display.Bounds.Height;
        if (displayHeight > 1)
        {
            editor.MinHeight = displayHeight;
        }
        if (row.Block.Kind is
            Documents.AgreementBlockKind.Title or
            Documents.AgreementBlockKind.Heading)
        {
            editor.FontWeight = FontWeight.Bold;
        }
        return editor;
    }

    /// <summary>
    /// 点一下段落 → 就地换成可编辑的 TextBox（失焦 / 回车提交；Esc 还原）。
    /// </summary>
    private void AttachEdit(TextBlock display, Grid body, Documents.PeopleMediationBlockView row)
    {
        // Per-row closure state. While editor is non-null the paragraph is being edited. done
        // starts true so that Commit does nothing before the first click.
        BlockEditBox? editor = null;
        var done = true;
        void Commit(bool cancel)
        {
            // Commit can be reached from Enter, Escape and LostFocus. Setting done before removing
            // the editor makes any later call, such as the LostFocus that follows an Enter commit,
            // return without raising a second event.
            if (done || editor is null)
            {
                return;
            }
            done = true;
            // The text is read before the editor is detached and the reference cleared.
            var text = editor.Text ?? string.Empty;
            body.Children.Remove(editor);
            editor = null;
            // The display still shows the old text. Only the handler's ReplaceRow or SetRows makes
            // the new text appear.
            display.IsVisible = true;
            if (cancel)
            {
                return;
            }
            // The last argument tells the handler whether the block's source is Linked.
            BlockEdited?.Invoke(this, new BlockEditedEventArgs(
                row.Key,
                text,
                row.Block.Kind,
                row.Block.Source == Documents.AgreementBlockSource.Linked));
        }
        display.PointerPressed += (_, e) =>
        {
            // Marking the press handled stops it from reaching the enclosing hover border and
            // other parents.
            e.Handled = true;
            if (editor is not null)
            {
                return; // 已经在改这一段。
            }
            editor = BuildEditor(row, display);
            body.Children.Add(editor);
            // The display is hidden rather than removed, so it keeps its place in the Grid and
            // comes back unchanged on cancel.
            display.IsVisible = false;
            done = false;
            // These handlers are attached to a fresh editor on each click, and each editor is
            // dropped after its single commit, so handlers never pile up.
            editor.CommitRequested += () => Commit(false);
            editor.CancelRequested += () => Commit(true);
            editor.LostFocus += (_, _) => Commit(false);
            // Focus is deferred to Loaded priority so the newly added editor is in the tree before
            // it takes focus. The null check covers a commit that happens before the post runs.
            Dispatcher.UIThread.Post(() =>
            {
                if (editor is null)
                {
                    return;
                }
                editor.Focus();
                // 光标放到文本末尾、没有选区：TextBox 的默认全选（以及选中色里的
                // 平台皮肤青色）不该出现。
                var end = editor.Text?.Length ?? 0;
                editor.CaretIndex = end;
                editor.SelectionStart = end;
                editor.SelectionEnd = end;
            }, DispatcherPriority.Loaded);
        };
    }
    /// <summary>
    /// The editable flag only sets the I-beam cursor. The spacer returned below never gets one,
    /// although BuildRow still attaches the click editor to it.
    /// </summary>
    private static TextBlock BuildBlock(Documents.AgreementBlock block, bool editable)
    {
        // Only a Body with no text (a blank line) becomes a fixed 12px spacer; any other block
        // is styled below.
        if (block.Kind == Documents.AgreementBlockKind.Body && block.TrimmedText.Length == 0)
        {
            // 模板里那些空段：原文件里它们各自带着 12pt 段前距，拼起来就是
            // 标题与「甲方 / 住所」之间、尾部签字之间的那几页宽空——稿面同样留出。
            return new TextBlock
            {
                Height = 12,
                Text = string.Empty,
            };
        }
        var block0 = new TextBlock
        {
            FontFamily = PaperFont,
            FontSize = BodySize,
            LineHeight = BodyLineHeight,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Justify,
        };
        // 加粗的：标题与小节标题整段加粗。
        var bold = block.Kind is Documents.AgreementBlockKind.Title or Documents.AgreementBlockKind.Heading;
        // 带 Indent 的小节标题：在第一个 run 前补上对应个数的全角空格（U+3000）。
        var indentPad = block.Kind == Documents.AgreementBlockKind.Heading && block.Indent > 0
            ? new string('\u3000', block.Indent)
            : null;
        // This flag makes the indent go onto the first run only. Example: Indent 2 with runs "A"
        // and "B" produces two U+3000 characters followed by "A", then "B". A block that yields no
        // runs gets no padding.
        var padPending = true;

        foreach (var (text, inlineBold) in Documents.PeopleMediationDocument.ToInlineRuns(block))
        {
            var run = indentPad is not null && padPending
                ? indentPad + text : text;
            padPending = false;
            // Each run sets its own weight, so a Heading or Title is bold run by run as well as
            // through the TextBlock's FontWeight. In other kinds, only runs with inline bold are
            // bold.
            block0.Inlines!.Add(new Run
            {
                Text = run,
                FontWeight = inlineBold || bold ? FontWeight.Bold : FontWeight.Normal,
            });
        }

        // The switch overrides the Justify and body defaults per kind. Title and Number change
        // size and line height, while the rest keep BodySize and set only alignment and spacing.
        // Any kind not listed keeps Justify with a 2px bottom margin.
        switch (block.Kind)
        {
            case Documents.AgreementBlockKind.Title:
                block0.FontSize = 22;
                block0.LineHeight = 40;
                block0.FontWeight = FontWeight.Bold;
                block0.TextAlignment = TextAlignment.Center;
                block0.Margin = new Thickness(0, 0, 0, 8);
                break;
            case Documents.AgreementBlockKind.Number:
                block0.FontSize = 13.5;
                block0.LineHeight = 24;
                block0.TextAlignment = TextAlignment.Right;
                block0.Margin = new Thickness(0, 0, 0, 22);
                break;
            case Documents.AgreementBlockKind.Heading:
                block0.FontWeight = FontWeight.Bold;
                block0.TextAlignment = TextAlignment.Left;
                block0.Margin = new Thickness(0, 8, 0, 2);
                break;
            case Documents.AgreementBlockKind.Center:
                block0.TextAlignment = TextAlignment.Center;
                block0.Margin = new Thickness(0, 0, 0, 2);
                break;
            case Documents.AgreementBlockKind.Right:
                block0.TextAlignment = TextAlignment.Right;
                block0.Margin = new Thickness(0, 0, 0, 2);
                break;
            case Documents.AgreementBlockKind.Body:
                block0.TextAlignment = TextAlignment.Left;
                block0.Margin = new Thickness(0, 6, 0, 0);
                break;
            case Documents.AgreementBlockKind.Footer:
                block0.TextAlignment = TextAlignment.Right;
                block0.Margin = new Thickness(0, 20, 0, 0);
                break;
            default:
                block0.Margin = new Thickness(0, 0, 0, 2);
                break;
        }
        if (editable)
        {
            // 悬停即看出「可点编辑」。
            block0.Cursor = new Cursor(StandardCursorType.Ibeam);
        }
        return block0;
    }
}
