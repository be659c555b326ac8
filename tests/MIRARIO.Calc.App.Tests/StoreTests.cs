using MIRARIO.Calc.App.Features.Documents;
using Xunit;

namespace MIRARIO.Calc.App.Tests;

public class StoreTests
{
    [Fact]
    public void Saved_result_and_results_template_save_and_load()
    {
        Assert.Null(SavedResultStore.Load("20240101000001"));
        SavedResultStore.Save("20240101000001", "# 结果\n甲方 100.00");
        var saved = SavedResultStore.Load("20240101000001");
        Assert.NotNull(saved);
        Assert.Equal("# 结果\n甲方 100.00", saved!.Markdown);
        Assert.True(File.Exists(SavedResultStore.PathOf("20240101000001")));

        ResultsTemplateStore.Save("## 自定\n[jbxx]");
        Assert.Equal("## 自定\n[jbxx]", ResultsTemplateStore.Load());
    }

    [Fact]
    public void Document_stores_create_defaults_then_keep_what_is_saved()
    {
        const string id = "20240101000002";
        var record = RecordStore.Ensure(id, DateTime.Now);
        Assert.False(string.IsNullOrWhiteSpace(record.Time));
        record.Place = "调解室";
        RecordStore.Save(id, record);
        Assert.Equal("调解室", RecordStore.Ensure(id, DateTime.Now).Place);

        var notice = RightsNoticeStore.Ensure(id, DateTime.Now);
        Assert.Null(notice.ContentText);
        notice.Unit = "某某人民调解委员会";
        RightsNoticeStore.Save(id, notice);
        Assert.Equal("某某人民调解委员会", RightsNoticeStore.TryLoad(id)!.Unit);

        var receipt = ReceiptStore.Ensure(id, DateTime.Now);
        Assert.Equal("accept", receipt.Conclusion);
        receipt.Handler = "王调解员";
        ReceiptStore.Save(id, receipt);
        Assert.Equal("王调解员", ReceiptStore.TryLoad(id)!.Handler);

        var application = ApplicationStore.Ensure(id, DateTime.Now);
        application.Request1 = "请求赔偿医疗费";
        ApplicationStore.Save(id, application);
        Assert.Equal("请求赔偿医疗费", ApplicationStore.TryLoad(id)!.Request1);

        var voucher = VoucherStore.Ensure(id, new DateTime(2024, 5, 6));
        Assert.Equal("2024-05-06", voucher.Entries[0].PayDate);
        voucher.Entries[0].Amount = "1200";
        VoucherStore.Save(id, voucher);
        Assert.Equal("1200", VoucherStore.TryLoad(id)!.Entries[0].Amount);
    }
}
