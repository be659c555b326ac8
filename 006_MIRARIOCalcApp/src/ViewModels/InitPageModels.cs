/*
 * View models for an initialization page. InitStepViewModel tracks one numbered step whose status
 * is set through four Mark methods. Each Mark call raises change notifications so bound views
 * refresh the state text and the badge text and colors. MediationCheckChip is immutable: its
 * colors, label and tooltip are all derived from an ok flag and three strings.
 */
using Avalonia.Media;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace MIRARIO.Calc.App.ViewModels;

public sealed class InitStepViewModel : INotifyPropertyChanged
{
    private bool _done;
    private bool _running;
    private string _state = "等待";

    public event PropertyChangedEventHandler? PropertyChanged;

    public InitStepViewModel(int number, string title, string detail)
    {
        Number = number;
        Title = title;
        Detail = detail;
    }

    public int Number { get; }

    public string Title { get; }

    public string Detail { get; }

    /// <summary>
    /// Shows a check mark once the step is done, otherwise the step number formatted with invariant
    /// culture, so step 3 shows "3". The IsDone setter raises this property's notification.
    /// </summary>
    public string BadgeText => IsDone ? "✓" : Number.ToString(CultureInfo.InvariantCulture);

    public string State
    {
        get => _state;
        private set => Set(ref _state, value);
    }

    public bool IsDone
    {
        get => _done;
        private set
        {
            // Set returns false when the value is unchanged, so BadgeText is announced only on a
            // real change.
            if (!Set(ref _done, value))
            {
                return;
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BadgeText)));
        }
    }

    public bool IsRunning
    {
        get => _running;
        private set => Set(ref _running, value);
    }

    /// <summary>
    /// Done takes precedence over running, and waiting and failed steps share the last color.
    /// </summary>
    public string BadgeBackground =>
        IsDone
            ? "#DCFCE7"
            : IsRunning
                ? "#EFF6FF"
                : "#F3F4F6";

    public string BadgeForeground =>
        IsDone
            ? "#15803D"
            : IsRunning
                ? "#2563EB"
                : "#9CA3AF";

    public void MarkWaiting()
    {
        IsDone = false;
        IsRunning = false;
        State = "等待";
        // Both badge colors depend on the two flags, so they are re-announced on every Mark call,
        // even when neither flag changed.
        NotifyBadge();
    }

    public void MarkRunning()
    {
        IsDone = false;
        IsRunning = true;
        State = "进行中";
        NotifyBadge();
    }

    public void MarkDone(string state)
    {
        IsDone = true;
        IsRunning = false;
        State = state;
        NotifyBadge();
    }

    /// <summary>
    /// A failed step differs from a waiting one only by the state text the caller supplies.
    /// </summary>
    public void MarkFailed(string state)
    {
        IsDone = false;
        IsRunning = false;
        State = state;
        NotifyBadge();
    }

    private void NotifyBadge()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BadgeBackground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BadgeForeground)));
    }

    /// <summary>
    /// Returns whether the field changed. The property name comes from the caller's member name, so
    /// only property setters should call this without naming the property.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}

public sealed class MediationCheckChip
{
    public MediationCheckChip(
        bool ok,
        string title,
        string value,
        string note)
    {
        Ok = ok;
        Title = title;
        Value = value;
        // The note argument is stored as Hint.
        Hint = note;
    }

    public bool Ok { get; }

    public string Title { get; }

    public string Value { get; }

    public string Hint { get; }

    public string ChipBackground => Ok ? "#DCFCE7" : "#FEF3C7";

    public string ChipBorderBrush => Ok ? "#BBF7D0" : "#FDE68A";

    public string ChipForeground => Ok ? "#15803D" : "#B45309";

    /// <summary>
    /// A blank or whitespace Value leaves just the title.
    /// </summary>
    public string Label =>
        string.IsNullOrWhiteSpace(Value) ? Title : $"{Title} {Value}";

    public string ToolTipText =>
        string.IsNullOrWhiteSpace(Hint) ? Label : Hint;
}
