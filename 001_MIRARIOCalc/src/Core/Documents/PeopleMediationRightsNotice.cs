/*
 * Defines the input record and the output class for the rights-and-obligations notice, plus a
 * static builder that turns one into the other. Render uses the default clause text unless a
 * non-blank override is given, in which case the override is normalized to LF line breaks. It
 * trims the unit and formats the notice date, which always ends in year-month-day form, falling
 * back to today. The document class turns every null part into an empty string and offers
 * PlainText for the clipboard; the HTML converter reads the same properties.
 */
using System.Globalization;
using System.Text;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>《权利义务告知书》渲染输入。
/// 单据风格与其他调解单据一致，依次包含以下部分：权利义务条款、告知单位、告知时间、确认条款、
/// 当事人签名、年月日栏。<br/>
/// 内容结构：
/// <list type="number">
/// <item>抬头：权利义务告知书</item>
/// <item>前置条款（可裁剪）：根据有关法律、规章要求，现将人民调解委员会的性质、调解
///       原则和法律效果，以及在调解中各方当事人享有的权利和应当承担的义务告知如下：</item>
/// <item>一、性质条款：人民调解委员会是调解民间纠纷的群众性组织。……其调解结果受到
///       法律保护，当事人应当按照约定履行自己的义务，不得擅自变更或者解除调解协议。</item>
/// <item>二、调解原则条款：（一）……（二）……（三）……</item>
/// <item>三、权利条款：……（一）……（二）……（三）……（四）……</item>
/// <item>四、义务条款：……（一）……（二）……（三）……（四）……</item>
/// <item>告知单位 + 告知时间；确认条款 + 当事人签名 + 年月日栏。</item>
/// </list></summary>
public sealed record RightsNoticeInput(CaseRecord Case, string? NoticeDate = null, string? Unit = null, string? ContentOverride = null);

/// <summary>《权利义务告知书》渲染制品。
/// 字段命名仿 <see cref="PeopleMediationRecordDocument"/>，UI 层据此渲染 / 转 HTML / 打印。</summary>
public sealed class PeopleMediationRightsNoticeDocument
{
    public PeopleMediationRightsNoticeDocument(string title, string unit, string noticeDate,
        string content, string confirmLine, string signIntro, string dateLine)
    {
        // Each null argument becomes an empty string, so no property is ever null; PlainText
        // relies on this when it splits Content.
        Title = title ?? string.Empty;
        Unit = unit ?? string.Empty;
        NoticeDate = noticeDate ?? string.Empty;
        Content = content ?? string.Empty;
        ConfirmLine = confirmLine ?? string.Empty;
        SignIntro = signIntro ?? string.Empty;
        DateLine = dateLine ?? string.Empty;
    }

    public string Title { get; }
    public string Unit { get; }
    public string NoticeDate { get; }
    public string Content { get; }
    public string ConfirmLine { get; }
    public string SignIntro { get; }
    public string DateLine { get; }

    /// <summary>简单拼接整份文本，供复制到剪贴板。</summary>
    public string PlainText
    {
        get
        {
            var sb = new StringBuilder();
            sb.AppendLine(Title);
            sb.AppendLine();
            // Each content paragraph is indented with two ideographic spaces, and only trailing
            // whitespace is trimmed.
            foreach (var line in Content.Split('\n'))
                sb.Append("\u3000\u3000").AppendLine(line.TrimEnd());
            sb.AppendLine();
            sb.Append("告知单位：").AppendLine(Unit);
            sb.Append("告知时间：").AppendLine(NoticeDate);
            sb.AppendLine();
            sb.Append("\u3000\u3000").AppendLine(ConfirmLine);
            sb.AppendLine(SignIntro);
            sb.AppendLine();
            sb.AppendLine(DateLine);
            // The final TrimEnd removes the newline left by the last AppendLine, so the copied
            // text has no trailing blank line.
            return sb.ToString().TrimEnd();
        }
    }
}

/// <summary>《权利义务告知书》制品构造器。
/// 默认前言文本（单据原文）：<br/>
/// <code>
/// 权利义务告知书
///
/// 根据有关法律、规章要求，现将人民调解委员会的性质、调解原则和法律效果，以及
/// 在调解中各方当事人享有的权利和应当承担的义务告知如下：
/// 一、人民调解委员会是调解民间纠纷的群众性组织。人民调解委员会调解民间纠纷不收
/// 费。经人民调解委员会调解达成的、有民事权利义务内容，并由各方当事人签字或盖章
/// 的调解协议，具有民事合同性质。其调解结果受到法律保护，当事人应当按照约定履行
/// 自己的义务，不得擅自变更或者解除调解协议。
/// 二、人民调解委员会调解民间纠纷，应当遵守下列原则：
/// （一）依据法律、法规、规章和政策进行调解，法律、法规、规章和政策没有明确规
/// 定的，依据社会主义道德进行调解；
/// （二）在各方当事人自愿平等的基础上进行调解；
/// （三）尊重当事人的诉讼权利，不得因未经调解或者调解不成而阻止当事人向人民法
/// 院起诉。
/// 三、在人民调解活动中，纠纷当事人享有下列权利：
/// （一）自主决定接受、不接受或者终止调解；
/// （二）要求有关调解人员回避；
/// （三）不受压制强迫，表达真实意愿，提出合理要求；
/// （四）自愿达成调解协议。
/// 四、在人民调解活动中，纠纷当事人承担下列义务：
/// （一）如实陈述纠纷事实，不得提供虚假证明材料；
/// （二）遵守调解原则；
/// （三）不得加剧纠纷、激化矛盾；
/// （四）自觉履行人民调解协议。
/// </code>
/// 末尾为确认条款、当事人签名和年月日栏。</summary>
public static class PeopleMediationRightsNotice
{
    /// <summary>《权利义务告知书》标题。</summary>
    public const string DefaultTitle = "权利义务告知书";

    /// <summary>确认条款（单据原文）。</summary>
    public const string DefaultConfirmLine = "以上内容已经告知我们，并明确表示愿意自觉遵守。";

    /// <summary>签名前置（单据原文）。</summary>
    public const string DefaultSignIntro = "当事人或代理人签名：";

    /// <summary>年月日栏占位行（四组"年 月 日"）。</summary>
    public const string DefaultDateLine = "\u3000\u3000年\u3000月\u3000日\u3000\u3000\u3000年\u3000月\u3000日\u3000\u3000\u3000年\u3000月\u3000日\u3000\u3000\u3000年\u3000月\u3000日";

    /// <summary>默认条款正文。每个 '\n' 分隔一段，渲染时逐段首行缩进。</summary>
    public const string DefaultContent =
        "根据有关法律、规章要求，现将人民调解委员会的性质、调解原则和法律效果，以及在调解中各方当事人享有的权利和应当承担的义务告知如下：\n" +
        "一、人民调解委员会是调解民间纠纷的群众性组织。人民调解委员会调解民间纠纷不收费。经人民调解委员会调解达成的、有民事权利义务内容，并由各方当事人签字或盖章的调解协议，具有民事合同性质。其调解结果受到法律保护，当事人应当按照约定履行自己的义务，不得擅自变更或者解除调解协议。\n" +
        "二、人民调解委员会调解民间纠纷，应当遵守下列原则：\n" +
        "（一）依据法律、法规、规章和政策进行调解，法律、法规、规章和政策没有明确规定的，依据社会主义道德进行调解；\n" +
        "（二）在各方当事人自愿平等的基础上进行调解；\n" +
        "（三）尊重当事人的诉讼权利，不得因未经调解或者调解不成而阻止当事人向人民法院起诉。\n" +
        "三、在人民调解活动中，纠纷当事人享有下列权利：\n" +
        "（一）自主决定接受、不接受或者终止调解；\n" +
        "（二）要求有关调解人员回避；\n" +
        "（三）不受压制强迫，表达真实意愿，提出合理要求；\n" +
        "（四）自愿达成调解协议。\n" +
        "四、在人民调解活动中，纠纷当事人承担下列义务：\n" +
        "（一）如实陈述纠纷事实，不得提供虚假证明材料；\n" +
        "（二）遵守调解原则；\n" +
        "（三）不得加剧纠纷、激化矛盾；\n" +
        "（四）自觉履行人民调解协议。";

    /// <summary>渲染入口。<paramref name="input"/> 为 null 时抛 ArgumentNullException。
    /// 告知时间为空时取当天；内容为空时使用 <see cref="DefaultContent"/>；单位为空时留空。</summary>
    public static PeopleMediationRightsNoticeDocument Render(RightsNoticeInput input)
    {
        // Throws on a null input. Case is carried in the input, but Render builds the notice only
        // from the date, unit and override.
        ArgumentNullException.ThrowIfNull(input);
        // An override that is only whitespace counts as absent, so the default clauses are used.
        var content = string.IsNullOrWhiteSpace(input.ContentOverride)
            ? DefaultContent
            : NormalizeOverride(input.ContentOverride!);
        return new PeopleMediationRightsNoticeDocument(
            title: DefaultTitle,
            unit: (input.Unit ?? string.Empty).Trim(),
            noticeDate: FormatNoticeDate(input.NoticeDate),
            content: content,
            confirmLine: DefaultConfirmLine,
            signIntro: DefaultSignIntro,
            dateLine: DefaultDateLine
        );
    }

    /// <summary>告知日期格式化（"yyyy年MM月dd日"）。可解析的非空字符串会归一为该格式；
    /// 空、空白或无法解析时回退到 <see cref="DateTime.Today"/>。</summary>
    public static string FormatNoticeDate(string? value)
    {
        // The value is trimmed before parsing. Unlike the mediation-record time, text that does
        // not parse is dropped, and today's date is used instead.
        if (!string.IsNullOrWhiteSpace(value) && TryParseDate(value.Trim(), out var dt))
            return dt.ToString("yyyy年MM月dd日", CultureInfo.InvariantCulture);
        return DateTime.Today.ToString("yyyy年MM月dd日", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The parsers are tried in order: invariant culture, then current culture, then the exact
    /// 8-digit year-month-day form.
    /// </summary>
    private static bool TryParseDate(string text, out DateTime value)
        => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
           || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
           || DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    /// <summary>
    /// CRLF and lone CR become LF and the text is trimmed, so splitting on '\n' gives exactly one
    /// paragraph per line.
    /// </summary>
    private static string NormalizeOverride(string text)
        => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
}
