using System;
using System.Collections.Generic;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.Core;
using MIRARIO.Calc.Core.Formula;

namespace MIRARIO.Calc.App.Controls;

/// <summary>
/// Inline calculator: expression is kept as a string and evaluated on '='.
/// The two most recent steps (expression and result) are shown directly
/// under the display so the user sees each step without hunting for it.
/// Calculation records accumulate and are handed to the host to print as one sheet.
/// </summary>
public partial class CalculatorView : UserControl
{
    private static readonly IBrush HintBrush = new SolidColorBrush(Color.Parse("#808080"));
    private static readonly IBrush WarnBrush = new SolidColorBrush(Color.Parse("#B45309"));

    private readonly StringBuilder _expression = new();
    private readonly List<string> _history = new();
    private readonly List<CalculatorSlipLine> _records = new();
    private bool _evaluated;

    public CalculatorView()
    {
        InitializeComponent();
        SetDisplayText("0");
        HistoryText.Text = string.Empty;
        UpdateHistoryHint();
    }

    public decimal? LastResult { get; private set; }

    /// <summary>Every evaluated calculation recorded since the last clear.</summary>
    public IReadOnlyList<CalculatorSlipLine> PrintRecords => _records;

    public event EventHandler<decimal>? ValueCommitted;
    public event EventHandler<string>? KeyPressed;

    /// <summary>
    /// Raised after a key changes the expression (carrying the expression string)
    /// and after '=' (carrying the result in invariant culture).
    /// </summary>
    public event EventHandler<string>? ValueChanged;

    /// <summary>
    /// Raised after pressing '=', carrying the committed result (already rounded).
    /// Useful when the host wants to write the value back on a specific row itself
    /// rather than overwriting what is currently focused.
    /// </summary>
    public event EventHandler<decimal>? FillRequested;

    /// <summary>
    /// Raised by the 核对 key with every record accumulated since the last clear.
    /// The view itself has no printer reference; the host owns printing.
    /// </summary>
    public event EventHandler<IReadOnlyList<CalculatorSlipLine>>? PrintRequested;

    /// <summary>
    /// Empty the accumulated calculation records (and their history display).
    /// </summary>
    public void ClearRecords()
    {
        // History is only filled alongside records, so it is already empty here too.
        if (_records.Count == 0)
        {
            return;
        }

        _records.Clear();
        _history.Clear();
        UpdateHistoryHint();
    }

    // Resets only the display and expression; the accumulated records survive
    // until ClearRecords empties them.
    public void ClearDisplay()
    {
        if (_expression.Length == 0 && LastResult is null)
        {
            return;
        }

        // Unlike the clear key, this raises no ValueChanged and leaves the hint line as it is.
        _expression.Clear();
        LastResult = null;
        _evaluated = false;
        SetDisplayText("0");
    }

    /// <summary>
    /// Set the display text and keep it scrolled to its right end. Formulas are
    /// single-line and can exceed the box, so new input must scroll in rather than
    /// clip. Deferred so it runs after Avalonia has re-measured the new text.
    /// </summary>
    private void SetDisplayText(string text)
    {
        Display.Text = text;
        // Background priority runs after layout, so Extent already reflects the new text width.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var maxOffset = DisplayScroll.Extent.Width - DisplayScroll.Viewport.Width;
            // Zero or negative when the text fits, and then there is nothing to scroll.
            if (maxOffset > 0)
            {
                DisplayScroll.Offset = new Avalonia.Vector(maxOffset, 0);
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void OnKey(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string key })
        {
            return;
        }

        // Raised before handling, so the host also sees keys that are then refused.
        KeyPressed?.Invoke(this, key);

        switch (key)
        {
            case "clear":
                _expression.Clear();
                LastResult = null;
                _evaluated = false;
                SetDisplayText("0");
                UpdateHistoryHint();
                // Tell the host the value is gone.
                ValueChanged?.Invoke(this, string.Empty);
                break;
            case "back":
                if (_expression.Length > 0)
                {
                    _expression.Length -= 1;
                }
                // Even an empty-expression backspace counts as an edit and blocks printing until
                // '='.
                _evaluated = false;
                SetDisplayText(_expression.Length == 0 ? "0" : _expression.ToString());
                UpdateHistoryHint();
                ValueChanged?.Invoke(this, _expression.ToString());
                break;
            case "negate":
                if (_expression.Length == 0)
                {
                    // Nothing to negate — say why the key did nothing instead of silently ignoring it.
                    ShowHint("还没有算式可以取反，请先输入数字。", warn: true);
                    break;
                }
                Negate();
                _evaluated = false;
                UpdateHistoryHint();
                ValueChanged?.Invoke(this, _expression.ToString());
                break;
            case "equals":
                // ValueCommitted and ValueChanged have already fired inside Evaluate before
                // FillRequested. Nothing is raised when evaluation fails.
                if (Evaluate() && LastResult is { } fillValue)
                {
                    FillRequested?.Invoke(this, fillValue);
                }
                break;
            case "print":
                RequestPrint();
                break;
            default:
                // A digit right after '=' starts a new calculation instead of extending the result.
                if (_evaluated && key.Length > 0 && char.IsDigit(key[0]))
                {
                    _expression.Clear();
                }
                if (TryAppend(key))
                {
                    _evaluated = false;
                    SetDisplayText(_expression.ToString());
                    ValueChanged?.Invoke(this, _expression.ToString());
                }
                break;
        }
    }

    /// <summary>
    /// Append a formula token after gentle guard-rails. Most bad sequences are
    /// refused outright; one expected habit is auto-completed:
    ///   - '.' at the start, after an operator or '(' writes "0." — typing ".5" means 0.5.
    /// Everything else just gets a short reason instead of a silently dead key.
    /// </summary>
    private bool TryAppend(string key)
    {
        var refusal = ValidateAppend(key, out var insert);
        if (refusal is not null)
        {
            ShowHint(refusal, warn: true);
            return false;
        }

        _expression.Append(insert);
        UpdateHistoryHint();
        return true;
    }

    private string? ValidateAppend(string key, out string insert)
    {
        insert = key;
        var current = _expression.ToString();
        // At the limit every key is refused, including operators, until '=' or clear.
        if (current.Length >= AmountExpression.MaxLength)
        {
            return $"算式已到 {AmountExpression.MaxLength} 字符上限，请先按「=」或「清除」。";
        }

        // '\0' stands for empty input and matches no digit, operator or parenthesis test below.
        // This lets '(' and digits start a formula.
        var last = current.Length > 0 ? current[^1] : '\0';
        switch (key)
        {
            case "+" or "*" or "/":
                if (current.Length == 0)
                {
                    return $"算式还不能以「{key}」开头，请先输入数字。";
                }
                if (IsOperator(last))
                {
                    return $"不能连续输入运算符（前一个还是「{last}」），请先输入数字。";
                }
                if (last == '(')
                {
                    return $"左括号里要先输入数字，不能直接跟「{key}」。";
                }
                return null;

            case "-":
                // A leading or '(' '-' is a sign; only doubling up on a binary
                // operator is rejected.
                if (current.Length == 0 || last == '(')
                {
                    return null;
                }
                if (IsOperator(last))
                {
                    return $"不能连续输入运算符（前一个还是「{last}」），请先输入数字。";
                }
                return null;

            case "(":
                // 2(3) implies multiplication — keep the formula explicit instead.
                if (char.IsDigit(last) || last == ')' || last == '.')
                {
                    return "数字或右括号后面不能直接跟左括号，请先按运算符。";
                }
                return null;

            case ")":
                if (current.Length == 0)
                {
                    return "还没有算式，不能先输右括号。";
                }
                // ')' is allowed only while some '(' is still unmatched. "(1)" has one of each, so
                // another ')' is refused.
                if (Count(current, '(') <= Count(current, ')'))
                {
                    return "没有可配对的左括号，不能输入右括号。";
                }
                if (last == '(' || IsOperator(last))
                {
                    return "右括号前面要先有数字。";
                }
                return null;

            case ".":
                // Refused operators never reach here, so writing "0." keeps every number starting
                // with a digit.
                if (current.Length == 0 || last == '(' || IsOperator(last))
                {
                    insert = "0."; // .5 → 0.5, the everyday shorthand
                    return null;
                }
                if (last == ')')
                {
                    return "右括号后面不能直接跟小数点，请先按运算符。";
                }
                // Only the number being typed matters: in "1.5+2" the tail is "2", so its point is
                // allowed.
                if (TailNumber(current).Contains('.'))
                {
                    return "同一个数字里只能有一个小数点。";
                }
                return null;

            default: // digits
                if (last == ')')
                {
                    return "右括号后面不能直接跟数字，请先按运算符。";
                }
                return null;
        }
    }

    private static bool IsOperator(char c) =>
        c is '+' or '-' or '*' or '/';

    private static int Count(string text, char c)
    {
        var n = 0;
        foreach (var ch in text)
        {
            if (ch == c)
            {
                n++;
            }
        }
        return n;
    }

    /// <summary>The digits/point of the number currently being typed — trailing run.</summary>
    private static string TailNumber(string text)
    {
        // Walks back over digits and points. "3*(1.25" yields "1.25", and "3*(" yields "".
        var i = text.Length - 1;
        while (i >= 0 && (char.IsDigit(text[i]) || text[i] == '.'))
        {
            i--;
        }
        return text[(i + 1)..];
    }

    private async void RequestPrint()
    {
        // Every editing key clears _evaluated, so after any edit, printing needs another '=' even
        // when records exist.
        if (!_evaluated)
        {
            ShowHint("请先按「=」算出结果，再点「核对」生成便笺。", warn: true);
            if (TopLevel.GetTopLevel(this) is Window owner)
            {
                await MessageDialog.ShowAsync(owner, "数据校对便笺", "请先按「=」算出结果，再点「核对」生成便笺。");
            }
            return;
        }

        if (_records.Count == 0)
        {
            ShowHint("还没有计算记录，请先按「=」计算。", warn: true);
            if (TopLevel.GetTopLevel(this) is Window owner)
            {
                await MessageDialog.ShowAsync(owner, "数据校对便笺", "还没有计算记录，请先按「=」计算。");
            }
            return;
        }

        // ToArray hands the host a snapshot, so a later ClearRecords does not change the list
        // being printed.
        PrintRequested?.Invoke(this, _records.ToArray());
    }

    private void OnClearRecords(object? sender, RoutedEventArgs e)
    {
        ClearRecords();
        ShowHint("记录已清空", warn: false);
    }

    /// <summary>
    /// Show the most recent steps on one line; the tooltip tells how many
    /// records have accumulated.
    /// </summary>
    private void UpdateHistoryHint()
    {
        // This overwrites any warning currently shown; the steps are joined by four spaces.
        ShowHint(string.Join("    ", _history), warn: false);
        ClearRecordsButton.IsVisible = _records.Count > 0;
        ToolTip.SetTip(
            HistoryText,
            _records.Count == 0
                ? "按「=」的记录会累积到这里，点「核对」一次出纸"
                : $"共 {_records.Count} 条计算记录（这里只显示最近两条）");
    }

    private void ShowHint(string message, bool warn)
    {
        HistoryText.Text = message;
        HistoryText.Foreground = warn ? WarnBrush : HintBrush;
    }

    private void Negate()
    {
        var current = _expression.ToString();
        if (current.Length == 0)
        {
            _expression.Append('-');
        }
        else if (current.StartsWith("-(", StringComparison.Ordinal) && current.EndsWith(')') && WrapsWhole(current))
        {
            // Strips the leading "-(" and the final ')': "-(5+3)" has length 6, so 3 chars from
            // index 2 give "5+3".
            _expression.Clear().Append(current, 2, current.Length - 1 - 2);
        }
        else
        {
            _expression.Clear().Append("-(").Append(current).Append(')');
        }

        SetDisplayText(_expression.ToString());
    }

    /// <summary>True when the '(' at index 1 is closed by the last character.</summary>
    private static bool WrapsWhole(string text)
    {
        // Depth counts from the '(' at index 1. The first return to depth 0 decides, so it must be
        // the last character.
        var depth = 0;
        for (var i = 1; i < text.Length; i++)
        {
            if (text[i] == '(')
            {
                depth++;
            }
            else if (text[i] == ')' && --depth == 0)
            {
                return i == text.Length - 1;
            }
        }
        return false;
    }

    private bool Evaluate()
    {
        var expression = _expression.ToString();
        if (expression.Length == 0)
        {
            ShowHint("还没有算式，请先输入数字。", warn: true);
            return false;
        }

        if (!AmountExpression.TryEvaluate(expression, out var result, out var error))
        {
            var message = string.IsNullOrEmpty(error) ? "算式有误" : error;
            // The error replaces the display but _expression is kept, so backspace re-renders the
            // failed formula for editing.
            SetDisplayText(message);
            ShowHint(message, warn: true);
            return false;
        }

        // The rounded value drives the display, the record, the history and both events, so they
        // all agree.
        LastResult = Money.Round(result);
        _evaluated = true;
        var formatted = Money.Format(LastResult.Value);
        SetDisplayText(formatted);
        // Records grow with each successful '='. Only ClearRecords empties them; the clear key and
        // ClearDisplay leave them.
        _records.Add(new CalculatorSlipLine(expression, formatted));
        _history.Insert(0, $"{expression} = {formatted}");
        // History is newest first and capped at the two steps shown under the display.
        while (_history.Count > 2)
        {
            _history.RemoveAt(_history.Count - 1);
        }
        UpdateHistoryHint();

        ValueCommitted?.Invoke(this, LastResult.Value);
        ValueChanged?.Invoke(this, LastResult.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Seed the next calculation with the result so '=' can be followed by more operators.
        _expression.Clear().Append(LastResult.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }
}
