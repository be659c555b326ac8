/*
 * Fetches and shows the notice a user must accept before document text is uploaded for QR-code
 * checking. LoadAsync posts this notice's code to the server's agreement endpoint and turns the
 * returned HTML into plain text with HtmlToPlainText. On any failure it falls back to the built-in
 * title and body. EnsureAcceptedAsync checks a saved flag and shows the notice window only while
 * that flag is unset. After the user consents, it saves the flag together with the accepted
 * version.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using MIRARIO.Calc.App.Controls;

namespace MIRARIO.Calc.App.Services;

/// <summary>
/// 「扫码核对」外发前的数据告知。扫码核对前从服务器拉取全文展示。
/// </summary>
public static class QrScanNotice
{
    /// <summary>
    /// Sent in the request body so the server returns this particular notice.
    /// </summary>
    public const string AgreementCode = "qr-scan-notice";

    /// <summary>接口不可用时展示的兜底标题。</summary>
    public const string FallbackTitle = "「扫码核对」数据外发告知";

    /// <summary>
    /// Raw string literal: the indentation before the closing quotes is stripped from every line,
    /// so the body starts at column zero.
    /// </summary>
    public const string FallbackBody = """
        一、本操作会做什么
        点「同意并继续」后，本机上的这份文书正文会上传到 ZG122 服务器，并生成一个二维码。
        扫码人用微信扫该二维码后，可在「ZG122 小程序」中查看这份正文。

        二、会上传哪些内容
        仅上传当前正文的全部文字，包括当事人姓名、赔偿项目与金额、责任比例等。
        不会上传本机数据库中的其它案件、身份证号码、联系方式等未写进正文的信息。

        三、数据在服务器上保留多久
        文书码自生成起 10 分钟内有效；对应的记录在最后一次刷新后 2 天内可访问，之后自动失效。
        失效后二维码与小程序的文书码都无法再打开该内容。

        四、请注意
        上传期间，任何拿到二维码或文书码的人都能看到这份正文。请勿把二维码转发给无关人员。
        本功能仅用于签订正式文书前的核对，不构成正式文书，以各方签名的纸质文书为准。

        五、你的选择
        不点「同意并继续」不会上传任何数据，也不会生成二维码；
        本次退出后，下次点「扫码核对」时会再次请你确认。
        """;

    /// <summary>
    /// One client shared by every call; its 10-second timeout caps how long LoadAsync waits before
    /// falling back.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MIRARIO.Calc/5.0.0");
        return client;
    }

    /// <summary>从服务器拉取告知正文（最新版本）；失败时返回内置兜底。</summary>
    public static async Task<Agreement> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var root = WinCasePublishService.ResolveServerRoot();
            var requestJson = JsonSerializer.Serialize(
                new AgreementDocRequest { code = AgreementCode },
                AgreementDocJsonContext.Default.AgreementDocRequest);
            using var body = new StringContent(requestJson, Encoding.UTF8, "application/json");
            // The HTTP status is not tested. The result depends only on the parsed body, and a
            // body that isn't valid JSON throws into the catch below.
            using var response = await Http.PostAsync(root + "/api/article/agreement-doc", body, cancellationToken).ConfigureAwait(false);
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var doc = JsonSerializer.Deserialize(payload, AgreementDocJsonContext.Default.AgreementDocResponse);
            // A null body, missing data or any code other than 0 means the server text is
            // unusable.
            if (doc?.data == null || doc.code != 0)
            {
                return Agreement.BuiltIn;
            }

            // HTML that reduces to nothing, such as whitespace or tags only, also falls back, so
            // the dialog never shows a blank body.
            var plain = HtmlToPlainText(doc.data.html);
            if (plain.Length == 0)
            {
                return Agreement.BuiltIn;
            }

            // A blank server title falls back to FallbackTitle. A null version or date becomes an
            // empty string, matching BuiltIn.
            return new Agreement(
                string.IsNullOrWhiteSpace(doc.data.title) ? FallbackTitle : doc.data.title.Trim(),
                plain,
                doc.data.version?.Trim() ?? string.Empty,
                doc.data.updated?.Trim() ?? string.Empty,
                fromServer: true);
        }
        catch (Exception)
        {
            // Timeouts, network errors, JSON errors and cancellation all end here, so callers
            // never see an exception from LoadAsync.
            return Agreement.BuiltIn;
        }
    }

    /// <summary>
    /// 若本机尚未确认过外发告知，则弹出对话框，用户点「同意并继续」后返回 true 并落盘；否则直接返回 true。
    /// </summary>
    public static async Task<bool> EnsureAcceptedAsync(Window owner)
    {
        // Settings are loaded fresh on each call, so acceptance saved earlier in the session is
        // seen.
        var settings = AppSettings.Load();
        // Only the boolean is tested; QrScanNoticeVersion is written below but not compared here.
        if (settings.QrScanNoticeAccepted)
        {
            return true;
        }

        var dialog = new QrScanNoticeWindow();
        var agreed = await dialog.ShowDialog<bool>(owner);
        // Declining or closing the dialog leaves settings untouched, so the next call shows the
        // dialog again.
        if (!agreed)
        {
            return false;
        }

        settings.QrScanNoticeAccepted = true;
        // AcceptedVersion is read from the dialog after it closes, recording which notice version
        // was agreed to.
        settings.QrScanNoticeVersion = dialog.AcceptedVersion;
        settings.Save();
        return true;
    }

    /// <summary>
    /// Immutable snapshot of one notice; FromServer tells a fetched copy from the built-in one.
    /// </summary>
    public sealed class Agreement
    {
        /// <summary>
        /// A single shared fallback instance with an empty version and date.
        /// </summary>
        public static Agreement BuiltIn { get; } = new(
            FallbackTitle,
            FallbackBody,
            version: string.Empty,
            updated: string.Empty,
            fromServer: false);

        public Agreement(string title, string body, string version, string updated, bool fromServer)
        {
            Title = title;
            Body = body;
            Version = version;
            Updated = updated;
            FromServer = fromServer;
        }

        public string Title { get; }

        public string Body { get; }

        public string Version { get; }

        public string Updated { get; }

        public bool FromServer { get; }
    }

    /// <summary>把富文本转成对话框里能自动换行显示的纯文本。</summary>
    public static string HtmlToPlainText(string html)
    {
        // Works by string replacement and a tag-stripping regex, then normalises lines. For
        // example, "<p>A</p><p></p><p>B</p>" gains newlines after each </p> and loses its tags,
        // giving "A\n\nB\n". The blank-run logic then yields "A\n\nB".
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        var text = html;
        // 常见块结束标签换成换行，保证段落感
        foreach (var block in new[] { "</p>", "</div>", "</li>", "</tr>", "</h1>", "</h2>", "</h3>", "</h4>", "</h5>", "</h6>", "</blockquote>" })
        {
            // The newline goes after the closing tag, leaving the tag itself for the regex to
            // remove.
            text = text.Replace(block, block + "\n", StringComparison.OrdinalIgnoreCase);
        }

        foreach (var br in new[] { "<br/>", "<br />", "<br>", "<hr/>", "<hr />", "<hr>" })
        {
            text = text.Replace(br, "\n", StringComparison.OrdinalIgnoreCase);
        }

        // Each list item starts a new line with a middle-dot bullet.
        text = text.Replace("<li>", "\n· ", StringComparison.OrdinalIgnoreCase);
        // Cells are separated by two spaces, so a table row stays on one line until its </tr>
        // newline.
        text = text.Replace("</td>", "  ", StringComparison.OrdinalIgnoreCase);

        // 去掉所有剩余标签
        text = Regex.Replace(text, "<[^>]*>", string.Empty);

        // 常见 HTML 实体
        text = text
            .Replace("&nbsp;", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("&lt;", "<", StringComparison.OrdinalIgnoreCase)
            .Replace("&gt;", ">", StringComparison.OrdinalIgnoreCase)
            .Replace("&quot;", "\"", StringComparison.OrdinalIgnoreCase)
            .Replace("&#39;", "'", StringComparison.OrdinalIgnoreCase)
            .Replace("&ldquo;", "“", StringComparison.OrdinalIgnoreCase)
            .Replace("&rdquo;", "”", StringComparison.OrdinalIgnoreCase)
            .Replace("&amp;", "&", StringComparison.OrdinalIgnoreCase);

        // &amp; was decoded last, so "&amp;lt;" becomes "&lt;" rather than "<". CRLF and lone CR
        // are unified before splitting.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var sb = new StringBuilder(text.Length);
        // Counts the blank lines seen since the last kept line.
        var emptyRun = 0;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                emptyRun++;
                continue;
            }

            // Adds a separator before every kept line except the first.
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }

            // A run of blank lines of any length becomes one empty line. Blank lines before the
            // first text are dropped because sb is still empty.
            if (emptyRun > 0 && sb.Length > 0)
            {
                sb.Append('\n');
            }

            sb.Append(line);
            emptyRun = 0;
        }

        return sb.ToString().Trim();
    }
}
