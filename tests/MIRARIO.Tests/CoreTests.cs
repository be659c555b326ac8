/*
 * Checks the core pipeline on one two-party case built by TwoPartyCase. ZgEngineCalc turns the
 * case into a settlement, an insurance result and number texts. CaseRepository and
 * WorkLogRepository store the case and its log in a temporary SQLite file. The document renderers
 * and their HTML converters turn the record and the outcome into an agreement, receipt,
 * application, record, rights notice and payment voucher. Amount formulas typed as text are
 * checked through AmountExpression.
 */
using System.Globalization;
using MIRARIO.Calc.Core;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Engine;
using MIRARIO.Calc.Core.Formula;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;
using MIRARIO.Calc.Data;

namespace MIRARIO.Tests;

/// <summary>001 + 002 + 003 + 005: a case calculated, stored and turned into documents.</summary>
public class CoreTests
{
    // 甲 drives a motor vehicle (full liability, car damage); 乙 walks (no liability, injured).
    private static CaseRecord TwoPartyCase(TrafficInsuranceStandard standard = TrafficInsuranceStandard.Current) => new(
        "case-1", "2026-05-01 10:00", "110105", standard,
        [
            new CasePartyRecord(1, "张三", 1, 1, 100m, 4, new Dictionary<int, decimal> { [16] = 8000m }),
            new CasePartyRecord(2, "李四", 3, 5, 0m, 1, new Dictionary<int, decimal> { [1] = 20000m, [5] = 8000m },
                Gender: "男", IdCard: "110105199001011234", Phone: "13800000000",
                Formulas: new Dictionary<int, string> { [5] = "200*40" }),
        ],
        "某路口", "机动车与行人相撞");

    [Fact]
    public void TwoPartyCaseIsSettledByTheLocalEngine()
    {
        var record = TwoPartyCase();
        Assert.True(ZgEngineCalc.IsComputable(record));
        // A record cut down to one party with liability degree 6 must be refused before
        // calculation.
        Assert.False(ZgEngineCalc.IsComputable(record with { Parties = [record.Parties[0] with { LiabilityDegree = 6 }] }));
        var outcome = ZgEngineCalc.Calculate(record);

        var s = outcome.Settlement;
        // Total loss is 8000 (item 16, first party) + 20000 + 8000 (items 1 and 5, second party) =
        // 36000. With 26000 paid by insurance, the pool left to split is 36000 − 26000 = 10000,
        // and the parties' nets must cancel to zero.
        Assert.Equal(36000m, s.TotalLoss);
        Assert.Equal(26000m, s.TotalInsurance);
        Assert.Equal(10000m, s.RemainingPool);
        Assert.Equal(0m, s.Parties.Sum(p => p.Net));
        Assert.False(s.Parties[0].ShouldReceive);
        // The fully liable first party pays 28000 and carries the whole 10000 pool share, while
        // the party with no liability receives.
        Assert.Equal(28000m, s.Parties[0].SettlementAmount);
        Assert.Equal(10000m, s.Parties[0].PoolShare);
        Assert.True(s.Parties[1].ShouldReceive);
        Assert.Equal(26000m, outcome.Insurance.TotalPayable);
        Assert.Equal("叁万陆仟元整", outcome.Numbers.PczjCn);
        // the saved formula travels with the item into the engine text
        Assert.Contains(outcome.Numbers.PcxmText!, line => line.Contains("误工费200×40=8000.00元"));
    }

    [Fact]
    public void LegacyStandardUsesTheOldLimits()
    {
        // Same case under both standards: the legacy limits must give less insurance, and the
        // settlement must still balance to zero.
        var current = ZgEngineCalc.Calculate(TwoPartyCase());
        var legacy = ZgEngineCalc.Calculate(TwoPartyCase(TrafficInsuranceStandard.Legacy));
        Assert.True(legacy.Settlement.TotalInsurance < current.Settlement.TotalInsurance);
        Assert.Equal(0m, legacy.Settlement.Parties.Sum(p => p.Net));
    }

    [Fact]
    public void PartyLossSplitsItemsIntoInsuranceCategories()
    {
        // Items 1 and 15 are medical (100 + 1 = 101), item 5 is disability and death (20), item 16
        // is property (300) and item 19 is excluded (4000), giving 4421 in all.
        var loss = new CasePartyRecord(1, "甲", 1, 1, 100m, 1,
            new Dictionary<int, decimal> { [1] = 100m, [15] = 1m, [5] = 20m, [16] = 300m, [19] = 4000m }).ToPartyLoss();
        Assert.Equal(4421m, loss.TotalLoss);
        Assert.Equal(101m, loss.LossOf(CompensationCategory.Medical));
        Assert.Equal(20m, loss.LossOf(CompensationCategory.DisabilityDeath));
        Assert.Equal(300m, loss.LossOf(CompensationCategory.Property));
        Assert.Equal(4000m, loss.LossOf(CompensationCategory.Excluded));
        Assert.Equal("交强险项目外费用", CompensationItems.NameOf(19));
    }

    [Fact]
    public void CaseIsSavedListedLoadedAndDeletedWithItsWorkLog()
    {
        // Each run uses its own database file in the temp folder, named by a fresh Guid, so runs
        // never share stored rows.
        var path = Path.Combine(Path.GetTempPath(), $"mirario-{Guid.NewGuid():N}.db");
        try
        {
            var repository = new CaseRepository(path);
            var workLog = new WorkLogRepository(path);
            repository.Save(TwoPartyCase());

            var head = Assert.Single(repository.ListCaseHeads());
            Assert.Equal(["张三", "李四"], head.PartyNames);
            var loaded = repository.Load("case-1")!;
            Assert.Equal(20000m, loaded.Parties[1].Items[1]);
            Assert.Equal("200*40", loaded.Parties[1].FormulaOf(5));
            Assert.Equal("", loaded.Parties[0].FormulaOf(16));

            workLog.Record("case-1", WorkLogKind.Calculation);
            workLog.Record("case-1", WorkLogKind.DocumentDrawn, DocumentCategory.PeopleMediation, "agreement", "协议书");
            var stats = workLog.Query(DateTime.Today, DateTime.Today.AddDays(1));
            // One calculation and one drawn document for one case make every count 1, and the
            // total amount equals the case's 36000 loss. The range from today to tomorrow covers
            // the entries just written.
            Assert.Equal((1, 1, 1, 1, 36000m),
                (stats.CalculationCount, stats.DocumentCount, stats.MediationCount, stats.CaseCount, stats.TotalAmount));
            Assert.True(workLog.LoadCaseFlags()["case-1"].HasPeopleMediation);

            Assert.True(repository.Delete("case-1"));
            Assert.Null(repository.Load("case-1"));
            // The case delete leaves its two log rows in place; DeleteForCase removes both and
            // returns 2.
            Assert.Equal(2, workLog.DeleteForCase("case-1"));
        }
        finally
        {
            // Pooled SQLite connections can keep the file open, so the pools are cleared before
            // the file is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(path);
        }
    }

    [Fact]
    public void WorkLogTimesAreWrittenTheSameInAnyCulture()
    {
        var path = Path.Combine(Path.GetTempPath(), $"mirario-{Guid.NewGuid():N}.db");
        // The culture is saved here and restored in finally, so the changed culture never reaches
        // later tests on this thread.
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("th-TH"); // Buddhist calendar: 2026 is 2569
            var workLog = new WorkLogRepository(path);
            // The time written and the time read back must match, and a one-day query must find
            // the entry, whatever calendar the culture uses.
            workLog.Record("case-1", WorkLogKind.Calculation, occurredAt: new DateTime(2026, 5, 1, 10, 0, 0));
            Assert.Equal(new DateTime(2026, 5, 1, 10, 0, 0), workLog.LoadLastActivity()["case-1"]);
            Assert.Equal(1, workLog.Query(new DateTime(2026, 5, 1), new DateTime(2026, 5, 2)).CalculationCount);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(path);
        }
    }

    [Fact]
    public void DocumentsAreRenderedFromACase()
    {
        var record = TwoPartyCase();
        var outcome = ZgEngineCalc.Calculate(record);

        // The agreement is rendered from the record together with the calculated insurance,
        // settlement and number texts, which give the 36000 total and its upper-case form.
        var agreement = PeopleMediationAgreement.Render(new MediationDocumentInput(
            record, outcome.Insurance, outcome.Settlement, new MediationSettings(), AgreementNumber: "调字第1号",
            Numbers: outcome.Numbers));
        Assert.Contains("上述各方费用总计：36000.00元（大写：叁万陆仟元整）", agreement.PlainText);
        Assert.Contains("乙方无需承担损失，应向其他方收取28000.00元", agreement.PlainText);
        Assert.Contains("人民调解协议书", PeopleMediationHtml.ToPrintableHtml(agreement));
        // A supplement follows the performance paragraph, so section three stays whole.
        var supplemented = PeopleMediationAgreement.Render(new MediationDocumentInput(
            record, outcome.Insurance, outcome.Settlement, new MediationSettings(), SupplementText: "另：七日内付清。")).PlainText;
        Assert.True(supplemented.IndexOf("另：七日内付清。") > supplemented.IndexOf("并制作赔偿凭证"), supplemented);

        // Receipt, application, record and rights notice each take the record plus one field of
        // their own. Their HTML forms must carry a party name, the place or the unit.
        var receipt = PeopleMediationReceipt.Render(new ReceiptInput(record, Number: "受字1号"));
        Assert.Contains("李四", receipt.PlainText);
        Assert.Contains("李四", PeopleMediationReceiptHtml.ToPrintableHtml(receipt));

        var application = PeopleMediationApplication.Render(new ApplicationInput(record, ApplicantSeq: 2));
        Assert.Equal("李四", Assert.Single(application.Applicants).Name);
        Assert.Contains("张三", PeopleMediationApplicationHtml.ToPrintableHtml(application));

        var minutes = PeopleMediationRecord.Render(new RecordInput(record, Place: "调解室"));
        Assert.Equal(2, minutes.Parties.Count);
        Assert.Contains("医疗费20000.00元", minutes.Body);
        Assert.Contains("调解室", PeopleMediationRecordHtml.ToPrintableHtml(minutes));

        var notice = PeopleMediationRightsNotice.Render(new RightsNoticeInput(record, Unit: "某调委会"));
        Assert.Contains("某调委会", PeopleMediationRightsNoticeHtml.ToPrintableHtml(notice));

        // The settlement has exactly one payer and one payee. The amount suggested between them is
        // the 28000 the first party pays, which the voucher must write out in upper-case form.
        var payer = Assert.Single(PaymentVoucher.CandidatePayers(outcome.Settlement)).PartyName;
        var payee = Assert.Single(PaymentVoucher.CandidatePayees(outcome.Settlement)).PartyName;
        var amount = PaymentVoucher.SuggestAmount(payer, payee, outcome.Settlement);
        var voucher = PaymentVoucher.Render(new PaymentVoucherEntry("1-1", "2026-05-02", payer, payee,
            amount!.Value.ToString(CultureInfo.InvariantCulture)));
        Assert.Equal(("张三", "李四", "贰万捌仟元整"), (voucher.Payer, voucher.Payee, voucher.AmountUpper));
        Assert.Contains("贰万捌仟元整", PaymentVoucherHtml.ToPrintableHtml(voucher));
    }

    [Theory]
    [InlineData("1200*3+50", true, "3650")]
    [InlineData("100/3", true, "33.33")]
    [InlineData("1200*", false, "0")]
    public void TypedFormulaIsEvaluated(string formula, bool ok, string expected)
    {
        // "1200*" is unfinished, so TryEvaluate returns false, leaves amount at 0 and sets an
        // error. "100/3" comes out as 33.33, to two decimal places.
        Assert.Equal(ok, AmountExpression.TryEvaluate(formula, out var amount, out var error));
        Assert.Equal(decimal.Parse(expected, CultureInfo.InvariantCulture), amount);
        Assert.Equal(ok, error is null);
    }
}
