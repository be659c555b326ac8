/*
 * Publishes a case document's text to a web service and returns the case id, type, code and note
 * used to build a stable access link. PublishAsync checks its inputs and resolves the server root:
 * an explicit argument first, then the settings, then a built-in default. It fingerprints docId,
 * case type and content, and when the fingerprint matches the last successful publish it sends an
 * empty body with refresh set instead of the text. HTTP status, network, timeout and
 * malformed-JSON errors come back as Failure results rather than exceptions. The shared HttpClient
 * and the last-published fingerprint are static state seen by every caller in the process.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MIRARIO.Calc.App.Services;

/// <summary>
///     桌面端案件发布结果。
/// 为当前案件文书生成一个稳定、可分享的链接与二维码：
///   1. POST /provide/win/case-post（正文内容 + 案件类型 + 机器码）成功后拿到 CaseId；
///   2. 桌面端组装稳定链接 case-access?id=...&amp;type=...；
///   3. 当案件内容没有变化时，不重复上传正文，只发送刷新请求。
/// </summary>
public sealed class WinCasePublishResult
{
    /// <summary>
    /// Private so that results are only made through Failure and Success, which keep Ok consistent
    /// with the other fields.
    /// </summary>
    private WinCasePublishResult(bool ok, string error, Guid caseId, int caseType, string caseCode, string note)
    {
        Ok = ok;
        Error = error;
        CaseId = caseId;
        CaseType = caseType;
        CaseCode = caseCode;
        Note = note;
    }

    public bool Ok { get; }

    public string Error { get; }

    public Guid CaseId { get; }

    public int CaseType { get; }

    public string CaseCode { get; }

    public string Note { get; }

    internal static WinCasePublishResult Failure(string error)
    {
        // A failed result carries only the message; id, type, code and note are all empty or zero.
        return new WinCasePublishResult(ok: false, error: error, caseId: Guid.Empty, caseType: 0, caseCode: string.Empty, note: string.Empty);
    }

    internal static WinCasePublishResult Success(CasePostResponse.CasePostData data, int fallbackCaseType)
    {
        string caseCode = data.caseCode ?? string.Empty;
        // A zero caseType from the server falls back to the caller's value; for example, server 0
        // with fallback 3 gives 3.
        int caseType = data.caseType != 0 ? data.caseType : fallbackCaseType;
        // When the server sends no note, a default note is built around the case code.
        string note = string.IsNullOrWhiteSpace(data.note)
            ? "文书码：" + caseCode + "，10分钟内有效"
            : data.note;
        return new WinCasePublishResult(ok: true, error: string.Empty, caseId: data.caseId, caseType: caseType, caseCode: caseCode, note: note);
    }
}

public static class WinCasePublishService
{
    public const string CaseAccessUrl = "https://www.case-site.example/win/calc/case-access";
    private static readonly HttpClient Http = CreateClient();

    // 只记录最近一次成功发布的案件与正文指纹，用于判断正文是否有变化。
    private static string _lastDocId = string.Empty;
    private static int _lastContentHash;

    /// <summary>拼出稳定案件校验链接。</summary>
    public static string BuildCaseAccessUrl(Guid caseId, int caseType)
    {
        // The "D" format writes the Guid as 32 hex digits with hyphens, giving for example
        // ...case-access?id=xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx&type=2.
        return $"{CaseAccessUrl}?id={caseId:D}&type={caseType}";
    }

    /// <summary>拼出旧碑帖发布页面 URL（该二维码编码的内容）历史兼容，仅保留给旧二维码识别。</summary>
    public static string BuildPosterUrl(string mchid)
    {
        // A null mchid becomes an empty query value; the value is percent-escaped so any character
        // in it stays inside the parameter.
        return "https://www.case-site.example/win/calc/case-access?mchid=" + Uri.EscapeDataString(mchid ?? string.Empty);
    }

    /// <summary>读取当前应对接的文书服务根地址（具体顶点需要和后台 deployed config 一致）。</summary>
    public static string ResolveServerRoot()
    {
        // Trailing slashes are removed so callers can append a path that starts with "/".
        return ResolveBaseUrl(explicitBaseUrl: null).TrimEnd('/');
    }

    /// <summary>
    ///     由界面里的“功能设置”单选（仅定义文书 / 推荐使用国标格式参考）换算为登记文书范畴的统计 jqxType：
    ///     国标开 → 2（国标文书 / 精确计算），否则 1（定义文书 / 优化计算）。
    /// </summary>
    public static int JqxTypeOf(bool useCurrentStandard)
    {
        return useCurrentStandard ? 2 : 1;
    }

    /// <summary>
    ///     把正文发布到网站。同一案件只上传一次正文：正文有变化才会带上正文并刷新二维码。
    ///     <paramref name="baseUrl" /> 为空时优先读取高级设置，再降到稳定信任顶点。
    /// </summary>
    public static async Task<WinCasePublishResult> PublishAsync(
        string mchid,
        string docId,
        int caseType,
        string content,
        int jqxType,
        string? baseUrl = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(mchid))
        {
            return WinCasePublishResult.Failure("本机机器码为空，无法发布。");
        }

        if (string.IsNullOrWhiteSpace(docId))
        {
            return WinCasePublishResult.Failure("当前案件尚未保存，无法发布。");
        }

        if (string.IsNullOrWhiteSpace(content))
        {
            return WinCasePublishResult.Failure("正文为空，没有可发布的内容。");
        }

        string root = ResolveBaseUrl(baseUrl);
        // HashCode is seeded per process, so this fingerprint is only comparable with
        // _lastContentHash inside the same run, which is also the lifetime of that static field.
        int contentHash = ComputeHash(docId, caseType, content);
        // On the first call _lastDocId is empty while docId has already been checked as non-blank,
        // so a first publish never counts as unchanged, whatever the hash is.
        bool unchanged = contentHash == _lastContentHash && string.Equals(_lastDocId, docId, StringComparison.Ordinal);

        var request = new CasePostRequest
        {
            id = mchid,
            docId = docId,
            caseType = caseType,
            content = unchanged ? string.Empty : content,
            metadata = "{\"jqxType\":" + jqxType + "}",
            refresh = unchanged,
        };
        string body = JsonSerializer.Serialize(request, CasePostJsonContext.Default.CasePostRequest);
        string url = root.TrimEnd('/') + "/provide/win/case-post";

        string text;
        try
        {
            using StringContent httpContent = new(body, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await Http.PostAsync(url, httpContent, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so that DescribeHttpFailure can still show
            // the server's own message on an error status.
            text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return WinCasePublishResult.Failure(DescribeHttpFailure((int)response.StatusCode, text));
            }
        }
        catch (TaskCanceledException)
        {
            return WinCasePublishResult.Failure("发布超时，请检查网络后重试。");
        }
        catch (HttpRequestException ex)
        {
            return WinCasePublishResult.Failure("无法连接网站：" + ex.Message);
        }
        catch (Exception ex)
        {
            return WinCasePublishResult.Failure("发布失败：" + ex.Message);
        }

        CasePostResponse? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<CasePostResponse>(text, CasePostJsonContext.Default.CasePostResponse);
        }
        catch (JsonException)
        {
            // Only the first line of a non-JSON reply is appended, and HTML replies are left out,
            // so an error page does not flood the message.
            return WinCasePublishResult.Failure("网站返回无法解析（不是预期的 JSON）。" + FirstLine(text));
        }

        if (parsed == null)
        {
            return WinCasePublishResult.Failure("网站返回为空。");
        }

        // A nonzero code is an application-level rejection even when the HTTP status was a
        // success.
        if (parsed.code != 0)
        {
            return WinCasePublishResult.Failure(string.IsNullOrWhiteSpace(parsed.msg)
                ? $"发布失败（code {parsed.code}）。"
                : parsed.msg);
        }

        // Without a caseId no access link can be built, so this counts as a failure even though
        // code is 0.
        if (parsed.data == null || parsed.data.caseId == Guid.Empty)
        {
            return WinCasePublishResult.Failure("网站未返回文书标识（caseId），无法生成二维码。");
        }

        // The fingerprint is saved only after a full success, so any failed attempt leads to the
        // content being sent again next time.
        _lastContentHash = contentHash;
        _lastDocId = docId;
        return WinCasePublishResult.Success(parsed.data, caseType);
    }


    /// <summary>
    /// Each source is trimmed, and blank values are skipped, so a whitespace-only setting falls
    /// through to the next one.
    /// </summary>
    private static string ResolveBaseUrl(string? explicitBaseUrl)
    {
        if (!string.IsNullOrWhiteSpace(explicitBaseUrl))
        {
            return explicitBaseUrl.Trim();
        }

        AppSettings settings = AppSettings.Load();
        if (!string.IsNullOrWhiteSpace(settings.ProvideBaseUrl))
        {
            return settings.ProvideBaseUrl.Trim();
        }

        if (!string.IsNullOrWhiteSpace(settings.ServerBaseUrl))
        {
            return settings.ServerBaseUrl.Trim();
        }

        return "https://api.case-site.example";
    }

    private static int ComputeHash(string docId, int caseType, string content)
    {
        var hash = new HashCode();
        hash.Add(docId, StringComparer.Ordinal);
        hash.Add(caseType);
        hash.Add(content, StringComparer.Ordinal);
        return hash.ToHashCode();
    }

    private static string FirstLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        string trimmed = text.Trim();
        int newlineIndex = trimmed.IndexOfAny(['\r', '\n']);
        // Leading whitespace has already been trimmed, so a newline at index 0 cannot occur here
        // and any line break found cuts the text.
        if (newlineIndex > 0)
        {
            trimmed = trimmed.Substring(0, newlineIndex);
        }

        // A reply that starts with '<' is taken as markup and left out completely.
        if (trimmed.StartsWith('<'))
        {
            return string.Empty;
        }

        // Long lines are cut to 160 characters followed by an ellipsis.
        if (trimmed.Length > 160)
        {
            trimmed = trimmed.Substring(0, 160) + "…";
        }

        return trimmed.Trim();
    }

    private static string DescribeHttpFailure(int statusCode, string? text)
    {
        // A message from the server wins over the generic texts; 400 gets its own hint, and any
        // other status is shown by number.
        string serverMessage = ReadServerMessage(text);
        if (serverMessage.Length > 0)
        {
            return serverMessage;
        }

        if (statusCode == 400)
        {
            return "网站不接受这次提交，请检查机器码或联系客服。";
        }

        return $"发布失败（HTTP {statusCode}）。请检查网络或联系客服。";
    }

    /// <summary>尽量从 {"code":-1,"msg":"..."} 里取出 msg；不是 JSON 就返回空串。</summary>
    private static string ReadServerMessage(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        string trimmed = text.Trim();
        // Only text that looks like a JSON object is parsed, so HTML or plain-text bodies return
        // an empty string without a parse attempt.
        if (!trimmed.StartsWith('{'))
        {
            return string.Empty;
        }
        try
        {
            CasePostResponse? parsed = JsonSerializer.Deserialize<CasePostResponse>(trimmed, CasePostJsonContext.Default.CasePostResponse);
            return string.IsNullOrWhiteSpace(parsed?.msg) ? string.Empty : parsed!.msg!.Trim();
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    private static HttpClient CreateClient()
    {
        // One client for all publishes; the 20-second timeout is what raises the
        // TaskCanceledException handled in PublishAsync.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MIRARIO.Calc/5.0.0");
        return client;
    }
}
