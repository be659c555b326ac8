/*
 * Holds the editable state of one party in the calculator: identity details, transport, liability
 * degree, injury, liability ratio and per-item compensation amounts, plus display text for results
 * computed elsewhere. Each user-facing setter stores the value, raises PropertyChanged for itself
 * and for the derived properties that read it, then calls the changed callback given to the
 * constructor so the owner can recalculate. The owner pushes results back through SetTotals,
 * SetLossTotal, SetCategoryTotals and SetSettlement, which raise notifications but do not call
 * that callback. Changing the injury rebuilds the item rows for that injury and keeps earlier
 * amounts aside for when their items return.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using MIRARIO.Calc.Core;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.App.ViewModels;

/// <summary>
/// Radio group names, item rows and stashed amounts belong to each instance, while the static
/// option lists are built once and shared by all instances.
/// </summary>
public sealed class PartyRow : INotifyPropertyChanged
{
    /// <summary>
    /// Owner's callback, invoked after each user edit that can affect results; it is invoked
    /// without a null check, so the owner must pass one.
    /// </summary>
    private readonly Action _changed;
    private int _seq;
    private string _name;
    private OptionItem _transport;
    private OptionItem _liability;
    private OptionItem _injury;
    private bool _ratioSelfOnly;
    private bool _showLossTotal = false;
    private OptionItem _selectedPreset;
    private string _lossTotalText = "0.00";
    private string _payableText = "0.00";
    /// <summary>
    /// Per-instance suffix for radio group names, so the liability and injury buttons of different
    /// parties never fall into the same group.
    /// </summary>
    private readonly string _choiceGroup = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Item id to amount for the current injury's items; right after a rebuild it holds only
    /// nonzero amounts, while later edits through OnItemChanged write any value, zero included.
    /// </summary>
    public Dictionary<int, decimal> Items { get; } = new();
    /// <summary>
    /// Amounts kept per item id by RebuildItemRows and SetItemAmount, so an amount survives while
    /// its item is not among the visible rows.
    /// </summary>
    private readonly Dictionary<int, decimal> _detachedAmounts = new();
    public ObservableCollection<ItemRow> ItemRows { get; } = new();
    /// <summary>
    /// Updated in place by SetTransportOptions, so bindings keep holding the same collection
    /// instance.
    /// </summary>
    public ObservableCollection<OptionItem> TransportOptions { get; } = new();
    /// <summary>
    /// Fixed list offered for Nation; the Nation setter accepts any text and does not check it
    /// against this list.
    /// </summary>
    public IReadOnlyList<string> NationOptions { get; } = new[]
    {
        "汉族",
        "蒙古族",
        "回族",
        "藏族",
        "维吾尔族",
        "苗族",
        "彝族",
        "壮族",
        "布依族",
        "朝鲜族",
        "满族",
        "侗族",
        "瑶族",
        "白族",
        "土家族",
        "哈尼族",
        "哈萨克族",
        "傣族",
        "黎族",
        "畲族",
    };

    /// <summary>
    /// Result texts start at "0.00" with a grey settlement colour until the owner pushes computed
    /// results.
    /// </summary>
    private string _settlementText = "0.00";
    private string _settlementColor = "#9CA3AF";
    private string _lossTotalGroupedText = "0.00";
    private string _medicalTotalText = "0.00";
    private string _disabilityTotalText = "0.00";
    private string _propertyTotalText = "0.00";
    private string _excludedTotalText = "0.00";

    public PartyRow(
        int seq,
        string name,
        int transportMode,
        int liabilityDegree,
        int? injuryStatus,
        decimal? liabilityRatio,
        Action changed,
        string gender = null,
        string birthDate = null,
        string nation = null,
        string idCard = null,
        string phone = null,
        string address = null,
        string plateNo = null,
        string vehicleModel = null,
        string insuranceNo = null,
        string age = null,
        string agent = null,
        string other = null,
        bool ratioSelfOnly = false
    )
    {
        // _transport must be set before SetTransportOptions runs further down, because that method
        // reads its Value to reselect the current mode.
        _seq = seq;
        _name = name;
        _transport = new OptionItem(transportMode, TransportTextOf(transportMode));
        // A degree not in the list gets a placeholder with value 0, which matches no liability
        // radio button, so none shows as selected.
        _liability =
            Liabilities.FirstOrDefault(l => l.Value == liabilityDegree)
            ?? new OptionItem(0, "---请选择---");
        // A null status defaults to 1 (轻伤); a value not in the list falls back to the first entry,
        // 未填 with value 0.
        _injury =
            Injuries.FirstOrDefault(i => i.Value == (injuryStatus ?? 1)) ?? Injuries[0];
        // Formats with at most two decimals, e.g. 33.333 becomes "33.33" and 50 becomes "50"; null
        // gives empty text, which LiabilityRatio reads back as null.
        _liabilityRatioText = liabilityRatio switch
        {
            null => string.Empty,
            var value => value.Value.ToString("0.##", CultureInfo.InvariantCulture),
        };
        _ratioSelfOnly = ratioSelfOnly;
        _changed = changed;
        _gender = gender;
        _birthDate = birthDate;
        _nation = nation;
        _idCard = idCard;
        _phone = phone;
        _address = address;
        _plateNo = plateNo;
        _vehicleModel = vehicleModel;
        _insuranceNo = insuranceNo;
        _age = age;
        _agent = agent;
        _other = other;
        SetTransportOptions(DefaultTransportOptions());
        // The lambdas close over the fields, so each button reads the live selection and writes
        // through the Liability setter, which raises notifications, refreshes the buttons and
        // calls the callback.
        LiabilityChoices = Liabilities
            .Select(o => new ChoiceOption(
                o.Value, o.Text,
                () => _liability.Value,
                v => Liability = Liabilities.First(x => x.Value == v),
                "liab" + _choiceGroup))
            .ToArray();
        // Value 0 (未填) gets no button, so an unfilled injury shows no injury button selected.
        InjuryChoices = Injuries.Where(o => o.Value > 0)
            .Select(o => new ChoiceOption(
                o.Value, o.Text,
                () => _injury.Value,
                v => Injury = Injuries.First(x => x.Value == v),
                "inj" + _choiceGroup))
            .ToArray();
        // Builds the rows for the initial injury; each pass first saves the current amounts to
        // _detachedAmounts, so repeated passes end with the same rows and amounts.
        foreach (var itemId in CompensationItems.EditableIds) RebuildItemRows();
    }

    /// <summary>
    /// Saves the amounts of the current rows, then creates one new row per item id of the current
    /// injury and restores any nonzero saved amount. For example, switching to an injury without
    /// item 7 and back again brings back item 7's earlier amount.
    /// </summary>
    private void RebuildItemRows()
    {
        foreach (var r in ItemRows)
            _detachedAmounts[r.ItemId] = r.Amount;
        ItemRows.Clear();
        Items.Clear();
        foreach (var id in CompensationItems.ItemIdsFor(_injury.Value))
        {
            var row = new ItemRow(id, OnItemChanged);
            if (_detachedAmounts.TryGetValue(id, out var previous))
            {
                if (previous != 0) row.SetAmount(previous);
            }
            ItemRows.Add(row);
            // Zero amounts are left out, so a freshly rebuilt Items holds only filled-in items.
            if (row.Amount != 0) Items[id] = row.Amount;
        }
        // Every rebuilt row is a new object, so this clears any non-null selection after a
        // rebuild.
        if (_selectedItem != null && !ItemRows.Contains(_selectedItem))
            SelectedItem = null;
    }
    /// <summary>
    /// Raises every title and display text that embeds the ordinal caption.
    /// </summary>
    public int Seq
    {
        get => _seq;
        set
        {
            if (_seq == value) return;
            _seq = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Caption));
            OnPropertyChanged(nameof(DisplayTitle));
            OnPropertyChanged(nameof(ResultTitle));
            OnPropertyChanged(nameof(LossTotalDisplay));
        }
    }

    public string Caption
    {
        get
        {
            // Seq 1 to 10 uses the ordinal table, e.g. 3 gives "丙方"; any other value, including 0
            // or negatives, gives the numeric form, e.g. 12 gives "第12方".
            if (_seq is >= 1 and <= 10) return Ordinals[_seq - 1] + "方";
            return $"第{_seq}方";
        }
    }

    private ItemRow _selectedItem;
    private bool _optionalExpanded;
    private bool _isActive;
    private string _liabilityRatioText = string.Empty;

    public ItemRow SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Compares references because the selection identifies one specific row object.
            if (ReferenceEquals(_selectedItem, value)) return;
            _selectedItem = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedItemCaption));
        }
    }

    public string SelectedItemCaption =>
        _selectedItem != null
            ? "当前分项：" + _selectedItem.Title
            : "未选中分项（点表格里的一行）";

    /// <summary>
    /// Writes the value into the selected row; returns false and changes nothing when no row is
    /// selected.
    /// </summary>
    public bool ApplyCalculatorValue(decimal value)
    {
        if (_selectedItem == null) return false;
        _selectedItem.SetAmount(value);
        return true;
    }

    /// <summary>
    /// Sets the amount on the visible row for that item; if the item is not shown for the current
    /// injury, a nonzero amount is stashed so the next rebuild that includes it restores the
    /// amount, and a zero is not stashed.
    /// </summary>
    public void SetItemAmount(int itemId, decimal amount)
    {
        var row = ItemRows.FirstOrDefault(r => r.ItemId == itemId);
        if (row != null) row.SetAmount(amount);
        else if (amount != 0) _detachedAmounts[itemId] = amount;
    }

    /// <summary>
    /// Passed to each ItemRow as its callback; copies the row's amount into Items and tells the
    /// owner to recalculate.
    /// </summary>
    private void OnItemChanged(ItemRow row)
    {
        Items[row.ItemId] = row.Amount;
        _changed();
    }

    /// <summary>
    /// Null when no row is selected.
    /// </summary>
    public decimal? SelectedItemAmount => _selectedItem?.Amount;

    public IReadOnlyList<OptionItem> LiabilityOptions => Liabilities;

    public IReadOnlyList<OptionItem> InjuryOptions => Injuries;

    /// <summary>责任程度的单选钮项（与 <see cref="LiabilityOptions"/> 同序）。</summary>
    public IReadOnlyList<ChoiceOption> LiabilityChoices { get; }

    /// <summary>伤情的可选单选钮项（与 <see cref="InjuryOptions"/> 同序）。</summary>
    public IReadOnlyList<ChoiceOption> InjuryChoices { get; }

    /// <summary>通知两组单选项改变了可见选中状态。</summary>
    private void RefreshChoices()
    {
        foreach (var c in LiabilityChoices) c.Refresh();
        foreach (var c in InjuryChoices) c.Refresh();
    }

    /// <summary>替换方式选项，并尽量保留当前选中的方式。</summary>
    public void SetTransportOptions(IReadOnlyList<OptionItem> options)
    {
        // Remembered before the list changes so the same mode can be reselected afterwards.
        var currentValue = _transport.Value;
        // Walks backwards so RemoveAt does not shift indices still to be checked; removes every
        // entry whose value is absent from the new list.
        for (var i = TransportOptions.Count - 1; i >= 0; i--)
            if (!options.Any(o => o.Value == TransportOptions[i].Value))
                TransportOptions.RemoveAt(i);
        // Then aligns positions with the new list: equal entries stay, differing ones are replaced
        // and further ones appended.
        for (var i = 0; i < options.Count; i++)
        {
            if (i < TransportOptions.Count && TransportOptions[i] == options[i])
                continue;
            if (i < TransportOptions.Count)
                TransportOptions[i] = options[i];
            else
                TransportOptions.Add(options[i]);
        }
        // Trims anything left past the new length, so the collection ends up equal to options.
        while (TransportOptions.Count > options.Count)
            TransportOptions.RemoveAt(TransportOptions.Count - 1);

        // Reselects by value; if that value is gone, 0 falls back to the first option, and any
        // other value gets a fresh item with its own label, so the mode is kept even though it is
        // not listed. This raises notifications but does not call the changed callback.
        var selected = TransportOptions.FirstOrDefault(o => o.Value == currentValue)
                       ?? (currentValue == 0
                           ? TransportOptions[0]
                           : new OptionItem(currentValue, TransportTextOf(currentValue)));
        _transport = selected;
        OnPropertyChanged(nameof(Transport));
        OnPropertyChanged(nameof(IsRatioSelfOnlyVisible));
        OnPropertyChanged(nameof(RatioSelfOnlyEffective));
    }

    /// <summary>
    /// Sets the mode and raises the dependent notifications but, unlike the Transport setter,
    /// neither skips an equal value nor calls the changed callback.
    /// </summary>
    public void SetTransportSilently(int value)
    {
        var option = TransportOptions.FirstOrDefault(o => o.Value == value);
        _transport = option ?? new OptionItem(value, TransportTextOf(value));
        OnPropertyChanged(nameof(Transport));
        OnPropertyChanged(nameof(IsRatioSelfOnlyVisible));
        OnPropertyChanged(nameof(RatioSelfOnlyEffective));
    }

    private static IReadOnlyList<OptionItem> DefaultTransportOptions() =>
    [
        new OptionItem(0, "---请选择---"),
        new OptionItem(TransportModes.MotorVehicle, "机动车"),
        new OptionItem(TransportModes.NonMotorVehicle, "非机动车"),
        new OptionItem(TransportModes.Pedestrian, "行人"),
        new OptionItem(TransportModes.Other, "其它"),
    ];

    /// <summary>
    /// Known modes map to fixed labels; every other code is labelled by PassengerTextOf.
    /// </summary>
    private static string TransportTextOf(int mode) => mode switch
    {
        0 => "---请选择---",
        TransportModes.MotorVehicle => "机动车",
        TransportModes.NonMotorVehicle => "非机动车",
        TransportModes.Pedestrian => "行人",
        TransportModes.Other => "其它",
        _ => PassengerTextOf(mode),
    };

    /// <summary>
    /// Uses the last decimal digit: code 23 gives index 3 and "丙车乘坐者". A last digit of 0 gives
    /// "乘车人", and so does a negative code, whose remainder is negative.
    /// </summary>
    private static string PassengerTextOf(int code)
    {
        var index = code % 10;
        string[] names = ["甲", "乙", "丙", "丁", "戊", "己", "庚", "辛", "壬", "癸"];
        return index is >= 1 and <= 10
            ? names[index - 1] + "车乘坐者"
            : "乘车人";
    }

    // 伤情改变后按新伤情重建分项行，已填金额暂存以便切回时恢复。
    public OptionItem Injury
    {
        get => _injury;
        set
        {
            // Ignores null and equal values; the callback runs after RebuildItemRows so the owner
            // reads the Items of the new injury.
            if (Equals(_injury, value) || value == null) return;
            _injury = value;
            OnPropertyChanged();
            RefreshChoices();
            RebuildItemRows();
            _changed();
        }
    }

    public string LiabilityRatioText
    {
        get => _liabilityRatioText;
        set
        {
            // Any text is stored; LiabilityRatio parses it only when read.
            if (_liabilityRatioText == value) return;
            _liabilityRatioText = value;
            OnPropertyChanged();
            _changed();
        }
    }

    public bool RatioSelfOnly
    {
        get => _ratioSelfOnly;
        set
        {
            if (_ratioSelfOnly == value) return;
            _ratioSelfOnly = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(RatioSelfOnlyEffective));
            _changed();
        }
    }

    /// <summary>
    /// The flag counts only while the transport is a passenger mode, so a flag left on is ignored
    /// after switching to a non-passenger mode.
    /// </summary>
    public bool RatioSelfOnlyEffective => _ratioSelfOnly && IsRatioSelfOnlyVisible;
    public bool IsRatioSelfOnlyVisible => TransportModes.IsPassenger(Transport.Value);

    /// <summary>
    /// Parses with invariant culture and NumberStyles.Number, so "12.5" gives 12.5 and " 80 " gives
    /// 80, while empty or non-numeric text gives null.
    /// </summary>
    public decimal? LiabilityRatio =>
        decimal.TryParse(
            _liabilityRatioText,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : null;

    public string Name
    {
        get => _name;
        set
        {
            // Besides the titles, the required-field stats read the name, so they are refreshed
            // too.
            if (_name == value) return;
            _name = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LossTotalDisplay));
            OnPropertyChanged(nameof(DisplayTitle));
            OnPropertyChanged(nameof(ResultTitle));
            NotifyPartyStats();
            _changed();
        }
    }
    public string DisplayTitle => Caption;
    /// <summary>
    /// Adds the name in full-width parentheses only when it is not blank; seq 1 with a blank name
    /// gives just "甲方".
    /// </summary>
    public string ResultTitle => string.IsNullOrWhiteSpace(_name) ? Caption : $"{Caption}（{_name}）";
    /// <summary>
    /// Same ordinal as Caption without the 方 suffix, e.g. seq 12 gives "第12".
    /// </summary>
    public string ShortName => _seq is >= 1 and <= 10 ? Ordinals[_seq - 1] : $"第{_seq}";

    /// <summary>按序号填入匿名当事人名（匿一名、匿二名…），便于结果表不外露敏感信息。</summary>
    public void ApplyAnonymousName()
    {
        string[] order = ["一", "二", "三", "四", "五", "六", "七", "八", "九", "十"];
        // Goes through the Name setter, so titles, stats and the callback all update; seq 11 gives
        // "匿11名".
        Name = _seq is >= 1 and <= 10
            ? "匿" + order[_seq - 1] + "名"
            : $"匿{_seq}名";
    }
    private string _gender;
    private string _birthDate;
    private string _nation;
    private string _idCard;
    private string _phone;
    private string _address;
    private string _plateNo;
    private string _vehicleModel;
    private string _insuranceNo;
    private string _age;
    private string _agent;
    private string _other;

    /// <summary>性别：男/女。</summary>
    public string Gender
    {
        get => _gender;
        set
        {
            // Both buttons' states and colours depend on this one value, so all of them are raised
            // on any change.
            if (!SetField(ref _gender, value)) return;
            OnPropertyChanged(nameof(IsMale));
            OnPropertyChanged(nameof(IsFemale));
            OnPropertyChanged(nameof(MaleBackground));
            OnPropertyChanged(nameof(MaleForeground));
            OnPropertyChanged(nameof(FemaleBackground));
            OnPropertyChanged(nameof(FemaleForeground));
            NotifyPartyStats();
            _changed();
        }
    }

    /// <summary>每方单选项分组名（确保多方之间互不牵连）。</summary>
    public string GenderGroupName => "gender-" + _seq.ToString(CultureInfo.InvariantCulture);

    public bool IsMale
    {
        get => _gender == "男";
        // Assigning false does nothing; the gender changes only when the other option is set true
        // or Gender is assigned directly.
        set { if (value) Gender = "男"; }
    }

    public bool IsFemale
    {
        get => _gender == "女";
        set { if (value) Gender = "女"; }
    }

    public string MaleBackground => IsMale ? "#2563EB" : "#FFFFFF";
    public string MaleForeground => IsMale ? "#FFFFFF" : "#4B5563";
    public string FemaleBackground => IsFemale ? "#2563EB" : "#FFFFFF";
    public string FemaleForeground => IsFemale ? "#FFFFFF" : "#4B5563";

    /// <summary>出生日期（yyyy-MM-dd），改变时自动换算年龄。</summary>
    public string BirthDate
    {
        get => _birthDate;
        set
        {
            if (!SetField(ref _birthDate, value)) return;
            OnPropertyChanged(nameof(BirthDatePick));
            // When the text yields an age in range, Age is overwritten; otherwise Age keeps its
            // previous value.
            var calculatedAge = MediationAgeOf(value);
            if (calculatedAge != null)
            {
                Age = calculatedAge.Value.ToString(CultureInfo.InvariantCulture);
            }
            NotifyPartyStats();
            _changed();
        }
    }

    /// <summary>
    /// Date-picker view of BirthDate: unparsable text shows as no date, and picking writes
    /// yyyy-MM-dd through the BirthDate setter so Age updates too; clearing the picker sets
    /// BirthDate to null.
    /// </summary>
    public DateTime? BirthDatePick
    {
        get
        {
            return DateTime.TryParse(
                       _birthDate,
                       CultureInfo.InvariantCulture,
                       DateTimeStyles.None,
                       out var value)
                ? value
                : null;
        }
        set
        {
            BirthDate = value?.ToString(
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture);
        }
    }

    /// <summary>由出生日期计算周岁；无法解析或不在 0–149 之间时返回 null。</summary>
    private static int? MediationAgeOf(string birthDate)
    {
        if (string.IsNullOrWhiteSpace(birthDate)) return null;
        if (!DateTime.TryParse(
                birthDate,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var value))
        {
            return null;
        }
        // Subtracts one when this year's birthday is still ahead: a year difference of 30 with the
        // birthday not yet reached gives 29.
        var today = DateTime.Today;
        var years = today.Year - value.Year;
        if (today.Month < value.Month || (today.Month == value.Month && today.Day < value.Day))
        {
            years--;
        }
        return years is >= 0 and < 150 ? years : null;
    }

    /// <summary>民族：取自 <see cref="NationOptions"/> 下拉选项。</summary>
    public string Nation
    {
        get => _nation;
        set
        {
            // Nation counts toward the optional summary, not the required-field stats.
            if (!SetField(ref _nation, value)) return;
            NotifyOptionalChanged();
            _changed();
        }
    }

    /// <summary>身份证号（18 位）。合法时由第 7–14 位得出出生日期并换算年龄，
    /// 由第 17 位的奇偶选中性别；解析失败则不改动生日、性别与年龄。</summary>
    public string IdCard
    {
        get => _idCard;
        set
        {
            // The text is stored even when invalid; only a valid number changes birth date, age
            // and gender.
            if (!SetField(ref _idCard, value)) return;
            ApplyIdCard(value);
            NotifyOptionalChanged();
            _changed();
        }
    }

    /// <summary>由身份证号推导出生日期、性别与年龄。</summary>
    private void ApplyIdCard(string idCard)
    {
        // Writes _birthDate directly rather than through BirthDate and raises its two
        // notifications by hand; Age and Gender go through their setters, so each raises its own
        // notifications and calls the callback when its value changes.
        if (!TryParseIdCard(idCard, out var birth, out var male)) return;
        _birthDate = birth.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(BirthDate));
        OnPropertyChanged(nameof(BirthDatePick));
        var calculatedAge = MediationAgeOf(_birthDate);
        if (calculatedAge != null)
        {
            Age = calculatedAge.Value.ToString(CultureInfo.InvariantCulture);
        }
        Gender = male ? "男" : "女";
    }

    /// <summary>18 位身份证校验（格式、出生日期与校验位），并读取出生日期与性别；
    /// 不合法返回 false。</summary>
    public static bool TryParseIdCard(string idCard, out DateTime birth, out bool male)
    {
        birth = default;
        male = false;
        // Surrounding whitespace is ignored; null becomes empty and fails the length check.
        var id = (idCard ?? string.Empty).Trim();
        if (id.Length != 18) return false;
        if (!id.Substring(0, 17).All(char.IsDigit)) return false;
        // Lower-case x is accepted as X.
        var check = char.ToUpperInvariant(id[17]);
        if (!char.IsDigit(check) && check != 'X') return false;
        // Characters 7 to 14 must form a real yyyyMMdd date, so month 13 or February 30 fails.
        if (!DateTime.TryParseExact(
                id.Substring(6, 8),
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out birth))
        {
            return false;
        }
        // Each of the first 17 digits is multiplied by its weight and summed; the sum modulo 11
        // indexes checkChars, so a remainder of 0 requires '1' and a remainder of 2 requires 'X'.
        int[] weights = [7, 9, 10, 5, 8, 4, 2, 1, 6, 3, 7, 9, 10, 5, 8, 4, 2];
        char[] checkChars = ['1', '0', 'X', '9', '8', '7', '6', '5', '4', '3', '2'];
        var sum = 0;
        for (var i = 0; i < 17; i++) sum += (id[i] - '0') * weights[i];
        if (checkChars[sum % 11] != check) return false;
        // Parity of the 17th character decides: odd gives male, even gives female.
        male = (id[16] - '0') % 2 == 1;
        return true;
    }

    /// <summary>手机号。</summary>
    public string Phone
    {
        get => _phone;
        set
        {
            // Phone is one of the five required fields, so the stats are refreshed.
            if (!SetField(ref _phone, value)) return;
            NotifyPartyStats();
            _changed();
        }
    }

    public string Address
    {
        get => _address;
        set
        {
            // Address is one of the five required fields, so the stats are refreshed.
            if (!SetField(ref _address, value)) return;
            NotifyPartyStats();
            _changed();
        }
    }

    public string PlateNo
    {
        get => _plateNo;
        set
        {
            // Vehicle fields count toward neither the required nor the optional stats, so only the
            // callback follows a change.
            if (SetField(ref _plateNo, value)) _changed();
        }
    }

    public string VehicleModel
    {
        get => _vehicleModel;
        set
        {
            if (SetField(ref _vehicleModel, value)) _changed();
        }
    }

    public string InsuranceNo
    {
        get => _insuranceNo;
        set
        {
            if (SetField(ref _insuranceNo, value)) _changed();
        }
    }

    public string Age
    {
        get => _age;
        set
        {
            // Set by the user and by birth-date or ID-card parsing; a later successful parse
            // overwrites a typed age.
            if (!SetField(ref _age, value)) return;
            OnPropertyChanged(nameof(AgeText));
            NotifyOptionalChanged();
            _changed();
        }
    }

    /// <summary>年龄只读展示文本，避免把单行输入框直接绑定到可输入属性。</summary>
    public string AgeText => string.IsNullOrWhiteSpace(_age) ? "—" : _age;

    public string Agent
    {
        get => _agent;
        set
        {
            if (SetField(ref _agent, value)) _changed();
        }
    }

    public string Other
    {
        get => _other;
        set
        {
            if (!SetField(ref _other, value)) return;
            NotifyOptionalChanged();
            _changed();
        }
    }

    /// <summary>当事人「选填」区域是否展开。</summary>
    public bool OptionalExpanded
    {
        get => _optionalExpanded;
        set
        {
            // Only a view toggle; it does not call the changed callback.
            if (!SetField(ref _optionalExpanded, value)) return;
            OnPropertyChanged(nameof(OptionalToggleText));
        }
    }

    public string OptionalToggleText => OptionalExpanded ? "收起选填 ▴" : "展开选填 ▾";

    /// <summary>选填区折叠时的摘要：已填的选填项数。</summary>
    public string OptionalSummaryText => $"选填 4 项，已填 {FilledOptionalCount}";

    /// <summary>
    /// The 5 matches the five fields counted below: name, gender, birth date, address and phone.
    /// </summary>
    public string RequiredFilledText => $"{RequiredFilledCount.ToString(CultureInfo.InvariantCulture)}/5";

    public int RequiredFilledCount
    {
        get
        {
            var count = 0;
            if (!string.IsNullOrWhiteSpace(_name)) count++;
            if (!string.IsNullOrWhiteSpace(_gender)) count++;
            if (!string.IsNullOrWhiteSpace(_birthDate)) count++;
            if (!string.IsNullOrWhiteSpace(_address)) count++;
            if (!string.IsNullOrWhiteSpace(_phone)) count++;
            return count;
        }
    }

    /// <summary>
    /// True until all five are non-blank; whitespace-only text counts as missing.
    /// </summary>
    public bool HasMissingRequired => RequiredFilledCount < 5;
    public string RequiredTextColor => HasMissingRequired ? "#E11D48" : "#4B5563";

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Marks the party's tab; only the tab colours follow, and no recalculation is
            // requested.
            if (!SetField(ref _isActive, value)) return;
            OnPropertyChanged(nameof(TabBackground));
            OnPropertyChanged(nameof(TabForeground));
            OnPropertyChanged(nameof(TabBorderBrush));
        }
    }

    public string TabBackground => _isActive ? "#EFF6FF" : "#FFFFFF";
    public string TabForeground => _isActive ? "#2563EB" : "#4B5563";
    public string TabBorderBrush => _isActive ? "#2563EB" : "#D1D5DB";

    /// <summary>计算“选填”区有多少个栏位已填。</summary>
    public int FilledOptionalCount
    {
        get
        {
            // Counts the four fields that the fixed "4" in OptionalSummaryText refers to: age,
            // nation, ID card and other.
            var count = 0;
            if (!string.IsNullOrWhiteSpace(_age)) count++;
            if (!string.IsNullOrWhiteSpace(_nation)) count++;
            if (!string.IsNullOrWhiteSpace(_idCard)) count++;
            if (!string.IsNullOrWhiteSpace(_other)) count++;
            return count;
        }
    }

    public void ToggleOptional() => OptionalExpanded = !OptionalExpanded;
    /// <summary>
    /// Raised by the optional field setters so the collapsed summary stays current.
    /// </summary>
    private void NotifyOptionalChanged()
    {
        OnPropertyChanged(nameof(FilledOptionalCount));
        OnPropertyChanged(nameof(OptionalToggleText));
        OnPropertyChanged(nameof(OptionalSummaryText));
    }
    /// <summary>
    /// Raised by the required field setters (name, gender, birth date, phone, address) so the "n/5"
    /// text and its colour stay current.
    /// </summary>
    private void NotifyPartyStats()
    {
        OnPropertyChanged(nameof(RequiredFilledCount));
        OnPropertyChanged(nameof(RequiredFilledText));
        OnPropertyChanged(nameof(HasMissingRequired));
        OnPropertyChanged(nameof(RequiredTextColor));
    }

    public OptionItem Transport
    {
        get => _transport;
        set
        {
            // Ignores null and equal values and calls the callback, unlike SetTransportSilently.
            if (Equals(_transport, value) || value == null) return;
            _transport = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsRatioSelfOnlyVisible));
            OnPropertyChanged(nameof(RatioSelfOnlyEffective));
            _changed();
        }
    }

    public OptionItem Liability
    {
        get => _liability;
        set
        {
            // Null is ignored, so a binding that clears its selection leaves the old degree in
            // place.
            if (Equals(_liability, value) || value == null) return;
            _liability = value;
            OnPropertyChanged();
            RefreshChoices(); // 责任改变后刷新单选钮的选中态
            _changed();
        }
    }

    public string LossTotalText
    {
        get => _lossTotalText;
        private set
        {
            // Set only through SetLossTotal, which also keeps LossTotalValue and the grouped text
            // in step.
            if (_lossTotalText == value) return;
            _lossTotalText = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LossTotalDisplay));
        }
    }

    public bool ShowLossTotal
    {
        get => _showLossTotal;
        set
        {
            if (_showLossTotal == value) return;
            _showLossTotal = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LossTotalDisplay));
        }
    }

    /// <summary>
    /// Hides the amount until ShowLossTotal is set; both forms begin with the caption, which is why
    /// Seq raises this too.
    /// </summary>
    public string LossTotalDisplay => 
        _showLossTotal 
            ? $"{Caption}损失合计：{_lossTotalText}" 
            : $"{Caption}损失合计(点击显示)";

    /// <summary>
    /// The same preset list instance is shared by all parties.
    /// </summary>
    public IReadOnlyList<OptionItem> Presets { get; } = RatioPresets;

    private static IReadOnlyList<OptionItem> BuildLiabilityOptions() =>
    [
        new OptionItem(1, "全部"),
        new OptionItem(2, "主责"),
        new OptionItem(3, "同等"),
        new OptionItem(4, "次责"),
        new OptionItem(5, "无责"),
    ];

    private static IReadOnlyList<OptionItem> BuildInjuryOptions() =>
    [
        new OptionItem(0, "未填"),
        new OptionItem(1, "轻伤"),
        new OptionItem(2, "致残"),
        new OptionItem(3, "死亡"),
        new OptionItem(4, "财损"),
        new OptionItem(5, "无损失"),
    ];

    /// <summary>
    /// Built once and shared; the constructor and the choice setters look entries up here by value.
    /// </summary>
    private static readonly IReadOnlyList<OptionItem> Liabilities = BuildLiabilityOptions();

    private static readonly IReadOnlyList<OptionItem> Injuries = BuildInjuryOptions();

    private static readonly string[] Ordinals = ["甲", "乙", "丙", "丁", "戊", "己", "庚", "辛", "壬", "癸"];

    /// <summary>
    /// Eleven presets 0, 10, … 100, labelled "00", "10", … "100".
    /// </summary>
    private static readonly IReadOnlyList<OptionItem> RatioPresets =
        [.. Enumerable.Range(0, 11).Select(i => new OptionItem(i * 10, (i * 10).ToString("00", CultureInfo.InvariantCulture)))];

    public OptionItem SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            // Writes the preset's value as ratio text, e.g. preset 70 gives "70", through
            // LiabilityRatioText so the callback fires; picking the same preset again does nothing
            // even if the text was edited since.
            if (value is null || Equals(_selectedPreset, value)) return;
            _selectedPreset = value;
            OnPropertyChanged();
            LiabilityRatioText = value.Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public string PayableText
    {
        get => _payableText;
        private set => SetField(ref _payableText, value);
    }

    /// <summary>
    /// Called by the owner after a recalculation; like the other result setters, it does not call
    /// the changed callback.
    /// </summary>
    public void SetTotals(decimal lossTotal, decimal payable)
    {
        SetLossTotal(lossTotal);
        PayableText = Money.Format(payable);
    }

    public void SetLossTotal(decimal lossTotal)
    {
        // Rounds once and derives both texts from the rounded value, so LossTotalValue, the plain
        // text and the grouped text always agree.
        LossTotalValue = Money.Round(lossTotal);
        LossTotalText = Money.Format(LossTotalValue);
        LossTotalGroupedText = Money.FormatGrouped(LossTotalValue);
    }

    /// <summary>当事人损失合计（与赔偿结算核对用，避免对显示文本逆向解析）。</summary>
    public decimal LossTotalValue { get; private set; }
    public string SettlementText
    {
        get => _settlementText;
        private set => SetField(ref _settlementText, value);
    }

    public string SettlementColor
    {
        get => _settlementColor;
        private set => SetField(ref _settlementColor, value);
    }

    public void SetSettlement(PartySettlement settlement)
    {
        ArgumentNullException.ThrowIfNull(settlement);
        // A zero amount shows a grey "0.00" without direction; otherwise ShouldReceive picks the
        // prefix and colour and the amount is shown grouped.
        if (settlement.SettlementAmount == 0)
        {
            SettlementText = "0.00";
            SettlementColor = "#9CA3AF";
            return;
        }
        var prefix = settlement.ShouldReceive ? "应收 " : "应付 ";
        SettlementText = prefix + Money.FormatGrouped(settlement.SettlementAmount);
        SettlementColor = settlement.ShouldReceive ? "#047857" : "#1D4ED8";
    }

    public string LossTotalGroupedText
    {
        get => _lossTotalGroupedText;
        private set => SetField(ref _lossTotalGroupedText, value);
    }

    public string MedicalTotalText
    {
        get => _medicalTotalText;
        private set => SetField(ref _medicalTotalText, value);
    }

    public string DisabilityTotalText
    {
        get => _disabilityTotalText;
        private set => SetField(ref _disabilityTotalText, value);
    }

    public string PropertyTotalText
    {
        get => _propertyTotalText;
        private set => SetField(ref _propertyTotalText, value);
    }

    public string ExcludedTotalText
    {
        get => _excludedTotalText;
        private set => SetField(ref _excludedTotalText, value);
    }

    public void SetCategoryTotals(decimal medical, decimal disability, decimal property, decimal excluded)
    {
        // Each category is rounded before grouping; unlike SetLossTotal, no numeric value is kept.
        MedicalTotalText = Money.FormatGrouped(Money.Round(medical));
        DisabilityTotalText = Money.FormatGrouped(Money.Round(disability));
        PropertyTotalText = Money.FormatGrouped(Money.Round(property));
        ExcludedTotalText = Money.FormatGrouped(Money.Round(excluded));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // Returns false and raises nothing when the value is unchanged, which lets setters skip
        // their dependent notifications and the callback; on a change it raises for the caller's
        // name.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
