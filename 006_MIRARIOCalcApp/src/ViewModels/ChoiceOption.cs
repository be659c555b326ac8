/*
 * Radio option that stores no selection of its own: IsChecked reads the owner's value through
 * _current and writes through _select.
 */
using System;
using System.ComponentModel;

namespace MIRARIO.Calc.App.ViewModels;

/// <summary>
/// 单选钮一项：选中状态读自所属当事人（current），勾选时回写（select）；GroupName 让每方的单选组互不干扰。
/// </summary>
public sealed class ChoiceOption : INotifyPropertyChanged
{
    private readonly Func<int> _current;
    private readonly Action<int> _select;

    public ChoiceOption(int value, string text, Func<int> current, Action<int> select, string groupName)
    {
        Value = value;
        Text = text;
        _current = current;
        _select = select;
        GroupName = groupName;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Value { get; }

    public string Text { get; }

    public string GroupName { get; }

    public bool IsChecked
    {
        get => _current() == Value;
        set
        {
            // Unchecking is ignored; the owner's value changes only when another option is
            // selected, after which the owner must call Refresh.
            if (value && _current() != Value) _select(Value);
        }
    }

    /// <summary>所属当事人的取值变了：通知界面重读选中状态。</summary>
    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
}
