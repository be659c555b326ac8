/*
 * Runs the editor for traffic-accident compensation cases. It holds the current case, whether a
 * draft or a stored case, along with its parties and item amounts, the paged and searchable case
 * list, the work-log statistics, and the rendered results and documents. Party edits come back
 * through the OnPartyChanged callback, which marks the case dirty, rebuilds transport options and
 * calls Recalculate. A new case starts as a draft keyed by a time-stamped token and kept in a JSON
 * snapshot file; EnsureCasePersisted gives it a real case ID and saves it to the repository. The
 * _loading flag stops edits from marking the case dirty and stops saves while a record is being
 * applied, and _isPersisted decides whether saving goes to the repository or to the draft file.
 * The last engine result is cached and reused by the statement HTML, the print data, the template
 * report and the mediation agreement.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Calc;
using MIRARIO.Calc.Contracts.Engine;
using MIRARIO.Calc.Core;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;
using MIRARIO.Calc.Data;

namespace MIRARIO.Calc.App.ViewModels;

/// <summary>案件编辑器。</summary>
public sealed class CaseEditorViewModel : INotifyPropertyChanged
{
    private static readonly string[] PartyNames = ["甲", "乙", "丙", "丁", "戊", "己", "庚", "辛", "壬", "癸"];
    private static readonly IReadOnlyList<int> EditableItemIds = CompensationItems.EditableIds;
    /// <summary>
    /// Shared empty collection that Items returns when no party is selected, so bindings get a
    /// collection rather than null.
    /// </summary>
    private static readonly ObservableCollection<ItemRow> EmptyItems = new();

    /// <summary>
    /// Page size for the case list; CasePageCount and ApplyCasePage both divide and slice by it.
    /// </summary>
    public const int CasePageSize = 10;
    /// <summary>
    /// Upper limit enforced by AddParty; the message shown there hard-codes the same number.
    /// </summary>
    public const int MaxParties = 10;

    /// <summary>
    /// Appended after the compulsory-insurance lines of the [ssfd] section, by both the local
    /// builder and the engine-text builder.
    /// </summary>
    private const string InsuranceCategoryNote = "（上述的“第一项”、“第二项”、“第三项”分别代表交强险的死亡伤残责任限额分项、医疗费用责任限额分项和财产损失责任限额分项。）";
    /// <summary>
    /// Written before the liability-share lines only when insurance lines were written first, in
    /// both share builders.
    /// </summary>
    private const string LiabilityShareLead = "扣除交强险赔偿后，各方当事人承担责任或无过错责任赔偿如下：";

    /// <summary>
    /// Fallback layout used when ApplyResultsTemplate gets a blank template; the four bracketed
    /// keys are the ones RenderSimpleReport fills.
    /// </summary>
    private const string DefaultResultsTemplate =
        "# 交通事故损害赔偿计算结果\n\n## 一、当事人基本信息\n[jbxx]\n\n## 二、损害赔偿项目及费用\n[pcxm]\n\n## 三、各方损失分担情况\n[ssfd]\n\n## 四、各方最终收支情况\n[zzsz]\n\n## 五、相关提示、说明\n" +
        "交强险的赔偿义务人为各被保险车辆的保险人，但被保险人或投保人在征得保险人同意之后可以先予以赔偿，事后向保险人索赔；机动车未参加第三者责任强制保险的，原则上应由机动车所有人或者管理人在相当于相应的强制保险责任限额范围内予以赔偿；本软件的算法是基于严格的权利义务关系，在实际操作中，如果满足交强险无责代赔、互碰自赔等前提条件，可考虑选择更加简便的结算方式。\n" +
        "免责声明：由于交通事故形态的多样性，并非每一起交通事故的赔偿都适合用本软件进行计算，在用软件进行计算之前，请确定各方的互赔关系是否存在。本着科学、严谨的态度，建议各位对本软件的计算结果只作参考。\n" +
        "--region-------------------说明--------------------------\n\n" +
        "    1.请不要修改方括号里的内容；\n" +
        "    2.标题行用「## 」开头，**这样写**是加粗；\n" +
        "    3.四段数据分别由 [jbxx] 当事人基本信息、[pcxm] 赔偿项目、[ssfd] 损失分担、[zzsz] 最终收支 生成，删掉某个占位符就不输出那段；\n" +
        "    4.想加自己的固定段落，直接写在两行占位符之间即可；\n" +
        "    5.本行及以下内容（region 之后）只是说明，不会出现在结果里；\n" +
        "    6.改乱了可以点「恢复初始模板」。\n" +
        "--endregion----------------说明--------------------------\n";

    /// <summary>
    /// Created by RefreshCalcEngine and may be null; RecalculateAsync then refuses to calculate,
    /// and an engine whose IsRemote is true takes the asynchronous path.
    /// </summary>
    private ICalcEngine? _engine;
    /// <summary>
    /// Last settlement, insurance and number results, all set together in ApplyResults and read by
    /// the report, print, statement and mediation builders.
    /// </summary>
    private CaseSettlementResult? _lastSettlement;
    private CaseInsuranceResult? _lastInsurance;
    private EngineCalcNumbers? _lastNumbers;
    private CaseRepository? _repository;
    private WorkLogRepository? _workLog;
    private string? _accidentTime;
    private string? _accidentAddress;
    private string? _description;
    private CaseSummary? _selected;
    private PartyRow? _selectedParty;
    /// <summary>
    /// Set by field and party edits and cleared after a save or a load; SaveIfDirty and
    /// AutoSaveIfDirty do nothing while it is false.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// True while records are applied or the list is reloaded; OnPartyChanged, SaveIfDirty and
    /// AutoSaveIfDirty return early while it is set.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// False for a draft whose _caseId is still the draft token; decides repository save versus
    /// draft snapshot, and what the ID displays show.
    /// </summary>
    private bool _isPersisted;
    /// <summary>
    /// Statistics range; null ends fall back to the month start and to today in StatsFromDate and
    /// StatsToDate.
    /// </summary>
    private DateTime? _statsFrom;
    private DateTime? _statsTo;
    private int _statCalculationCount;
    private int _statDocumentCount;
    private int _statMediationCount;
    private int _statCaseCount;
    private decimal _statAmount;
    private readonly DocumentService _documents;
    /// <summary>
    /// Set when data changes after a result (remote engine path) and cleared by a finished
    /// calculation; stale results are left out of the printed and HTML settlement tables and block
    /// the mediation agreement.
    /// </summary>
    private bool _resultStale;
    /// <summary>
    /// Re-entry guard for RecalculateAsync; a second call while one is running returns false at
    /// once.
    /// </summary>
    private bool _calcInFlight;
    private string _algoVersion = string.Empty;
    private string _databasePath = string.Empty;
    private string _statusText = string.Empty;
    private string _totalText = "-";
    private string _caseId = string.Empty;
    private TrafficInsuranceStandard _standard = TrafficInsuranceStandard.Current;
    private string _searchText = string.Empty;
    private string _memoText = string.Empty;
    /// <summary>
    /// Every known case, sorted newest first; _visibleCases is the search-filtered subset and Cases
    /// holds one page of it.
    /// </summary>
    private readonly List<CaseSummary> _allCases = new();
    private readonly List<CaseSummary> _visibleCases = new();
    private int _casePage = 1;
    /// <summary>
    /// Draft identity of the form "D" plus a 14-digit local timestamp; empty once the case is
    /// stored.
    /// </summary>
    private string _draftToken = string.Empty;
    /// <summary>
    /// Starts as "month" to match the month-start-to-today range the constructor sets.
    /// </summary>
    private string _activeStatsPreset = "month";
    private string _registrationCode = string.Empty;
    private string _simpleReport = string.Empty;

    public ObservableCollection<DocumentItemViewModel> DocumentItems { get; } = new();
    public ObservableCollection<CaseSummary> Cases { get; } = [];
    public ObservableCollection<PartyRow> Parties { get; } = [];
    /// <summary>
    /// Option values are the enum values cast to int; SelectedStandard casts them back.
    /// </summary>
    public IReadOnlyList<OptionItem> StandardOptions { get; } = [new((int)TrafficInsuranceStandard.Current, "现行 18万/1.8万/2000"), new((int)TrafficInsuranceStandard.Legacy, "旧 11万/1万/2000")];
    /// <summary>新建案件与欢迎页统一使用的交强险标准（在「其它设置」里调整）。</summary>
    public TrafficInsuranceStandard DefaultStandard { get; set; } = TrafficInsuranceStandard.Current;
    public IReadOnlyList<int> RatioPresets { get; } = [0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100];

    private bool _isCalcSound = true;
    private bool _isCalcRelated = true;
    private bool _showPeopleMediation = true;
    private bool _showTrafficPoliceMediation;
    private bool _showDocumentCustomization = true;

    /// <summary>
    /// Follows the selected party; the SelectedParty setter raises a change for Items so the grid
    /// rebinds.
    /// </summary>
    public ObservableCollection<ItemRow> Items => _selectedParty?.ItemRows ?? EmptyItems;
    public ObservableCollection<CategoryRow> CategoryRows { get; }

    /// <summary>结果展示的版式模板，[jbxx]/[pcxm]/[ssfd]/[zzsz] 为数据占位符（见样板说明）。</summary>
    private string _resultsTemplate = DefaultResultsTemplate;

    /// <summary>
    /// Order matters: category rows and document items exist before anything can render, the
    /// statistics range is set before the first query, and the engine is created before the first
    /// calculation.
    /// </summary>
    public CaseEditorViewModel()
    {
        // Three rows addressed by index in ApplyResults: 0 disability and death, 1 medical, 2
        // property; reordering them would put totals in the wrong rows.
        CategoryRows = new ObservableCollection<CategoryRow>
        {
            new("第一项　死亡伤残费用"),
            new("第二项　医疗费用"),
            new("第三项　财产损失")
        };
        // The service gets this view model's statement and agreement builders as delegates, so
        // generating a document calls back into the current case state.
        _documents = new DocumentService(BuildStatementHtml, BuildPeopleMediationDocument);
        foreach (var template in _documents.All)
            DocumentItems.Add(new DocumentItemViewModel(template));
        var today = DateTime.Today;
        // Default range is the first of this month through today, the same range the "month"
        // preset produces.
        _statsFrom = new DateTime(today.Year, today.Month, 1);
        _statsTo = today;
        RefreshCalcEngine();
        // Any add, remove or clear of parties refreshes the remove-button state and the readiness
        // panel, including the clears done while loading.
        Parties.CollectionChanged += (_, _) =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRemoveParty)));
            RefreshCalcMonitor();
        };
    }

    public CaseInsuranceResult? LastInsurance => _lastInsurance;

    public CaseRecord BuildCurrentRecord() => BuildRecord();

    /// <summary>按已算好的结果生成人民调解协议书。</summary>
    public PeopleMediationDocument BuildPeopleMediationDocument(CaseRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A missing or stale result throws instead of rendering, so agreement amounts always match
        // the last finished calculation.
        if (_lastInsurance == null || _lastSettlement == null || _resultStale)
            throw new InvalidOperationException("请先在当事人页点「简单计算」——协议里的金额必须来自已算好的结果。");
        var caseSettings = MediationStore.EnsureCase(record.CaseId, DateTime.Now);
        var defaults = MediationStore.LoadSettings();
        // The with-expression copies the default settings and replaces just Title and Unit.
        var settings = defaults with
        {
            Title = string.IsNullOrWhiteSpace(caseSettings.Title) ? defaults.Title : caseSettings.Title,
            Unit = string.IsNullOrWhiteSpace(caseSettings.Unit) ? defaults.Unit : caseSettings.Unit
        };
        // The supplement and the body edits made in the agreement window belong to the document too.
        var document = PeopleMediationAgreement.Render(
            new MediationDocumentInput(record, _lastInsurance, _lastSettlement, settings, caseSettings.Number,
                PeopleMediationAgreement.ToChineseDateText(caseSettings.Date), caseSettings.DecisionNumber, caseSettings.FactsText,
                caseSettings.SupplementText, _lastNumbers),
            MediationStore.LoadTemplate());
        // Stored body edits are applied to the rendered document only when there is at least one;
        // otherwise the rendered document is returned as is.
        return caseSettings.BodyEdits is { Count: > 0 } edits ? PeopleMediationEdits.Apply(document, edits, out _) : document;
    }

    /// <summary>生成指定文书；生成前先确保案件已入库。</summary>
    public string? GenerateDocument(string key)
    {
        if (!EnsureCasePersisted()) return null;
        // Looked up before generating; a key with no matching item still generates but writes no
        // work-log entry.
        var item = DocumentItems.FirstOrDefault(i => i.Key == key);
        try
        {
            var path = _documents.Generate(key, BuildRecord());
            StatusText = "已生成文书：" + path;
            if (item != null)
                RecordWork(WorkLogKind.DocumentDrawn, item.Category, item.Key, item.Title);
            return path;
        }
        catch (Exception ex)
        {
            StatusText = "生成文书失败：" + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Writes a work-log entry for the current case, then moves that case to the top by bumping its
    /// UpdatedAt, re-sorts, re-filters (which resets to page one), and rereads flags and
    /// statistics. It does nothing without a work log or case ID, and any failure is swallowed.
    /// </summary>
    private void RecordWork(WorkLogKind kind, DocumentCategory? category = null, string? docKey = null, string? title = null)
    {
        if (_workLog == null || string.IsNullOrEmpty(_caseId)) return;
        try
        {
            _workLog.Record(_caseId, kind, category, docKey, title, null);
            _allCases.FirstOrDefault(c => c.CaseId == _caseId)?.SetUpdatedAt(DateTime.Now);
            SortCases();
            ApplyCaseView(updateStatus: false);
            RefreshCaseFlags();
            RefreshStatistics();
        }
        catch { /* 工作记录写不进去不影响主流程 */ }
    }

    public bool CanRemoveParty => Parties.Count > 1;

    // ── 案件列表翻页 ──

    public int CasePage => _casePage;
    /// <summary>
    /// Pages needed for the filtered list, at least one: 23 visible cases give ceil(2.3) = 3 pages,
    /// and 0 visible cases still give 1.
    /// </summary>
    public int CasePageCount => Math.Max(1, (int)Math.Ceiling(_visibleCases.Count / (double)CasePageSize));
    public string CasePageText => $"第 {_casePage} / {CasePageCount} 页";
    public bool CanPrevCasePage => _casePage > 1;
    public bool CanNextCasePage => _casePage < CasePageCount;

    /// <summary>
    /// Steps forward one page if there is one and refills Cases; PrevCasePage mirrors it.
    /// </summary>
    public void NextCasePage()
    {
        if (!CanNextCasePage) return;
        _casePage++;
        ApplyCasePage();
    }

    public void PrevCasePage()
    {
        if (!CanPrevCasePage) return;
        _casePage--;
        ApplyCasePage();
    }

    public string DatabasePath { get => _databasePath; private set => SetField(ref _databasePath, value); }

    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }

    public string TotalText { get => _totalText; private set => SetField(ref _totalText, value); }

    /// <summary>
    /// Choosing another case first saves pending edits of a stored case, or for a draft drops the
    /// unsaved edits and deletes the draft file; a non-null choice is then loaded.
    /// </summary>
    public CaseSummary? Selected
    {
        get => _selected;
        set
        {
            // SetField returns false when the same summary is chosen again, so nothing is saved or
            // reloaded.
            if (!SetField(ref _selected, value)) return;
            if (_isPersisted)
                SaveIfDirty();
            else
            {
                _dirty = false;
                DeleteDraftSnapshot();
            }
            if (value != null) LoadCase(value.CaseId);
        }
    }

    /// <summary>
    /// Changing the party raises Items and ActivePartyChanged so the item grid and the embedded
    /// calculator follow the new party.
    /// </summary>
    public PartyRow? SelectedParty
    {
        get => _selectedParty;
        set
        {
            if (!SetField(ref _selectedParty, value)) return;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Items)));
            ActivePartyChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>基础信息区「交强险标准」下拉绑定的当前项；写入时同步法条版本并重算。</summary>
    public OptionItem SelectedStandard
    {
        // Falls back to the first option if the current standard has no matching entry.
        get => StandardOptions.FirstOrDefault(o => o.Value == (int)_standard) ?? StandardOptions[0];
        set
        {
            // Null and unchanged values are ignored; a real change marks the case dirty and
            // recalculates under the new limits.
            if (value == null) return;
            var next = (TrafficInsuranceStandard)value.Value;
            if (next == _standard) return;
            _standard = next;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedStandard)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseCurrentStandard)));
            _dirty = true;
            Recalculate();
        }
    }

    /// <summary>新建草稿案件：先不入库，完成简单计算或生成文书后才生成案件ID。</summary>
    public void StartNewCase()
    {
        if (_repository == null) return;
        SaveIfDirty();
        _loading = true;
        try
        {
            Parties.Clear();
            // Same timestamp format as a real case ID, with a leading "D" so the draft token and
            // stored IDs stay apart.
            _draftToken = "D" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            _caseId = _draftToken;
            _isPersisted = false;
            _selected = null;

            _accidentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            _accidentAddress = null;
            _description = null;
            _memoText = string.Empty;
            _standard = DefaultStandard;
            var first = new PartyRow(1, string.Empty, 0, 0, 1, null, OnPartyChanged);
            Parties.Add(first);
            // Set inside the loading block so party callbacks fired while wiring the row do not
            // mark the new draft dirty.
            SelectedParty = first;
            _dirty = false;
        }
        finally
        {
            _loading = false;
        }
        RebuildTransportOptions();
        Recalculate();
        // A fresh draft starts without a snapshot file; SaveDraftSnapshot writes one later through
        // Refresh or SaveCurrent.
        DeleteDraftSnapshot();
        UpdateCurrentCaseFlags();
        RaiseCaseIdentityChanged();
        // Raised because _selected was cleared directly without going through the setter.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccidentTime)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccidentAddress)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MemoText)));
        StatusText = "新建案件（草稿）：完成简单计算或生成文书后，才正式生成案件ID并入库。";
    }

    // ── 案件ID生成时机：新建草稿；简单计算或生成任一文书时才入库生成案件ID ──

    /// <summary>当前草稿尚未入库时，生成案件ID并写入本地 SQLite。</summary>
    public bool EnsureCasePersisted()
    {
        if (_isPersisted) return true;
        if (_repository == null)
        {
            StatusText = "没有可用的案件数据库，无法生成案件ID。";
            return false;
        }
        if (Parties.Count == 0)
        {
            StatusText = "没有当事人，无法生成案件ID。";
            return false;
        }
        // The ID is the current local time to the second, for example 14 digits such as
        // yyyyMMddHHmmss.
        var candidate = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        var offsetSeconds = 1;
        // On a clash, the next tries are the timestamps one, two, and so on seconds ahead, read
        // afresh from the clock each time, for up to 120 tries.
        while (_allCases.Any(c => c.CaseId == candidate) && offsetSeconds <= 120)
        {
            candidate = DateTime.Now.AddSeconds(offsetSeconds).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            offsetSeconds++;
        }

        // Kept so a failed save puts the draft token back and the editor stays a draft.
        var prevId = _caseId;
        try
        {
            _caseId = candidate;
            // BuildRecord reads _caseId, so the new ID must be assigned before the record is
            // built.
            _repository.Save(BuildRecord());
            _isPersisted = true;
            _dirty = false;
            // Writes the memo under the new ID; the memo text typed while drafting was saved under
            // the draft token.
            SaveMemo();
        }
        catch (Exception ex)
        {
            _caseId = prevId;
            StatusText = "案件入库失败：" + ex.Message;
            return false;
        }

        // Built locally with all work flags false instead of reloading the list from the
        // repository.
        var summary = new CaseSummary(candidate, _accidentTime, Parties.Select(p => p.Name), DateTime.Now, false, false, false);
        _allCases.Add(summary);
        SortCases();
        RefreshCaseFlags();
        ApplyCaseView(updateStatus: false);
        // Set directly rather than through Selected, whose setter would save and reload the case.
        _selected = summary;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));

        DeleteDraftSnapshot();
        UpdateCurrentCaseFlags();
        RaiseCaseIdentityChanged();
        StatusText = "已生成案件ID：" + candidate + "，并写入数据库。";
        return true;
    }

    public bool IsDraft => !_isPersisted;

    /// <summary>生成文书弹窗「当前操作案件」：没编号时显示待生成。</summary>
    public string DocumentCaseLabel =>
        _isPersisted && !string.IsNullOrEmpty(_caseId)
            ? "当前案件：" + _caseId
            : "当前操作：待生成（生成文书的瞬间正式入库）";

    /// <summary>欢迎页「当前操作ID」：草稿显示待生成。</summary>
    public string CaseIdDisplay =>
        _isPersisted && !string.IsNullOrEmpty(_caseId) ? _caseId : "待生成";

    public string DraftHint =>
        _isPersisted ? string.Empty : "完成简单计算或生成文书后自动入库";

    /// <summary>点击「简单计算」后保存结果快照并记一笔工作记录（由界面调用）。</summary>
    public void RecordSimpleCalculation()
    {
        SaveResultSnapshot();
        RecordWork(WorkLogKind.Calculation);
    }

    /// <summary>把「生成当前方案」的结果报告存到案件旁边，关了软件还能读回来。</summary>
    private void SaveResultSnapshot()
    {
        // Only stored cases get a result file, keyed by case ID.
        if (!_isPersisted || string.IsNullOrEmpty(_caseId)) return;
        SavedResultStore.Save(_caseId, SimpleReport);
    }

    /// <summary>读回某案件最近一次「生成当前方案」的结果；从没算过就返回 null。</summary>
    public static SavedResult? LoadSavedResult(string caseId) => SavedResultStore.Load(caseId);

    /// <summary>这个案件是否在调解模块里生成过协议书；有就返回文件路径，没有返回 null。</summary>
    public static string? GetSavedMediationPath(string caseId)
    {
        // Uses the same folder and file-name pattern that LoadAgreementText reads; blank IDs and
        // any I/O error give null.
        if (string.IsNullOrWhiteSpace(caseId)) return null;
        try
        {
            var path = System.IO.Path.Combine(DocumentService.OutputFolder, $"人民调解协议书-{caseId}.html");
            return System.IO.File.Exists(path) ? path : null;
        }
        catch { return null; }
    }

    /// <summary>不切换当前案件，直接从库里取一份快照（用于看那些已生成文书）。</summary>
    public CaseRecord? LoadRecordSnapshot(string caseId)
    {
        // Reads straight from the repository without touching the editor state; blank ID, no
        // repository or a failed read give null.
        if (string.IsNullOrWhiteSpace(caseId) || _repository == null) return null;
        try { return _repository.Load(caseId); }
        catch { return null; }
    }

    /// <summary>
    /// 删除一个已入库的案件：库里的当事人 + 赔偿项目跟着一起走，工作记录、
    /// 生成当前方案的快照、便笺也一并删掉。删的是当前正编辑的案件就回到新建草稿。
    /// </summary>
    public bool DeleteCase(string caseId, out string message)
    {
        // Order: the repository delete decides success, then work-log entries and side files are
        // removed, then the in-memory list and statistics are refreshed.
        message = string.Empty;
        if (_repository == null)
        {
            message = "没有可用的案件数据库。";
            return false;
        }
        if (string.IsNullOrWhiteSpace(caseId))
        {
            message = "没有指定要删除的案件。";
            return false;
        }
        try
        {
            // False from the repository means no such case, and nothing else is touched.
            if (!_repository.Delete(caseId))
            {
                message = "未找到案件 " + caseId + "。";
                return false;
            }
            _workLog?.DeleteForCase(caseId);
            DeleteCaseSideFiles(caseId);

            var hit = _allCases.FirstOrDefault(c => c.CaseId == caseId);
            if (hit != null) _allCases.Remove(hit);
            // Checked before StartNewCase can change _caseId; a draft is never treated as the
            // deleted case.
            var wasCurrent = _isPersisted && _caseId == caseId;

            ApplyCaseView(updateStatus: false);
            RefreshStatistics();

            if (wasCurrent)
            {
                // Cleared so the SaveIfDirty call inside StartNewCase does not save the case that
                // was just deleted back into the repository.
                _dirty = false;
                StartNewCase();
                message = "已删除案件 " + caseId + "，当事人模块已回到新建草稿。";
            }
            else
            {
                UpdateCurrentCaseFlags();
                message = "已删除案件 " + caseId + "。";
            }
            StatusText = message;
            return true;
        }
        catch (Exception ex)
        {
            message = "删除失败：" + ex.Message;
            StatusText = message;
            return false;
        }
    }

    /// <summary>案件文件夹里跟库分开存放的那些数据，删案件时一并清掉，免得留一堆孤儿文件。</summary>
    private static void DeleteCaseSideFiles(string caseId)
    {
        try
        {
            var savedResult = SavedResultStore.PathOf(caseId);
            if (System.IO.File.Exists(savedResult)) System.IO.File.Delete(savedResult);

            var memo = MemoPath(caseId);
            if (System.IO.File.Exists(memo)) System.IO.File.Delete(memo);
        }
        catch { /* 删不掉附属文件不影响案件本身，忽略 */ }
    }

    /// <summary>当前正在编辑的不是指定案件时返回 true。</summary>
    public bool IsEditingAnotherCase(string caseId) =>
        !string.IsNullOrWhiteSpace(_caseId) && _caseId != caseId;

    /// <summary>当前案件里的当事人姓名（顿号分隔）。</summary>
    public string PartyNamesHint =>
        Parties.Count == 0
            ? "无当事人"
            : string.Join("、", Parties.Select(p => string.IsNullOrWhiteSpace(p.Name) ? "（未填）" : p.Name));

    /// <summary>双击案件：载入到当事人模块后可直接继续核算。</summary>
    public bool ActivateCase(string caseId)
    {
        var summary = _allCases.FirstOrDefault(c => c.CaseId == caseId);
        if (summary == null)
        {
            StatusText = "未找到案件 " + caseId + "。";
            return false;
        }
        // Activating the case already open is a no-op apart from the status message.
        if (_isPersisted && _caseId == caseId)
        {
            StatusText = "案件 " + caseId + " 已在当事人模块中，可直接继续核算。";
            return true;
        }
        if (_isPersisted)
            SaveIfDirty();
        else
            DeleteDraftSnapshot();
        // The field is set directly so the Selected setter does not repeat the save and load done
        // here.
        _selected = summary;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        LoadCase(caseId);
        StatusText = "已载入案件 " + caseId + "，可在当事人模块继续核算。";
        return true;
    }

    /// <summary>「采用2024年8月1日交强险标准」勾选绑定。</summary>
    public bool UseCurrentStandard
    {
        get => _standard == TrafficInsuranceStandard.Current;
        set
        {
            if (value == UseCurrentStandard) return;
            SelectedStandard = StandardOptions.First(o =>
                o.Value == (value ? (int)TrafficInsuranceStandard.Current : (int)TrafficInsuranceStandard.Legacy));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseCurrentStandard)));
        }
    }

    public string HeaderText => "欢迎使用赔偿计算系统，当前操作ID：" + CaseIdDisplay;

    /// <summary>
    /// Like the address and description setters below, edits mark the case dirty so auto-save picks
    /// them up.
    /// </summary>
    public string AccidentTime
    {
        get => _accidentTime;
        set
        {
            if (!SetField(ref _accidentTime, value)) return;
            _dirty = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccidentTime)));
        }
    }

    public string AccidentAddress
    {
        get => _accidentAddress;
        set
        {
            if (!SetField(ref _accidentAddress, value)) return;
            _dirty = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccidentAddress)));
        }
    }

    public string Description
    {
        get => _description;
        set
        {
            if (!SetField(ref _description, value)) return;
            _dirty = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description)));
        }
    }

    /// <summary>
    /// Writes the percentage as invariant text into the selected party's ratio field; nothing
    /// happens without a selected party.
    /// </summary>
    public void ApplyRatioPreset(int percent)
    {
        if (SelectedParty == null) return;
        SelectedParty.LiabilityRatioText = percent.ToString(CultureInfo.InvariantCulture);
    }

    public bool IsCalcSound { get => _isCalcSound; set => SetField(ref _isCalcSound, value); }
    public bool IsCalcRelated { get => _isCalcRelated; set => SetField(ref _isCalcRelated, value); }

    /// <summary>菜单可见性（与 AppSettings 同名开关对应，由主窗口读写）。</summary>
    public bool ShowPeopleMediation { get => _showPeopleMediation; set => SetField(ref _showPeopleMediation, value); }
    public bool ShowTrafficPoliceMediation { get => _showTrafficPoliceMediation; set => SetField(ref _showTrafficPoliceMediation, value); }
    public bool ShowDocumentCustomization { get => _showDocumentCustomization; set => SetField(ref _showDocumentCustomization, value); }

    /// <summary>最近一次引擎计算返回的结构化数字（未算或本地草稿时为 null）。</summary>
    public EngineCalcNumbers? LastNumbers => _lastNumbers;

    /// <summary>
    /// Puts calculator output into the selected item: blank text clears it, text containing any of
    /// + - * / becomes a formula, and anything else becomes a plain amount. Returns false when
    /// linking is off, no item is selected or the item ID is 20.
    /// </summary>
    public bool ApplyCalculatorText(string text)
    {
        if (!_isCalcRelated) return false;

        var item = SelectedParty?.SelectedItem;
        if (item == null) return false;

        if (item.ItemId == 20) return false;

        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            item.ClearByCalculator();
            return true;
        }
        // A leading minus also counts as an operator, so "-50" is stored as a formula rather than
        // an amount.
        if (HasOperator(trimmed))
            item.SetFormulaFromCalculator(trimmed);
        else
            item.SetAmountFromCalculator(trimmed);
        return true;
    }

    private static bool HasOperator(string text) => text.IndexOfAny(['+', '-', '*', '/']) >= 0;

    /// <summary>
    /// Both repositories use the same database path; Refresh then loads the list and opens the
    /// first case, and statistics are recounted.
    /// </summary>
    public void OpenDatabase(string path)
    {
        DatabasePath = path;
        _repository = new CaseRepository(path);
        _workLog = new WorkLogRepository(path);
        Refresh();
        RefreshStatistics();
    }

    /// <summary>
    /// Reloads the case list from the repository, merges work flags and last activity into each
    /// summary, sorts, shows the first page and opens the newest case; a missing database leaves
    /// the lists empty with a status message.
    /// </summary>
    public void Refresh()
    {
        // 先把手头没存的东西暂存起来，免得搜索/翻页重刷时把它冲掉
        if (!_isPersisted) SaveDraftSnapshot();
        _loading = true;
        try
        {
            // Everything is cleared before the existence check, so a missing database leaves an
            // empty list and no parties.
            Cases.Clear();
            _allCases.Clear();
            Parties.Clear();
            TotalText = "-";
            if (_repository == null || !File.Exists(DatabasePath))
            {
                StatusText = "数据库不存在：" + DatabasePath;
                return;
            }
            var flags = _workLog?.LoadCaseFlags() ?? new Dictionary<string, CaseWorkFlags>();
            var lastActivity = _workLog?.LoadLastActivity() ?? new Dictionary<string, DateTime>();
            foreach (var head in _repository.ListCaseHeads())
            {
                flags.TryGetValue(head.CaseId, out var cf);
                var updated = head.UpdatedAt;
                // The list time is the later of the record's own update time and its last work-log
                // activity, so generating a document moves an old case up.
                if (lastActivity.TryGetValue(head.CaseId, out var last) && last > updated) updated = last;
                _allCases.Add(new CaseSummary(
                    head.CaseId,
                    head.AccidentTime,
                    head.PartyNames,
                    updated,
                    cf?.HasCalculation == true,
                    cf?.HasPeopleMediation == true,
                    cf?.HasTrafficPoliceMediation == true));
            }
            SortCases();
            ApplyCaseView(updateStatus: false);
            if (_allCases.Count > 0)
            {
                // Opens the newest case directly, bypassing the Selected setter, whose save logic
                // is already blocked by _loading.
                _selected = _allCases[0];
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
                LoadCase(_allCases[0].CaseId);
            }
            StatusText = _allCases.Count == 0
                ? "库中没有案件，可点「新建案件」。"
                : HasSearchKeyword
                    ? $"搜索「{_searchText.Trim()}」命中 {Cases.Count} 个案件（共 {_allCases.Count} 个）。"
                    : $"共 {_allCases.Count} 个案件。";
        }
        catch (Exception ex)
        {
            StatusText = "读取失败：" + ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    // ── 查找 ────────────────────────────────────────────────
    //
    // 查的是整组案件（含排在后面没显示出来的），不是屏幕上那十条。
    // 输入就筛，不需要再点「查找」。

    /// <summary>查找框内容，输入即筛选。</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null becomes empty; each change refilters all cases and returns to page one.
            if (_searchText == value) return;
            _searchText = value ?? string.Empty;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SearchText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSearchKeyword)));
            ApplyCaseView();
        }
    }

    public bool HasSearchKeyword => _searchText.Trim().Length > 0;

    /// <summary>左下角那行：没查时是「共 N 条记录」，查了之后是「匹配 x 条 / 共 y 条」。</summary>
    public string CaseListSummary => HasSearchKeyword
        ? $"匹配 {_visibleCases.Count} 条 / 共 {_allCases.Count} 条"
        : $"共 {_allCases.Count} 条记录";

    public void ClearSearch() => SearchText = string.Empty;

    /// <summary>按查找框里的词重排「所有案件」，再从头取一页显示。</summary>
    private void ApplyCaseView(bool updateStatus = true)
    {
        var keyword = _searchText.Trim();
        _visibleCases.Clear();
        Cases.Clear();
        foreach (var c in _allCases)
        {
            if (keyword.Length == 0)
            {
                // With no keyword every case is visible and any earlier agreement-match mark is
                // cleared.
                c.SetAgreementHit(false);
                _visibleCases.Add(c);
                continue;
            }
            var byId = c.CaseId.Contains(keyword, StringComparison.OrdinalIgnoreCase);
            var byParty = c.PartyNames.Any(n => n.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            // 案号、当事人对不上时再去协议文本里找
            var byText = !byId && !byParty && AgreementContains(c, keyword);
            // Marks cases that matched only through the agreement text; an ID or name match leaves
            // the mark false.
            c.SetAgreementHit(byText);
            if (byId || byParty || byText) _visibleCases.Add(c);
        }
        // Filtering always restarts at page one, since the old page number may be past the end of
        // the new list.
        _casePage = 1;
        ApplyCasePage();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CaseListSummary)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSearchKeyword)));

        if (!updateStatus) return;
        if (keyword.Length == 0)
        {
            StatusText = _allCases.Count == 0 ? "库中没有案件，可点「新建案件」。" : $"共 {_allCases.Count} 个案件。";
            return;
        }
        StatusText = _visibleCases.Count == 0
            ? $"没有匹配「{keyword}」的案件（共 {_allCases.Count} 个）。"
            : $"搜索「{keyword}」命中 {_visibleCases.Count} 个案件（共 {_allCases.Count} 个）。";
    }

    /// <summary>
    /// Shows one slice of the filtered list: page 2 skips 10 and takes the next 10.
    /// </summary>
    private void ApplyCasePage()
    {
        Cases.Clear();
        var skip = (_casePage - 1) * CasePageSize;
        foreach (var c in _visibleCases.Skip(skip).Take(CasePageSize)) Cases.Add(c);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CasePage)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CasePageCount)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CasePageText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanPrevCasePage)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanNextCasePage)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CaseListSummary)));
    }

    /// <summary>
    /// 协议文本里有没有关键词。「人民调解协议书」只读一次，之后缓存在案件摘要上。
    /// </summary>
    private static bool AgreementContains(CaseSummary summary, string keyword)
    {
        // The text is read once per summary and cached, and an empty result from a missing file is
        // cached as well, so later searches reuse it.
        var text = summary.AgreementText ?? LoadAgreementText(summary.CaseId);
        summary.AgreementText = text;
        return text.Length > 0 && text.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    private static string LoadAgreementText(string caseId)
    {
        try
        {
            // Same file location as GetSavedMediationPath; a missing file or read error yields
            // empty text, which never matches.
            var path = System.IO.Path.Combine(DocumentService.OutputFolder, $"人民调解协议书-{caseId}.html");
            return System.IO.File.Exists(path) ? HtmlToPlainText(System.IO.File.ReadAllText(path)) : string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>粗略剥掉标签——只要能搜出关键词就够了，不需要排版。</summary>
    private static string HtmlToPlainText(string html)
    {
        var sb = new StringBuilder(html.Length);
        var inTag = false;
        foreach (var ch in html)
        {
            if (ch == '<') inTag = true;
            else if (ch == '>') { inTag = false; sb.Append(' '); }
            else if (!inTag) sb.Append(ch);
        }
        return sb.ToString().Replace("&nbsp;", " ").Replace("&amp;", "&")
            .Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"");
    }

    /// <summary>
    /// Newest UpdatedAt first; cases with equal times fall back to ordinal case ID, largest first.
    /// </summary>
    private void SortCases() =>
        _allCases.Sort((a, b) =>
                   a.UpdatedAt != b.UpdatedAt
                       ? b.UpdatedAt.CompareTo(a.UpdatedAt)
                       : string.CompareOrdinal(b.CaseId, a.CaseId));

    /// <summary>
    /// Saves a one-party case straight to the repository under a timestamp ID, then reloads the
    /// list and selects it. If the new case is already first after Refresh, the setter sees no
    /// change and the load done by Refresh stands.
    /// </summary>
    public void CreateCase()
    {
        if (_repository == null) return;
        SaveIfDirty();
        var caseId = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        var record = new CaseRecord(
            caseId,
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            LoadRegionCode(),
            DefaultStandard,
            [new CasePartyRecord(1, string.Empty, 0, 0, null, null, new Dictionary<int, decimal>())]);
        try
        {
            _repository.Save(record);
            _isPersisted = true;
            _draftToken = string.Empty;
            _loading = true;
            Refresh();
            _loading = false;
            Selected = Cases.FirstOrDefault(c => c.CaseId == caseId) ?? Cases.FirstOrDefault();
            StatusText = "已新建案件 " + caseId + "，可直接录入分项金额。";
        }
        catch (Exception ex)
        {
            _loading = false;
            StatusText = "新建失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Drafts go to the snapshot file only; stored cases go to the repository. In both cases a
    /// successful path clears the dirty flag, and nothing happens without a repository or ID.
    /// </summary>
    public void SaveCurrent()
    {
        if (_repository == null || string.IsNullOrEmpty(_caseId)) return;
        if (!_isPersisted)
        {
            SaveDraftSnapshot();
            _dirty = false;
            return;
        }
        try
        {
            _repository.Save(BuildRecord());
            _dirty = false;
            UpdateStatus();
        }
        catch (Exception ex)
        {
            StatusText = "保存失败：" + ex.Message;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// 供计算器内嵌顶部栏直接读取的当前案件编号；尚无案件时为 null。
    /// </summary>
    public string? CurrentCaseId => _isPersisted && !string.IsNullOrEmpty(_caseId)
        ? _caseId
        : null;

    /// <summary>案件编号变化后刷新欢迎区、左下当前案件徽标等依赖 <see cref="CaseIdDisplay"/> 的绑定。</summary>
    public void RefreshCaseIdentity() => RaiseCaseIdentityChanged();

    /// <summary>
    /// Every value shown here derives from _caseId and _isPersisted, so call it after either
    /// changes.
    /// </summary>
    private void RaiseCaseIdentityChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HeaderText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentCaseId)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CaseIdDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDraft)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DraftHint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DocumentCaseLabel)));
    }

    /// <summary>
    /// Marks the summary of the open stored case as current; while a draft is open no summary is
    /// marked.
    /// </summary>
    private void UpdateCurrentCaseFlags()
    {
        var persisted = _isPersisted && !string.IsNullOrEmpty(_caseId);
        foreach (var c in _allCases)
            c.SetCurrent(persisted && c.CaseId == _caseId);
    }

    /// <summary>左下角便笺，按案件存一份（库外面的一个小文件，不进 SQLite）。</summary>
    public string MemoText
    {
        get => _memoText;
        set
        {
            // Each change is written to the memo file at once, with no dirty flag or timer.
            if (_memoText == value) return;
            _memoText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MemoText)));
            SaveMemo();
        }
    }

    /// <summary>按案件编号定位的便笺文件。</summary>
    private static string MemoPath(string caseId) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MIRARIO.Calc",
            "notes",
            caseId + ".txt");

    /// <summary>
    /// Reads the memo without going through the setter, so loading does not write the file back.
    /// </summary>
    private void LoadMemo(string caseId)
    {
        var path = MemoPath(caseId);
        _memoText = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MemoText)));
    }

    /// <summary>
    /// Creates the notes folder when needed; write failures are swallowed and the text stays in
    /// memory.
    /// </summary>
    private void SaveMemo()
    {
        if (string.IsNullOrEmpty(_caseId)) return;
        try
        {
            var path = MemoPath(_caseId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, _memoText);
        }
        catch { /* 便笺写不下来不影响主流程，静默 */ }
    }

    /// <summary>立即把便笺写一次，并在状态栏提示。</summary>
    public void SaveMemoNow()
    {
        SaveMemo();
        StatusText = string.IsNullOrEmpty(_caseId) ? "没有打开的案件。" : "便笺已保存（" + _caseId + "）。";
    }

    /// <summary>界面助手写状态栏用，避免把整个 ViewModel 往各处传。</summary>
    public void SetStatus(string text) => StatusText = text;

    // ── 设置 / 导出 ───────────────────────────────
    public string RegistrationCode
    {
        get => _registrationCode;
        // The display text has its own change notification because it is derived from the code.
        set { if (SetField(ref _registrationCode, value)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RegistrationCodeDisplay))); }
    }

    public string RegistrationCodeDisplay =>
        string.IsNullOrWhiteSpace(_registrationCode) ? "未注册" : _registrationCode;

    public string DatabaseFolder =>
        string.IsNullOrEmpty(DatabasePath) ? string.Empty : Path.GetDirectoryName(DatabasePath) ?? string.Empty;

    public string AutoSaveDescription => "每 3 秒自动保存；切换案件、关闭窗口时也会保存一次。";

    /// <summary>
    /// Collects the current case into print rows: header values, a one-line party summary,
    /// non-empty items per party, the three category amounts, and settlement rows when the last
    /// result is not stale. Values missing from the last settlement print as "0.00".
    /// </summary>
    public MIRARIO.Calc.App.Services.Print.StatementPrintData BuildPrintData(string operatorName)
    {
        var doc = new MIRARIO.Calc.App.Services.Print.StatementPrintData
        {
            Title = "交通事故损害赔偿清单",
            CaseNo = _caseId ?? string.Empty,
            CalcDate = DateTime.Now.ToString("yyyy-MM-dd"),
            AccidentTime = string.IsNullOrWhiteSpace(_accidentTime) ? "-" : _accidentTime,
            StandardText = SelectedStandard.Text,
            Total = string.IsNullOrWhiteSpace(TotalText) ? "0.00" : TotalText,
            InsuranceTotal = _lastSettlement is { } st0 ? Money.Format(st0.TotalInsurance) : "0.00",
            RemainingPool = _lastSettlement is { } st1 ? Money.Format(st1.RemainingPool) : "0.00",
            Operator = operatorName,
            Statement = "以上金额按现行标准计算，供调解参考；最终以调解协议或生效裁判为准。"
        };
        // Written in capital Chinese numerals from the last settlement's total loss, or zero when
        // nothing has been calculated.
        doc.TotalCn = Money.ToChineseUpper(_lastSettlement?.TotalLoss ?? 0m);
        // Parties are joined by "；" and the summary ends with "。"; each reads caption, name, then
        // "(transport, liability, 赔偿比例 N%)", and the ratio part is left out when no ratio is set.
        doc.PartySummary = Parties.Count == 0
            ? string.Empty
            : string.Join("；", Parties.Select(p =>
                $"{p.Caption}{p.Name}（{p.Transport.Text}，{p.Liability.Text}"
                + (p.LiabilityRatio is null ? "）" : $"，赔偿比例 {p.LiabilityRatio}%）"))) + "。";

        foreach (var p in Parties)
        {
            doc.Parties.Add(new MIRARIO.Calc.App.Services.Print.StatementPartyRow
            {
                Caption = p.Caption,
                Name = p.Name,
                Transport = p.Transport.Text,
                Liability = p.Liability.Text,
                Ratio = p.LiabilityRatio is null ? "-" : p.LiabilityRatio + "%",
                Injury = p.Injury.Text,
                LossTotal = p.LossTotalText
            });
            foreach (var row in p.ItemRows)
            {
                // Rows with a zero amount and no typed input are left out; a zero row that has a
                // formula is kept.
                if (row.Amount == 0 && string.IsNullOrWhiteSpace(row.Input)) continue;
                doc.Items.Add(new MIRARIO.Calc.App.Services.Print.StatementItemRow
                {
                    Party = p.ResultTitle,
                    Name = row.Title,
                    Formula = row.Input,
                    Amount = Money.Format(row.Amount)
                });
            }
        }
        foreach (var r in CategoryRows)
            doc.Categories.Add(new MIRARIO.Calc.App.Services.Print.StatementCategoryRow { Title = r.Title, Amount = r.Amount });

        if (_lastSettlement is { } s && !_resultStale)
        {
            foreach (var st in s.Parties)
            {
                // PartyIndex is a position in Parties, so settlement rows refer to parties in
                // their current order.
                var party = Parties[st.PartyIndex];
                doc.Settlements.Add(new MIRARIO.Calc.App.Services.Print.StatementSettlementRow
                {
                    Party = party.ResultTitle,
                    Share = Money.Format(st.LiabilityShare),
                    Insurance = Money.Format(st.InsuranceBorne),
                    TotalBorne = Money.Format(st.TotalBorne),
                    Settlement = st.SettlementAmount == 0m ? "0.00"
                        : (st.ShouldReceive ? "应收 " : "应付 ") + Money.Format(st.SettlementAmount)
                });
            }
        }

        return doc;
    }

    /// <summary>
    /// Builds a standalone HTML statement of the current case. It is used by ExportStatement and
    /// handed to the document service, and returns an empty string when there is no ID or no party.
    /// </summary>
    public string BuildStatementHtml()
    {
        if (string.IsNullOrEmpty(_caseId) || Parties.Count == 0) return string.Empty;
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>赔偿清单 {_caseId}</title>");
        sb.AppendLine("<style>body{font-family:'Microsoft YaHei',sans-serif;font-size:14px;margin:28px;}");
        sb.AppendLine("h1{font-size:20px;text-align:center;}table{border-collapse:collapse;width:100%;margin:10px 0;}");
        sb.AppendLine("th,td{border:1px solid #999;padding:4px 8px;}th{background:#EAF7FE;}td.n{text-align:right;}");
        sb.AppendLine("h2{font-size:16px;margin:18px 0 6px;}</style></head><body>");
        sb.AppendLine("<h1>交通事故损害赔偿清单</h1>");
        sb.AppendLine($"<p>案件号：{_caseId}　事故发生时间：{_accidentTime ?? "-"}　交强险标准：{SelectedStandard.Text}</p>");

        sb.AppendLine("<h2>当事人</h2><table><tr><th>序号</th><th>姓名</th><th>交通方式</th><th>事故责任</th><th>赔偿比例</th><th>损害情况</th></tr>");
        foreach (var p in Parties)
        {
            sb.AppendLine($"<tr><td>{p.Caption}</td><td>{p.Name}</td><td>{p.Transport.Text}</td>" +
                          $"<td>{p.Liability.Text}</td><td>{(p.LiabilityRatio is null ? "-" : p.LiabilityRatio + "%")}</td>" +
                          $"<td>{p.Injury.Text}</td></tr>");
        }
        sb.AppendLine("</table>");

        sb.AppendLine("<h2>各当事人赔偿项目</h2>");
        foreach (var p in Parties)
        {
            sb.AppendLine($"<h3>{p.Caption}（{p.Name}）　损失合计：{p.LossTotalText}</h3>");
            sb.AppendLine("<table><tr><th>赔偿项目</th><th>项目说明或计算公式</th><th>金额</th></tr>");
            foreach (var row in p.ItemRows)
            {
                if (row.Amount == 0 && string.IsNullOrWhiteSpace(row.Input)) continue;
                sb.AppendLine($"<tr><td>{row.Title}</td><td>{row.Input}</td><td class='n'>{Money.Format(row.Amount)}</td></tr>");
            }
            sb.AppendLine("</table>");
        }

        sb.AppendLine("<h2>交强险分摊结果</h2><table><tr><th>分项</th><th>金额</th></tr>");
        foreach (var c in CategoryRows)
            sb.AppendLine($"<tr><td>{c.Title}</td><td class='n'>{c.Amount}</td></tr>");
        sb.AppendLine($"<tr><td><b>赔付合计</b></td><td class='n'><b>{TotalText}</b></td></tr></table>");

        sb.AppendLine("<table><tr><th>赔付方</th><th>应赔付</th></tr>");
        foreach (var p in Parties)
            sb.AppendLine($"<tr><td>{p.Caption}（{p.Name}）</td><td class='n'>{p.PayableText}</td></tr>");
        sb.AppendLine("</table>");

        // The table of liability shares above compulsory insurance appears only when a calculation
        // result exists and is not stale.
        if (_lastSettlement is { } s && !_resultStale)
        {
            sb.AppendLine("<h2>超出交强险部分的责任分担</h2>");
            sb.AppendLine($"<p>各方损失总计：{Money.Format(s.TotalLoss)}元；交强险赔付总计：{Money.Format(s.TotalInsurance)}元；" +
                          $"超出交强险按赔偿比例分担的金额：{Money.Format(s.RemainingPool)}元。</p>");
            sb.AppendLine("<table><tr><th>当事人</th><th>责任赔偿</th><th>交强险赔付</th><th>合计承担</th><th>折抵本方损失</th></tr>");
            foreach (var st in s.Parties)
            {
                var party = Parties[st.PartyIndex];
                var parts = new List<string>();
                // The share cell explains itself: with a self-borne part and a pool part it reads
                // "share (loss×ratio%（自身损失） + pool×ratio%)"; with neither it shows the bare
                // amount.
                if (st.SelfBorne > 0m) parts.Add(Money.Format(st.LossTotal) + "×" + party.LiabilityRatioText + "%（自身损失）");
                if (st.PoolShare > 0m) parts.Add(Money.Format(s.RemainingPool) + "×" + party.LiabilityRatioText + "%");
                var shareText = st.LiabilityShare > 0m && parts.Count > 0
                    ? Money.Format(st.LiabilityShare) + "（" + string.Join(" + ", parts) + "）"
                    : Money.Format(st.LiabilityShare);
                var settleText = st.SettlementAmount == 0m ? "0.00"
                    : (st.ShouldReceive ? "应收 " : "应付 ") + Money.Format(st.SettlementAmount);
                sb.AppendLine($"<tr><td>{Parties[st.PartyIndex].Caption}（{Parties[st.PartyIndex].Name}）</td>" +
                              $"<td class='n'>{shareText}</td><td class='n'>{Money.Format(st.InsuranceBorne)}</td>" +
                              $"<td class='n'>{Money.Format(st.TotalBorne)}</td><td class='n'>{settleText}</td></tr>");
            }
            sb.AppendLine("</table>");
        }

        sb.AppendLine($"<p style='color:#666'>生成时间：{DateTime.Now:yyyy-MM-dd HH:mm}</p></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Stores a draft first, then writes the statement as UTF-8 with a byte order mark into a docs
    /// folder under application data, overwriting any earlier file for the same case.
    /// </summary>
    public string? ExportStatement()
    {
        if (!EnsureCasePersisted()) return null;

        var html = BuildStatementHtml();
        if (string.IsNullOrEmpty(html)) { StatusText = "没有可导出的案件。"; return null; }
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc", "docs");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"赔偿清单_{_caseId}.html");
            File.WriteAllText(path, html, new UTF8Encoding(true));
            StatusText = "已生成文书：" + path;
            // Logged as a simple-calculation document with a fixed key and title so it counts in
            // the document statistics.
            RecordWork(WorkLogKind.DocumentDrawn, DocumentCategory.SimpleCalculation, "simpleStatement", "交通事故损害赔偿计算清单");
            return path;
        }
        catch (Exception ex)
        {
            StatusText = "生成文书失败：" + ex.Message;
            return null;
        }
    }

    /// <summary>定时器调用：有改动就悄悄存一次，没改动或没打开案件时什么也不做。</summary>
    public bool AutoSaveIfDirty()
    {
        // Returns true whenever a save was attempted, even if SaveCurrent then reported a failure
        // in the status; drafts are saved to the snapshot file.
        if (_loading || !_dirty || _repository == null || string.IsNullOrEmpty(_caseId)) return false;
        SaveIfDirty();
        return true;
    }

    // ── 统计 ────────────────────────────
    //
    // 统计区间默认就是「本月 1 号 → 今天」。
    // 区间、累计份数、累计金额一起换，别自己拼日期。

    public DateTime? StatsFrom
    {
        get => _statsFrom;
        set
        {
            // Editing either end by hand clears the preset highlight before recounting.
            if (_statsFrom == value) return;
            _statsFrom = value;
            SetActiveStatsPreset(string.Empty);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatsFrom)));
            RefreshStatistics();
        }
    }

    public DateTime? StatsTo
    {
        get => _statsTo;
        set
        {
            if (_statsTo == value) return;
            _statsTo = value;
            SetActiveStatsPreset(string.Empty);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatsTo)));
            RefreshStatistics();
        }
    }

    /// <summary>当前快捷按钮的高亮状态。</summary>
    public bool IsStatsPresetWeek => _activeStatsPreset == "week";
    public bool IsStatsPresetMonth => _activeStatsPreset == "month";
    public bool IsStatsPresetYear => _activeStatsPreset == "year";

    /// <summary>
    /// Raises all three highlight flags together because at most one preset is active; an empty
    /// preset turns all three off.
    /// </summary>
    private void SetActiveStatsPreset(string preset)
    {
        if (_activeStatsPreset == preset) return;
        _activeStatsPreset = preset;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStatsPresetWeek)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStatsPresetMonth)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStatsPresetYear)));
    }

    public int StatCalculationCount { get => _statCalculationCount; private set => SetField(ref _statCalculationCount, value); }
    public int StatDocumentCount { get => _statDocumentCount; private set => SetField(ref _statDocumentCount, value); }
    public int StatMediationCount { get => _statMediationCount; private set => SetField(ref _statMediationCount, value); }
    public int StatCaseCount { get => _statCaseCount; private set => SetField(ref _statCaseCount, value); }
    /// <summary>
    /// StatAmountText is derived, so it gets its own change notification.
    /// </summary>
    public decimal StatAmount { get => _statAmount; private set { if (SetField(ref _statAmount, value)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatAmountText))); } }
    public string StatAmountText => Money.FormatGrouped(Money.Round(StatAmount));

    /// <summary>底栏「统计区间」一栏，始终显示当前实际采用的起止日期。</summary>
    public string StatsRangeText => $"{StatsFromDate:yyyy-MM-dd} 至 {StatsToDate:yyyy-MM-dd}";

    /// <summary>
    /// A missing start falls back to the first of the current month.
    /// </summary>
    private DateTime StatsFromDate => (_statsFrom ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).Date;
    private DateTime StatsToDate
    {
        get
        {
            var to = (_statsTo ?? DateTime.Today).Date;
            // An end before the start is clamped to the start; with start day 10 and end day 5 the
            // range becomes the single day 10.
            return to < StatsFromDate ? StatsFromDate : to;
        }
    }

    /// <summary>按当前区间重新数一遍。</summary>
    public void RefreshStatistics()
    {
        if (_workLog == null)
        {
            StatMediationCount = StatCaseCount = StatDocumentCount = StatCalculationCount = 0;
            StatAmount = 0m;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatsRangeText)));
            return;
        }
        // 结束日顺延一天，让结束当天记的工作留在区间里
        var from = StatsFromDate;
        // The query end is exclusive, so adding a day keeps work logged on the end date itself.
        var toExclusive = StatsToDate.AddDays(1);
        try
        {
            var s = _workLog.Query(from, toExclusive);
            StatCalculationCount = s.CalculationCount;
            StatDocumentCount = s.DocumentCount;
            StatMediationCount = s.MediationCount;
            StatCaseCount = s.CaseCount;
            StatAmount = s.TotalAmount;
        }
        catch
        {
            StatMediationCount = StatCaseCount = StatDocumentCount = StatCalculationCount = 0;
            StatAmount = 0m;
        }
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatsRangeText)));
    }

    /// <summary>快捷块：本周 / 本月 / 本年 / 不限。</summary>
    public void SetStatsPreset(string preset)
    {
        var today = DateTime.Today;
        var from = preset switch
        {
            "week" => today.AddDays(-((int)today.DayOfWeek + 6) % 7),   // 周一起算
            "year" => new DateTime(today.Year, 1, 1),
            "all" => EarliestAccidentDate(),
            _ => new DateTime(today.Year, today.Month, 1),
        };
        _statsFrom = from;
        _statsTo = today;
        SetActiveStatsPreset(preset);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatsFrom)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatsTo)));
        RefreshStatistics();
    }

    /// <summary>
    /// Earliest accident time among all cases that parse under the current culture, snapped to the
    /// first of its month; with none earlier than today it is the start of this month.
    /// </summary>
    private DateTime EarliestAccidentDate()
    {
        var earliest = DateTime.Today;
        foreach (var c in _allCases)
            if (DateTime.TryParse(c.AccidentTime, out var d) && d < earliest) earliest = d;
        return new DateTime(earliest.Year, earliest.Month, 1);
    }

    /// <summary>把每个案件的「生成过哪些文书」重读一遍（切案件、新建、保存后都调它）。</summary>
    private void RefreshCaseFlags()
    {
        if (_workLog == null) return;
        try
        {
            var flags = _workLog.LoadCaseFlags();
            foreach (var c in _allCases)
                c.SetFlags(flags.TryGetValue(c.CaseId, out var f) && f is not null ? f : CaseWorkFlags.None);
        }
        catch { /* 读不到就先都不打勾 */ }
    }

    // ── 草稿 ──

    private static string DraftFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc", "drafts");

    /// <summary>
    /// A single fixed file, so at most one unsaved draft can be kept at a time.
    /// </summary>
    internal static string DraftPath => Path.Combine(DraftFolder, "current-draft.json");

    /// <summary>暂存当前编辑中（尚未入库）的案件草稿。</summary>
    private void SaveDraftSnapshot()
    {
        // Stored cases, a missing token and a draft with no parties write nothing; failures are
        // ignored.
        if (_isPersisted || string.IsNullOrEmpty(_draftToken) || Parties.Count == 0) return;
        try
        {
            Directory.CreateDirectory(DraftFolder);
            var snap = new CaseDraftSnapshot(_draftToken, DateTime.Now, BuildRecord());
            File.WriteAllText(DraftPath, JsonSerializer.Serialize(snap, AppJsonContext.Default.CaseDraftSnapshot), new UTF8Encoding(true));
        }
        catch { /* 草稿保存失败不影响当前编辑 */ }
    }

    private void DeleteDraftSnapshot()
    {
        try
        {
            if (File.Exists(DraftPath)) File.Delete(DraftPath);
        }
        catch { /* ignore */ }
    }

    /// <summary>异常退出后恢复未入库的编辑草稿。</summary>
    public bool TryRestoreDraft()
    {
        if (_repository == null) return false;
        try
        {
            if (!File.Exists(DraftPath)) return false;
            var json = File.ReadAllText(DraftPath);
            var snap = JsonSerializer.Deserialize(json, AppJsonContext.Default.CaseDraftSnapshot);
            if (snap?.Record == null || snap.Record.Parties.Count == 0) return false;
            if (DateTime.Now - snap.SavedAt > TimeSpan.FromDays(7)) return false;

            _loading = true;
            try
            {
                // The memo is not loaded here; the token assigned next replaces whatever case ID
                // the snapshot record carried.
                ApplyRecord(snap.Record, loadMemo: false);
                _draftToken = snap.Token;
                _caseId = snap.Token;
                _isPersisted = false;
            }
            finally
            {
                _loading = false;
            }
            SelectedParty = Parties.FirstOrDefault();
            Recalculate();
            UpdateCurrentCaseFlags();
            RaiseCaseIdentityChanged();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            StatusText = $"已恢复未入库的草稿（{Parties.Count} 位当事人）：完成计算或生成文书后才会生成案件ID。";
            return true;
        }
        catch { return false; }
    }

    // ── 当事人操作 ──────────────────────────────────────────

    public bool RemoveParty(PartyRow row)
    {
        if (string.IsNullOrEmpty(_caseId)) return false;
        if (Parties.Count <= 1)
        {
            StatusText = "仅剩一方当事人，被禁止删除！";
            return false;
        }

        var index = Parties.IndexOf(row);
        if (index < 0) return false;

        var seq = row.Seq;
        var transport = row.Transport.Value;
        // Only motor and non-motor vehicles can have riders, so only their removal resets other
        // parties' transport.
        if (transport is TransportModes.MotorVehicle or TransportModes.NonMotorVehicle)
        {
            var ownRiderCode = TransportModes.PassengerCode(row.Transport.Value, seq);
            foreach (var q in Parties)
            {
                if (ReferenceEquals(q, row)) continue;
                if (q.Transport.Value == ownRiderCode)
                    q.SetTransportSilently(0);
            }
        }

        Parties.RemoveAt(index);

        // Renumbered before the rider pass so Seq again runs 1..n in list order.
        for (var i = 0; i < Parties.Count; i++)
            Parties[i].Seq = i + 1;

        foreach (var q in Parties)
        {
            var riderMode = q.Transport.Value;
            if (!TransportModes.IsPassenger(riderMode)) continue;
            // The code's last digit is read as the car's sequence and the tens digit as its mode;
            // with party 2 removed, a rider of car 3 is rebuilt to point at car 2, while riders of
            // car 1 are untouched.
            var carSeq = riderMode % 10;
            if (carSeq <= seq) continue;
            var carMode = riderMode / 10 % 10;
            q.SetTransportSilently(TransportModes.PassengerCode(carMode, carSeq - 1));
        }

        // Selects the party that moved into the removed slot, or the new last party when the last
        // one was removed.
        SelectedParty = Parties[Math.Min(index, Parties.Count - 1)];
        RebuildTransportOptions();
        _dirty = true;
        Recalculate();
        StatusText = $"已删除{row.Caption}（{row.Name}）。";
        return true;
    }

    /// <summary>
    /// Adds a blank party at the next sequence number, but only after every existing party has a
    /// name, transport, liability and ratio; the first incomplete party is selected so it can be
    /// fixed.
    /// </summary>
    public bool AddParty()
    {
        if (string.IsNullOrEmpty(_caseId)) return false;
        if (Parties.Count >= MaxParties)
        {
            StatusText = "最多只能添加10个当事人，目前已达上限！";
            return false;
        }

        if (!ValidateBeforeAdd(out var message, out var offender))
        {
            if (offender != null) SelectedParty = offender;
            StatusText = message;
            return false;
        }

        var party = new PartyRow(Parties.Count + 1, string.Empty, 0, 0, 1, null, OnPartyChanged);
        Parties.Add(party);
        SelectedParty = party;
        RebuildTransportOptions();
        _dirty = true;
        Recalculate();
        // Tells the embedded calculator to clear so its old value is not applied to the new
        // party's items.
        ClearCalculatorRequested?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>添加当事人前逐方校验姓名、交通方式、事故责任、赔偿比例是否已填。</summary>
    private bool ValidateBeforeAdd(out string message, out PartyRow? offender)
    {
        foreach (var party in Parties)
        {
            if (string.IsNullOrWhiteSpace(party.Name))
            {
                message = party.Caption + "：当事人姓名未填写，请完善";
                offender = party;
                return false;
            }

            if (party.Transport.Value == 0)
            {
                message = party.Caption + "：交通方式没未选择，请完善";
                offender = party;
                return false;
            }

            if (party.Liability.Value == 0)
            {
                message = party.Caption + "：事故责任未选择，请完善";
                offender = party;
                return false;
            }

            if (string.IsNullOrWhiteSpace(party.LiabilityRatioText))
            {
                message = party.Caption + "：赔偿比例未填写，请完善";
                offender = party;
                return false;
            }
        }

        message = string.Empty;
        offender = null;
        return true;
    }

    /// <summary>
    /// Same checks as before adding a party, and additionally each ratio must parse as an integer
    /// under the current culture, and the ratios that are not self-only must sum to exactly 100.
    /// For example 60 + 40 passes, 60 + 30 fails as under 100, and a self-only 20 is left out of
    /// the sum.
    /// </summary>
    public bool ValidateBeforeCalculate()
    {
        if (Parties.Count == 0)
        {
            StatusText = "没有当事人，无法计算。";
            return false;
        }

        var sum = 0;
        foreach (var party in Parties)
        {
            if (string.IsNullOrWhiteSpace(party.Name))
            {
                SelectedParty = party;
                StatusText = party.Caption + "：当事人姓名未填写，请完善";
                return false;
            }

            if (party.Transport.Value == 0)
            {
                SelectedParty = party;
                StatusText = party.Caption + "：交通方式没未选择，请完善";
                return false;
            }

            if (party.Liability.Value == 0)
            {
                SelectedParty = party;
                StatusText = party.Caption + "：事故责任未选择，请完善";
                return false;
            }

            if (string.IsNullOrWhiteSpace(party.LiabilityRatioText))
            {
                SelectedParty = party;
                StatusText = party.Caption + "：赔偿比例未填写，请完善";
                return false;
            }

            // A decimal such as "50.5" fails here, although LiabilityRatioSum and the monitor work
            // with decimals.
            if (!int.TryParse(party.LiabilityRatioText.Trim(), out var ratio))
            {
                SelectedParty = party;
                StatusText = party.Caption + "：赔偿比例必须是整数，请修改";
                return false;
            }

            // 仅针对自身损失的比例不计入"按比例分摊"的合计
            if (!party.RatioSelfOnlyEffective)
                sum += ratio;
        }

        if (sum < 100)
        {
            StatusText = "责任赔偿比例之和小于100%，不符合逻辑！";
            return false;
        }

        if (sum > 100)
        {
            StatusText = "责任赔偿比例之和大于100%，不符合逻辑！";
            return false;
        }

        return true;
    }

    public event EventHandler? ClearCalculatorRequested;

    /// <summary>切换当前编辑的当事人后触发。</summary>
    public event EventHandler? ActivePartyChanged;

    /// <summary>
    /// Used before switching or creating cases; blocked during loading so half-applied records are
    /// never written.
    /// </summary>
    private void SaveIfDirty()
    {
        if (_loading || !_dirty) return;
        SaveCurrent();
    }

    /// <summary>
    /// Loads a stored case into the editor under _loading; an unknown ID leaves the current editor
    /// state as it is and only reports it.
    /// </summary>
    private void LoadCase(string caseId)
    {
        if (_repository == null) return;
        _loading = true;
        try
        {
            var record = _repository.Load(caseId);
            if (record == null)
            {
                StatusText = "未找到案件 " + caseId;
                return;
            }
            ApplyRecord(record);
            _isPersisted = true;
            _draftToken = string.Empty;
            UpdateCurrentCaseFlags();
            RaiseCaseIdentityChanged();
        }
        finally
        {
            _loading = false;
        }
        // Runs after _loading is cleared so the first party's selection and the recalculation
        // behave as normal edits.
        SelectedParty = Parties.FirstOrDefault();
        Recalculate();
    }

    /// <summary>
    /// Copies a record into the editor; fields are written directly, so their change notifications
    /// are raised by hand. Parties are rebuilt in Seq order, amounts first and then typed formulas,
    /// and the dirty flag is cleared last.
    /// </summary>
    private void ApplyRecord(CaseRecord record, bool loadMemo = true)
    {
        _caseId = record.CaseId;
        _accidentTime = record.AccidentTime;
        _accidentAddress = record.AccidentAddress;
        _description = record.Description;
        _standard = record.Standard;
        if (loadMemo) LoadMemo(record.CaseId);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedStandard)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseCurrentStandard)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccidentTime)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccidentAddress)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description)));
        Parties.Clear();
        foreach (var p in record.Parties.OrderBy(p => p.Seq))
        {
            var row = new PartyRow(p.Seq, p.Name, p.TransportMode, p.LiabilityDegree, p.InjuryStatus, p.LiabilityRatio, OnPartyChanged,
                p.Gender, p.BirthDate, p.Nation, p.IdCard, p.Phone, p.Address, p.PlateNo, p.VehicleModel, p.InsuranceNo,
                p.Age, p.Agent, p.Other, p.RatioSelfOnly);
            foreach (var (itemId, amount) in p.Items)
                row.SetItemAmount(itemId, amount);
            // Formulas are set after amounts; items with no stored formula get whatever FormulaOf
            // returns for them.
            foreach (var item in row.ItemRows)
                item.Input = p.FormulaOf(item.ItemId);
            Parties.Add(row);
        }
        RebuildTransportOptions();
        _dirty = false;
    }

    /// <summary>
    /// Callback each PartyRow gets; ignored while loading, otherwise it marks dirty and rebuilds
    /// options before recalculating, since a transport change can add or remove "ride" choices.
    /// </summary>
    private void OnPartyChanged()
    {
        if (_loading) return;
        _dirty = true;
        RebuildTransportOptions();
        Recalculate();
    }

    /// <summary>
    /// Gives each party the fixed choices plus one "ride in" option for every other party whose
    /// transport is a vehicle, with "Other" last; a party is never offered its own vehicle.
    /// </summary>
    private void RebuildTransportOptions()
    {
        var cars = Parties.Where(p => p.Transport.Value is TransportModes.MotorVehicle or TransportModes.NonMotorVehicle).ToArray();
        foreach (var row in Parties)
        {
            var options = new List<OptionItem>
            {
                new(0, "---请选择---"),
                new(TransportModes.MotorVehicle, "机动车"),
                new(TransportModes.NonMotorVehicle, "非机动车"),
                new(TransportModes.Pedestrian, "行人")
            };
            foreach (var car in cars)
            {
                if (ReferenceEquals(car, row)) continue;
                options.Add(new OptionItem(TransportModes.PassengerCode(car.Transport.Value, car.Seq), "乘" + car.Caption + "车"));
            }
            options.Add(new OptionItem(TransportModes.Other, "其它"));
            row.SetTransportOptions(options);
        }
    }

    /// <summary>
    /// Read from settings on every call, so each BuildRecord picks up the current region code;
    /// blank becomes null.
    /// </summary>
    private static string? LoadRegionCode()
    {
        var code = AppSettings.Load().RegionCode;
        return string.IsNullOrWhiteSpace(code) ? null : code;
    }

    /// <summary>
    /// Snapshot of the editor for saving and calculating: zero amounts are dropped, an injury of 0
    /// becomes null, and only non-blank formulas are kept, trimmed.
    /// </summary>
    private CaseRecord BuildRecord() =>
        new(_caseId, _accidentTime, LoadRegionCode(), _standard,
            Parties.Select(p => new CasePartyRecord(
                p.Seq, p.Name, p.Transport.Value, p.Liability.Value, p.LiabilityRatio,
                p.Injury.Value == 0 ? null : p.Injury.Value,
                p.Items.Where(kv => kv.Value != 0).ToDictionary(kv => kv.Key, kv => kv.Value),
                p.Gender, p.BirthDate, p.Nation, p.IdCard, p.Phone, p.Address, p.PlateNo, p.VehicleModel, p.InsuranceNo, p.Age, p.Agent, p.Other,
                p.RatioSelfOnlyEffective,
                Formulas: p.ItemRows.Where(r => r.Input.Trim().Length > 0).ToDictionary(r => r.ItemId, r => r.Input.Trim()))).ToArray(),
            _accidentAddress, _description);

    // ── 计算 ────────────────────────────────────────────────

    /// <summary>
    /// 数据一改就走这里：本地引擎直接重算；
    /// 远程引擎只刷新合计，正经的算必须等用户点「简单计算」。
    /// </summary>
    private void Recalculate()
    {
        RefreshCalcMonitor();
        if (_engine is { IsRemote: true })
        {
            RefreshLocalTotals();
            return;
        }
        // The task is discarded safely here because RecalculateAsync catches its own exceptions
        // and reports them in StatusText.
        _ = RecalculateAsync();
    }

    /// <summary>按本地规则表算各方合计——只用于默认值的预览和合计行，不能用来出结论。</summary>
    private void RefreshLocalTotals()
    {
        if (Parties.Count == 0) return;
        try
        {
            var record = BuildRecord();
            var losses = record.ToPartyLosses();
            // Parties and losses are matched by position, stopping at the shorter list.
            for (var i = 0; i < Parties.Count && i < losses.Count; i++)
            {
                Parties[i].SetLossTotal(losses[i].TotalLoss);
                Parties[i].SetCategoryTotals(
                    losses[i].LossOf(CompensationCategory.Medical),
                    losses[i].LossOf(CompensationCategory.DisabilityDeath),
                    losses[i].LossOf(CompensationCategory.Property),
                    losses[i].LossOf(CompensationCategory.Excluded));
            }
            if (_lastSettlement != null) MarkResultStale();
            RefreshCalcMonitor();
        }
        catch (Exception ex)
        {
            StatusText = "刷新合计失败：" + ex.Message;
        }
    }

    /// <summary>当前显示的「交强险分摊 / 责任赔偿分担 / 各方最终结算」是不是已经算过当前数据。</summary>
    public bool IsResultStale => _resultStale;

    private void MarkResultStale()
    {
        // Only the first change after a calculation sets the status message, so later edits do not
        // keep overwriting status.
        if (_resultStale) return;
        _resultStale = true;
        StatusText = "数据已修改：请重新点「简单计算」以更新计算结果。";
    }

    /// <summary>
    /// Calculates through the engine and applies the result. Returns false with no parties, while
    /// another calculation runs, with no engine, or on any exception.
    /// </summary>
    public async Task<bool> RecalculateAsync()
    {
        if (Parties.Count == 0)
        {
            StatusText = "请先添加当事人。";
            return false;
        }
        if (_calcInFlight) return false;
        _calcInFlight = true;
        try
        {
            var record = BuildRecord();
            var losses = record.ToPartyLosses();
            if (_engine is { IsRemote: true } remote)
            {
                StatusText = "正在计算…";
                // ConfigureAwait(true) resumes on the captured context, so ApplyResults updates
                // bound collections where the call started.
                var engineResult = await remote.CalculateAsync(record, _standard).ConfigureAwait(true);
                ApplyResults(losses, engineResult);
                _resultStale = false;
            }
            else
            {
                if (_engine == null)
                {
                    StatusText = "当前授权不支持计算，请先完成授权。";
                    return false;
                }
                ApplyResults(losses, _engine.Calculate(record, _standard));
                _resultStale = false;
            }
            return true;
        }
        catch (Exception ex)
        {
            StatusText = "计算失败：" + ex.Message;
            return false;
        }
        finally
        {
            _calcInFlight = false;
        }
    }

    /// <summary>
    /// Caches the engine output, fills each party's totals and settlement by position, sums the
    /// three compulsory-insurance categories into their rows, and re-renders the report.
    /// </summary>
    private void ApplyResults(IReadOnlyList<PartyLoss> losses, CalcEngineResult engineResult)
    {
        var result = engineResult.Insurance;
        var settlement = engineResult.Settlement;
        _lastSettlement = settlement;
        _lastInsurance = result;
        _lastNumbers = engineResult.Numbers;
        _algoVersion = engineResult.AlgoVersion;
        for (var i = 0; i < Parties.Count && i < result.Parties.Count; i++)
        {
            var loss = losses[i].TotalLoss;
            Parties[i].SetTotals(loss, result.Parties[i].Payable);
            Parties[i].SetSettlement(settlement.Parties[i]);
            Parties[i].SetCategoryTotals(
                losses[i].LossOf(CompensationCategory.Medical),
                losses[i].LossOf(CompensationCategory.DisabilityDeath),
                losses[i].LossOf(CompensationCategory.Property),
                losses[i].LossOf(CompensationCategory.Excluded));
        }
        // Indexes match the CategoryRows order set in the constructor.
        UpdateCategoryRow(0, result, CompensationCategory.DisabilityDeath);   // 第一项 死亡伤残费用
        UpdateCategoryRow(1, result, CompensationCategory.Medical);           // 第二项 医疗费用
        UpdateCategoryRow(2, result, CompensationCategory.Property);       // 第三项 财产损失

        TotalText = Money.Format(result.TotalPayable);
        SimpleReport = RenderSimpleReport(result, settlement, _lastNumbers);
        UpdateStatus();
        RefreshCalcMonitor();
    }

    /// <summary>授权变更后重建计算引擎。</summary>
    public void RefreshCalcEngine()
    {
        _engine = MIRARIO.Calc.App.Services.Calc.CalcEngineRegistration.TryCreate(MIRARIO.Calc.App.Licensing.LicenseService.Instance.State);
    }

    /// <summary>调计算层自检看到的同一份请求 JSON（只本地拼请求，不发网络）。</summary>
    public string BuildSelfTestRequestJson()
    {
        try
        {
            return Contracts.Engine.EngineCalcRequest.ToRequestJson(BuildRecord(), Contracts.Engine.EngineCalcRequest.VersionOf(_standard));
        }
        catch (Exception ex)
        {
            return "ERROR " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>交强险分项表：按分项汇总各方分摊金额，填入对应行。</summary>
    private void UpdateCategoryRow(int index, CaseInsuranceResult result, CompensationCategory category)
    {
        var total = result.EntriesByCategory.TryGetValue(category, out var entries)
            ? entries.Where(e => e.Amount != null).Sum(e => e.Amount!.Value)
            : 0m;
        CategoryRows[index].Amount = Money.Format(total);
    }

    /// <summary>最近一次结果，界面按方、按分项展开时读它。</summary>
    public CaseSettlementResult? LastSettlement => _lastSettlement;

    /// <summary>
    /// 各方「赔偿比例」之和。只统计按比例分摊的部分；
    /// 「仅针对自身损失」的比例单列，不计入合计、不影响 100% 校验。
    /// </summary>
    public decimal LiabilityRatioSum => Parties.Where(p => !p.RatioSelfOnlyEffective).Sum(p => p.LiabilityRatio ?? 0m);

    /// <summary>参与合计的只针对自身损失的比例之和（单列展示，不并入 LiabilityRatioSum）。</summary>
    public decimal LiabilityRatioSelfOnlySum => Parties.Where(p => p.RatioSelfOnlyEffective).Sum(p => p.LiabilityRatio ?? 0m);

    /// <summary>有当事人选了「仅针对自身的损失」时返回 true。</summary>
    public bool HasRatioSelfOnly => Parties.Any(p => p.RatioSelfOnlyEffective);

    public string LiabilityRatioSelfOnlyText =>
        HasRatioSelfOnly
            ? $"另有 {LiabilityRatioSelfOnlySum:0.##}% 仅针对自身损失（不参与合计）"
            : string.Empty;

    /// <summary>按方损失合计之和（用于与保险总赔付对照）。</summary>
    public decimal PartyLossTotal => Parties.Sum(p => p.LossTotalValue);
    public string PartyLossTotalText => Money.FormatGrouped(PartyLossTotal);
    public string PartyCountText => $"{Parties.Count} 方";
    public string LiabilityRatioSumText => $"{LiabilityRatioSum:0.##}%";

    /// <summary>比例合计的指示颜色：等于 100% 为绿，超出为红，不足为橙。</summary>
    public string RatioSumColor => Math.Abs(LiabilityRatioSum - 100m) < 0.01m ? "#15803D" : LiabilityRatioSum > 100m ? "#DC2626" : "#B45309";

    /// <summary>界面进度条，最大值定 100。</summary>
    public double LiabilityRatioValue => (double)Math.Clamp(LiabilityRatioSum, 0m, 100m);

    /// <summary>
    /// 数据监视面板：当事人损失合计行的文字列表，每方占一行。
    /// </summary>
    public ObservableCollection<PartyLossRow> PartyLossRows { get; } = new();

    /// <summary>
    /// 尚待补全的条目，每一条是一句给人看的判断。
    /// </summary>
    public ObservableCollection<string> CalcIssues { get; } = new();
    public bool CanCalculate => CalcIssues.Count == 0;
    public string CalcReadinessText => CanCalculate ? "满足：要素齐备，可以计算并制作文书。" : $"还差 {CalcIssues.Count} 项";
    public string CalcReadinessColor => CanCalculate ? "#22C55E" : "#DC2626";
    public string CalcStateText => CanCalculate ? "可计算" : "待补全";
    public string CalcStateBackground => CanCalculate ? "#ECFDF3" : "#FEF3C7";
    public string CalcStateForeground => CanCalculate ? "#15803D" : "#B45309";

    /// <summary>
    /// 右侧监视面板全部字段一次性刷新（数据变化时调用）。
    /// </summary>
    public void RefreshCalcMonitor()
    {
        // ── 每方损失总额 ──
        PartyLossRows.Clear();
        foreach (var p in Parties)
        {
            var name = string.IsNullOrWhiteSpace(p.Name) ? "（未填写）" : p.Name;
            PartyLossRows.Add(new PartyLossRow(p.Caption + " " + name, p.LossTotalGroupedText));
        }

        // ── 各方简要就绪状态（每行一方） ──
        CalcIssues.Clear();
        foreach (var p in Parties)
        {
            var missing = new List<string>(4);
            if (string.IsNullOrWhiteSpace(p.Name)) missing.Add("姓名");
            if (p.Transport.Value == 0) missing.Add("交通方式");
            if (p.Liability.Value == 0) missing.Add("事故责任");
            if (string.IsNullOrWhiteSpace(p.LiabilityRatioText)) missing.Add("赔偿比例");
            if (missing.Count > 0)
                CalcIssues.Add($"{p.Caption} 未完成：{string.Join("、", missing)}");
        }
        // The decimal sum with a 0.01 tolerance used here is looser than the exact integer check
        // in ValidateBeforeCalculate.
        var ratioSum = LiabilityRatioSum;
        if (Math.Abs(ratioSum - 100m) >= 0.01m)
            CalcIssues.Add($"赔偿比例合计 {ratioSum:0.##}%（应为 100%，不含仅针对自身的比例）");

        foreach (var name in new[] {
            nameof(PartyCountText), nameof(LiabilityRatioSumText), nameof(RatioSumColor),
            nameof(LiabilityRatioValue), nameof(PartyLossTotal), nameof(PartyLossTotalText),
            nameof(CanCalculate), nameof(CalcReadinessText), nameof(CalcReadinessColor),
            nameof(CalcStateText), nameof(CalcStateBackground), nameof(CalcStateForeground), nameof(HasRatioSelfOnly),
            nameof(LiabilityRatioSelfOnlySum), nameof(LiabilityRatioSelfOnlyText) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>内存里有改动还没写回数据库时为 true。</summary>
    public bool HasUnsavedChanges => _dirty;

    /// <summary>「案件文件小结」里展示的简要概算。</summary>
    public string SimpleReport { get => _simpleReport; private set => SetField(ref _simpleReport, value); }

    /// <summary>结果展示的版式模板，界面上就是编辑器里那份文字。</summary>
    public string ResultsTemplateText => _resultsTemplate;

    /// <summary>设置里改了模板就即刻生效（已生成的小结也会按新版式重排）</summary>
    public void ApplyResultsTemplate(string? template)
    {
        // Blank input restores the default template; an existing result is re-rendered at once,
        // otherwise the new layout is used at the next calculation.
        _resultsTemplate = string.IsNullOrWhiteSpace(template) ? DefaultResultsTemplate : template;
        if (_lastInsurance != null && _lastSettlement != null)
            SimpleReport = RenderSimpleReport(_lastInsurance, _lastSettlement, _lastNumbers);
    }

    /// <summary>
    /// The four dictionary keys must match the placeholders written in the template.
    /// </summary>
    private string RenderSimpleReport(CaseInsuranceResult result, CaseSettlementResult settlement, EngineCalcNumbers? numbers)
    {
        var data = new Dictionary<string, string>
        {
            ["jbxx"] = BuildBasicInfoSection(),
            ["pcxm"] = BuildItemsSection(numbers),
            ["ssfd"] = BuildShareSection(result, settlement, numbers),
            ["zzsz"] = BuildSettleSection(settlement, numbers)
        };
        return ResultsTemplate.Render(_resultsTemplate, data);
    }

    /// <summary>[jbxx]：当事人基本信息（序号、姓名、交通方式、事故责任、损害情况）。</summary>
    private string BuildBasicInfoSection()
    {
        var sb = new StringBuilder();
        foreach (var p in Parties)
        {
            var name = string.IsNullOrWhiteSpace(p.Name) ? "（未填）" : p.Name;
            var ratio = string.IsNullOrWhiteSpace(p.LiabilityRatioText) ? "（未填）" : p.LiabilityRatioText + "%";
            if (p.RatioSelfOnlyEffective) ratio += "（仅针对自身的损失）";
            sb.AppendLine($"{p.Caption} 姓名：{name}，交通方式：{p.Transport.Text}，事故责任：{p.Liability.Text}，赔偿比例：{ratio}，损害情况：{p.Injury.Text}");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>[pcxm]：各方赔偿项目（优先用引擎回填的原文）。</summary>
    private string BuildItemsSection(EngineCalcNumbers? numbers)
    {
        if (numbers != null && numbers.PcxmText != null && numbers.PcxmText.Count > 0) return BuildItemsSectionFromEngine(numbers);

        var sb = new StringBuilder();
        decimal total = 0m;
        foreach (var p in Parties)
        {
            var rows = p.ItemRows.Where(r => r.Amount != 0m).ToList();
            var partyTotal = rows.Sum(r => r.Amount);
            total += partyTotal;
            if (rows.Count == 0)
            {
                sb.AppendLine($"{p.Caption}无损失。");
                continue;
            }
            var parts = string.Join("，", rows.Select(r => r.Title + Money.Format(r.Amount) + "元"));
            sb.AppendLine($"{p.Caption}{parts}，合计{Money.Format(partyTotal)}元。");
        }
        sb.Append($"上述各方费用总计：{Money.Format(total)}元（大写：{Money.ToChineseUpper(total)}）。");
        return sb.ToString();
    }

    /// <summary>引擎直接给出 pcxmText / pczjText，照原文拼装，不做本地四舍五入/合计。</summary>
    private static string BuildItemsSectionFromEngine(EngineCalcNumbers numbers)
    {
        var sb = new StringBuilder();
        foreach (var line in numbers.PcxmText)
        {
            var text = line.Trim();
            if (text.Length == 0) continue;
            sb.AppendLine(text);
        }
        var gross = FirstNonEmpty(numbers.PczjText);
        if (gross.Length > 0)
        {
            var cn = string.IsNullOrWhiteSpace(numbers.PczjCn) ? string.Empty : numbers.PczjCn;
            sb.Append(cn.Length == 0
                ? "上述各方费用总计：" + gross + "元。"
                : $"上述各方费用总计：{gross}元（大写：{cn}）。");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Trimmed first non-blank value; a null or all-blank list gives an empty string.
    /// </summary>
    private static string FirstNonEmpty(IReadOnlyList<string> values)
    {
        if (values == null) return string.Empty;
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        }
        return string.Empty;
    }

    /// <summary>[ssfd]：交强险分摊（分项）+ 责任赔偿分担（自身/本方损失）。优先用引擎回填的原文。</summary>
    private string BuildShareSection(CaseInsuranceResult result, CaseSettlementResult settlement, EngineCalcNumbers? numbers)
    {
        if (numbers != null) return BuildShareSectionFromEngine(numbers);

        var sb = new StringBuilder();

        // —— 交强险：按分项从各方应得份额里汇总 ——
        var totals = new SortedDictionary<(int Payer, int Payee), decimal[]>();
        // Adds each positive amount into a [disability-death, medical, property] array keyed by
        // (payer, payee); other categories are skipped. Two entries from party 0 to party 1,
        // medical 5000 and property 2000, give [0, 5000, 2000] with a sum of 7000.
        foreach (var (category, entries) in result.EntriesByCategory)
        {
            int catIndex = category switch
            {
                CompensationCategory.DisabilityDeath => 0,
                CompensationCategory.Medical => 1,
                CompensationCategory.Property => 2,
                _ => -1
            };
            if (catIndex < 0) continue;
            foreach (var e in entries)
            {
                if (e.Amount is not { } amt || amt <= 0m) continue;
                if (!totals.TryGetValue((e.PayerIndex, e.PayeeIndex), out var row))
                {
                    row = new decimal[3];
                    totals[(e.PayerIndex, e.PayeeIndex)] = row;
                }
                row[catIndex] += amt;
            }
        }
        bool hadInsurance = totals.Count > 0;
        if (hadInsurance)
        {
            // SortedDictionary orders the pairs by payer and then payee, so the lines come out in
            // a stable order.
            foreach (var ((payer, payee), row) in totals)
            {
                var sum = row[0] + row[1] + row[2];
                sb.AppendLine($"{Parties[payer].ShortName}交强险对{Parties[payee].ShortName}赔偿：第一项{Money.Format(row[0])}元，第二项{Money.Format(row[1])}元，第三项{Money.Format(row[2])}元，合计：{Money.Format(sum)}元；");
            }
            sb.AppendLine(InsuranceCategoryNote);
        }

        // —— 责任赔偿分担：先自身损失，再按比例分担 ——
        if (settlement.HasLiabilityShare)
        {
            if (hadInsurance)
                sb.AppendLine(LiabilityShareLead);
            // All self-loss lines come first, then the lines for the shared remaining pool, each
            // showing base × ratio% = amount.
            foreach (var s in settlement.Parties)
            {
                if (s.SelfBorne <= 0m) continue;
                var ratio = RatioTextOf(s.PartyIndex);
                sb.AppendLine($"{Parties[s.PartyIndex].Caption}承担自身损失的责任赔偿：{Money.Format(s.SelfBorneBase)}×{ratio}%={Money.Format(s.SelfBorne)}元。");
            }
            foreach (var s in settlement.Parties)
            {
                if (s.PoolShare <= 0m) continue;
                var ratio = RatioTextOf(s.PartyIndex);
                sb.AppendLine($"{Parties[s.PartyIndex].Caption}的责任赔偿：{Money.Format(settlement.RemainingPool)}×{ratio}%={Money.Format(s.PoolShare)}元。");
            }
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Same layout as the local share section, built from engine text: insurance lines, the
    /// category note, then self-loss and pool lines under the lead sentence.
    /// </summary>
    private static string BuildShareSectionFromEngine(EngineCalcNumbers numbers)
    {
        var sb = new StringBuilder();

        var jqpc = CleanLines(numbers.JqpcText);
        bool hadInsurance = jqpc.Count > 0;
        foreach (var line in jqpc) sb.AppendLine(line);
        if (hadInsurance) sb.AppendLine(InsuranceCategoryNote);

        var selfpc = CleanLines(ZrpcLines(numbers, "selfpc"));
        var allpc = CleanLines(ZrpcLines(numbers, "allpc"));
        if (selfpc.Count > 0 || allpc.Count > 0)
        {
            if (hadInsurance) sb.AppendLine(LiabilityShareLead);
            foreach (var line in selfpc) sb.AppendLine(line);
            foreach (var line in allpc) sb.AppendLine(line);
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Missing map, missing key or null list all give an empty list.
    /// </summary>
    private static IReadOnlyList<string> ZrpcLines(EngineCalcNumbers numbers, string key)
    {
        if (numbers.ZrpcText != null && numbers.ZrpcText.TryGetValue(key, out var lines) && lines != null)
            return lines;
        return Array.Empty<string>();
    }

    /// <summary>去掉空行，并修剪每行首尾空白。</summary>
    private static List<string> CleanLines(IReadOnlyList<string>? lines)
    {
        var result = new List<string>();
        if (lines == null) return result;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            result.Add(line.Trim());
        }
        return result;
    }

    /// <summary>
    /// A blank ratio prints as "0" so the formula text still reads as a product.
    /// </summary>
    private string RatioTextOf(int partyIndex)
    {
        var raw = Parties[partyIndex].LiabilityRatioText;
        return string.IsNullOrWhiteSpace(raw) ? "0" : raw;
    }

    /// <summary>[zzsz]：各方最终收支情况。</summary>
    private string BuildSettleSection(CaseSettlementResult settlement, EngineCalcNumbers? numbers)
    {
        var engineLines = CleanLines(numbers?.TjpcText);
        if (engineLines.Count > 0)
            return string.Join(Environment.NewLine, engineLines.Select(NormalizeSettleSign));

        var sb = new StringBuilder();
        foreach (var s in settlement.Parties)
        {
            var sign = s.ShouldReceive ? "(+)" : "(-)";
            var amount = s.ShouldReceive
                ? "应向其他方收取" + Money.Format(s.SettlementAmount) + "元"
                : "应向其他方支付" + Money.Format(s.SettlementAmount) + "元";
            string insuranceNote = s.InsuranceBorne > 0m
                ? "（其中交强险负责赔偿" + Money.Format(s.InsuranceBorne) + "元）"
                : string.Empty;
            sb.AppendLine($"{sign}{Parties[s.PartyIndex].Caption}合计承担{Money.Format(s.TotalBorne)}元{insuranceNote}，折抵本方损失后，{amount}");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Rewrites a leading bracketed sign in engine text to the local form: "[+]..." or "[＋]..."
    /// becomes "(+)..." and "[-]", "[—]" or "[－]" becomes "(-)". The closing bracket must sit at
    /// index 2 to 4; other lines are returned unchanged.
    /// </summary>
    private static string NormalizeSettleSign(string line)
    {
        if (line.Length < 3 || line[0] != '[') return line;
        var close = line.IndexOf(']');
        if (close is < 2 or > 4) return line;
        var sign = line[1] switch
        {
            '+' or '＋' => "(+)",
            '-' or '—' or '－' => "(-)",
            _ => null
        };
        return sign is null ? line : sign + line[(close + 1)..];
    }

    /// <summary>
    /// Status line built from the ID or draft marker, the party count, the standard's limits, and
    /// an unsaved marker when dirty.
    /// </summary>
    private void UpdateStatus()
    {
        var dirty = _dirty ? "｜未保存" : string.Empty;
        var standardText = _standard == TrafficInsuranceStandard.Legacy ? "旧标准（11万/1万/2000）" : "现行标准（18万/1.8万/2000）";
        var idText = _isPersisted ? "案件 " + _caseId : "草稿（待生成案件ID）";
        StatusText = $"{idText}｜{Parties.Count} 方｜{standardText}{dirty}";
    }

    /// <summary>
    /// Assigns and raises PropertyChanged for the calling property only when the value differs; the
    /// returned bool lets setters skip their side effects when nothing changed.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
