/*
 * Turns the raw strings a user typed for a compensation payment voucher into a printable voucher.
 * Render trims the number, payer and payee, normalises the date and amount, and builds an
 * immutable PaymentVoucherDocument. That document yields a plain-text form here and an HTML page
 * in PaymentVoucherHtml. ComposeNumber and IsAutoNumber work as a pair: a caller can keep
 * regenerating a default number until the user edits it. The remaining helpers read a settlement
 * result to offer payer and payee choices and a suggested amount, and filter keystrokes in the
 * amount box.
 */
using System.Globalization;
using System.Text;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 一条赔偿款交付凭证的界面取值（元；字符串里保留用户原本的写法）。
/// </summary>
public sealed record PaymentVoucherEntry(string? Number = null, string? PayDate = null,
    string? Payer = null, string? Payee = null, string? Amount = null);

/// <summary>
/// 一页打印出来的赔偿款交付凭证：标题、编号、支付时间、交款单位/姓名、
/// 金额行、收款人、交款人和调解部门盖章。
/// </summary>
public sealed class PaymentVoucherDocument
{
    /// <summary>交款格的单位/姓名分界。5 字及以下按姓名处理。</summary>
    public const int PayerNameMaxLength = 5;

    /// <summary>
    /// Every null argument becomes an empty string, so each property and the PlainText output below
    /// never need null checks.
    /// </summary>
    public PaymentVoucherDocument(string title, string number, string numberLine,
        string payDate, string payer, string payee, string amountText, string amountUpper,
        string amountLine)
    {
        Title = title ?? string.Empty;
        Number = number ?? string.Empty;
        NumberLine = numberLine ?? string.Empty;
        PayDate = payDate ?? string.Empty;
        Payer = payer ?? string.Empty;
        Payee = payee ?? string.Empty;
        AmountText = amountText ?? string.Empty;
        AmountUpper = amountUpper ?? string.Empty;
        AmountLine = amountLine ?? string.Empty;
    }

    public string Title        { get; }
    public string Number       { get; }
    public string NumberLine   { get; }
    public string PayDate      { get; }
    /// <summary>
    /// Payer keeps the full text, and PayerUnit and PayerName split it by length. A two-character
    /// name fills only PayerName, while a six-character unit name fills only PayerUnit, so at most
    /// one of the two is non-empty.
    /// </summary>
    public string Payer        { get; }

    /// <summary>交款单位（名字长于 <see cref="PayerNameMaxLength"/> 才有，否则为空）。</summary>
    public string PayerUnit => Payer.Length > PayerNameMaxLength ? Payer : string.Empty;

    /// <summary>姓名（不超过 <see cref="PayerNameMaxLength"/> 就是姓名；更长的进了单位一栏）。</summary>
    public string PayerName => Payer.Length <= PayerNameMaxLength ? Payer : string.Empty;

    public string Payee        { get; }
    public string AmountText   { get; }
    public string AmountUpper  { get; }
    public string AmountLine   { get; }

    /// <summary>凭证的纯文本版。</summary>
    public string PlainText
    {
        get
        {
            var text = new StringBuilder();
            text.AppendLine(Title);
            text.AppendLine(NumberLine);
            text.AppendLine();
            text.Append("支付时间：").AppendLine(PayDate);
            text.Append("交款单位：").AppendLine(PayerUnit);
            text.Append("姓名：").AppendLine(PayerName);
            text.AppendLine();
            text.AppendLine("交款经济赔偿费");
            // AmountLine starts with two ideographic spaces for print indentation, and TrimStart
            // also removes U+3000 because it is Unicode whitespace.
            text.AppendLine(AmountLine.TrimStart());
            text.AppendLine();
            text.Append("收款人：").AppendLine(Payee);
            // The payer line prints the full Payer string, whichever of the unit or name fields it
            // landed in.
            text.Append("交款人：").AppendLine(Payer);
            text.AppendLine("调解部门盖章：");
            // TrimEnd drops the newline left by the last AppendLine.
            return text.ToString().TrimEnd();
        }
    }
}

public static class PaymentVoucher
{
    /// <summary>印在顶上的标题。</summary>
    public const string DefaultTitle = "交通事故经济赔偿凭证";

    /// <summary>凭证条数的上限。</summary>
    public const int MaxEntries = 10;

    /// <summary>下拉框里的占位选项。</summary>
    public const string PlaceholderOption = "---请选择---";

    /// <summary>
    /// 把一条凭证排成可印的凭证：编号为空时印「第　　号」，金额解析不了时金额栏留空。
    /// </summary>
    public static PaymentVoucherDocument Render(PaymentVoucherEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var number = (entry.Number ?? string.Empty).Trim();
        var amount = ParseAmount(entry.Amount);
        var hasNumber = number.Length > 0;

        return new PaymentVoucherDocument(
            title: DefaultTitle,
            number: number,
            numberLine: hasNumber ? $"第{number}号" : "第\u3000\u3000号",
            payDate: FormatPayDate(entry.PayDate),
            payer: (entry.Payer ?? string.Empty).Trim(),
            payee: (entry.Payee ?? string.Empty).Trim(),
            amountText: amount is null ? string.Empty : Money.Format(amount.Value),
            amountUpper: amount is null ? string.Empty : Money.ToChineseUpper(amount.Value),
            amountLine: BuildAmountLine(amount));
    }

    /// <summary>
    /// 按起诉号拼的默认编号：起诉号（为空时是 0）+「-」+ 序号（从 1 起）。
    /// </summary>
    public static string DefaultNumber(string caseId, int index) =>
        (string.IsNullOrWhiteSpace(caseId) ? "0" : caseId.Trim())
        + "-" + (index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// 自动拼出的默认编号：基准号（调解书编号去掉「第」「号」，为空时用起诉号，再空时是 0）
    /// +「-」+ 序号（从 1 起）。
    /// </summary>
    public static string ComposeNumber(string mediationNumber, string caseId, int index)
    {
        // The mediation number is tried first, then the case id, then "0". For example, "第A12号"
        // with index 0 gives "A12-1", and an empty mediation number plus an empty case id gives
        // "0-1".
        var basis = NumberBasis(mediationNumber);
        if (basis.Length == 0) basis = NumberBasis(caseId);
        if (basis.Length == 0) basis = "0";
        return basis + "-" + (index + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 编号还是空的，或者还停在程序自动拼出的那条（前缀是调解书编号、起诉号或 0，后面是纯数字序号）。
    /// 用户手改过的编号返回 false。
    /// </summary>
    public static bool IsAutoNumber(string? number, string? mediationNumber, string? caseId)
    {
        var text = (number ?? string.Empty).Trim();
        // An empty number counts as automatic, so the caller may fill it in.
        if (text.Length == 0) return true;

        // The last dash is used because a basis can contain dashes itself. For example, "A-12-3"
        // splits into prefix "A-12" and serial "3".
        var dash = text.LastIndexOf('-');
        // A leading dash (empty prefix) or a trailing dash (empty serial) can never come from
        // ComposeNumber.
        if (dash <= 0 || dash == text.Length - 1) return false;

        var prefix = text[..dash];
        var serial = text[(dash + 1)..];
        for (var i = 0; i < serial.Length; i++)
        {
            // Only ASCII digits pass, so a serial with full-width digits or letters marks the
            // number as user-edited.
            if (serial[i] is < '0' or > '9') return false;
        }

        // Any of the three prefixes is accepted. A number composed from the case id therefore
        // still counts as automatic after a mediation number is later filled in.
        return string.Equals(prefix, NumberBasis(mediationNumber), StringComparison.Ordinal)
            || string.Equals(prefix, NumberBasis(caseId), StringComparison.Ordinal)
            || string.Equals(prefix, "0", StringComparison.Ordinal);
    }

    /// <summary>编号去掉「第……号」留下的部分（空时为空串）。</summary>
    public static string NumberBasis(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0) return string.Empty;
        // Only one leading 「第」 and one trailing 「号」 are removed, and the result is trimmed again.
        // For example, " 第 A12 号 " becomes "A12".
        if (text.StartsWith('第')) text = text[1..];
        if (text.EndsWith('号')) text = text[..^1];
        return text.Trim();
    }

    /// <summary>支付时间：能解析成日期（含「yyyyMMdd」）时规范化成「yyyy-MM-dd」；解析不了时退回今天。</summary>
    public static string FormatPayDate(string? value)
    {
        // TryParseDate tries invariant culture, then current culture, then exact yyyyMMdd, so a
        // bare eight-digit string is caught only by the last attempt. Any time part is dropped by
        // the output format.
        if (!string.IsNullOrWhiteSpace(value) && TryParseDate(value.Trim(), out var date))
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // A blank or unreadable date falls back to today, so a rendered voucher always carries a
        // date.
        return DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>金额：能解析成数就是数（保留到分），否则为 null。</summary>
    public static decimal? ParseAmount(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var text = value.Trim();
        // NumberStyles.Number accepts a sign, thousands separators and a decimal point. Invariant
        // culture is tried first, so "1,234.50" parses as 1234.50, and the current culture is a
        // fallback for locale-specific separators.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
        {
            return Money.Round(parsed);
        }

        return null;
    }

    /// <summary>
    /// 金额行「人民币（大写）(¥小写)」；没有金额时留出空白书写位，末尾印 ¥。
    /// </summary>
    public static string BuildAmountLine(decimal? amount) => amount is { } value
        ? $"{new string('\u3000', 2)}人民币{Money.ToChineseUpper(value)}(¥{Money.Format(value)})"
        : $"{new string('\u3000', 2)}人民币{new string('\u3000', 16)}¥";

    /// <summary>交款人的下拉来源：应付款且金额为正的当事人。</summary>
    public static IReadOnlyList<PartySettlement> CandidatePayers(CaseSettlementResult? settlement) =>
        Candidates(settlement, receivable: false);

    /// <summary>同上，收款人一侧。</summary>
    public static IReadOnlyList<PartySettlement> CandidatePayees(CaseSettlementResult? settlement) =>
        Candidates(settlement, receivable: true);

    /// <summary>收付双方都选定时，本笔应付 = 两方金额里小的那个。</summary>
    public static decimal? SuggestAmount(string? payer, string? payee, CaseSettlementResult? settlement)
    {
        // A missing settlement or an unselected side yields no suggestion, so the caller keeps
        // whatever amount is already there.
        if (settlement is null) return null;
        if (string.IsNullOrWhiteSpace(payer) || string.IsNullOrWhiteSpace(payee)) return null;

        // Names must match a candidate exactly (ordinal), so the placeholder option or a party not
        // in the filtered list gives null.
        var pay = FindParty(CandidatePayers(settlement), payer);
        var receive = FindParty(CandidatePayees(settlement), payee);
        if (pay is null || receive is null) return null;

        // For example, a payer owing 3000 and a payee owed 2000 give a suggestion of 2000.
        return Math.Min(pay.SettlementAmount, receive.SettlementAmount);
    }

    /// <summary>只有一个收款方时，默认金额是该方的应收金额。</summary>
    public static decimal? DefaultAmount(CaseSettlementResult? settlement)
    {
        var payees = CandidatePayees(settlement);
        // With no payee, or with two or more, there is no single obvious amount, so null is
        // returned.
        return payees.Count == 1 ? payees[0].SettlementAmount : null;
    }

    /// <summary>
    /// 金额框可接受的按键：数字，以及当前文字里还没有小数点时的「.」。
    /// </summary>
    public static bool IsAmountKeystroke(char c, string currentText)
    {
        // Only ASCII digits pass. Control characters such as backspace, and a minus sign, return
        // false.
        if (c >= '0' && c <= '9') return true;
        if (c != '.') return false;

        // A dot is refused as soon as the current text already contains one, which keeps at most
        // one decimal point.
        return (currentText ?? string.Empty).IndexOf('.') < 0;
    }

    private static IReadOnlyList<PartySettlement> Candidates(CaseSettlementResult? settlement, bool receivable)
    {
        // A missing settlement gives an empty list, so the dropdowns simply show no parties.
        if (settlement is null) return [];

        var list = new List<PartySettlement>(settlement.Parties.Count);
        foreach (var party in settlement.Parties)
        {
            // Parties with zero or negative amounts are skipped before the direction test, so they
            // appear in neither list.
            if (party.SettlementAmount <= 0m) continue;
            // ShouldReceive true sends a party to the payee list, and false sends it to the payer
            // list.
            if (party.ShouldReceive == receivable) list.Add(party);
        }

        return list;
    }

    private static PartySettlement? FindParty(IReadOnlyList<PartySettlement> parties, string name)
    {
        foreach (var party in parties)
        {
            // If two parties share a name, the first one in settlement order is returned.
            if (string.Equals(party.PartyName, name, StringComparison.Ordinal)) return party;
        }

        return null;
    }

    private static bool TryParseDate(string text, out DateTime value) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
        || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
        || DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
}
