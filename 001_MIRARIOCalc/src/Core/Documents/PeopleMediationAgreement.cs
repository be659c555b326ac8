/*
 * Builds a people's mediation agreement for a traffic accident case as an ordered list of layout
 * blocks. Render turns the case's parties, insurance entries and settlement figures into one text
 * value per placeholder key. RenderBlocks then walks the template line by line, sorting each line
 * into an alignment line, a whole-line placeholder, a blank, a heading or body text, and replaces
 * embedded keys as it goes. InsertSupplement finally splices free text in ahead of the signatures.
 * RenderSample sends fixed figures through the same template pass so the layout can be previewed
 * without a case. ResolveNumber and AdvanceNumberTemplate both read the {auto:width-current}
 * token: the first shows the next number without touching the template, and the second returns a
 * template with that number stored.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 「人民调解协议书」生成：模板段落带同层占位符，可整行也可嵌在句子里。
/// 替换键固定：[tjsbt] 文书标题、[tjsbh] 文书编号、[tjdw] 调解单位、
/// [dsrxx] 当事人、[jfss] 纠纷事实、[pcxm] 损害赔偿项目与费用、[ssfd] 损害赔偿分担、
/// [zzsz] 事故赔偿款的结算、[sl] 份数（人数+1）、[qm] 署名、[tjsj] 日期。
/// 排版语法：`# ` 行=标题，[center]…[/center]、[right]…[/right] 行=对齐（属段落级，
/// 解析时剥离标签、不随替换进入渲染），行首全角空格=首行缩进，**文本**=行内加粗。
/// 模板里的空行表达空行。输出按出版物协议书的行距与缩进排版。
/// </summary>
public static class PeopleMediationAgreement
{
    /// <summary>
    /// ReadAlignTag tries these tags in this order. "left" is accepted but yields a plain Body
    /// block, so it only strips the tags.
    /// </summary>
    private static readonly string[] AlignTags = ["center", "right", "left"];

    public const string DefaultTitle = "人民调解协议书";
    /// <summary>
    /// With the stored counter at 0, ResolveNumber prints 001 here, padded to width 3, after the
    /// year and month of the given day.
    /// </summary>
    public const string DefaultNumberTemplate = "xxx调字{date:yyyyMM}{auto:3-0}号";
    public const string DefaultUnit = "xxx人民调解委员会";
    public const string DefaultPoliceUnit = "xxx交警大队";

    /// <summary>
    /// The keys are matched case-insensitively everywhere: in the value dictionaries, in
    /// ReplaceInline and in AppendExpanded's lower-cased switch.
    /// </summary>
    public const string PlaceholderTitle = "tjsbt";
    public const string PlaceholderNumber = "tjsbh";
    public const string PlaceholderUnit = "tjdw";
    public const string PlaceholderParties = "dsrxx";
    public const string PlaceholderFacts = "jfss";
    public const string PlaceholderItems = "pcxm";
    public const string PlaceholderSharing = "ssfd";
    public const string PlaceholderSettle = "zzsz";
    public const string PlaceholderCopies = "sl";
    public const string PlaceholderSignature = "qm";
    public const string PlaceholderDate = "tjsj";

    /// <summary>
    /// Four ASCII spaces go in front of continuation lines in the sharing section and between
    /// signature slots on one line. They sit inside block text, so the block's indent width does
    /// not count them.
    /// </summary>
    private const string ContinuationIndent = "    ";

    /// <summary>
    /// Whole-line keys such as [dsrxx] expand into one block per line of their value. Keys inside a
    /// sentence, such as [sl], are replaced in place. The raw literal loses the leading spaces that
    /// line up with its closing quotes, so the full-width spaces are what remain as indentation.
    /// </summary>
    public const string Default = """
        [tjsbt]
        [right][tjsbh][/right]

        # 当事人
        [dsrxx]
        　　纠纷事实：[jfss]
        　　调解前，我委已告知各方当事人有关人民调解的性质、原则、效力和参与调解的权利、义务。经过调解，各方自愿达成如下协议：
        　　# 一、损害赔偿项目与费用
        　　根据有关规定，并经各方核对与认可，此次事故的损害赔偿项目和费用如下：
        　　[pcxm]
        　　# 二、损害赔偿分担
        　　根据《中华人民共和国道路交通安全法》第七十六条等法律、法规之规定，对此次事故的损失进行如下分担：
        　　[ssfd]
        　　# 三、事故赔偿款的结算
        　　[zzsz]
        　　涉及交强险责任限额赔款的，肇事方当事人愿意先行垫付。赔偿款的实际交付见赔偿凭证。
        　　# 协议履行方式、时间、地点
        　　协议生效后，当场结清全部费用，并制作赔偿凭证。
        　　# 本协议具有法律约束力，当事人各方签字或捺印后即生效。本协议一式[sl]份，当事人、人民调解委员会各执一份。
        　　当事人或代理人（签字或捺印）：
        [qm]

        　　调解员：

        　　　　　　　　　　　　　　　　　　　　（人民调解委员会印）
        [tjsj]

        """;

    /// <summary>按编号模板生成编号：{date:格式} 替换为日期，{auto:宽度-当前值} 替换为下一个流水号（补零到指定宽度）。</summary>
    public static string ResolveNumber(string? template, DateTime now)
    {
        // A null or blank template falls back to the default, so a number is always produced.
        var tpl = string.IsNullOrWhiteSpace(template) ? DefaultNumberTemplate : template!;
        // Every {date:format} token is formatted with the invariant culture. A format that throws
        // FormatException leaves the token as written rather than failing the whole number.
        var dated = Regex.Replace(tpl, @"\{date:([^}]+)\}", match =>
        {
            var format = match.Groups[1].Value;
            try { return now.ToString(format, CultureInfo.InvariantCulture); }
            catch (FormatException) { return match.Value; }
        });
        // The counter may be negative. For example, {auto:3--1} gives peek 0 and prints "000".
        return Regex.Replace(dated, @"\{auto:(\d+)-(-?\d+)\}", match =>
        {
            var width = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            // Only the following value is shown; the template is returned unchanged, so repeated
            // previews show the same number.
            var peek = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) + 1;
            // The width is clamped to at least 1. {auto:3-7} prints "008", while {auto:0-7} prints
            // "8". A value longer than the width is never cut down.
            return peek.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, width), '0');
        });
    }

    /// <summary>「打印」时的取号：返回下一次预览应该使用的编号模板（`{auto}` 部分已 +1）。
    /// 预览不动库里的序列，只有真正打印/另存才推进，避免白白烧号。</summary>
    public static string AdvanceNumberTemplate(string? template)
    {
        // This uses the same blank-to-default rule as ResolveNumber, so both read the same
        // counter.
        var tpl = string.IsNullOrWhiteSpace(template) ? DefaultNumberTemplate : template!;
        return Regex.Replace(tpl, @"\{auto:(\d+)-(-?\d+)\}", match =>
        {
            var width = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var peek = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) + 1;
            var padded = peek.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, width), '0');
            // The counter is written back already padded, so {auto:3-7} becomes {auto:3-008}.
            // int.Parse reads "008" as 8, so the next preview shows 009.
            return "{auto:" + width.ToString(CultureInfo.InvariantCulture) + "-" + padded + "}";
        });
    }

    /// <summary>
    /// This builds every placeholder value from the case, expands the chosen template into blocks,
    /// adds the supplement, and returns the title, the number and the blocks together.
    /// </summary>
    public static PeopleMediationDocument Render(MediationDocumentInput input, string? template = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        var record = input.Case;
        var settings = input.Settings;
        // Parties are sorted by Seq once here. Every section builder then uses a party's position
        // in this array for the 甲/乙 ordinals, so all sections name the parties the same way.
        var parties = record.Parties.OrderBy(static p => p.Seq).ToArray();

        // An explicit agreement number wins. Otherwise one is resolved from the settings template
        // for today, without advancing the counter.
        var number = string.IsNullOrWhiteSpace(input.AgreementNumber)
            ? ResolveNumber(settings.NumberTemplate, DateTime.Today)
            : input.AgreementNumber!;
        // A supplied mediation date is used exactly as given. Only a blank one is replaced by
        // today's date in the yyyy年MM月dd日 form.
        var date = string.IsNullOrWhiteSpace(input.MediationDate)
            ? DateTime.Today.ToString("yyyy年MM月dd日", CultureInfo.InvariantCulture)
            : input.MediationDate!;

        // A user override of the facts only has its line endings normalised and is trimmed; it is
        // not regenerated from case data.
        var facts = string.IsNullOrWhiteSpace(input.FactOverride)
            ? BuildDisputeFacts(input, parties, date)
            : NormalizeOverride(input.FactOverride!);

        // The dictionary is case-insensitive, so template keys written in any letter case still
        // resolve through TryGetValue.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [PlaceholderTitle] = string.IsNullOrWhiteSpace(settings.Title) ? DefaultTitle : settings.Title!,
            [PlaceholderNumber] = number,
            [PlaceholderUnit] = settings.Unit ?? DefaultUnit,
            [PlaceholderParties] = BuildPartySection(parties),
            [PlaceholderFacts] = facts,
            [PlaceholderItems] = BuildItemsSection(input, parties),
            [PlaceholderSharing] = BuildSharingSection(input, parties),
            [PlaceholderSettle] = BuildSettlementSection(input, parties),
            [PlaceholderCopies] = ChineseNumeral(parties.Length + 1),
            [PlaceholderSignature] = BuildSignatureSection(parties),
            [PlaceholderDate] = date,
        };

        // Passing null or a blank template uses the built-in Default layout.
        var resolved = string.IsNullOrWhiteSpace(template) ? Default : template!;
        var blocks = new List<AgreementBlock>(64);
        // The supplement must go in after rendering, because InsertSupplement looks for its anchor
        // among the already produced blocks.
        RenderBlocks(resolved, values, blocks);
        InsertSupplement(blocks, input.SupplementText);
        // The title is read back from the dictionary, so the blank-title fallback above also
        // applies to the returned document.
        return new PeopleMediationDocument(values[PlaceholderTitle], number, blocks);
    }

    /// <summary>补充内容：续在「履行方式、时间、地点」段落之后，也就是区块的正文部分之末、署名之前。
    /// 纯文本，段首自动缩进两字，「# 」开头的行当作小标题。</summary>
    private static void InsertSupplement(List<AgreementBlock> blocks, string? supplement)
    {
        if (string.IsNullOrWhiteSpace(supplement))
        {
            return;
        }
        var inserted = new List<AgreementBlock>();
        foreach (var raw in NormalizeOverride(supplement!).Split('\n'))
        {
            // Blank supplement lines become empty Body blocks, so paragraph spacing in the pasted
            // text is kept.
            var line = raw.TrimEnd();
            if (line.Length == 0)
            {
                inserted.Add(new AgreementBlock(AgreementBlockKind.Body, string.Empty, 0));
                continue;
            }
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("# ", StringComparison.Ordinal))
            {
                // The "# " prefix is removed and two full-width spaces are added in its place.
                // With indent width 2, the heading lines up with the template's indented headings.
                inserted.Add(new AgreementBlock(AgreementBlockKind.Heading, "\u3000\u3000" + trimmed[2..].Trim(), 2));
            }
            else
            {
                inserted.Add(new AgreementBlock(AgreementBlockKind.Body, "\u3000\u3000" + trimmed, 2));
            }
        }
        // Insertion follows the last block mentioning the payment voucher, which is the
        // performance paragraph. The fallbacks are the payment delivery line, then the signature,
        // then the footer, then the end of the document, so the supplement always stays before the
        // signatures when they exist.
        var at = IndexAfterMarker(blocks, "赔偿凭证");
        if (at < 0)
        {
            at = IndexAfterMarker(blocks, "赔偿款的实际");
        }
        if (at < 0)
        {
            at = blocks.FindIndex(static b => b.Kind == AgreementBlockKind.Signature);
        }
        if (at < 0)
        {
            at = blocks.FindIndex(static b => b.Kind == AgreementBlockKind.Footer);
        }
        if (at < 0)
        {
            at = blocks.Count;
        }
        // When the index equals blocks.Count, InsertRange appends the lines at the end.
        blocks.InsertRange(at, inserted);
    }

    /// <summary>
    /// The scan runs backwards, so the block after the last match is returned. -1 means the marker
    /// never appears.
    /// </summary>
    private static int IndexAfterMarker(List<AgreementBlock> blocks, string marker)
    {
        for (var i = blocks.Count - 1; i >= 0; i--)
        {
            if (blocks[i].TrimmedText.Contains(marker, StringComparison.Ordinal))
            {
                return i + 1;
            }
        }
        return -1;
    }

    /// <summary>设置页「预览样张」用的固定中性样张，不依赖任何案件数据。样张补一组
    /// 责任认定/调解结算/分担，让预览能直观看清排版效果。传入调解设置时用其中的
    /// 标题、编号模板、调解单位。</summary>
    public static PeopleMediationDocument RenderSample(string? template = null, MediationSettings? settings = null)
    {
        // Without settings the sample uses the built-in defaults. It still goes through the same
        // blank checks below.
        settings ??= new MediationSettings(DefaultTitle, DefaultNumberTemplate, DefaultUnit, DefaultPoliceUnit);
        var title = string.IsNullOrWhiteSpace(settings.Title) ? DefaultTitle : settings.Title!.Trim();
        // Unlike Render, a blank unit or police unit shows a bracketed label here rather than the
        // default name.
        var unit = string.IsNullOrWhiteSpace(settings.Unit) ? "（调解单位）" : settings.Unit!.Trim();
        var policeUnit = string.IsNullOrWhiteSpace(settings.PoliceUnit) ? "（交警大队）" : settings.PoliceUnit!.Trim();
        var number = ResolveNumber(settings.NumberTemplate, DateTime.Today);
        var date = DateTime.Today.ToString("yyyy年MM月dd日", CultureInfo.InvariantCulture);
        // Fixed loss figures: the first party totals 44,060 and the second 32,000, so the sample's
        // grand total is 76,060.
        var itemsA = new[] { ("医疗费", 12000m), ("住院伙食补助费", 2000m), ("护理费", 6560m), ("误工费", 18000m), ("车辆损失费", 5500m) };
        var itemsB = new[] { ("医疗费", 9000m), ("住院伙食补助费", 1000m), ("误工费", 9000m), ("车辆损失费", 13000m) };
        var sumA = itemsA.Sum(static x => x.Item2);
        var sumB = itemsB.Sum(static x => x.Item2);
        var total = sumA + sumB;
        const decimal aBorne = 32000m, bBorne = 11000m;
        // 76,060 minus the two insurance totals of 32,000 and 11,000 leaves 33,060 to split by
        // liability.
        var netDifference = total - aBorne - bBorne;
        var ratio = 0.7m;
        // 33,060 × 0.7 = 23,142.00. The second party gets the remainder, 9,918, so the two shares
        // always add up to the difference exactly.
        var aExtra = decimal.Round(netDifference * ratio, 2);
        var bExtra = netDifference - aExtra;
        // Each party's total is its liability share plus the insurance paid on its own policy:
        // 23,142 + 11,000 = 34,142, and 9,918 + 32,000 = 41,918.
        var aPay = aExtra + bBorne;
        var bPay = bExtra + aBorne;

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [PlaceholderTitle] = title,
            [PlaceholderNumber] = number,
            [PlaceholderUnit] = unit,
            [PlaceholderParties] = "张三（以下简称甲方），男，46，汉族，1980年01月01日生，住浙江省台州市路桥区金清镇人民路1号，联系电话13800000001；\n"
                + "李四（以下简称乙方），女，41，汉族，1985年03月12日生，住浙江省台州市路桥区金清镇工业路2号，联系电话13900000002。",
            [PlaceholderFacts] = $"2026年11月04日10时00分许，在台州市路桥区金清镇人民路1号地方，甲驾驶机动车与乙驾驶机动车发生交通事故，导致甲受伤，乙受伤。{policeUnit}已对此次事故出具了交通事故认定书，认定甲负本次事故的主要责任，乙负本次事故的次要责任。各方对交通事故认定无异议，并于{date}就此次事故的损害赔偿请求我委调解，我委于{date}开始进行调解。",
            [PlaceholderItems] = $"{LineItems("甲方", itemsA, sumA, '；')}\n{LineItems("乙方", itemsB, sumB, '。')}\n上述各方费用总计：{Money.Format(total)}元（大写：{Money.ToChineseUpper(total)}）。",
            [PlaceholderSharing] = $"甲交强险对乙赔偿：第一项0.00元，第二项{Money.Format(9000m)}元，第三项{Money.Format(2000m)}元，合计：{Money.Format(bBorne)}元；\n"
                + $"乙交强险对甲赔偿：第一项{Money.Format(18000m)}元，第二项{Money.Format(12000m)}元，第三项{Money.Format(2000m)}元，合计：{Money.Format(aBorne)}元。\n"
                + "（上述的“第一项”、“第二项”、“第三项”分别代表交强险的死亡伤残责任限额分项、医疗费用责任限额分项和财产损失责任限额分项。）\n"
                + $"扣除交强险赔偿后，各方当事人承担责任或无过错责任赔偿如下：\n    甲方的责任赔偿：{Money.Format(netDifference)}×70%={Money.Format(aExtra)}元；\n    乙方的责任赔偿：{Money.Format(netDifference)}×30%={Money.Format(bExtra)}元。",
            [PlaceholderSettle] = $"(一)甲方合计承担{Money.Format(aPay)}元（其中交强险负责赔偿{Money.Format(bBorne)}元），折抵本方损失后，应向其他方收取{Money.Format(bExtra)}元；\n"
                + $"(二)乙方合计承担{Money.Format(bPay)}元（其中交强险负责赔偿{Money.Format(aBorne)}元），折抵本方损失后，应向其他方支付{Money.Format(bExtra)}元。",
            [PlaceholderCopies] = ChineseNumeral(3),
            [PlaceholderSignature] = "甲方：               乙方：",
            [PlaceholderDate] = date,
        };

        var resolved = string.IsNullOrWhiteSpace(template) ? Default : template!;
        var blocks = new List<AgreementBlock>(64);
        RenderBlocks(resolved, values, blocks);
        return new PeopleMediationDocument(title, number, blocks);
    }

    /// <summary>按模板逐行生成块：段落首行缩进两字（对应出版物每转行空两格）；
    /// 模板中的「# 」行是小标题（黑体、加粗），行首两个全角空格是「空两格」，\[center\]\[right\] 行是对齐行；
    /// 占位符整行时按该项内容逐行展开，嵌在句子里时就地替换；其余行每行独立一段（即原样段落）。</summary>
    private static void RenderBlocks(string source, IReadOnlyDictionary<string, string> values, List<AgreementBlock> blocks)
    {
        // Each template line gives zero or more blocks. Whole-line placeholders can give several;
        // empty alignment lines give none.
        foreach (var raw in SplitLines(source))
        {
            var line = raw.TrimEnd();
            var indent = ReadIndent(line);
            // Leading ASCII and full-width spaces are split off once, so every rule below tests
            // the content without indentation.
            var rest = line[indent.Length..];
            // Alignment is checked first. "[right][tjsbh][/right]" therefore becomes a Right block
            // with the number replaced inline, not a whole-line placeholder.
            var (align, body) = ReadAlignTag(rest);
            if (align is not null)
            {
                // An alignment line whose content is empty after trimming is dropped entirely
                // rather than leaving an empty block.
                if (body.Length == 0)
                {
                    continue;
                }
                var replaced = ReplaceInline(body, values, out var linked);
                blocks.Add(new AgreementBlock(align.Value, replaced, 0) { Source = linked ? AgreementBlockSource.Linked : AgreementBlockSource.Template });
                continue;
            }
            if (rest.Length > 2 && rest[0] == '[' && rest[^1] == ']')
            {
                var key = rest[1..^1].Trim();
                if (values.TryGetValue(key, out var replacement))
                {
                    AppendExpanded(blocks, key, replacement, indent);
                    continue;
                }
                // A bracketed line whose inner text is not a known key is kept exactly as written,
                // with its indent, and no inline replacement is done on it.
                blocks.Add(new AgreementBlock(AgreementBlockKind.Body, line, IndentWidth(indent)));
                continue;
            }
            // A blank template line becomes one empty Body block, which is how the template asks
            // for vertical space.
            if (line.Length == 0)
            {
                blocks.Add(new AgreementBlock(AgreementBlockKind.Body, string.Empty, 0));
                continue;
            }
            // Headings keep their leading full-width spaces in the text and also report them as an
            // indent width. Keys inside the heading are still replaced.
            if (rest.StartsWith("# ", StringComparison.Ordinal))
            {
                var heading = ReplaceInline(rest[2..], values, out var linked);
                blocks.Add(new AgreementBlock(AgreementBlockKind.Heading, indent + heading, IndentWidth(indent))
                {
                    Source = linked ? AgreementBlockSource.Linked : AgreementBlockSource.Template,
                });
                continue;
            }
            // A body line is replaced on the full line, indent included. Source marks whether any
            // key was filled in, so case-derived paragraphs can be told apart from fixed template
            // text.
            var text = ReplaceInline(line, values, out var bodyLinked);
            blocks.Add(new AgreementBlock(AgreementBlockKind.Body, text, IndentWidth(indent))
            {
                Source = bodyLinked ? AgreementBlockSource.Linked : AgreementBlockSource.Template,
            });
        }
    }

    /// <summary>
    /// This returns the document's plain-text form for callers that need no block layout.
    /// </summary>
    public static string RenderText(MediationDocumentInput input, string? template = null)
        => Render(input, template).PlainText;

    /// <summary>
    /// The invariant culture is tried first, then the current culture. Blank or unparsable input
    /// gives today's date instead of an error.
    /// </summary>
    public static string ToChineseDateText(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)
            && (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                || DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed)))
        {
            return parsed.ToString("yyyy年MM月dd日", CultureInfo.InvariantCulture);
        }
        return DateTime.Today.ToString("yyyy年MM月dd日", CultureInfo.InvariantCulture);
    }

    /// <summary>按案件数据生成「纠纷事实」文字；调解日期为空时用今天。</summary>
    public static string BuildFactsText(MediationDocumentInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var parties = input.Case.Parties.OrderBy(static p => p.Seq).ToArray();
        var date = string.IsNullOrWhiteSpace(input.MediationDate)
            ? DateTime.Today.ToString("yyyy年MM月dd日", CultureInfo.InvariantCulture)
            : input.MediationDate!;
        return BuildDisputeFacts(input, parties, date);
    }

    /// <summary>方序位的完整称谓（提示文案区分各方用）：甲方 / 乙方 / …</summary>
    public static string LongOrdinal(int index)
        => index is >= 0 and < 10 ? LongOrdinals[index] : $"第{index + 1}方";

    /// <summary>方序位的本文简称（句子里用）：甲 / 乙 / …。</summary>
    public static string ShortOrdinal(int index)
        => index is >= 0 and < 10 ? ShortOrdinals[index] : $"第{index + 1}方";

    /// <summary>正文中「事故发生时间」：yyyy年MM月dd日HH时mm分；空返回「（事故时间未填）」；格式异常原样输出，不抛异常。</summary>
    internal static string FormatAccidentTime(string? value)
    {
        // The placeholder text appears in the facts sentence itself, so a missing time is visible
        // in the printed draft.
        if (string.IsNullOrWhiteSpace(value))
        {
            return "（事故时间未填）";
        }
        var text = value!.Trim();
        // Parsing uses the same two cultures as ToChineseDateText. Text that still fails to parse
        // is printed trimmed but otherwise untouched.
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
        {
            return parsed.ToString("yyyy年MM月dd日HH时mm分", CultureInfo.InvariantCulture);
        }
        return text;
    }

    /// <summary>当事人信息中的出生日期：可解析的日期或 yyyyMMdd → yyyy年MM月dd日；格式异常原样输出。</summary>
    public static string FormatBirthDate(string value)
    {
        // The value is trimmed without a null check, so callers test for blank first, as
        // BuildPartySection does.
        var text = value.Trim();
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return parsed.ToString("yyyy年MM月dd日", CultureInfo.InvariantCulture);
        }
        // Compact dates such as 19850312 fail general parsing and are read here as yyyyMMdd. Any
        // other shape is returned as typed.
        if (text.Length == 8 && text.All(char.IsDigit)
            && DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
        {
            return parsed.ToString("yyyy年MM月dd日", CultureInfo.InvariantCulture);
        }
        return text;
    }

    /// <summary>交通方式到行为动词：乘客按 TransportModes 找到所乘车辆（乘坐X车）；
    /// 无法识别时落到「通行」。</summary>
    private static string TransportVerb(int transportMode)
    {
        // For passengers the verb names the vehicle's party by its short ordinal. A negative car
        // index falls back to the generic riding verb.
        if (TransportModes.IsPassenger(transportMode))
        {
            var idx = TransportModes.PassengerCarIndex(transportMode);
            // A passenger whose car index is 1 gets "乘坐乙车".
            return idx < 0 ? "乘车" : "乘坐" + ShortOrdinal(idx) + "车";
        }
        return transportMode switch
        {
            TransportModes.MotorVehicle => "驾驶机动车",
            TransportModes.NonMotorVehicle => "驾驶非机动车",
            TransportModes.Pedestrian => "步行",
            TransportModes.Other => "通行",
            _ => "通行",
        };
    }

    /// <summary>受伤情况到文案：1 受伤，2 受伤致残，3 死亡，4 财产受损，5 未受伤，其余落「受伤情况未填」。</summary>
    internal static string InjuryPhrase(int? injuryStatus)
        => injuryStatus switch
        {
            1 => "受伤",
            2 => "受伤致残",
            3 => "死亡",
            4 => "财产受损",
            5 => "未受伤",
            _ => "受伤情况未填",
        };

    /// <summary>责任程度（1 全责、2 主责、3 同责、4 次责、5 无责）到本文定性句，文中简称。</summary>
    private static string LiabilityPhrase(int liabilityDegree, string shortName) => liabilityDegree switch
    {
        1 => shortName + "负本次事故的全部责任",
        2 => shortName + "负本次事故的主要责任",
        3 => shortName + "负本次事故的同等责任",
        4 => shortName + "负本次事故的次要责任",
        5 => shortName + "对本次事故无责任",
        _ => shortName + "的事故责任未认定",
    };

    /// <summary>
    /// The ratio prints with up to two decimals: 70 prints as "70" and 33.333 as "33.33". A missing
    /// ratio or an out-of-range index prints "0".
    /// </summary>
    private static string FormatRatio(IReadOnlyList<CasePartyRecord> parties, int index)
        => index < 0 || index >= parties.Count ? "0" : (parties[index].LiabilityRatio ?? 0m).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Values from 1 to 10 map to Chinese digits, so 3 gives "三". Anything else, zero and 11
    /// included, prints in Arabic digits.
    /// </summary>
    private static string ChineseNumeral(int value)
        => value is >= 1 and <= 10 ? ChineseNumerals[value - 1] : value.ToString(CultureInfo.InvariantCulture);

    private static string ReadIndent(string line)
    {
        var i = 0;
        // Only ASCII spaces and U+3000 count as indentation; a tab ends the indent.
        while (i < line.Length && (line[i] == ' ' || line[i] == '\u3000'))
        {
            i++;
        }
        return line[..i];
    }

    private static int IndentWidth(string indent)
    {
        var width = 0;
        foreach (var ch in indent)
        {
            width += ch == '\u3000' ? 2 : 1;
        }
        // 约定：两个全角空格 = 缩进 2 个字
        return width / 2;
    }

    /// <summary>
    /// CRLF is folded first so it is not split twice. A lone CR also counts as a line break, and
    /// empty pieces are kept.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text)
        => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');

    /// <summary>
    /// These are help rows describing the template syntax for the settings screen; rendering does
    /// not read them.
    /// </summary>
    public static IReadOnlyList<(string Syntax, string Meaning)> SyntaxHelp { get; } =
    [
        ("[占位符]", "整行占位符，如 [tjsbt]、[dsrxx]；也可嵌在句子里：本协议一式[sl]份"),
        ("# 文字", "小标题 / 整行加粗（如「当事人」「一、损害赔偿项目与费用」）"),
        ("[center]文字[/center]", "整行居中"),
        ("[right]文字[/right]", "整行居右（编号默认就是居右）"),
        ("**文字**", "行内加粗（打印站渲染时生效）"),
        ("行首全角空格", "首行缩进（两个全角空格 = 缩进 2 字）"),
    ];

    /// <summary>
    /// This lists all eleven keys defined above with descriptions for display. The order here is
    /// for the help screen only.
    /// </summary>
    public static IReadOnlyList<(string Key, string Description)> Placeholders { get; } =
    [
        ("[tjsbt]", "文书标题（文书设置）"),
        ("[tjsbh]", "文书编号（按编号模板自动生成）"),
        ("[dsrxx]", "当事人信息"),
        ("[jfss]", "纠纷事实"),
        ("[pcxm]", "一、损害赔偿项目与费用"),
        ("[ssfd]", "二、损害赔偿分担"),
        ("[zzsz]", "三、事故赔偿款的结算"),
        ("[sl]", "一式几份（当事人数 + 1）"),
        ("[qm]", "当事人签名位"),
        ("[tjsj]", "落款调解日期"),
        ("[tjdw]", "调解单位"),
    ];

    /// <summary>
    /// The three tables are indexed by zero-based party position or by count minus one. Past ten
    /// parties the ordinal methods switch to "第N方".
    /// </summary>
    private static readonly string[] LongOrdinals = ["甲方", "乙方", "丙方", "丁方", "戊方", "己方", "庚方", "辛方", "壬方", "癸方"];
    private static readonly string[] ShortOrdinals = ["甲", "乙", "丙", "丁", "戊", "己", "庚", "辛", "壬", "癸"];
    private static readonly string[] ChineseNumerals = ["一", "二", "三", "四", "五", "六", "七", "八", "九", "十"];

    /// <summary>
    /// Each item is written as label, amount and "元，", then the sum, then the given terminator. The
    /// sample passes '；' for the first party and '。' for the last.
    /// </summary>
    internal static string LineItems(string prefix, (string Label, decimal Amount)[] items, decimal sum, char end)
        => prefix + string.Concat(items.Select(x => x.Label + Money.Format(x.Amount) + "元，")) + "合计" + Money.Format(sum) + "元" + end;

    /// <summary>把原样文字追加进区块列表：\[ph] 开头的多行文字逐行独立成段。</summary>
    private static void AppendExpanded(List<AgreementBlock> blocks, string key, string text, string indent)
    {
        // The key is lower-cased because the dictionary matched it case-insensitively while the
        // switch constants are lower-case. Only title, number, signature and date get their own
        // block kind.
        var kind = key.ToLowerInvariant() switch
        {
            PlaceholderTitle => AgreementBlockKind.Title,
            PlaceholderNumber => AgreementBlockKind.Number,
            PlaceholderSignature => AgreementBlockKind.Signature,
            PlaceholderDate => AgreementBlockKind.Footer,
            _ => AgreementBlockKind.Body,
        };
        foreach (var raw in SplitLines(text))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0)
            {
                blocks.Add(new AgreementBlock(AgreementBlockKind.Body, string.Empty, 0));
                continue;
            }
            // Footer lines are trimmed and get indent 0, so the date is placed by the renderer's
            // alignment rather than by template spaces. Every other kind keeps the placeholder's
            // indent on every line.
            var blockText = kind == AgreementBlockKind.Footer ? line.TrimStart() : indent + line;
            blocks.Add(new AgreementBlock(kind, blockText, kind == AgreementBlockKind.Footer ? 0 : IndentWidth(indent)) { Source = AgreementBlockSource.Linked });
        }
    }

    /// <summary>句子里嵌入的键就地替换（不做缩进）。</summary>
    private static string ReplaceInline(string line, IReadOnlyDictionary<string, string> values)
        => ReplaceInline(line, values, out _);

    /// <summary>句子里嵌入的键就地替换（不做缩进），同时报告是否产生了关联内容。</summary>
    private static string ReplaceInline(string line, IReadOnlyDictionary<string, string> values, out bool linked)
    {
        // Every key in the dictionary is tried in turn, so one line may carry several embedded
        // keys.
        linked = false;
        foreach (var (key, replacement) in values)
        {
            var token = "[" + key + "]";
            // A line without this key is skipped before replacement, so linked only turns true
            // when something was actually substituted.
            if (!line.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            linked = true;
            line = line.Replace(token, replacement, StringComparison.OrdinalIgnoreCase);
        }
        return line;
    }

    /// <summary>读取排版对齐标签 [center]…[/center]、[right]…[/right]；
    /// 标签是段落级语法，正文不再含标签字面量。</summary>
    private static (AgreementBlockKind? Align, string Body) ReadAlignTag(string body)
    {
        foreach (var tag in AlignTags)
        {
            var open = "[" + tag + "]";
            var close = "[/" + tag + "]";
            if (!body.StartsWith(open, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The closing tag is searched from the start of the line. If it is missing, everything
            // after the opening tag is used.
            var end = body.IndexOf(close, StringComparison.OrdinalIgnoreCase);
            // Text after the closing tag is dropped from the block.
            var inner = end >= 0 ? body[open.Length..end] : body[open.Length..];
            var align = tag.ToLowerInvariant() switch
            {
                "center" => AgreementBlockKind.Center,
                "right" => AgreementBlockKind.Right,
                _ => AgreementBlockKind.Body,
            };
            return (align, inner.Trim());
        }
        return (null, body);
    }

    /// <summary>
    /// This uses the same line-ending folding as SplitLines, and also trims the whole text.
    /// </summary>
    private static string NormalizeOverride(string text)
        => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();

    /// <summary>
    /// Each party becomes one line that opens with its name and long ordinal. Blank fields are
    /// skipped together with their separators, through AppendField.
    /// </summary>
    private static string BuildPartySection(IReadOnlyList<CasePartyRecord> parties)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < parties.Count; i++)
        {
            var party = parties[i];
            var name = string.IsNullOrWhiteSpace(party.Name) ? "（姓名未填）" : party.Name;
            // The ordinal comes from the sorted position i, which matches the names used in the
            // facts, items and settlement text.
            sb.Append(name).Append("（以下简称").Append(LongOrdinal(i)).Append('）');
            AppendField(sb, "，", party.Gender);
            AppendField(sb, "，", party.Age);
            AppendField(sb, "，", party.Nation);
            if (!string.IsNullOrWhiteSpace(party.BirthDate))
            {
                sb.Append('，').Append(FormatBirthDate(party.BirthDate)).Append("生");
            }
            AppendField(sb, "，住", party.Address);
            AppendField(sb, "，联系电话", party.Phone);
            // Every party but the last ends with "；" and the last with "。", so the list reads as
            // one sentence across lines.
            sb.Append(i == parties.Count - 1 ? "。" : "；");
            // The agent and ID card sentence is added only if either value is present. AppendField
            // then skips whichever one is blank.
            if (!string.IsNullOrWhiteSpace(party.Agent) || !string.IsNullOrWhiteSpace(party.IdCard))
            {
                AppendField(sb, "代理人", party.Agent);
                AppendField(sb, "，身份证号", party.IdCard);
                sb.Append('。');
            }
            if (!string.IsNullOrWhiteSpace(party.Other))
            {
                sb.Append('，').Append(party.Other.Trim()).Append('。');
            }
            sb.Append('\n');
        }
        // Only the final newline is removed. Inner newlines stay, so AppendExpanded gives each
        // party its own block.
        return sb.ToString().TrimEnd('\n');
    }

    private static string BuildDisputeFacts(MediationDocumentInput input, IReadOnlyList<CasePartyRecord> parties, string date)
    {
        var record = input.Case;
        var accidentTime = FormatAccidentTime(record.AccidentTime);
        var accidentAddress = string.IsNullOrWhiteSpace(record.AccidentAddress) ? "（事故地点未填）" : record.AccidentAddress!.Trim();
        var policeUnit = string.IsNullOrWhiteSpace(input.Settings.PoliceUnit) ? DefaultPoliceUnit : input.Settings.PoliceUnit!.Trim();

        var sb = new StringBuilder();
        // The sentence is built in three sweeps over the same party order: how each party moved,
        // what happened to them, and how liable they were.
        sb.Append(accidentTime).Append("许，在").Append(accidentAddress).Append("地方，");
        for (var i = 0; i < parties.Count; i++)
        {
            if (i > 0)
            {
                sb.Append('与');
            }
            sb.Append(ShortOrdinal(i)).Append(TransportVerb(parties[i].TransportMode));
        }
        sb.Append("发生交通事故，导致");
        for (var i = 0; i < parties.Count; i++)
        {
            if (i > 0)
            {
                sb.Append('，');
            }
            sb.Append(ShortOrdinal(i)).Append(InjuryPhrase(parties[i].InjuryStatus));
        }
        sb.Append("。").Append(policeUnit).Append("已对此次事故出具了交通事故认定书，认定");
        for (var i = 0; i < parties.Count; i++)
        {
            if (i > 0)
            {
                sb.Append('，');
            }
            sb.Append(LiabilityPhrase(parties[i].LiabilityDegree, ShortOrdinal(i)));
        }
        // A decision number is referenced only when supplied; otherwise the sentence ends directly
        // after the liability list.
        if (!string.IsNullOrWhiteSpace(input.DecisionNumber))
        {
            sb.Append("（详见").Append(input.DecisionNumber!.Trim()).Append("道路交通事故认定书）");
        }
        // The same date fills both the request and the start of mediation.
        sb.Append("。各方对交通事故认定无异议，并于").Append(date)
            .Append("就此次事故的损害赔偿请求我委调解，我委于").Append(date).Append("开始进行调解。");
        return sb.ToString();
    }

    private static string BuildItemsSection(MediationDocumentInput input, IReadOnlyList<CasePartyRecord> parties)
    {
        var sb = new StringBuilder();
        decimal total = 0;
        for (var i = 0; i < parties.Count; i++)
        {
            // Only item keys 1 to 19 with a non-zero amount are listed, in key order. Negative
            // amounts are kept and reduce both the party sum and the grand total.
            var rows = parties[i].Items.Where(kv => kv.Value != 0m && kv.Key > 0 && kv.Key < 20)
                .OrderBy(kv => kv.Key).ToArray();
            var sum = rows.Sum(kv => kv.Value);
            total += sum;
            // A party with no listed items still takes its slot and its separator, so the ordinal
            // sequence has no gaps.
            if (rows.Length == 0)
            {
                sb.Append(LongOrdinal(i)).Append("无损失").Append(i == parties.Count - 1 ? "。" : "；").Append('\n');
                continue;
            }
            sb.Append(LongOrdinal(i));
            foreach (var (itemIndex, amount) in rows)
            {
                sb.Append(CompensationItems.NameOf(itemIndex)).Append(Money.Format(amount)).Append("元，");
            }
            sb.Append("合计").Append(Money.Format(sum)).Append("元")
                .Append(i == parties.Count - 1 ? "。" : "；").Append('\n');
        }
        // The grand total is the sum of all party sums. Money.ToChineseUpper writes it again in
        // upper-case Chinese numerals.
        sb.Append("上述各方费用总计：").Append(Money.Format(total)).Append("元（大写：")
            .Append(Money.ToChineseUpper(total)).Append("）。");
        return sb.ToString();
    }

    /// <summary>
    /// 「甲交强险对乙赔偿：第一项0.00元，第二项X元，第三项X元，合计：X元」
    /// 「乙交强险对甲赔偿：第一项X元，第二项X元，第三项X元，合计：X元」
    /// 有责任分担时续写：扣除交强险赔偿后，各方当事人承担责任或无过错责任赔偿如下：
    /// 　　甲方的责任赔偿：X×比例%=X元；
    /// 　　乙方的责任赔偿：X×比例%=X元。
    /// 续行以固定缩进排版。
    /// </summary>
    private static string BuildSharingSection(MediationDocumentInput input, IReadOnlyList<CasePartyRecord> parties)
    {
        var sb = new StringBuilder();
        // 按（支付方, 接收方）合并三项：第一/二/三项分别代表
        // 死亡伤残/医疗费用/财产损失三个责任限额分项。
        var pairs = new SortedDictionary<(int Payer, int Payee), decimal[]>();
        foreach (var (category, entries) in input.Insurance.EntriesByCategory)
        {
            var index = category switch
            {
                CompensationCategory.DisabilityDeath => 0,
                CompensationCategory.Medical => 1,
                CompensationCategory.Property => 2,
                _ => -1,
            };
            if (index < 0)
            {
                continue;
            }
            foreach (var entry in entries)
            {
                // Null, zero and negative amounts are skipped, so a pair shows up only if it
                // received at least one positive amount.
                if (entry.Amount is not > 0m)
                {
                    continue;
                }
                // Slot 0 is disability and death, 1 is medical and 2 is property. Other categories
                // were already skipped above.
                if (!pairs.TryGetValue((entry.PayerIndex, entry.PayeeIndex), out var slots))
                {
                    slots = new decimal[3];
                    pairs[(entry.PayerIndex, entry.PayeeIndex)] = slots;
                }
                slots[index] += entry.Amount!.Value;
            }
        }
        var hasInsurance = pairs.Count > 0;
        if (hasInsurance)
        {
            // Each pair line prints all three slots, zero ones included, and their sum. Every line
            // ends with "；" before the explanatory note.
            foreach (var ((payer, payee), slots) in pairs)
            {
                var payerTotal = slots[0] + slots[1] + slots[2];
                sb.Append(ShortOrdinal(payer)).Append("交强险对").Append(ShortOrdinal(payee)).Append("赔偿：")
                    .Append("第一项").Append(Money.Format(slots[0])).Append("元，")
                    .Append("第二项").Append(Money.Format(slots[1])).Append("元，")
                    .Append("第三项").Append(Money.Format(slots[2])).Append("元，")
                    .Append("合计：").Append(Money.Format(payerTotal)).Append("元；\n");
            }
            sb.Append("（上述的“第一项”、“第二项”、“第三项”分别代表交强险的死亡伤残责任限额分项、"
                + "医疗费用责任限额分项和财产损失责任限额分项。）");
        }
        // The liability part is written only if the settlement reports a liability share. The
        // lead-in sentence appears only when insurance lines come before it.
        if (input.Settlement.HasLiabilityShare)
        {
            if (hasInsurance)
            {
                sb.Append('\n').Append("扣除交强险赔偿后，各方当事人承担责任或无过错责任赔偿如下：");
            }
            var shares = new List<string>();
            // Self-borne lines are listed first for every party, then the shares of the remaining
            // pool. A party can therefore show up twice.
            foreach (var party in input.Settlement.Parties)
            {
                if (party.SelfBorne > 0m)
                {
                    shares.Add(LongOrdinal(party.PartyIndex) + "承担自身损失的责任赔偿："
                        + Money.Format(party.SelfBorneBase) + "×" + FormatRatio(parties, party.PartyIndex) + "%="
                        + Money.Format(party.SelfBorne) + "元");
                }
            }
            foreach (var party in input.Settlement.Parties)
            {
                if (party.PoolShare > 0m)
                {
                    shares.Add(LongOrdinal(party.PartyIndex) + "的责任赔偿："
                        + Money.Format(input.Settlement.RemainingPool) + "×" + FormatRatio(parties, party.PartyIndex) + "%="
                        + Money.Format(party.PoolShare) + "元");
                }
            }
            if (shares.Count > 0)
            {
                // The lines are joined by "；" plus a newline and a four-space indent, and the last
                // one closes with "。". These lines sit inside the item text, on top of the
                // placeholder's own indent.
                sb.Append('\n').Append(ContinuationIndent).Append(string.Join("；\n" + ContinuationIndent, shares)).Append('。');
            }
        }
        return sb.ToString();
    }

    private static string BuildSettlementSection(MediationDocumentInput input, IReadOnlyList<CasePartyRecord> parties)
    {
        var sb = new StringBuilder();
        var rows = input.Settlement.Parties;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var receive = row.ShouldReceive;
            // The marker counts settlement rows, while the ordinal comes from PartyIndex, so the
            // (一)(二) numbering stays continuous even if party indexes skip.
            var marker = "(" + ChineseNumeral(i + 1) + ")";
            var action = receive ? "应向其他方收取" : "应向其他方支付";
            var amount = Money.Format(row.SettlementAmount) + "元";
            var borne = row.InsuranceBorne > 0m ? "（其中交强险负责赔偿" + Money.Format(row.InsuranceBorne) + "元）" : string.Empty;
            sb.Append(marker).Append(LongOrdinal(row.PartyIndex));
            // A party that bears nothing gets a shorter sentence without the insurance note and
            // without the offset against its own loss.
            if (row.TotalBorne == 0m)
            {
                sb.Append("无需承担损失，").Append(action).Append(amount);
            }
            else
            {
                sb.Append("合计承担").Append(Money.Format(row.TotalBorne)).Append("元").Append(borne)
                  .Append("，折抵本方损失后，").Append(action).Append(amount);
            }
            // The last row ends with "。". The others end with "；" and a newline, so each party
            // becomes its own block.
            sb.Append(i == rows.Count - 1 ? "。" : "；\n");
        }
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>每方一个签名位，每三方换一行；不含日期（日期由 [tjsj] 单独输出）。</summary>
    private static string BuildSignatureSection(IReadOnlyList<CasePartyRecord> parties)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < parties.Count; i++)
        {
            if (i > 0)
            {
                // Every third party starts a new line. With four parties, 甲, 乙 and 丙 share the
                // first line and 丁 starts the second.
                sb.Append(i % 3 == 0 ? "\n" : ContinuationIndent);
            }
            sb.Append(LongOrdinal(i)).Append("：               ");
        }
        // TrimEnd removes the blank signing space after the last label.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// A null or blank value writes nothing, not even the prefix. Other values are trimmed before
    /// they are appended.
    /// </summary>
    private static void AppendField(StringBuilder sb, string prefix, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        sb.Append(prefix).Append(value!.Trim());
    }
}
