/*
 * A title and a display amount string that raises change notifications.
 */
using System.ComponentModel;

namespace MIRARIO.Calc.App.ViewModels;

/// <summary>交强险分项限额下的一行合计（死亡伤残 / 医疗 / 财产）。</summary>
public sealed class CategoryRow : INotifyPropertyChanged
{
    private string _amount = "0.00";

    public CategoryRow(string title)
    {
        Title = title;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title { get; }

    public string Amount
    {
        get => _amount;
        set
        {
            // Setting the same text raises no notification.
            if (_amount == value) return;
            _amount = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Amount)));
        }
    }
}
