/*
 * Plain data shapes for the numbers the cloud engine sends back. EngineCalcNumbers is the root: it
 * holds a list of EnginePartyNumbers, each with its own EnginePartyItem details, a list of
 * EngineInsuranceEntry allocations linked to parties by index, case totals and prepared text
 * lines. Every amount is a double here; EngineCalcMapping turns them into decimals and local
 * result records. Most list properties are nullable and the mapping treats a null list as empty,
 * while Warnings starts as an empty list. EnginePartyBasicInfo keeps the input side's party fields
 * as strings, unlike the integer fields on EnginePartyNumbers.
 */
using System.Collections.Generic;

namespace MIRARIO.Calc.Contracts.Engine;
/// <summary>当事人基础信息（输入侧，用于报告批复等）。</summary>
public sealed class EnginePartyBasicInfo
{
    /// <summary>当事人序号</summary>
    public string? Xh { get; set; }

    /// <summary>当事人姓名</summary>
    public string? Xm { get; set; }

    /// <summary>1车辆2人员（JTFS_XT）</summary>
    public string? Jtfs { get; set; }

    /// <summary>事故责任（SGZR）</summary>
    public string? Sgzr { get; set; }

    /// <summary>赔偿比例</summary>
    public int Pcbl { get; set; }

    /// <summary>伤亡情况（1受伤/2死亡）</summary>
    public string? Shqk { get; set; }

    /// <summary>是否本车车主（含挂靠）</summary>
    public bool IsSelf { get; set; }
}
/// <summary>赔偿项目明细（V_PCXM 的单条）。</summary>
public sealed class EnginePartyItem
{
    /// <summary>费用代码，1–19</summary>
    public int Code { get; set; }

    /// <summary>费用名称</summary>
    public string? Name { get; set; }

    /// <summary>金额</summary>
    public double Costs { get; set; }

    /// <summary>计算式文本</summary>
    public string? Formula { get; set; }
}
/// <summary>某当事人的全部赔偿计算数字。</summary>
public sealed class EnginePartyNumbers
{
    /// <summary>
    /// EngineCalcMapping.ToInsurance compares this value with EngineInsuranceEntry.Payer when it
    /// totals a party's payments. Its name lookup instead treats Payer and Payee as positions in
    /// the Dsrs list, so the two agree only when each Index equals the party's position in that
    /// list.
    /// </summary>
    public int Index { get; set; }
    /// <summary>
    /// Both mapping methods replace a null value with an empty string, and ToInsurance also uses
    /// this text as the payer and payee names on allocation entries.
    /// </summary>
    public string? Xm { get; set; }
    public string? Cnxh { get; set; }

    /// <summary>车辆1/人员2</summary>
    public int Jtfs { get; set; }

    /// <summary>事故责任（SGZR_XT）</summary>
    public int Sgzr { get; set; }

    /// <summary>赔偿比例%</summary>
    public int Pcbl { get; set; }

    /// <summary>是否只本人（挂靠自己）</summary>
    public bool IsSelf { get; set; }

    /// <summary>伤亡情况 1受伤 2死亡</summary>
    public int Shqk { get; set; }

    /// <summary>赔偿明细（V_PCXM）</summary>
    public List<EnginePartyItem>? Pcxms { get; set; }

    /// <summary>赔偿项目金额合计 V_PCXMJE = Σ明细</summary>
    public double Pcxmje { get; set; }

    /// <summary>医药费总额（分项）V_YLFZE</summary>
    public double Ylfze { get; set; }

    /// <summary>V_SCSWZE</summary>
    public double Scswze { get; set; }

    /// <summary>V_CSZE</summary>
    public double Csze { get; set; }

    /// <summary>交强险赔偿金额（本人保险承担）V_JQPCJE</summary>
    public double Jqpcje { get; set; }

    /// <summary>受到交强险赔偿金额 V_SUFFERJQPCJE</summary>
    public double Sufferjqpcje { get; set; }

    /// <summary>本人交强险赔偿</summary>
    public double Selfpcje { get; set; }

    /// <summary>本人交强险赔偿转入（挂靠）</summary>
    public double Zrpcje { get; set; }

    /// <summary>合计赔偿</summary>
    public double Hjcd { get; set; }

    /// <summary>差额</summary>
    public double Czje { get; set; }

    /// <summary>收款方（listIsReceive）</summary>
    public bool IsReceive { get; set; }

    /// <summary>付款方（listIsPay）</summary>
    public bool IsPay { get; set; }
}
/// <summary>交强险分配明细。</summary>
public sealed class EngineInsuranceEntry
{
    /// <summary>付款方当事人序号。</summary>
    public int Payer { get; set; }

    /// <summary>收款方当事人序号。</summary>
    public int Payee { get; set; }

    /// <summary>付款方名称。</summary>
    public string? PayerName { get; set; }

    /// <summary>收款方名称。</summary>
    public string? PayeeName { get; set; }

    /// <summary>赔偿分类（见 <see cref="MIRARIO.Calc.Core.Rules.CompensationCategory"/>，和本机同一枚举）。</summary>
    public int Category { get; set; }

    /// <summary>金额。</summary>
    public double Amount { get; set; }
}
/// <summary>引擎回传的数字载荷。</summary>
public sealed class EngineCalcNumbers
{
    /// <summary>各方数字。</summary>
    public List<EnginePartyNumbers>? Dsrs { get; set; }

    /// <summary>交强险分配明细。</summary>
    public List<EngineInsuranceEntry>? Jqpc { get; set; }

    /// <summary>赔偿总计。</summary>
    public double Pczj { get; set; }

    /// <summary>交强险分配总额。</summary>
    public double Jqpczj { get; set; }

    /// <summary>商业险赔偿合计。</summary>
    public double Sypcje { get; set; }

    /// <summary>引擎侧自己算的小计（比对用）。</summary>
    public double Selfpcjezj { get; set; }

    /// <summary>当事人基础信息（输入侧回传）。</summary>
    public List<EnginePartyBasicInfo>? Jbxx { get; set; }

    /// <summary>赔偿项目明细（文案行，引擎 PCXM）。</summary>
    public List<string>? PcxmText { get; set; }

    /// <summary>交强险分配明细（文案行，引擎 JQPC）。</summary>
    public List<string>? JqpcText { get; set; }

    /// <summary>责任条线明细（文案行），按条线分组。</summary>
    public Dictionary<string, List<string>>? ZrpcText { get; set; }

    /// <summary>文案行（引擎 TJPC）。</summary>
    public List<string>? TjpcText { get; set; }

    /// <summary>结算概要文案。</summary>
    public List<string>? PczjText { get; set; }

    /// <summary>Pczj 大写金额。</summary>
    public string? PczjCn { get; set; }
    /// <summary>引擎侧计算告警（非致命）。</summary>
    public List<string> Warnings { get; set; } = new();
}
