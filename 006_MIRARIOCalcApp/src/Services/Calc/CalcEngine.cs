/*
 * Provides two ICalcEngine implementations that produce CalcEngineResult objects for a case.
 * LocalCalcEngine runs ZgEngineCalc in process and falls back to a zero-payout draft when the case
 * is not computable. RemoteCalcEngine first checks the cached license code and license state from
 * LicenseService. It then posts the case JSON to the cloud calc-multi endpoint and maps the
 * returned numbers into the same result types, throwing InvalidOperationException with a readable
 * reason on failure. The remote engine shares a static HttpClient and a static request counter
 * across instances, and records the last successful algorithm version per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.Contracts.Engine;
using MIRARIO.Calc.Core.Engine;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.App.Services.Calc;

/// <summary>
/// 责任与求偿的一次计算结果（Numbers 为结构化数字，可为空）。
/// </summary>
public sealed record CalcEngineResult(
    CaseInsuranceResult? Insurance,
    CaseSettlementResult? Settlement,
    string AlgoVersion,
    string Source,
    EngineCalcNumbers? Numbers = null);

/// <summary>标准版引擎：进程内本地计算；不可算时返回草稿结果。</summary>
public sealed class LocalCalcEngine : ICalcEngine
{
    /// <summary>本地算法版本。</summary>
    public static string Version => "2.2.9";

    /// <summary>本地引擎，不触网。</summary>
    public bool IsRemote => false;

    public string AlgoVersion => Version;

    /// <summary>复用 <see cref="ZgEngineCalc.IsComputable"/> 的可算口径；不可算时用空草稿结果兜底。</summary>
    public CalcEngineResult Calculate(CaseRecord record, TrafficInsuranceStandard standard)
    {
        if (record is null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        // The `with` expression produces a new record, so the caller's instance keeps its own
        // Standard while the calculation uses the requested one.
        if (record.Standard != standard)
        {
            record = record with { Standard = standard };
        }

        if (!ZgEngineCalc.IsComputable(record))
        {
            return Draft(record);
        }

        var outcome = ZgEngineCalc.Calculate(record);
        return new CalcEngineResult(outcome.Insurance, outcome.Settlement, outcome.AlgoVersion, "本地", outcome.Numbers);
    }

    public Task<CalcEngineResult> CalculateAsync(
        CaseRecord record,
        TrafficInsuranceStandard standard,
        CancellationToken cancellationToken = default)
    {
        // The work runs synchronously on the caller's thread; the task is already complete when
        // returned.
        return Task.FromResult(Calculate(record, standard));
    }

    /// <summary>不可算时的兜底草稿：各方赔付为零，结算只记已填的损失项。</summary>
    private static CalcEngineResult Draft(CaseRecord record)
    {
        // Parties are ordered by Seq, and the index i written into each outcome is the position in
        // this sorted order, not the Seq value.
        IReadOnlyList<CasePartyRecord> parties = record.Parties.OrderBy(p => p.Seq).ToArray();
        var outcomes = new List<PartyInsuranceOutcome>(parties.Count);
        var settlements = new List<PartySettlement>(parties.Count);
        var total = 0m;
        for (var i = 0; i < parties.Count; i++)
        {
            // Only item keys 1 through 19 count; for example, items {0: 100, 5: 200, 20: 50} give
            // a lossTotal of 200.
            var lossTotal = parties[i].Items.Where(kv => kv.Key is > 0 and < 20).Sum(kv => kv.Value);
            total += lossTotal;
            outcomes.Add(new PartyInsuranceOutcome(
                i, parties[i].Name, 0m, 0d, new Dictionary<CompensationCategory, decimal>()));
            // The party's loss appears as the third argument and its negation as the seventh, so a
            // loss of 200 produces -200 there; every other amount is zero.
            settlements.Add(new PartySettlement(i, parties[i].Name, lossTotal, 0m, 0m, 0m, -lossTotal, 0m, 0m));
        }

        var insurance = new CaseInsuranceResult(
            outcomes, Array.Empty<AllocationEntry>(), new Dictionary<CompensationCategory, IReadOnlyList<AllocationEntry>>(), 0m, false);
        // The summed losses of all parties are passed as both the first and third totals, with
        // zero between them.
        var settlement = new CaseSettlementResult(settlements, total, 0m, total, false);
        return new CalcEngineResult(insurance, settlement, LocalCalcEngine.Version, "本地");
    }
}

/// <summary>
/// 企业版引擎：计算仅在云端。
/// 凭已激活的授权码请求云端 v5 的 <c>calc-multi</c>，把返回数字映射成本地结果对象。
/// 无可用授权或云端计算失败时抛出可读错误。
/// </summary>
public sealed class RemoteCalcEngine : ICalcEngine
{
    private static readonly HttpClient Http = CreateClient();
    private readonly LicenseService _license;
    /// <summary>
    /// Shared by every instance and incremented with Interlocked, so concurrent calculations do not
    /// lose counts.
    /// </summary>
    private static int _requestCount;
    public static int RequestCount => _requestCount;
    /// <summary>最近一次成功的云端算法版本；尚未试算时为 <c>engine</c>。</summary>
    private string _algoVersion = "engine";

    public RemoteCalcEngine(LicenseService? license = null)
    {
        // Without an explicit service, the process-wide LicenseService instance supplies the
        // cache, state and server address.
        _license = license ?? LicenseService.Instance;
    }

    /// <summary>云端引擎。</summary>
    public bool IsRemote => true;

    public string AlgoVersion => _algoVersion;

    /// <summary>企业版无线下版本，本方法不可用；请使用异步版。</summary>
    public CalcEngineResult Calculate(CaseRecord record, TrafficInsuranceStandard standard)
    {
        throw new NotSupportedException("标准版的计算在服务端，请使用 CalculateAsync。");
    }

    public async Task<CalcEngineResult> CalculateAsync(
        CaseRecord record,
        TrafficInsuranceStandard standard,
        CancellationToken cancellationToken = default)
    {
        if (record is null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        LicenseCachePayload? cache = _license.Cache;
        LicenseState state = _license.State;
        // A missing code is reported before the state check, so a cache without a code always gets
        // the re-activation message.
        if (cache is null || string.IsNullOrWhiteSpace(cache.Code))
        {
            throw new InvalidOperationException("本机没有可用的授权码，请重新激活。");
        }

        if (!state.CanCalculate)
        {
            throw new InvalidOperationException($"授权不可用（{state.StatusText}），请先完成授权。");
        }

        // The version derived from the standard is sent with the request and later stands in when
        // the reply has no ver.
        var version = EngineCalcRequest.VersionOf(standard);
        var json = EngineCalcRequest.ToRequestJson(record, version);
        // The count rises before the request is sent, so attempts that later fail are included.
        Interlocked.Increment(ref _requestCount);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        // Replacing the header drops the charset parameter that StringContent adds, leaving a bare
        // application/json content type.
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // Transport failures and timeouts from PostAsync are not caught here and propagate to the
        // caller unchanged.
        using var response = await Http.PostAsync(
            _license.ServerBaseUrl.TrimEnd('/') + "/api/win/v5/calc-multi",
            content,
            cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EngineCalcEnvelope? envelope;
        try
        {
            // The envelope is parsed even for error statuses because its error and msg fields
            // supply the failure reason.
            envelope = JsonSerializer.Deserialize(body, CalcApiJsonContext.Default.EngineCalcEnvelope);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException($"云端计算返回无法解析（HTTP {(int)response.StatusCode}）。");
        }
        var data = envelope?.Data;
        // The reason is taken from data.Error, then envelope.Msg, then the first 300 characters of
        // the trimmed body plus an ellipsis, and finally a status message.
        if (!response.IsSuccessStatusCode || data is null || !data.Ok)
        {
            var reason = data?.Error ?? string.Empty;
            if (string.IsNullOrWhiteSpace(reason))
            {
                reason = envelope?.Msg ?? string.Empty;
            }

            // 无明确原因时，取响应体前 300 字作为错误信息。
            if (string.IsNullOrWhiteSpace(reason) && !string.IsNullOrWhiteSpace(body))
            {
                var snippet = body.Trim();
                if (snippet.Length > 300)
                {
                    snippet = snippet[..300] + "…";
                }

                reason = snippet;
            }

            if (string.IsNullOrWhiteSpace(reason))
            {
                reason = $"云端计算失败（HTTP {(int)response.StatusCode}）。";
            }

            throw new InvalidOperationException(reason);
        }

        if (data.Numbers is null)
        {
            throw new InvalidOperationException("云端计算返回缺少结构化数字（numbers）。");
        }

        // Updated only after a successful reply, so a failed call leaves the previous version in
        // place.
        _algoVersion = "engine-" + (data.Ver ?? version);

        // Both result objects are built from the same Numbers, which are also passed through
        // unchanged.
        return new CalcEngineResult(
            EngineCalcMapping.ToInsurance(data.Numbers)!,
            EngineCalcMapping.ToSettlement(data.Numbers)!,
            _algoVersion,
            "云端",
            data.Numbers);
    }

    private static HttpClient CreateClient()
    {
        // Fifteen seconds bounds each cloud calculation request.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MIRARIO.Calc/5.0.0");
        return client;
    }
}
