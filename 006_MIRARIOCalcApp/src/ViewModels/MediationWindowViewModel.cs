/*
 * Backs the window that previews, checks and generates a people's mediation agreement from the
 * case held by a shared CaseEditorViewModel. Setters for the document elements update private
 * fields and raise PropertyChanged, then either call Refresh directly or raise SourceChanged for
 * an outer subscriber to act on. InitializeAsync runs four steps in order: validate, persist,
 * reuse or recalculate the settlement, then ensure a MediationStore record and settle the number.
 * Refresh rebuilds the missing-field list and the automatic facts sentence, renders the document,
 * lays the per-block manual edits over it and rebuilds the check chips. Generate writes the
 * window's values into the store before asking the case to produce the file. Party rows are
 * subscribed through WatchParties and released by StopWatching.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.ViewModels;

/// <summary>
/// 人民调解协议的预览 / 核对 / 生成（正式版）。
///
/// 被调解人与主界面共用同一份案件数据（经
/// <see cref="CaseEditorViewModel"/>），所以主界面录入的信息原样带入，不用重填；
/// 这里主要加载并编辑「文书要素」：调解日期、单位、协议编号、纠纷事实。
///
/// 纠纷事实不是自由文本框 —— 它是按「事故时间 + 事故地点 + 当事人 + 责任」拼出来的，
/// 默认就是样例文书里的那句话；用户要润色可以改，改过后会显示「已人工修改」，
/// 从要素重新生成时提示覆盖，不会静默丢掉。
/// </summary>
public sealed class MediationWindowViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Shared case: parties, accident address and accident time are read and written through it, so
    /// changes made here show up on the main screen and the reverse.
    /// </summary>
    private readonly CaseEditorViewModel _case;
    private string _decisionNumber;
    private string _mediationDateIso;
    private string _unit;
    private string _number;
    /// <summary>
    /// True when the facts text is treated as a manual draft. It decides whether rendering passes a
    /// FactOverride and whether Generate stores the text.
    /// </summary>
    private bool _factsEdited;
    /// <summary>
    /// Set only by Refresh, when the facts are manual and the automatic sentence has changed.
    /// Cleared only by RegenerateFacts.
    /// </summary>
    private bool _factsStale;
    private bool _initializing;
    /// <summary>
    /// _document is the render with body edits applied. _autoDocument is the render before body
    /// edits and serves as the baseline for AutoTextOf and the preview rows.
    /// </summary>
    private PeopleMediationDocument _document;
    private PeopleMediationDocument _autoDocument;
    /// <summary>
    /// Number of body-edit keys that PeopleMediationEdits.Apply reported as not matching any block
    /// of the latest render.
    /// </summary>
    private int _orphanedEdits;

    /// <summary>事故时间正文写法：<c>2026年11月24日17时05分</c>（与事故认定书骨架里 {{AccidentTime}} 同形）。</summary>
    public const string AccidentTimeFormat = "yyyy年MM月dd日HH时mm分";

    /// <summary>
    /// Tried in order by DateTime.TryParseExact under the invariant culture. The list covers the
    /// Chinese body form with and without leading zeros and without the trailing 分, plus dash,
    /// slash and dot numeric forms.
    /// </summary>
    private static readonly string[] AccidentTimeFormats =
    {
        "yyyy年MM月dd日HH时mm分",
        "yyyy年M月d日H时m分",
        "yyyy年MM月dd日HH时mm",
        "yyyy年M月d日H时m",
        "yyyy-MM-dd HH:mm",
        "yyyy-M-d H:m",
        "yyyy/MM/dd HH:mm",
        "yyyy/M/d H:m",
        "yyyy.MM.dd HH:mm"
    };

    /// <summary>
    /// Rows that already carry OnPartyPropertyChanged. This keeps a row from being subscribed twice
    /// and lets StopWatching detach exactly these.
    /// </summary>
    private readonly List<PartyRow> _watched = new();
    private string _statusText = string.Empty;
    private string _initErrorText = string.Empty;
    private string _factsText = string.Empty;
    private string _autoFacts = string.Empty;
    /// <summary>
    /// Block key to manual replacement text, using ordinal keys that must match the keys produced
    /// by PeopleMediationEdits.Describe.
    /// </summary>
    private readonly Dictionary<string, string> _bodyEdits = new(StringComparer.Ordinal);
    private string _supplementText = string.Empty;
    private string _accidentTimeText = string.Empty;
    private string _accidentTimeError = string.Empty;
    private IReadOnlyList<PeopleMediationBlockView> _previewRows = Array.Empty<PeopleMediationBlockView>();

    public string InitSummary { get; private set; } = "正在准备文书…";

    public ObservableCollection<MediationCheckChip> Checks { get; } = new();

    public string CheckSummary { get; private set; } = string.Empty;

    /// <summary>
    /// Replaced wholesale by each Refresh and empty until the first one runs, so CanGenerate can be
    /// true only once a document also exists.
    /// </summary>
    public IReadOnlyList<string> MissingRequired { get; private set; } = Array.Empty<string>();

    public MediationWindowViewModel(CaseEditorViewModel caseViewModel)
    {
        _case = caseViewModel ?? throw new ArgumentNullException(nameof(caseViewModel));

        // A saved record is looked up only when the case already has an id. A new case takes every
        // document element from the settings or from today.
        var settings = MediationStore.LoadSettings();
        var saved = _case.CurrentCaseId == null ? null : MediationStore.TryLoadCase(_case.CurrentCaseId);
        // A saved number wins. Otherwise the number is resolved from the template for today and
        // only held in the field; nothing is written to the store here.
        _number = saved?.Number ?? PeopleMediationAgreement.ResolveNumber(
            settings.NumberTemplate,
            DateTime.Today);
        // NormalizeDate returns null for blank or unparseable text, and the date then falls back
        // to today in yyyy-MM-dd form.
        _mediationDateIso = NormalizeDate(saved?.Date) ?? DateTime.Today.ToString(
            "yyyy-MM-dd", CultureInfo.InvariantCulture);
        _decisionNumber = saved?.DecisionNumber;
        // A blank or whitespace saved unit falls back to the unit in the settings.
        _unit = string.IsNullOrWhiteSpace(saved?.Unit) ? settings.Unit : saved!.Unit!;
        _factsText = saved?.FactsText ?? string.Empty;
        // Facts are stored only as a manual draft, so a saved text restores the manual state.
        _factsEdited = !string.IsNullOrEmpty(saved?.FactsText);
        // The supplement is restored from the record and is written back on every change by
        // PersistSupplement.
        _supplementText = saved?.SupplementText ?? string.Empty;
        // 表格行里没有事故时间单独字段时，沿用主界面的事故时间；无效则默认今天。
        _accidentTimeText = FormatAccidentTimeText(
            ParseDateTime(_case.AccidentTime) ?? DateTime.Today);
        // Computed up front so HasAccidentTimeError is correct before the first Refresh. The
        // parsed value is discarded, so the case is not written here.
        _accidentTimeError = ValidateAccidentTime(_accidentTimeText, out _);
        // Copies stored body edits into the live dictionary so the first Refresh applies them. A
        // null or empty map is skipped.
        if (saved?.BodyEdits is { Count: > 0 })
        {
            foreach (var (key, text) in saved.BodyEdits)
            {
                _bodyEdits[key] = text;
            }
        }
        // The indices 0 to 3 of this list are used by InitializeAsync and Fail, so the order of
        // the entries must match the order of the steps there.
        InitSteps = new ObservableCollection<InitStepViewModel>
        {
            new(1, "校验案件要素", "当事人必填项、赔偿比例合计、事故时间地点"),
            new(2, "生成案件号并入库", "与「简单计算」同一个入库入口，草稿在此转正"),
            new(3, "计算交强险与责任分担", "标准版走云端接口，专业版本地计算"),
            new(4, "回填结果并确定文书编号", "编号只在这里确定一次，重复打开不跳号")
        };

        // Subscribes at construction. Calling StartWatching later is harmless because WatchParties
        // skips rows it already watches and re-adds the collection handler only after removing it.
        WatchParties();
    }

    public CaseEditorViewModel Case => _case;

    public IReadOnlyList<PartyRow> Parties => _case.Parties;

    /// <summary>
    /// 事故时间（表格行里没有事故时间单独字段，这里单独成一条必填）。
    /// 串成「事故发生时间」写进纠纷事实；有效后同步到案件事故时间。
    /// </summary>
    public string AccidentTimeText
    {
        get => _accidentTimeText;
        set
        {
            // Trimmed before comparing, so a change that only adds surrounding whitespace is
            // ignored and raises nothing.
            var text = (value ?? string.Empty).Trim();
            if (string.Equals(_accidentTimeText, text, StringComparison.Ordinal))
            {
                return;
            }
            _accidentTimeText = text;
            OnPropertyChanged(nameof(AccidentTimeText));
            ApplyAccidentTimeText();
        }
    }

    public string AccidentTimeError => _accidentTimeError;

    public bool HasAccidentTimeError => _accidentTimeError.Length > 0;

    /// <summary>
    /// Revalidates the time and writes it back to the case only when it is valid, as invariant
    /// yyyy-MM-dd HH:mm:ss; for example 17时05分 becomes 17:05:00. Invalid text stays local and the
    /// case keeps its previous time.
    /// </summary>
    private void ApplyAccidentTimeText()
    {
        _accidentTimeError = ValidateAccidentTime(_accidentTimeText, out var value);
        OnPropertyChanged(nameof(AccidentTimeError));
        OnPropertyChanged(nameof(HasAccidentTimeError));
        if (_accidentTimeError.Length == 0)
        {
            var iso = value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Skips the write when the case already holds the same string, so the case does not
            // report a change for no reason.
            if (!string.Equals(_case.AccidentTime, iso, StringComparison.Ordinal))
            {
                _case.AccidentTime = iso;
            }
        }
        // Raised even when the text is invalid, so the outer refresh can show the error in the
        // missing list.
        RaiseSourceChanged();
    }

    /// <summary>事故地点（案件要素里的「事故 / 理赔地点」，通常带县市，写进纠纷事实）。</summary>
    public string AccidentAddress
    {
        get => _case.AccidentAddress;
        set
        {
            // The address lives only on the case. This wrapper adds change notification and
            // SourceChanged.
            if (_case.AccidentAddress == value)
            {
                return;
            }
            _case.AccidentAddress = value;
            OnPropertyChanged(nameof(AccidentAddress));
            RaiseSourceChanged();
        }
    }

    /// <summary>调解日期（协议落款 + 纠纷事实「于 X 向本单位申请人民调解」均用它）。</summary>
    public DateTime? MediationDatePick
    {
        get
        {
            // Parses the stored ISO text with the invariant culture. It yields null on failure, so
            // the picker shows empty rather than a wrong date.
            return DateTime.TryParse(
                _mediationDateIso,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var value)
                ? value
                : null;
        }
        set
        {
            // A null from the picker is ignored, so clearing the picker keeps the previous date
            // and the field never becomes blank through this setter.
            if (value == null)
            {
                return;
            }
            var iso = value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (_mediationDateIso == iso)
            {
                return;
            }
            _mediationDateIso = iso;
            OnPropertyChanged(nameof(MediationDatePick));
            // MediationDateText derives from the same field, so it is raised together with the
            // picker value.
            OnPropertyChanged(nameof(MediationDateText));
            RaiseSourceChanged();
        }
    }

    public string MediationDateText => PeopleMediationAgreement.ToChineseDateText(_mediationDateIso);

    /// <summary>认定书编号（供协议第 3 条「详见…号」）；这里只接收需要用到的字段，其余认定书内容不经过界面。</summary>
    public string DecisionNumber
    {
        get => _decisionNumber;
        set
        {
            if (_decisionNumber == value)
            {
                return;
            }
            _decisionNumber = value;
            OnPropertyChanged(nameof(DecisionNumber));
            RaiseSourceChanged();
        }
    }

    public string Unit
    {
        get => _unit;
        set
        {
            if (_unit == value)
            {
                return;
            }
            _unit = value;
            OnPropertyChanged(nameof(Unit));
            RaiseSourceChanged();
        }
    }

    /// <summary>联组单位，由「文书设置」维护、这里只读，显示在页眉供核对。</summary>
    public string PoliceUnit => MediationStore.LoadSettings().PoliceUnit;

    /// <summary>协议编号（与其他文书独立编号；打开这一页不会占号，只有「生成」才正式落盘）。</summary>
    public string Number
    {
        get => _number;
        set
        {
            // Trimmed, then Refresh is called directly rather than raising SourceChanged.
            // InitializeAsync, Generate and ReloadSettings also set the number through this
            // setter, which causes a re-render each time.
            var text = (value ?? string.Empty).Trim();
            if (_number == text)
            {
                return;
            }
            _number = text;
            OnPropertyChanged(nameof(Number));
            OnPropertyChanged(nameof(NumberHint));
            Refresh();
        }
    }

    /// <summary>编号旁的灰色说明，告诉用户这一格「现在是不是临时值」。</summary>
    public string NumberHint => HasAllocatedNumber ? "已占号" : "生成时正式占用";

    /// <summary>
    /// Reads the store on every access. It is true only when the stored record has a number, so a
    /// number typed here but not yet saved does not count as allocated.
    /// </summary>
    private bool HasAllocatedNumber =>
        _case.CurrentCaseId != null
        && MediationStore.TryLoadCase(_case.CurrentCaseId)?.Number != null;

    /// <summary>
    /// 纠纷事实。默认是从案件信息自动生成的句子（<see cref="IsFactsEdited"/> 为 false）；
    /// 用户改写后认为是「人工修改」，正文就用改写后的。
    /// </summary>
    public string FactsText
    {
        get => _factsText;
        set
        {
            var text = value ?? string.Empty;
            if (_factsText == text)
            {
                return;
            }
            _factsText = text;
            OnPropertyChanged(nameof(FactsText));

            // 与自动生成文本不一致就算人工修改；恢复成自动文本后自动回到「自动」态（用户不必点还原）。
            var edited = !string.Equals(text.Trim(), _autoFacts.Trim(), StringComparison.Ordinal);
            if (_factsEdited != edited)
            {
                _factsEdited = edited;
                OnPropertyChanged(nameof(IsFactsEdited));
                OnPropertyChanged(nameof(FactsBadgeText));
                OnPropertyChanged(nameof(FactsBadgeBackground));
                OnPropertyChanged(nameof(FactsBadgeForeground));
                OnPropertyChanged(nameof(CanRestoreFacts));
            }
            // The count changes on every edit even when the manual flag does not, so it is raised
            // unconditionally.
            OnPropertyChanged(nameof(FactsCountText));
            RaiseSourceChanged();
        }
    }

    public bool IsFactsEdited => _factsEdited;

    public string FactsBadgeText => _factsEdited ? "已人工修改" : "自动生成";

    public string FactsBadgeBackground => _factsEdited ? "#FEF3C7" : "#DCFCE7";

    public string FactsBadgeForeground => _factsEdited ? "#B45309" : "#15803D";

    public string FactsCountText => $"{_factsText.Trim().Length} 字";

    /// <summary>事故要素改过但纠纷事实是人工稿 —— 提示「那句话可能已过时」，由用户决定要不要重新生成。</summary>
    public bool IsFactsStale => _factsStale;

    /// <summary>仅人工模式下可点「还原为自动生成 / 恢复自动」。</summary>
    public bool CanRestoreFacts => _factsEdited;

    /// <summary>按当前要素重新生成纠纷事实，丢弃人工修改。</summary>
    public void RegenerateFacts()
    {
        // Copies the automatic sentence from the last Refresh. If that Refresh had no calculation
        // result, _autoFacts is empty and so the facts become empty. Nothing is written to the
        // store here; only InitializeAsync and Generate persist the facts.
        _factsText = _autoFacts;
        _factsEdited = false;
        _factsStale = false;
        OnPropertyChanged(nameof(FactsText));
        OnPropertyChanged(nameof(IsFactsEdited));
        OnPropertyChanged(nameof(FactsBadgeText));
        OnPropertyChanged(nameof(FactsBadgeBackground));
        OnPropertyChanged(nameof(FactsBadgeForeground));
        OnPropertyChanged(nameof(FactsCountText));
        OnPropertyChanged(nameof(CanRestoreFacts));
        OnPropertyChanged(nameof(IsFactsStale));
        RaiseSourceChanged();
    }

    /// <summary>
    /// Same operation under the name used by the restore button.
    /// </summary>
    public void RestoreFacts() => RegenerateFacts();

    // ---------------- 正文编辑（PDF 式覆盖层联动 / 自动转人工） ----------------

    /// <summary>显示为「X 处人工修改」的总数（含因要素变化而失效的残留，见 <see cref="OrphanedEditCount"/>）。</summary>
    public int ManualEditCount => _bodyEdits.Count;

    /// <summary>
    /// Set from the LinkedCount reported by PeopleMediationEdits.Apply in Refresh, and zeroed by
    /// SaveBodyEdits until the following Refresh recounts it.
    /// </summary>
    public int ManualLinkedEditCount { get; private set; }

    public int OrphanedEditCount => _orphanedEdits;

    public bool HasManualEdits => _bodyEdits.Count > 0;

    /// <summary>「实时联动 / N 处人工修改」胶囊文案。</summary>
    public string LinkBadgeText => _bodyEdits.Count == 0 ? "实时联动" : $"{_bodyEdits.Count} 处人工修改";

    public string LinkBadgeBackground => _bodyEdits.Count == 0 ? "#DCFCE7" : "#FEF3C7";

    public string LinkBadgeForeground => _bodyEdits.Count == 0 ? "#15803D" : "#B45309";

    public bool ShowManualEditBanner => _bodyEdits.Count > 0;

    /// <summary>
    /// Built from two counters: all stored edits, and those Apply could not match, which are
    /// reported as no longer in effect.
    /// </summary>
    public string ManualEditBannerText
    {
        get
        {
            if (_bodyEdits.Count == 0)
            {
                return string.Empty;
            }
            var text = $"正文有 {_bodyEdits.Count} 处人工修改：左侧带竖线标记的段落不再随要素联动（改要素、重新计算都不会覆盖它们）。";
            if (_orphanedEdits > 0)
            {
                text += $" 另有 {_orphanedEdits} 处因要素变化已失效。";
            }
            return text;
        }
    }

    /// <summary>
    /// 用户从「叠加改为人工」到「输入完成」一次提交的正文（样例「改为人工」流程）。
    /// 以自动渲染文本为对比基准：输入后与自动文本一致（不计行尾空白）→ 视为还原 / 恢复自动联动。
    /// </summary>
    public bool SetBlockText(string key, string text)
    {
        // An empty key is rejected without saving or refreshing.
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }
        var incoming = text ?? string.Empty;
        // If the text matches the automatic block after trimming trailing whitespace, the edit is
        // removed. When there was no edit for that key, the method returns false and saves
        // nothing. If the block has no automatic text (no render yet, or an unknown key), the text
        // is always stored as an edit.
        var auto = AutoTextOf(key);
        if (auto != null && string.Equals(incoming.TrimEnd(), auto.TrimEnd(), StringComparison.Ordinal))
        {
            if (!_bodyEdits.Remove(key))
            {
                return false;
            }
        }
        else
        {
            _bodyEdits[key] = incoming;
        }
        // The store is updated before re-rendering, so the saved edits and the preview agree even
        // if the render then fails.
        SaveBodyEdits();
        Refresh();
        return true;
    }

    /// <summary>还原单行为自动联动（丢弃该块的人工覆盖）。</summary>
    public bool ResetBlock(string key)
    {
        // Returns false with no save or refresh when the key had no edit.
        if (!_bodyEdits.Remove(key))
        {
            return false;
        }
        SaveBodyEdits();
        Refresh();
        return true;
    }

    /// <summary>清空全部人工覆盖，正文完全恢复自动联动（样例「还原为自动生成」）。</summary>
    public void ResetAllEdits()
    {
        // Nothing to clear, so the store write and re-render are skipped.
        if (_bodyEdits.Count == 0)
        {
            return;
        }
        _bodyEdits.Clear();
        SaveBodyEdits();
        Refresh();
    }

    public string SupplementText
    {
        get => _supplementText;
        set
        {
            var text = value ?? string.Empty;
            if (_supplementText == text)
            {
                return;
            }
            _supplementText = text;
            OnPropertyChanged(nameof(SupplementText));
            OnPropertyChanged(nameof(SupplementCountText));
            OnPropertyChanged(nameof(HasSupplement));
            // Persisted immediately on each change, unlike the facts and the date, which wait for
            // InitializeAsync or Generate.
            PersistSupplement();
            Refresh();
        }
    }

    /// <summary>主界面「补充赔偿」是否已填（有则自动计入协议与分担表）。</summary>
    public bool HasSupplement => !string.IsNullOrWhiteSpace(_supplementText);

    public string SupplementCountText => $"{_supplementText.Trim().Length} 字";

    /// <summary>
    /// Needs a case id. It creates or loads the record for today, stores a blank supplement as
    /// null, and swallows any store error.
    /// </summary>
    private void PersistSupplement()
    {
        var id = _case.CurrentCaseId;
        if (string.IsNullOrEmpty(id))
        {
            return;
        }
        try
        {
            var saved = MediationStore.EnsureCase(id, DateTime.Today);
            saved.SupplementText = string.IsNullOrWhiteSpace(_supplementText) ? null : _supplementText;
            saved.BodyEditedAt = DateTime.Now;
            MediationStore.SaveCase(id, saved);
        }
        catch
        {
            // 补充赔偿落盘失败不阻断生成；协议正文仍读本次界面值。
        }
    }

    /// <summary>
    /// Zeroes the linked count first, so it reads 0 until the caller's Refresh recounts. The
    /// dictionary is copied so the stored record does not share the live map.
    /// </summary>
    private void SaveBodyEdits()
    {
        ManualLinkedEditCount = 0;
        var id = _case.CurrentCaseId;
        if (string.IsNullOrEmpty(id))
        {
            return;
        }
        try
        {
            var saved = MediationStore.EnsureCase(id, DateTime.Today);
            saved.BodyEdits = _bodyEdits.Count == 0
                ? null
                : new Dictionary<string, string>(_bodyEdits);
            saved.BodyEditedAt = DateTime.Now;
            MediationStore.SaveCase(id, saved);
        }
        catch
        {
            // 本地保存失败不阻断编辑（正文内存里仍是人工稿）。
        }
    }

    /// <summary>
    /// Scans the blocks of the last automatic render for the key. While the facts are manual, that
    /// render already carries the manual facts as its override, so the facts block is compared
    /// against the manual text.
    /// </summary>
    private string? AutoTextOf(string key)
    {
        if (_autoDocument == null)
        {
            return null;
        }
        foreach (var (blockKey, block) in PeopleMediationEdits.Describe(_autoDocument))
        {
            if (string.Equals(blockKey, key, StringComparison.Ordinal))
            {
                return block.Text;
            }
        }
        return null;
    }

    public ObservableCollection<InitStepViewModel> InitSteps { get; }

    /// <summary>
    /// 窗口打开后是否还在跑「校验→入库→计算→确定编号」这一串（样例 mediationWindow.jsx 的 init 阶段）。
    /// 这一段含算费接口，慢，不能让用户对着半空白页先填表，所以整页锁住并显示进度。
    /// </summary>
    public bool IsInitializing
    {
        get => _initializing;
        // Setting the flag also raises every value derived from it, including CanGenerate and the
        // overlay visibility.
        private set
        {
            if (_initializing == value)
            {
                return;
            }
            _initializing = value;
            OnPropertyChanged(nameof(IsInitializing));
            OnPropertyChanged(nameof(IsFormEnabled));
            OnPropertyChanged(nameof(ShowInitOverlay));
            OnPropertyChanged(nameof(CanGenerate));
        }
    }

    public bool HasInitError => !string.IsNullOrWhiteSpace(_initErrorText);

    public string InitErrorText => _initErrorText;

    /// <summary>准备中或准备失败都显示进度层（失败时带阻断原因）；必填缺失只进右栏核对，不挡整页（与样例一致）。</summary>
    public bool ShowInitOverlay => IsInitializing || HasInitError;

    /// <summary>必填项表单可用性；准备中挡输入，准备失败不挡输入（像样例那样至少能看到当事人表）。</summary>
    public bool IsFormEnabled => !IsInitializing;

    /// <summary>
    /// 打开窗口时自动把「校验 → 入库 → 计算 → 确定编号」串起来（样例 pages/mediationWindow.jsx 的初始化序列）：
    /// 不让用户对着一个渲染不出来的空白文本域填表，而是先把它该有的结果算出来。
    /// </summary>
    /// <remarks>
    /// 落库统一走 <see cref="CaseEditorViewModel.EnsureCasePersisted"/>（样例三个文书入口走同一个 ensureCase），
    /// 这里不额外写草稿文件；失败就地停在对应步骤、阻断生成，不再弹半空白表单。
    /// 已填过文书要素再重开：要素沿用，调解日期不动，编号这次没算成就保留旧的。
    /// </remarks>
    public async Task InitializeAsync()
    {
        // A second call while the first is still running returns at once instead of starting the
        // steps again.
        if (IsInitializing)
        {
            return;
        }
        // Clears the previous failure reason so a retry starts without the old blocking message.
        _initErrorText = string.Empty;
        IsInitializing = true;
        InitSummary = "正在准备文书…";
        OnPropertyChanged(nameof(InitSummary));
        OnPropertyChanged(nameof(InitErrorText));
        OnPropertyChanged(nameof(HasInitError));
        foreach (var step in InitSteps)
        {
            step.MarkWaiting();
        }
        try
        {
            InitSteps[0].MarkRunning();
            // Each failing step calls Fail with the case's status text and returns. The finally
            // block still runs after that.
            if (!_case.ValidateBeforeCalculate())
            {
                Fail(0, _case.StatusText);
                return;
            }
            InitSteps[0].MarkDone("通过");

            InitSteps[1].MarkRunning();
            if (!_case.EnsureCasePersisted())
            {
                Fail(1, _case.StatusText);
                return;
            }
            InitSteps[1].MarkDone(_case.CurrentCaseId ?? "已入库");

            InitSteps[2].MarkRunning();
            // The settlement is reused when one exists and is not stale. Otherwise
            // RecalculateAsync is awaited, and a false result stops at step index 2.
            if (_case.LastSettlement != null && !_case.IsResultStale)
            {
                InitSteps[2].MarkDone("复用最近结果");
            }
            else if (!await _case.RecalculateAsync())
            {
                Fail(2, _case.StatusText);
                return;
            }
            else
            {
                InitSteps[2].MarkDone("已计算");
            }

            InitSteps[3].MarkRunning();
            // Relies on the case id set by a successful step 1.
            var record = MediationStore.EnsureCase(_case.CurrentCaseId!, DateTime.Today);
            // The ??= fills only fields the record lacks, so reopening keeps the stored unit,
            // decision number and date. A blank unit stays null.
            record.Unit ??= string.IsNullOrWhiteSpace(_unit) ? null : _unit;
            record.DecisionNumber ??= _decisionNumber;
            record.Date ??= _mediationDateIso;
            // The facts are stored only as a manual draft. On the next open the constructor reads
            // a stored text as the manual state.
            if (_factsEdited)
            {
                record.FactsText = _factsText;
            }
            MediationStore.SaveCase(_case.CurrentCaseId!, record);
            // A stored number wins over the one resolved in the constructor. Going through the
            // setter also triggers a Refresh, which still sees IsInitializing as true.
            Number = record.Number ?? _number;
            OnPropertyChanged(nameof(NumberHint));
            InitSteps[3].MarkDone(Number);

            // Cleared before the final Refresh so CanGenerate and the status text reflect the
            // finished state.
            IsInitializing = false;
            InitSummary = "已按当前案件计算并入库";
            OnPropertyChanged(nameof(InitSummary));
            Refresh();
        }
        finally
        {
            // Also runs when RecalculateAsync or the store throws. The exception then reaches the
            // caller with the overlay lifted and no error text set.
            IsInitializing = false;
            OnPropertyChanged(nameof(InitErrorText));
            OnPropertyChanged(nameof(HasInitError));
        }
    }

    /// <summary>
    /// Marks only the given step as failed and keeps the reason, which holds the overlay open
    /// through HasInitError. It still refreshes so the check list and status show what is missing.
    /// </summary>
    private void Fail(int stepIndex, string message)
    {
        var reason = string.IsNullOrWhiteSpace(message) ? "未知原因" : message;
        InitSteps[stepIndex].MarkFailed("未完成");
        _initErrorText = reason;
        InitSummary = "自动计算未完成";
        IsInitializing = false;
        OnPropertyChanged(nameof(InitErrorText));
        OnPropertyChanged(nameof(HasInitError));
        OnPropertyChanged(nameof(InitSummary));
        Refresh();
    }

    public PeopleMediationDocument? Document => _document;

    /// <summary>正文按 A4 版心铺开的数据源（协议本体的界面画法，见 <see cref="PeopleMediationBlockView"/>；与 PDF 覆盖不同，这里用富文本排版）。</summary>
    public IReadOnlyList<PeopleMediationBlockView> PreviewRows => _previewRows;

    /// <summary>
    /// Empty until a render succeeds, so no count is shown beside a failed or absent document.
    /// </summary>
    public string PreviewCountText => _document == null
        ? string.Empty
        : $"{_document.CharCount} 字 · {_document.LineCount} 行";

    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (_statusText == value)
            {
                return;
            }
            _statusText = value;
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>核对小结里的状态色块（与样例 pages/mediationWindow.jsx 顶栏「3 项待确认」同色）：全过绿，有待确认琥珀。</summary>
    public string CheckSummaryColor => HasPendingCheck ? "#B45309" : "#15803D";

    /// <summary>核对小结色块里的符号：全过 ✓，有待确认 !（样例顶栏色块）。</summary>
    public string CheckSummaryBadge => HasPendingCheck ? "!" : "✓";

    /// <summary>核对小结色块的底色（全过 #DCFCE7 / 待确认 #FEF3C7，样例顶栏色块配色）。</summary>
    public string CheckSummaryBadgeBackground => HasPendingCheck ? "#FEF3C7" : "#DCFCE7";

    /// <summary>核对小结色块符号颜色（与 <see cref="CheckSummaryColor"/> 同色）。</summary>
    public string CheckSummaryBadgeForeground => HasPendingCheck ? "#B45309" : "#15803D";

    /// <summary>核对区是否有「待确认」项（仍为琥珀；随界面保持显示）。</summary>
    public bool HasPendingCheck => Checks.Any(c => !c.Ok);

    /// <summary>必填项未齐时右栏显示红字提示（样例 hintBtn 灰禁用态上方说明）。</summary>
    public bool HasMissingRequired => MissingRequired.Count > 0;

    /// <summary>右栏「生成」按钮上方的红色提示文案（样例 ctx.missingRequired.slice(0,3).join('、')，超 3 项追加「等 N 项」）。</summary>
    public string MissingHintText
    {
        // Shows at most three items. With five missing, for example, the first three are joined by
        // 、 and followed by 等 5 项.
        get
        {
            if (MissingRequired.Count == 0)
            {
                return string.Empty;
            }
            var sample = string.Join("、", MissingRequired.Take(3));
            return MissingRequired.Count <= 3
                ? "必填未完成：" + sample
                : $"必填未完成：{sample} 等 {MissingRequired.Count} 项";
        }
    }

    /// <summary>
    /// 生成按钮可用性：有正文 + 未在准备 + 必填齐备（与样例 state 初始化完成且 missingRequired 为空一致）。
    /// 初始化自动写回后在 <see cref="NotifyPreviewChanged"/> 里发 <c>CanGenerate</c>（样例 disabled={!state || !missingRequired}）。
    /// </summary>
    public bool CanGenerate => _document != null && !IsInitializing && MissingRequired.Count == 0;

    /// <summary>点 Models 名单勾选时 / 恢复当前行选中时，只让当前行显示选中框（样例 handleSetActive）。</summary>
    public void SetActiveParty(PartyRow party)
    {
        // Matches by reference, so passing a row not in the list, or null, leaves every row
        // inactive.
        foreach (var row in _case.Parties)
        {
            row.IsActive = ReferenceEquals(row, party);
        }
    }

    /// <summary>案件要素变了（要素、事故信息、文书要素）：外层订阅后刷新草稿并重渲染。</summary>
    public event EventHandler? SourceChanged;

    /// <summary>
    /// Rebuilds everything derived from the current state: the missing list, the automatic facts,
    /// the two renders, the preview rows, the counters and the chips. Every setter and edit method
    /// ends up here, directly or through SourceChanged.
    /// </summary>
    public void Refresh()
    {
        Checks.Clear();
        var missing = new List<string>();

        foreach (var party in _case.Parties)
        {
            if (string.IsNullOrWhiteSpace(party.Name))
            {
                missing.Add($"{party.Caption}：姓名");
            }
            if (string.IsNullOrWhiteSpace(party.Gender))
            {
                missing.Add($"{party.Caption}：性别");
            }
            if (string.IsNullOrWhiteSpace(party.BirthDate))
            {
                missing.Add($"{party.Caption}：出生日期");
            }
            if (string.IsNullOrWhiteSpace(party.Address))
            {
                missing.Add($"{party.Caption}：住址");
            }
            if (string.IsNullOrWhiteSpace(party.Phone))
            {
                missing.Add($"{party.Caption}：联系电话");
            }
        }

        // The time is revalidated here as well because the case time or today may have changed
        // since the last setter call.
        _accidentTimeError = ValidateAccidentTime(_accidentTimeText, out _);
        OnPropertyChanged(nameof(AccidentTimeError));
        OnPropertyChanged(nameof(HasAccidentTimeError));
        if (_accidentTimeError.Length > 0)
        {
            // An empty field is listed by its bare label; otherwise the validation message is
            // appended in brackets.
            missing.Add(_accidentTimeText.Length == 0 ? "事故时间" : $"事故时间（{_accidentTimeError}）");
        }
        if (string.IsNullOrWhiteSpace(_case.AccidentAddress))
        {
            missing.Add("事故地点");
        }
        if (string.IsNullOrWhiteSpace(_mediationDateIso))
        {
            missing.Add("调解日期");
        }
        if (string.IsNullOrWhiteSpace(_unit))
        {
            missing.Add("调解单位");
        }
        MissingRequired = missing;

        // Without both calculation results there is no document. Clearing _autoFacts means the
        // next successful Refresh sees a changed sentence and flags a manual draft as stale.
        if (_case.LastInsurance == null || _case.LastSettlement == null)
        {
            _document = null;
            _autoFacts = string.Empty;
            BuildChecks(missing, hasResult: false);
            NotifyPreviewChanged();
            StatusText = IsInitializing
                ? "正在计算…"
                : "尚未完成计算：请点「重试计算」，或回主界面点「简单计算」。";
            return;
        }

        var record = _case.BuildCurrentRecord();
        var current = MediationStore.LoadSettings();
        // A copy of the stored settings with the window's trimmed unit, falling back to the stored
        // unit when blank. The stored settings are left unchanged.
        var settings = current with
        {
            Unit = string.IsNullOrWhiteSpace(_unit) ? current.Unit : _unit.Trim()
        };

        // A blank number and a blank supplement are passed as null.
        var input = new MediationDocumentInput(
            record,
            _case.LastInsurance,
            _case.LastSettlement,
            settings,
            string.IsNullOrWhiteSpace(_number) ? null : _number,
            MediationDateText,
            _decisionNumber,
            Numbers: _case.LastNumbers)
        {
            SupplementText = string.IsNullOrWhiteSpace(_supplementText) ? null : _supplementText
        };

        // 自动 / 人工两态（样例 autoFacts）：
        //   自动 —— 任何事故要素变化都重新生成，编辑区静默跟随；
        //   人工 —— 用户改写过就视为人工稿，此后只提示「事故信息已变」，不替用户覆盖。
        var autoFacts = PeopleMediationAgreement.BuildFactsText(input);
        // Compared with the sentence from the previous Refresh. Because the constructor leaves
        // _autoFacts empty, a manual draft restored from the store is flagged stale on the first
        // Refresh that has a result.
        var stale = !string.Equals(autoFacts, _autoFacts, StringComparison.Ordinal);
        _autoFacts = autoFacts;

        // In automatic mode the editor text silently follows the generated sentence, and staleness
        // is cleared.
        if (!_factsEdited)
        {
            if (_factsText != autoFacts)
            {
                _factsText = autoFacts;
                OnPropertyChanged(nameof(FactsText));
            }
            _factsStale = false;
        }
        else if (stale)
        {
            _factsStale = true;
        }
        OnPropertyChanged(nameof(FactsCountText));
        OnPropertyChanged(nameof(IsFactsStale));

        try
        {
            // 自动文本先不剥叠加实体元素：样例「叠加→人工」把输入格挂在**绝对行对象**上（移除被改行时同步移除），
            // 而不是靠纠纷事实正文回退。记下自动文本用来识别「改回原值即还原」；
            // 未改的叠加在下面把 FactOverride 设为 null，恢复为随要素联动。
            _autoDocument = PeopleMediationAgreement.Render(
                input with { FactOverride = _factsEdited ? _factsText : null },
                MediationStore.LoadTemplate());

            // By default the live dictionary itself is passed to Apply.
            var effective = _bodyEdits;
            // While the facts are manual, a copy drops any edit whose block begins with 纠纷事实：, so
            // the override in the render is not replaced. _bodyEdits itself is unchanged, so those
            // entries still count in ManualEditCount.
            if (_factsEdited && _bodyEdits.Count > 0)
            {
                // 旧版本可能把「纠纷事实」留在 BodyEdits，改到这一行已挂叠加之后要清掉，免得顶掉叠加；
                // 其余正文修改仍按 block key 生效。
                effective = new Dictionary<string, string>(_bodyEdits, StringComparer.Ordinal);
                foreach (var (blockKey, block) in PeopleMediationEdits.Describe(_autoDocument))
                {
                    if (block.TrimmedText.StartsWith("纠纷事实：", StringComparison.Ordinal))
                    {
                        effective.Remove(blockKey);
                    }
                }
            }

            // Apply returns the edited document and reports unmatched keys and the linked count.
            // The preview rows are built from the same render and edits, so they agree with the
            // document.
            _document = PeopleMediationEdits.Apply(_autoDocument, effective, out var edits);
            _previewRows = PeopleMediationEdits.BuildViews(_autoDocument, effective, out _);
            _orphanedEdits = edits.OrphanedKeys.Count;
            ManualLinkedEditCount = edits.LinkedCount;
            StatusText = $"共 {_document.CharCount} 字 · {_document.LineCount} 行 · 编号 {_document.Number}"
                         + (_bodyEdits.Count > 0 ? $" · {_bodyEdits.Count} 处人工修改（不再联动）" : string.Empty);
        }
        catch (Exception ex)
        {
            // A failed render clears both documents and the preview, which disables generation and
            // makes AutoTextOf return null.
            _document = null;
            _autoDocument = null;
            _previewRows = Array.Empty<PeopleMediationBlockView>();
            StatusText = "渲染失败：" + ex.Message;
        }

        // The computation result chip is true only when a document exists, so a render failure
        // shows as pending even when the calculation results exist.
        BuildChecks(missing, hasResult: _document != null);
        NotifyPreviewChanged();
    }

    /// <summary>
    /// Adds six chips in a fixed order and counts those not marked OK for the summary. The decision
    /// number chip is always OK.
    /// </summary>
    private void BuildChecks(IReadOnlyList<string> missing, bool hasResult)
    {
        // —— 必填项：已填 / 总数 + 缺哪几个（样例 partyProgress / missingRequired）——
        var completeParties = _case.Parties.Count(p =>
            !string.IsNullOrWhiteSpace(p.Name)
            && !string.IsNullOrWhiteSpace(p.Gender)
            && !string.IsNullOrWhiteSpace(p.BirthDate)
            && !string.IsNullOrWhiteSpace(p.Address)
            && !string.IsNullOrWhiteSpace(p.Phone));
        Checks.Add(new MediationCheckChip(
            ok: missing.Count == 0,
            title: "必填项",
            value: $"{completeParties} / {_case.Parties.Count} 方",
            note: missing.Count == 0
                ? "姓名 / 性别 / 出生日期 / 住址 / 联系电话 都已填写（代理人可不填）"
                : "缺少：" + string.Join("、", missing)));

        // —— 赔偿比例合计：各方比例之和应为 100% ——
        var ratio = _case.LiabilityRatioSum;
        // An exact decimal comparison: 99.99 fails. The value is shown with up to two decimals, so
        // 100 reads 100% and 33.333 reads 33.33%.
        Checks.Add(new MediationCheckChip(
            ok: ratio == 100m,
            title: "赔偿比例合计",
            value: ratio.ToString("0.##", CultureInfo.InvariantCulture) + "%",
            note: ratio == 100m
                ? "各方比例之和正好 100%"
                : "要求各方比例合计 100%（不含「仅针对自身的损失」，不影响交强险部分）"));

        Checks.Add(new MediationCheckChip(
            ok: !string.IsNullOrWhiteSpace(_factsText),
            title: "纠纷事实",
            value: _factsEdited ? "人工修改" : "自动生成",
            note: _factsEdited
                ? "已人工润色，正文使用你改写后的文字"
                : "按事故时间、地点、当事人、责任自动生成"));

        // The unit also fails when it contains xxx in any letter case, which the note describes as
        // a placeholder.
        var unitOk = !string.IsNullOrWhiteSpace(_unit)
                     && !_unit.Contains("xxx", StringComparison.OrdinalIgnoreCase);
        Checks.Add(new MediationCheckChip(
            ok: unitOk,
            title: "调解单位",
            value: string.IsNullOrWhiteSpace(_unit) ? "未填" : (_unit.Length > 9 ? _unit[..9] + "…" : _unit),
            note: unitOk ? "出现在落款与协议开头" : "仍是占位值，请到「配置信息 › 文书设置」改成实际单位"));

        var decisionOk = !string.IsNullOrWhiteSpace(_decisionNumber);
        // Fixed as OK, so a missing decision number never counts as pending; the note says the
        // reference clause is simply left out.
        Checks.Add(new MediationCheckChip(
            ok: true,
            title: "认定书编号",
            value: decisionOk ? "已填" : "未填",
            note: decisionOk ? _decisionNumber! : "不填则协议里省略「详见…号」括注"));

        Checks.Add(new MediationCheckChip(
            ok: hasResult,
            title: "计算结论",
            value: hasResult ? "已计算" : "未计算",
            note: hasResult ? "金额取自最近一次计算" : "需先完成计算"));

        var pending = Checks.Count(c => !c.Ok);
        CheckSummary = pending == 0 ? "核对通过" : $"{pending} 项待确认";
        OnPropertyChanged(nameof(CheckSummary));
        OnPropertyChanged(nameof(CheckSummaryColor));
        OnPropertyChanged(nameof(CheckSummaryBadge));
        OnPropertyChanged(nameof(CheckSummaryBadgeBackground));
        OnPropertyChanged(nameof(CheckSummaryBadgeForeground));
        OnPropertyChanged(nameof(HasPendingCheck));
    }

    /// <summary>
    /// Raises every value derived from the document, the missing list and the edit counters.
    /// StatusText raises its own change in its setter.
    /// </summary>
    private void NotifyPreviewChanged()
    {
        OnPropertyChanged(nameof(Document));
        OnPropertyChanged(nameof(PreviewCountText));
        OnPropertyChanged(nameof(HasMissingRequired));
        OnPropertyChanged(nameof(MissingHintText));
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(HasInitError));
        OnPropertyChanged(nameof(ManualEditCount));
        OnPropertyChanged(nameof(ManualLinkedEditCount));
        OnPropertyChanged(nameof(OrphanedEditCount));
        OnPropertyChanged(nameof(HasManualEdits));
        OnPropertyChanged(nameof(LinkBadgeText));
        OnPropertyChanged(nameof(LinkBadgeBackground));
        OnPropertyChanged(nameof(LinkBadgeForeground));
        OnPropertyChanged(nameof(ShowManualEditBanner));
        OnPropertyChanged(nameof(ManualEditBannerText));
    }

    /// <summary>
    /// 正式生成：**先写案件号落库**（出「编号只正式占用一次」问题的根源），再落盘编号并写协议。
    /// 这条路径不调起资料预览窗口（标准版只有一份真实协议 → <c>GenerateDocument</c>）。
    /// </summary>
    public string? Generate(out string message)
    {
        // Nothing is written when there is no render or no settlement.
        if (_document == null || _case.LastSettlement == null)
        {
            message = "尚未完成计算：请先点「重试计算」，或回主界面点「简单计算」。";
            return null;
        }

        // 与「简单计算」同一个入口；现在调解协议一打开就自动算过并入库，
        // 这里基本是「已入库、未过期」，成本接近零；只有动过要素却又没算的情况才会真的走一次接口。
        if (!_case.EnsureCasePersisted())
        {
            message = _case.StatusText;
            return null;
        }

        var caseNumber = _case.CurrentCaseId!;

        // 把本次改动写进案件记录（编号 / 日期 / 纠纷事实），再生成；再次生成会复用同一份编号
        try
        {
            // Unlike InitializeAsync, which only fills gaps, these assignments overwrite the
            // stored fields with the window's values and store blanks as null. The number is
            // written only when non-empty, so a blank keeps the stored one.
            _case.SaveCurrent();
            var saved = MediationStore.EnsureCase(caseNumber, DateTime.Today);
            saved.Date = _mediationDateIso;
            saved.DecisionNumber = string.IsNullOrWhiteSpace(_decisionNumber) ? null : _decisionNumber.Trim();
            saved.Unit = string.IsNullOrWhiteSpace(_unit) ? null : _unit.Trim();
            // The title this window renders (the document settings' one), not the one noted when the number was taken.
            saved.Title = MediationStore.LoadSettings().Title;
            // In automatic mode the stored draft is cleared, so the next open starts in automatic
            // mode again.
            saved.FactsText = _factsEdited ? _factsText : null;
            saved.SupplementText = string.IsNullOrWhiteSpace(_supplementText) ? null : _supplementText;
            saved.BodyEdits = _bodyEdits.Count == 0 ? null : new Dictionary<string, string>(_bodyEdits);
            if (_bodyEdits.Count > 0)
            {
                saved.BodyEditedAt = DateTime.Now;
            }
            if (!string.IsNullOrWhiteSpace(_number))
            {
                saved.Number = _number;
            }
            MediationStore.SaveCase(caseNumber, saved);
            // Reflects the stored number through the setter, which also re-renders.
            Number = saved.Number ?? _number;
            OnPropertyChanged(nameof(NumberHint));
        }
        catch (Exception ex)
        {
            // A store failure stops before GenerateDocument, so no file is produced from unsaved
            // values.
            message = "保存文书要素失败：" + ex.Message;
            return null;
        }

        // Re-renders from the saved state right before the case produces the file. The returned
        // path and message come from the case.
        Refresh();
        var path = _case.GenerateDocument("peopleMediation");
        message = _case.StatusText;
        return path;
    }

    /// <summary>从「文书设置」回来：按最新设置刷新联组单位、编号模板（占号过的编号不动）。</summary>
    public void ReloadSettings()
    {
        // The unit is overwritten from the settings even if it was changed in this window. The
        // number is re-resolved only while no number has been stored for the case.
        var settings = MediationStore.LoadSettings();
        _unit = settings.Unit;
        OnPropertyChanged(nameof(Unit));
        OnPropertyChanged(nameof(PoliceUnit));
        if (!HasAllocatedNumber)
        {
            Number = PeopleMediationAgreement.ResolveNumber(settings.NumberTemplate, DateTime.Today);
        }
        Refresh();
    }

    /// <summary>打开时把表格里当前行的变更并进案件；关窗时 <see cref="StopWatching"/> 摘掉。</summary>
    public void StartWatching()
    {
        // Picks up rows added since the last call; already watched rows are skipped.
        WatchParties();
    }

    /// <summary>
    /// Detaches from every row ever watched, including rows already removed from the collection,
    /// and from the collection itself.
    /// </summary>
    public void StopWatching()
    {
        foreach (var party in _watched)
        {
            party.PropertyChanged -= OnPartyPropertyChanged;
        }
        _watched.Clear();
        _case.Parties.CollectionChanged -= OnPartiesChanged;
    }

    private void WatchParties()
    {
        // Removing before adding keeps exactly one collection subscription, however often this
        // runs.
        _case.Parties.CollectionChanged -= OnPartiesChanged;
        _case.Parties.CollectionChanged += OnPartiesChanged;
        // Rows removed from the collection are never dropped here; they stay in _watched with
        // their handler until StopWatching.
        foreach (var party in _case.Parties)
        {
            if (_watched.Contains(party))
            {
                continue;
            }
            party.PropertyChanged += OnPartyPropertyChanged;
            _watched.Add(party);
        }
    }

    /// <summary>
    /// A row added or removed changes the parties in the body, so new rows are subscribed and the
    /// source is reported as changed.
    /// </summary>
    private void OnPartiesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        WatchParties();
        RaiseSourceChanged();
    }

    private void OnPartyPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // 样例 handleSetActive / 当事人消息 / 被调解人消息都不走整份 ensureProtocolCase + generate：
        // 只有「进正文或联动要素」的字段才刷新预览与草稿（IsActive = 样例 activeId）。
        if (e.PropertyName is nameof(PartyRow.IsMale) or nameof(PartyRow.IsFemale)
            or nameof(PartyRow.OptionalExpanded)
            or nameof(PartyRow.OptionalToggleText) or nameof(PartyRow.FilledOptionalCount)
            or nameof(PartyRow.AgeText))
        {
            return;
        }
        RaiseSourceChanged();
    }

    private void RaiseSourceChanged() => SourceChanged?.Invoke(this, EventArgs.Empty);

    private static string FormatAccidentTimeText(DateTime value) =>
        value.ToString(AccidentTimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Checks in order: blank, format, a date after today, then exactly 00:00. It returns an empty
    /// string when valid, and the value is set only when parsing succeeded.
    /// </summary>
    private static string ValidateAccidentTime(string? text, out DateTime value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return "请填写事故时间";
        }
        if (!TryParseAccidentTime(text, out value))
        {
            return "格式应为 2026年11月24日17时05分";
        }
        // Only the date part is compared with today's local date, so a later time today is still
        // accepted.
        if (value.Date > DateTime.Today)
        {
            return "事故时间不能晚于今天";
        }
        // A date-only entry parses to midnight, so it is rejected here and a specific hour and
        // minute must be given.
        if (value.Hour == 0 && value.Minute == 0)
        {
            return "请把时、分改成具体时刻（不能停在 00时00分）";
        }
        return string.Empty;
    }

    /// <summary>解析正文格式 <c>yyyy年MM月dd日HH时mm分</c>；也兼容常见数字格式（表格/旧数据）。</summary>
    internal static bool TryParseAccidentTime(string? text, out DateTime value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        var trimmed = text.Trim();
        if (DateTime.TryParseExact(
                trimmed,
                AccidentTimeFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out value))
        {
            return true;
        }
        // 兼容旧数据里带空格的写法（「2026年11月24日 17时05分」）
        var compact = trimmed.Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("\u3000", string.Empty, StringComparison.Ordinal);
        // The length check skips the second exact parse when no spaces were removed, since it
        // would repeat the first.
        if (compact.Length != trimmed.Length
            && DateTime.TryParseExact(
                compact,
                AccidentTimeFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out value))
        {
            return true;
        }
        return DateTime.TryParse(trimmed, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
               || DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    /// <summary>
    /// Tries the invariant culture before the current one, the reverse of the fallback order in
    /// TryParseAccidentTime. It returns null on blank or unparseable text.
    /// </summary>
    private static DateTime? ParseDateTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
        {
            return value;
        }
        return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
            ? value
            : null;
    }

    /// <summary>
    /// Reduces any parseable date or date-time to yyyy-MM-dd, so stored dates compare and display
    /// consistently. It returns null when parsing fails.
    /// </summary>
    private static string? NormalizeDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
        {
            return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
            ? value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// With no argument, the caller's member name is used as the property name.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
