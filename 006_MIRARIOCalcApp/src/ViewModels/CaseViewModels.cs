/*
 * Defines the view-model types behind a case list, a document picker and drop-down lists.
 * CaseSummary holds the display data for one case. Its identity, accident time and party names are
 * fixed at construction. Document flags, current and agreement-hit state, and update time change
 * later through its Set methods, which raise PropertyChanged so bound views refresh.
 * DocumentItemViewModel is a read-only wrapper over a document template, and OptionItem pairs a
 * numeric value with its label.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Data;

namespace MIRARIO.Calc.App.ViewModels;

/// <summary>
/// Each Set method goes through a private setter or an equality check, so an event fires only when
/// a stored value actually changes; HasAnyDocument is the exception and is signalled directly by
/// SetFlags.
/// </summary>
public sealed class CaseSummary : System.ComponentModel.INotifyPropertyChanged
{
    private readonly string[] _partyNames;
    private bool _hasSimpleCalculation;
    private bool _hasPeopleMediation;
    private bool _hasTrafficPoliceMediation;
    private bool _isCurrent;
    private bool _isHitByAgreement;
    private System.DateTime _updatedAt;

    public CaseSummary(
        string caseId,
        string accidentTime,
        System.Collections.Generic.IEnumerable<string> partyNames,
        System.DateTime updatedAt,
        bool hasSimpleCalculation = false,
        bool hasPeopleMediation = false,
        bool hasTrafficPoliceMediation = false)
    {
        CaseId = caseId;
        // A null, empty or whitespace-only accident time is stored as "-", so the view never shows
        // a blank cell.
        AccidentTime = string.IsNullOrWhiteSpace(accidentTime) ? "-" : accidentTime;
        // Blank names are filtered out once here, so PartyCount and PartyNamesText see only filled
        // names; for example ["A", " ", "B"] gives a count of 2 and the text "A、B". The sequence
        // itself must not be null, as Where throws ArgumentNullException.
        _partyNames = partyNames.Where(n => !string.IsNullOrWhiteSpace(n)).ToArray();
        _updatedAt = updatedAt;
        _hasSimpleCalculation = hasSimpleCalculation;
        _hasPeopleMediation = hasPeopleMediation;
        _hasTrafficPoliceMediation = hasTrafficPoliceMediation;
    }

    public string CaseId { get; }

    public string AccidentTime { get; }

    public System.Collections.Generic.IReadOnlyList<string> PartyNames => _partyNames;

    public int PartyCount => _partyNames.Length;

    /// <summary>
    /// When every name was blank, or none were given, the placeholder text is shown instead of an
    /// empty string.
    /// </summary>
    public string PartyNamesText => _partyNames.Length == 0 ? "未填写" : string.Join("、", _partyNames);

    public System.DateTime UpdatedAt => _updatedAt;

    /// <summary>
    /// DateTime.MinValue is treated as "no time" and shown as "-"; other values use the invariant
    /// culture so the format does not depend on the machine's locale.
    /// </summary>
    public string UpdatedAtText => _updatedAt == System.DateTime.MinValue
        ? "-"
        : _updatedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    public bool HasSimpleCalculation
    {
        get => _hasSimpleCalculation;
        private set => SetField(ref _hasSimpleCalculation, value);
    }

    public bool HasPeopleMediation
    {
        get => _hasPeopleMediation;
        private set => SetField(ref _hasPeopleMediation, value);
    }

    public bool HasTrafficPoliceMediation
    {
        get => _hasTrafficPoliceMediation;
        private set => SetField(ref _hasTrafficPoliceMediation, value);
    }

    /// <summary>是否已经出过任意文书（简易计算 / 人民调解 / 派出所调解）。</summary>
    public bool HasAnyDocument =>
        _hasSimpleCalculation || _hasPeopleMediation || _hasTrafficPoliceMediation;

    public bool IsCurrent
    {
        get => _isCurrent;
        private set => SetField(ref _isCurrent, value);
    }

    public bool IsHitByAgreement
    {
        get => _isHitByAgreement;
        private set => SetField(ref _isHitByAgreement, value);
    }

    /// <summary>
    /// Internal and without change notification, so setting it does not update any bound view by
    /// itself.
    /// </summary>
    internal string? AgreementText { get; set; }

    /// <summary>
    /// Each flag raises its own event only if its value differs from the stored one.
    /// </summary>
    public void SetFlags(CaseWorkFlags flags)
    {
        HasSimpleCalculation = flags.HasCalculation;
        HasPeopleMediation = flags.HasPeopleMediation;
        HasTrafficPoliceMediation = flags.HasTrafficPoliceMediation;
        // HasAnyDocument 没有自己的 setter，需要单独触发一次变更通知。
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HasAnyDocument)));
    }

    public void SetCurrent(bool value) => IsCurrent = value;

    public void SetAgreementHit(bool value) => IsHitByAgreement = value;

    public void SetUpdatedAt(System.DateTime value)
    {
        // Both UpdatedAt and UpdatedAtText are notified below because the text is derived from the
        // same field.
        if (_updatedAt == value)
        {
            return;
        }

        _updatedAt = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(UpdatedAt)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(UpdatedAtText)));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills name with the calling property, so the event carries that property's
    /// name without a hard-coded string.
    /// </summary>
    private void SetField(ref bool field, bool value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (field == value)
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Returning CaseId lets controls that render items through ToString show the case id.
    /// </summary>
    public override string ToString() => CaseId;
}

/// <summary>
/// 单起案件的编辑草稿快照。
/// </summary>
public sealed record CaseDraftSnapshot(string Token, System.DateTime SavedAt, CaseRecord Record);

/// <summary>
/// 一项文书模板的只读投影。
/// </summary>
public sealed class DocumentItemViewModel
{
    /// <summary>
    /// Properties read through to the template on every access, so nothing is cached here.
    /// </summary>
    private readonly IDocumentTemplate _template;

    public DocumentItemViewModel(IDocumentTemplate template)
    {
        _template = template;
    }

    public string Key => _template.Key;

    public string Title => _template.Title;

    public DocumentCategory Category => _template.Category;

    public bool IsAvailable => _template.IsAvailable;

    /// <summary>展示的文本，不可用的模板会带上"（模板未迁移）"提示。</summary>
    public string Caption => _template.IsAvailable
        ? _template.Title
        : $"{_template.Title}（模板未迁移）";
}

/// <summary>
/// 下拉选项：数值与显示文本。
/// </summary>
public sealed record OptionItem(int Value, string Text)
{
    /// <summary>
    /// Returning Text lets a drop-down with no display member configured show the label rather than
    /// the record's default text.
    /// </summary>
    public override string ToString() => Text;
}
