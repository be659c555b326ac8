/*
 * ZgEngineCalc checks whether a case record can be calculated, and runs the calculation.
 * IsComputable validates the parties' graded fields. Calculate serializes the record to metadata
 * JSON and sends it to a CalcService picked by the record's standard. ToContract then converts the
 * service result into contract types. Those numbers feed EngineCalcMapping to build the insurance
 * and settlement results, which are bundled with AlgoVersion into an EngineCalcOutcome. Calculate
 * does not call IsComputable itself, so any check happens at the caller, and each call builds its
 * own service instance.
 */
using System;
using System.Collections.Generic;
using MIRARIO.Calc.Contracts.Engine;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;
using JALRINOR.Core.Api.Elvito;

namespace MIRARIO.Calc.Core.Engine;

/// <summary>
/// 调用计算服务的 <c>CaseCalcModel</c>，并将响应映射为
/// <see cref="CaseInsuranceResult"/> 与 <see cref="CaseSettlementResult"/>。</summary>
public static class ZgEngineCalc
{
    /// <summary>每次计算结果中携带的算法版本。</summary>
    public const string AlgoVersion = "2.2.9";

    /// <summary>至少一名当事人，且每名当事人的交通方式、事故责任程度与伤情档位均为合法档位时，方可计算。</summary>
    public static bool IsComputable(CaseRecord? record)
    {
        // A null record, a null party list or an empty party list all make the case non-computable
        // before any party is inspected.
        if (record?.Parties == null || record.Parties.Count == 0)
        {
            return false;
        }

        foreach (var p in record.Parties)
        {
            // Transport mode has only a lower bound here, so 0 is rejected while any positive
            // value passes.
            if (p.TransportMode < 1)
            {
                return false;
            }
            var liability = p.LiabilityDegree;
            // Liability degree must fall in 1 to 5 inclusive, so 0 and 6 both fail.
            if (liability < 1 || liability > 5)
            {
                return false;
            }
            // Injury status is optional: a null value passes, while a present value outside 1 to
            // 5, such as 6, rejects the case.
            if (p.InjuryStatus is int injuryStatus && (injuryStatus < 1 || injuryStatus > 5))
            {
                return false;
            }
        }

        return true;
    }

    public static EngineCalcOutcome Calculate(CaseRecord record)
    {
        if (record == null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        // The service sees the case only through this JSON, so any record field that
        // ToMetadataJson leaves out cannot affect the figures.
        var json = EngineCalcRequest.ToMetadataJson(record);
        // The Legacy standard uses the service's default constructor, and every other standard passes
        // "v2". Changing this condition changes which service variant computes the figures.
        var svc = record.Standard != TrafficInsuranceStandard.Legacy
            ? new CalcService(EngineCalcRequest.VersionCurrent)
            : new CalcService();
        // The raw service result is converted right away, so the mapping calls below and
        // EngineCalcOutcome work only with contract types.
        var numbers = ToContract(svc.CaseCalcModel(json));
        return new EngineCalcOutcome(
            EngineCalcMapping.ToInsurance(numbers),
            EngineCalcMapping.ToSettlement(numbers),
            numbers,
            AlgoVersion);
    }

    /// <summary>
    /// Copies the service model field by field into contract types, keeping the service's field
    /// names as they stand.
    /// </summary>
    private static EngineCalcNumbers ToContract(JALRINOR.Core.Api.Elvito.Models.Calc.CalcNumberResult source)
    {
        var dsrs = new List<EnginePartyNumbers>();
        // A null party list from the service is treated as empty, so no parties are produced
        // rather than an exception. The jqpc and jbxx lists below follow the same rule.
        foreach (var p in source.dsrs ?? [])
        {
            var items = new List<EnginePartyItem>();
            foreach (var it in p.pcxms ?? [])
            {
                items.Add(new EnginePartyItem
                {
                    Code = it.code,
                    Name = it.name,
                    Costs = it.costs,
                    Formula = it.formula
                });
            }

            dsrs.Add(new EnginePartyNumbers
            {
                Index = p.index,
                Xm = p.xm,
                Cnxh = p.cnxh,
                Jtfs = p.jtfs,
                Sgzr = p.sgzr,
                Pcbl = p.pcbl,
                IsSelf = p.isSelf,
                Shqk = p.shqk,
                Pcxms = items,
                Pcxmje = p.pcxmje,
                Ylfze = p.ylfze,
                Scswze = p.scswze,
                Csze = p.csze,
                Jqpcje = p.jqpcje,
                Sufferjqpcje = p.sufferjqpcje,
                Selfpcje = p.selfpcje,
                Zrpcje = p.zrpcje,
                Hjcd = p.hjcd,
                Czje = p.czje,
                IsReceive = p.isReceive,
                IsPay = p.isPay
            });
        }

        var jqpc = new List<EngineInsuranceEntry>();
        foreach (var r in source.jqpc ?? [])
        {
            jqpc.Add(new EngineInsuranceEntry
            {
                Payer = r.payer,
                Payee = r.payee,
                PayerName = r.payerName,
                PayeeName = r.payeeName,
                Category = r.category,
                Amount = r.amount
            });
        }

        var jbxx = new List<EnginePartyBasicInfo>();
        foreach (var b in source.jbxx ?? [])
        {
            jbxx.Add(new EnginePartyBasicInfo
            {
                Xh = b.xh,
                Xm = b.xm,
                Jtfs = b.jtfs,
                Sgzr = b.sgzr,
                Pcbl = b.pcbl,
                Shqk = b.shqk,
                IsSelf = b.isSelf
            });
        }

        // Any null text collection is replaced with an empty one, so consumers never receive null.
        // PczjText is additionally copied into a new List<string>.
        return new EngineCalcNumbers
        {
            Dsrs = dsrs,
            Jqpc = jqpc,
            Pczj = source.pczj,
            Jqpczj = source.jqpczj,
            Sypcje = source.sypcje,
            Selfpcjezj = source.selfpcjezj,
            Jbxx = jbxx,
            PcxmText = source.pcxmText ?? [],
            JqpcText = source.jqpcText ?? [],
            ZrpcText = source.zrpcText ?? new(),
            TjpcText = source.tjpcText ?? [],
            PczjText = source.pczjText != null ? new List<string>(source.pczjText) : [],
            PczjCn = source.pczjCn
        };
    }
}
