/*
 * Holds one case's list-row data: its id, accident-time text, non-blank party names and last-save
 * time, plus flags for which document kinds were saved, whether it is the current case and whether
 * it matches an agreement. Flags change only through the Set methods, which route through SetField
 * so PropertyChanged fires only on real changes, letting a bound list refresh a single row.
 * HasAnyDocument and UpdatedAtText are computed, so their change notices are raised by hand in
 * SetFlags and SetUpdatedAt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MIRARIO.Calc.App.ViewModels;

/// <summary>
/// 案件列表项（汇总当事人/文书字段）
/// 实现 <see cref="INotifyPropertyChanged"/>，标志变化后可局部刷新。
/// </summary>
public sealed class CaseSummary : INotifyPropertyChanged
{
	private readonly string[] _partyNames;
	private bool _hasSimpleCalculation;
	private bool _hasPeopleMediation;
	private bool _hasTrafficPoliceMediation;
	private bool _isCurrent;
	private bool _isHitByAgreement;
	private DateTime _updatedAt;

	public CaseSummary(
		string caseId,
		string accidentTime,
		IEnumerable<string> partyNames,
		DateTime updatedAt,
		bool hasSimpleCalculation = false,
		bool hasPeopleMediation = false,
		bool hasTrafficPoliceMediation = false)
	{
		CaseId = caseId;
		// A blank or whitespace-only accident time is shown as "-".
		AccidentTime = string.IsNullOrWhiteSpace(accidentTime) ? "-" : accidentTime;
		// Blank names are dropped once here, so PartyCount and PartyNamesText count only filled
		// names: {"A", " ", "B"} gives a count of 2 and "A、B".
		_partyNames = partyNames.Where(n => !string.IsNullOrWhiteSpace(n)).ToArray();
		// DateTime.MinValue stands for no save time, and UpdatedAtText then shows "-".
		_updatedAt = updatedAt;
		_hasSimpleCalculation = hasSimpleCalculation;
		_hasPeopleMediation = hasPeopleMediation;
		_hasTrafficPoliceMediation = hasTrafficPoliceMediation;
	}

	/// <summary>案件唯一标识</summary>
	public string CaseId { get; }

	/// <summary>事故时间显示文本</summary>
	public string AccidentTime { get; }

	/// <summary>当事人姓名列表</summary>
	public IReadOnlyList<string> PartyNames => _partyNames;

	/// <summary>当事人人数</summary>
	public int PartyCount => _partyNames.Length;

	/// <summary>当事人姓名拼接</summary>
	public string PartyNamesText => _partyNames.Length > 0 ? string.Join("、", _partyNames) : "未填写";

	/// <summary>该案最近一次保存时间</summary>
	public DateTime UpdatedAt => _updatedAt;

	/// <summary>最近修改时间短文本（UI 列表显示）</summary>
	public string UpdatedAtText => _updatedAt == DateTime.MinValue
		? "-"
		: _updatedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

	/// <summary>是否已保存过普通计算</summary>
	public bool HasSimpleCalculation
	{
		get => _hasSimpleCalculation;
		private set => SetField(ref _hasSimpleCalculation, value);
	}

	/// <summary>是否已保存过人民调解</summary>
	public bool HasPeopleMediation
	{
		get => _hasPeopleMediation;
		private set => SetField(ref _hasPeopleMediation, value);
	}

	/// <summary>是否已保存过交警调解</summary>
	public bool HasTrafficPoliceMediation
	{
		get => _hasTrafficPoliceMediation;
		private set => SetField(ref _hasTrafficPoliceMediation, value);
	}

	/// <summary>是否存在任一种文书</summary>
	public bool HasAnyDocument => _hasSimpleCalculation || _hasPeopleMediation || _hasTrafficPoliceMediation;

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
	/// Plain auto-property: setting it raises no PropertyChanged.
	/// </summary>
	internal string? AgreementText { get; set; }

	public void SetFlags(global::MIRARIO.Calc.Data.CaseWorkFlags flags)
	{
		HasSimpleCalculation = flags.HasCalculation;
		HasPeopleMediation = flags.HasPeopleMediation;
		HasTrafficPoliceMediation = flags.HasTrafficPoliceMediation;
		// HasAnyDocument has no setter, so SetField cannot notify for it; it is raised after the
		// three flags, even when none of them changed.
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasAnyDocument)));
	}

	public void SetCurrent(bool value)
	{
		IsCurrent = value;
	}

	public void SetAgreementHit(bool value)
	{
		IsHitByAgreement = value;
	}

	/// <summary>更新最近修改时间，并通知相关属性刷新。</summary>
	public void SetUpdatedAt(DateTime value)
	{
		// An unchanged time returns early, so neither UpdatedAt nor UpdatedAtText is announced.
		if (_updatedAt == value)
		{
			return;
		}

		_updatedAt = value;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdatedAt)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdatedAtText)));
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	private void SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
	{
		// Default equality decides whether anything changed; the event name comes from the calling
		// property through CallerMemberName.
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return;
		}

		field = value;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	/// <summary>
	/// List controls without a template display the case id.
	/// </summary>
	public override string ToString()
	{
		return CaseId;
	}
}
