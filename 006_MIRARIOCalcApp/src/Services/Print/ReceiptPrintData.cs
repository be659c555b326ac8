/*
 * Converts a mediation receipt document into a flat print object. The scalar fields are copied
 * directly, and each paper row of the document becomes one party row. A joined line of party names
 * is also built for templates that print all names in one place. The property defaults only matter
 * when an instance is created without From.
 */
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 受理登记表（第 5 号）打印数据：打印层自己的纯数据对象。
/// 摊平表头/事实/意见/签名字段，并按人摊平当事人行。
/// </summary>
public sealed class ReceiptPrintData
{
    public static ReceiptPrintData From(PeopleMediationReceiptDocument document, string caseNo)
    {
        ArgumentNullException.ThrowIfNull(document);

        // RefuseLine and FailedLine take the document's text variants, and both are nullable here,
        // so templates must allow them to be missing.
        var data = new ReceiptPrintData
        {
            Title = document.Title,
            CaseNo = caseNo,
            Number = document.Number,
            AcceptDate = document.AcceptDate,
            Facts = document.Facts,
            Unit = document.Unit,
            Opinion = document.Opinion,
            Handler = document.Handler,
            RefuseLine = document.RefuseLineText,
            FailedLine = document.FailedLineText,
        };

        // Rows keep the document's order, with one print row per paper row, including rows whose
        // fields are blank.
        foreach (var row in document.PaperRows)
        {
            data.Parties.Add(new ReceiptPartyPrintRow
            {
                Name = row.Name,
                Gender = row.Gender,
                Birth = row.Birth,
                Address = row.Address,
                Phone = row.Phone,
            });
        }

        // Blank names are left out of the joined line but kept in Parties. For example, names "A",
        // "" and "B" give "A、B" while Parties still holds three rows.
        data.PartyNames = string.Join("、", data.Parties.Select(p => p.Name).Where(n => !string.IsNullOrWhiteSpace(n)));
        return data;
    }

    // 标题
    public string Title { get; set; } = "人民调解受理登记表";

    // 案件标识
    public string CaseNo { get; set; } = string.Empty;

    // “第  X  号”整段文本
    public string Number { get; set; } = string.Empty;

    // “    年   月   日”整段文本
    public string AcceptDate { get; set; } = string.Empty;

    // 纠纷事实
    public string Facts { get; set; } = string.Empty;

    // 人民调解委员会名称
    public string Unit { get; set; } = string.Empty;

    // 调解意见
    public string Opinion { get; set; } = string.Empty;

    // 指定调解员姓名
    public string Handler { get; set; } = string.Empty;

    // 拒绝调解的，理由行
    public string? RefuseLine { get; set; } = string.Empty;

    // 调解不成的，理由行
    public string? FailedLine { get; set; } = string.Empty;

    // 本表所有当事人的姓名，以顿号分隔
    public string PartyNames { get; set; } = string.Empty;

    // 本表当事人/代理人的细表，按人横填
    public List<ReceiptPartyPrintRow> Parties { get; set; } = [];
}

/// <summary>受理登记表里的一行：一个当事人或代理人。</summary>
public sealed class ReceiptPartyPrintRow
{
    // 姓名
    public string Name { get; set; } = string.Empty;

    // 性别
    public string Gender { get; set; } = string.Empty;

    // 出生日期
    public string Birth { get; set; } = string.Empty;

    // 住址
    public string Address { get; set; } = string.Empty;

    // 联系电话
    public string Phone { get; set; } = string.Empty;
}
