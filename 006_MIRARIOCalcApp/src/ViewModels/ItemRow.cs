/*
 * One compensation line whose Amount can be set three ways: by typing into AmountInput, by
 * evaluating the formula in Input, or by the calculator methods. All three reach UpdateAmount,
 * which raises Amount and calls the owner's callback only when the rounded value actually changes.
 * SetAmount writes the formatted text straight into the backing field, so the AmountInput setter
 * is not re-run on it.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using MIRARIO.Calc.Core;
using MIRARIO.Calc.Core.Formula;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.App.ViewModels;

/// <summary>
/// 一方当事人的一个赔偿分项：金额可直接输入，也可由算式（Input）或计算器得出；每次金额变化回报给所属当事人。
/// </summary>
public sealed class ItemRow : INotifyPropertyChanged
{
    /// <summary>
    /// Owner's callback, invoked with this row after each real Amount change.
    /// </summary>
    private readonly Action<ItemRow> _changed;
    private decimal _amount;
    private string _input = string.Empty;
    private string _amountInput = string.Empty;
    private string _formulaError = string.Empty;

    public ItemRow(int itemId, Action<ItemRow> changed)
    {
        ItemId = itemId;
        Title = CompensationItems.NameOf(itemId);
        _changed = changed;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int ItemId { get; }

    public string Title { get; }

    public decimal Amount => _amount;

    /// <summary>算式文本（如 "120*30"）；失焦或计算器写入时求值。</summary>
    public string Input
    {
        get => _input;
        // Setting the formula does not evaluate it; EvaluateFormula must be called.
        set => SetField(ref _input, value ?? string.Empty);
    }

    /// <summary>金额输入框（不变区域格式，可带千分位）；可解析时即更新金额。</summary>
    public string AmountInput
    {
        get => _amountInput;
        set
        {
            // Unchanged text stops here. Blank text sets 0. Unparsable text leaves Amount at its
            // last value. Example: "1,234.5" parses with thousands separators and is then rounded
            // by Money.Round.
            if (!SetField(ref _amountInput, value ?? string.Empty)) return;
            if (_amountInput.Trim().Length == 0)
                UpdateAmount(0m);
            else if (decimal.TryParse(_amountInput, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
                UpdateAmount(Money.Round(parsed));
        }
    }

    /// <summary>算式无法求值时的原因；空 = 无错。</summary>
    public string FormulaError
    {
        get => _formulaError;
        private set => SetField(ref _formulaError, value);
    }

    /// <summary>写入金额（算式保留不动）。</summary>
    public void SetAmount(decimal amount)
    {
        var rounded = Money.Round(amount);
        // Passing the name writes _amountInput directly, so the AmountInput setter does not parse
        // it again; zero shows as an empty box.
        SetField(ref _amountInput, rounded == 0m ? string.Empty : Money.FormatGrouped(rounded), nameof(AmountInput));
        UpdateAmount(rounded);
    }

    /// <summary>计算器清空：算式与金额一起清掉。</summary>
    public void ClearByCalculator()
    {
        // The formula is cleared before the amount, so no stale formula is left behind with the
        // zero.
        Input = string.Empty;
        FormulaError = string.Empty;
        SetAmount(0m);
    }

    /// <summary>计算器输入的是算式：记下并求值。</summary>
    public void SetFormulaFromCalculator(string formula)
    {
        Input = formula;
        EvaluateFormula();
    }

    /// <summary>计算器输入的是一个数：清掉算式，直接写金额。</summary>
    public void SetAmountFromCalculator(string text)
    {
        // Text that does not parse is ignored entirely, and the existing formula is kept.
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) return;
        Input = string.Empty;
        FormulaError = string.Empty;
        SetAmount(value);
    }

    /// <summary>按算式求值写入金额；算式为空不动金额，算式有误时只记下错误。</summary>
    public void EvaluateFormula()
    {
        // A blank formula clears any error and leaves the amount unchanged.
        if (_input.Trim().Length == 0)
        {
            FormulaError = string.Empty;
            return;
        }

        if (AmountExpression.TryEvaluate(_input, out var value, out var error))
        {
            FormulaError = string.Empty;
            SetAmount(value);
        }
        else
        {
            // On failure the amount keeps its previous value; a null error gets a default text.
            FormulaError = error ?? "算式有误";
        }
    }

    private void UpdateAmount(decimal amount)
    {
        // An equal value raises no event and skips the owner callback.
        if (_amount == amount) return;
        _amount = amount;
        OnPropertyChanged(nameof(Amount));
        _changed(this);
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // For strings this compares values, so assigning identical text raises no notification.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
