/*
 * Tests the rendering library directly. Each bundled template is resolved from the templates
 * folder next to the test binaries, laid out with sample JSON, and rendered to PDF and to a PNG
 * page. Hand-built layouts cover table page breaks with repeated headers and page numbers, empty
 * row sources, OmitIfEmpty, and LayoutException on invalid blocks. TemplateStore is checked for
 * choosing a region variant by code prefix and for listing region styles, and ContentHash for
 * changing with data and region code.
 */
using System.Text.Json;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.Tests;

public class RenderingTests
{
    /// <summary>
    /// Resolved against AppContext.BaseDirectory, so the templates folder has to be present in the
    /// test output.
    /// </summary>
    private static readonly string Templates = Path.Combine(AppContext.BaseDirectory, "templates");

    // Sample data shaped like 006 Services/Print/*PrintData.cs; "张三丰" is the marker each page set must show.
    [Theory]
    [InlineData("zh-calculation-statement", """{"title":"交通事故损害赔偿清单","caseNo":"A-1","calcDate":"2026-01-02","accidentTime":"2025-12-01","standardText":"现行标准","partySummary":"两方","total":"36000.00","totalCn":"叁万陆仟元整","insuranceTotal":"10000.00","remainingPool":"26000.00","statement":"说明","operator":"李四","parties":[{"caption":"甲","name":"张三丰","transport":"小型轿车","liability":"主要","ratio":"70%","injury":"受伤","lossTotal":"36000.00"}],"items":[{"party":"甲","name":"医疗费","formula":"30000","amount":"30000.00"}],"categories":[{"title":"医疗费","amount":"30000.00"}],"settlements":[{"party":"甲","share":"70%","insurance":"10000","totalBorne":"18200","settlement":"18200"}]}""")]
    [InlineData("zh-results-markdown", """{"title":"计算结果","caseNo":"A-1","content":"# 计算结果\n当事人张三丰\n**合计** 36000 元"}""")]
    [InlineData("zh-mediation-agreement", """{"caseNo":"A-1","content":"# 人民调解协议书\n[right]第001号[/right]\n甲方：张三丰\n---\n[center]以下无正文[/center]"}""")]
    [InlineData("zh-receipt-form", """{"title":"人民调解受理登记表","number":"(2026)001","acceptDate":"2026-01-02","facts":"交通事故","unit":"某调委会","opinion":"受理","handler":"王五","refuseLine":"","failedLine":"","partyNames":"张三丰","parties":[{"name":"张三丰","gender":"男","birth":"1980-01-01","address":"北京市","phone":"13800000000"}]}""")]
    [InlineData("zh-application-form", """{"title":"人民调解申请书","caseNo":"A-1","applicants":[{"name":"张三丰","gender":"男","nationality":"汉","age":"45","occupation":"职员","contact":"138","address":"北京市"}],"respondents":[{"name":"李四","gender":"男","nationality":"汉","age":"40","occupation":"司机","contact":"139","address":"天津市"}],"facts":"交通事故","request1":"赔偿损失","request2":"","request3":"","applyDate":"2026年1月2日","unit":"某调委会","declaration":"自愿申请调解。"}""")]
    [InlineData("zh-mediation-record", """{"title":"调 解 笔 录","caseNo":"A-1","time":"2026-01-02","place":"调解室","mediator":"王五","recorder":"赵六","partyLines":"申请人：张三丰","body":"调解员：双方陈述。","confirmLine":"同意","signIntro":"签名：","signatureBlock":"","witnessLine":"见证人："}""")]
    [InlineData("zh-rights-notice", """{"title":"权利义务告知书","caseNo":"A-1","unit":"某调委会","noticeDate":"2026年1月2日","content":"当事人张三丰享有下列权利。","confirmLine":"已告知","signIntro":"签名：","dateLine":"年 月 日"}""")]
    [InlineData("zh-payment-voucher", """{"title":"交通事故经济赔偿凭证","caseNo":"A-1","number":"001","numberLine":"编号：001","payDate":"2026-01-02","payer":"李四","payerUnit":"某公司","payerName":"李四","payee":"张三丰","amountText":"36000.00","amountUpper":"叁万陆仟元整","amountLine":"今收到赔偿款。"}""")]
    public void BundledTemplate_LaysOutAndRendersPdfAndPng(string templateId, string json)
    {
        // Each case resolves one template id with no region and renders its layout against the
        // sample data.
        var descriptor = new TemplateStore(Templates).Resolve(templateId);
        using var renderer = new DocumentRenderer(PrintFontSet.Create());
        using var data = JsonDocument.Parse(json);

        var rendered = renderer.Render(descriptor.Layout!, data.RootElement);

        // The PDF bytes must begin with %PDF, and the PNG of page index 0 must begin with the
        // signature 0x89 P N G.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(rendered.Pdf, 0, 4));
        var png = renderer.PageToPng(rendered.Layout, 0, 72);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        // The text items of all pages are joined: the marker name must appear, and neither an
        // unresolved {{ placeholder nor a [center] tag may remain.
        var texts = rendered.Layout.Pages.SelectMany(p => p.Items.OfType<TextItem>()).ToList();
        Assert.Contains("张三丰", string.Concat(texts.Select(t => t.Text)));
        Assert.DoesNotContain("{{", string.Concat(texts.Select(t => t.Text)));
        Assert.DoesNotContain("[center]", string.Concat(texts.Select(t => t.Text)));
        // The title is printed once, also where the content brings its own "# " title line.
        Assert.True(texts.Count(t => data.RootElement.TryGetProperty("title", out var title) && t.Text == title.GetString()) <= 1);
        // Chinese text is drawn with a face that has the glyphs (no tofu).
        Assert.All(texts.Where(t => t.Text.Contains('张')), t => Assert.True(t.Font.ContainsGlyph('张')));
    }

    [Fact]
    public void LongTable_BreaksPages_RepeatsHeader_NumbersPages()
    {
        // A title, a two-column table fed from rows, and a footer numbering pages as
        // current/total; the cells bind with {{.field}} against each row.
        var layout = JsonSerializer.Deserialize("""
            {"footer":{"showPageNumber":true,"pageNumberFormat":"{0}/{1}"},
             "blocks":[{"type":"title","text":"{{title}}"},
                       {"type":"table","columns":[{"title":"序号"},{"title":"名称","width":3}],"rowsSource":"rows","cells":["{{.n}}","{{.name}}"]}]}
            """, LayoutJsonContext.Default.DocumentLayout)!;
        // Eighty rows such as {"n":1,"name":"项目1"} must spread over more than one page with
        // default options.
        var rows = string.Join(",", Enumerable.Range(1, 80).Select(i => $$"""{"n":{{i}},"name":"项目{{i}}"}"""));
        using var data = JsonDocument.Parse($$"""{"title":"清单","rows":[{{rows}}]}""");
        using var fonts = PrintFontSet.Create();

        var doc = new LayoutEngine(fonts, new LayoutOptions()).Layout(layout, data.RootElement);

        Assert.True(doc.Pages.Count > 1);
        // Every page must repeat the 序号 header and end with its number, for example 2/3 on the
        // second of three pages.
        for (var i = 0; i < doc.Pages.Count; i++)
        {
            var text = string.Concat(doc.Pages[i].Items.OfType<TextItem>().Select(t => t.Text));
            Assert.Contains("序号", text);
            Assert.EndsWith($"{i + 1}/{doc.Pages.Count}", text);
        }
        // The last row must land on the last page, so no row is lost at a page break.
        Assert.Contains("项目80", string.Concat(doc.Pages[^1].Items.OfType<TextItem>().Select(t => t.Text)));

        // ShowPageNumbers false takes precedence over the footer's setting, so its first page must
        // contain no "/".
        var unnumbered = new LayoutEngine(fonts, new LayoutOptions { ShowPageNumbers = false }).Layout(layout, data.RootElement);
        // An empty rows source leaves the body empty: its row template is not bound against the root.
        using var empty = JsonDocument.Parse("""{"title":"清单","name":"根","rows":[]}""");
        Assert.DoesNotContain("根", string.Concat(new LayoutEngine(fonts, new LayoutOptions()).Layout(layout, empty.RootElement).Pages[0].Items.OfType<TextItem>().Select(t => t.Text)));
        // OmitIfEmpty names the path rows.0; with an empty array that path has nothing, so the
        // whole table, header included, is left out.
        layout.Blocks[1].OmitIfEmpty = "rows.0";
        Assert.DoesNotContain("序号", string.Concat(new LayoutEngine(fonts, new LayoutOptions()).Layout(layout, empty.RootElement).Pages[0].Items.OfType<TextItem>().Select(t => t.Text)));
        Assert.DoesNotContain("/", string.Concat(unnumbered.Pages[0].Items.OfType<TextItem>().Select(t => t.Text)));
    }

    [Fact]
    public void BadTemplate_ThrowsLayoutException()
    {
        using var fonts = PrintFontSet.Create();
        var engine = new LayoutEngine(fonts, new LayoutOptions());
        // An unknown block type and a table without columns must both fail with LayoutException,
        // even with default JSON data.
        var unknownKind = new DocumentLayout { Blocks = [new BlockSpec { Type = "chart" }] };
        var tableWithoutColumns = new DocumentLayout { Blocks = [new BlockSpec { Type = "table" }] };

        Assert.Throws<LayoutException>(() => engine.Layout(unknownKind, default));
        Assert.Throws<LayoutException>(() => engine.Layout(tableWithoutColumns, default));
    }

    [Fact]
    public void RegionVariant_ResolvesByPrefix_AndIsListed()
    {
        // Builds template t with v1 and a region folder 1101/v2, each holding an empty layout, and
        // a manifest that makes v1 active and v2 the variant for region 1101.
        var root = Directory.CreateTempSubdirectory("tpl").FullName;
        try
        {
            var dir = Path.Combine(root, "t");
            foreach (var version in new[] { "v1", Path.Combine("1101", "v2") })
            {
                Directory.CreateDirectory(Path.Combine(dir, version));
                File.WriteAllText(Path.Combine(dir, version, "layout.json"), """{"blocks":[]}""");
            }
            File.WriteAllText(Path.Combine(dir, "manifest.json"), """{"activeVersion":"v1","variants":[{"region":"1101","version":"v2"}]}""");
            var store = new TemplateStore(root);

            // Region 110105 starts with 1101, so it gets v2 with matched region 1101; 120000
            // matches no variant and falls back to v1 with an empty matched region.
            var regional = store.Resolve("t", region: "110105");
            var other = store.Resolve("t", region: "120000");

            Assert.Equal(("v2", "1101"), (regional.Version, regional.MatchedRegion));
            Assert.Equal(("v1", ""), (other.Version, other.MatchedRegion));
            // Sorted, the listing shows the default as 000000@v1 next to 1101@v2.
            Assert.Equal(["000000@v1", "1101@v2"], store.EnumerateRegionStyles("t").Order());
        }
        finally
        {
            // The recursive delete sits in finally, so the temp tree is removed even when an
            // assertion fails.
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void ContentHash_ChangesWithDataAndRegion()
    {
        using var a = JsonDocument.Parse("""{"name":"张三","amount":1}""");
        using var b = JsonDocument.Parse("""{"name":"张三","amount":2}""");
        // Changing amount from 1 to 2 or adding region 1101 changes the hash, while an empty
        // region code gives the same hash as passing no region.
        var publicHash = ContentHash.Compute("t", "v1", a.RootElement);

        Assert.NotEqual(publicHash, ContentHash.Compute("t", "v1", b.RootElement));
        Assert.NotEqual(publicHash, ContentHash.Compute("t", "v1", a.RootElement, regionCode: "1101"));
        Assert.Equal(publicHash, ContentHash.Compute("t", "v1", a.RootElement, regionCode: ""));
    }
}
