/*
 * Persists each case's payment-voucher entries as one UTF-8 JSON file under the per-user
 * application data folder, using the source-generated serializer context. Ensure is the usual
 * entry point: it loads through TryLoad, repairs an empty list or blank dates, or else creates and
 * saves a one-entry default. TryAdd, TryRemove and Renumber change the list in memory only, so
 * callers must call Save afterwards to persist. Entry numbers are composed from the mediation
 * case's stored number together with the case id.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>
/// 付款凭证案件各值局部存储——每案一份 JSON（%AppData%/MIRARIO.Calc/voucher/&lt;案件号&gt;.json），随案件流转，
/// 不进全局配置。新案首次打开凭证页时懒创建默认值。
/// </summary>
public static class VoucherStore
{
    /// <summary>
    /// TryAdd enforces this limit, so with 10 entries adding returns false.
    /// </summary>
    private const int MaxEntries = 10;

    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc");

    /// <summary>案件凭证局部值目录（%AppData%/MIRARIO.Calc/voucher）。</summary>
    public static string CaseFolder => Path.Combine(Root, "voucher");

    /// <summary>读案件凭证局部值；无文件或损坏返回 null。</summary>
    public static VoucherCaseSettings? TryLoad(string caseId)
    {
        // A blank id never touches disk; Ensure then builds a default whose Save throws for that
        // same id.
        if (string.IsNullOrWhiteSpace(caseId))
            return null;
        // Only I/O, permission and malformed-JSON failures become null; any other exception
        // propagates.
        try
        {
            var path = CasePath(caseId);
            if (!File.Exists(path))
                return null;

            // A file holding the JSON literal null also comes back as null.
            return JsonSerializer.Deserialize(File.ReadAllText(path, Encoding.UTF8), AppJsonContext.Default.VoucherCaseSettings);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void Save(string caseId, VoucherCaseSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(caseId))
            throw new ArgumentException("案件号不能为空。", nameof(caseId));

        // CreateDirectory does nothing when the folder exists, and the existing file is
        // overwritten in UTF-8 without a byte order mark.
        Directory.CreateDirectory(CaseFolder);
        File.WriteAllText(CasePath(caseId), JsonSerializer.Serialize(settings, AppJsonContext.Default.VoucherCaseSettings), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>
    /// 读案件凭证局部值；不存在则按默认值新建并落盘（日期=今日，付款方/收款方/金额为空）。
    /// 已有文件时：无凭证栏则补一栏；各栏日期为空则归一为今天。
    /// </summary>
    public static VoucherCaseSettings Ensure(string caseId, DateTime now)
    {
        var loaded = TryLoad(caseId);
        if (loaded is not null)
        {
            // The repaired entry takes index 0 for its number, but the repair is not saved here.
            if (loaded.Entries.Count == 0)
            {
                loaded.Entries.Add(NewEntry(caseId, 0, now));
            }

            foreach (var entry in loaded.Entries)
            {
                // 日期为空或仅空白时归一为今天，否则去除首尾空白。
                entry.PayDate = NullIfBlank(entry.PayDate) ?? now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            return loaded;
        }

        // A new case is written at once, so later loads see the same generated number and date.
        var fresh = new VoucherCaseSettings();
        fresh.Entries.Add(NewEntry(caseId, 0, now));
        Save(caseId, fresh);
        return fresh;
    }

    /// <summary>当前案件的编号本基（无有效值则以案件号本体求取）。</summary>
    public static string NumberBasisOf(string caseId)
    {
        // If the mediation case is missing or its number gives an empty basis, the case id itself
        // supplies the basis.
        var basis = PaymentVoucher.NumberBasis(MediationStore.TryLoadCase(caseId)?.Number);
        return basis.Length > 0 ? basis : PaymentVoucher.NumberBasis(caseId);
    }

    /// <summary>按案件号重排自动编号，手填编号保持不变。</summary>
    public static void Renumber(VoucherCaseSettings settings, string caseId)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Unlike NumberBasisOf, this basis has no case-id fallback; the case id is passed
        // separately to IsAutoNumber and ComposeNumber.
        var basis = PaymentVoucher.NumberBasis(MediationStore.TryLoadCase(caseId)?.Number);
        for (var index = 0; index < settings.Entries.Count; index++)
        {
            var entry = settings.Entries[index];
            // Only numbers recognised as automatic are rewritten for their current position, so
            // after entry 0 is removed the old entry 1 takes index 0's number; hand-typed numbers
            // stay.
            if (PaymentVoucher.IsAutoNumber(entry.Number, basis, caseId))
                entry.Number = PaymentVoucher.ComposeNumber(basis, caseId, index);
        }
    }

    public static bool TryAdd(VoucherCaseSettings settings, string caseId, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.Entries.Count >= MaxEntries)
            return false;

        // The current count becomes the new entry's index, so with 2 entries the new one is
        // numbered for index 2.
        settings.Entries.Add(NewEntry(caseId, settings.Entries.Count, now));
        return true;
    }

    public static bool TryRemove(VoucherCaseSettings settings, int index)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Removal never empties the list: with one entry, or an out-of-range index, nothing is
        // removed.
        if (settings.Entries.Count <= 1 || index < 0 || index >= settings.Entries.Count)
            return false;

        settings.Entries.RemoveAt(index);
        return true;
    }

    /// <summary>每栏出图入口（单栏渲染复用）。</summary>
    public static PaymentVoucherDocument Render(VoucherEntrySettings entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Rendering receives a copy of this entry's five stored values.
        return PaymentVoucher.Render(new PaymentVoucherEntry(entry.Number, entry.PayDate, entry.Payer, entry.Payee, entry.Amount));
    }

    /// <summary>
    /// The invariant-culture yyyy-MM-dd form matches what Ensure writes into blank dates.
    /// </summary>
    private static VoucherEntrySettings NewEntry(string caseId, int index, DateTime now) => new()
    {
        // 编号按案件与次序自动生成。
        Number = PaymentVoucher.ComposeNumber(MediationStore.TryLoadCase(caseId)?.Number, caseId, index),
        PayDate = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        Payer = null,
        Payee = null,
        Amount = null,
    };

    /// <summary>
    /// Different ids can share a file, since "A/1" and "A_1" both become A_1.json.
    /// </summary>
    private static string CasePath(string caseId)
    {
        // 案件号中文件名不允许的字符（如 "/"）统一替换为 "_"。
        foreach (var c in Path.GetInvalidFileNameChars())
            caseId = caseId.Replace(c, '_');

        return Path.Combine(CaseFolder, caseId + ".json");
    }

    /// <summary>
    /// A value such as " x " comes back as "x".
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
