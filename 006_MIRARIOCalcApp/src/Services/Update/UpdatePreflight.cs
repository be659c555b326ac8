/*
 * Builds the checklist shown before an update. Run attaches five items in a fixed order: database,
 * folder, disk, draft, then license. The static ServerItem turns a server check into one more item
 * for the caller to Attach. UpdatePreflightResult derives Ok, Warnings, FirstBlocker and Summary
 * from the item levels each time they are read. Only Fail items block; Warn and Note items do not.
 */
namespace MIRARIO.Calc.App.Services.Update;

public sealed class UpdatePreflightOptions
{
    public string? DatabasePath { get; set; }
    /// <summary>授权状态一句话（记入体检，不拦截升级）。</summary>
    public string? LicenseSnapshot { get; set; }
    /// <summary>
    /// Defaults to true, so a caller that never sets it gets an Ok draft item.
    /// </summary>
    public bool DraftSaved { get; set; } = true;
}

/// <summary>体检的一项。</summary>
public sealed class UpdatePreflightItem(string id, string title, UpdatePreflightLevel level, string detail, string? advice)
{
    public string Id { get; } = id;
    public string Title { get; } = title;
    public UpdatePreflightLevel Level { get; } = level;
    public string Detail { get; } = detail;
    public string? Advice { get; } = advice;
}

/// <summary>体检结果：有任何 Fail 项就不能升级。</summary>
public sealed class UpdatePreflightResult
{
    /// <summary>
    /// Items are kept in the order they were attached, which is the order FirstBlocker and
    /// WriteToLog follow.
    /// </summary>
    private readonly List<UpdatePreflightItem> _items = new();

    public IReadOnlyList<UpdatePreflightItem> Items => _items;

    /// <summary>
    /// An empty list counts as Ok.
    /// </summary>
    public bool Ok => _items.All(i => i.Level != UpdatePreflightLevel.Fail);

    /// <summary>
    /// A new list is built on each read.
    /// </summary>
    public IReadOnlyList<UpdatePreflightItem> Warnings => _items.Where(i => i.Level == UpdatePreflightLevel.Warn).ToList();

    public UpdatePreflightItem? FirstBlocker => _items.FirstOrDefault(i => i.Level == UpdatePreflightLevel.Fail);

    /// <summary>
    /// Example: two Fail items give "体检未通过：2 项…"; no Fail and one Warn gives "体检通过，1 项需要留意".
    /// </summary>
    public string Summary => !Ok
        ? $"体检未通过：{_items.Count(i => i.Level == UpdatePreflightLevel.Fail)} 项不满足升级条件"
        : Warnings.Count > 0 ? $"体检通过，{Warnings.Count} 项需要留意" : "体检通过，可以升级";

    public void Attach(UpdatePreflightItem item) => _items.Add(item);

    public void WriteToLog(UpdatePaths? paths = null)
    {
        var target = paths ?? new UpdatePaths();
        UpdateLog.Append(target, Ok ? "INFO" : "WARN", "升级体检：" + Summary);
        foreach (var item in _items)
        {
            // Each item is logged at its level name in upper case, e.g. Warn becomes "WARN".
            UpdateLog.Append(target, item.Level.ToString().ToUpperInvariant(), $"  [{item.Id}] {item.Title}：{item.Detail}");
        }
    }
}

/// <summary>
/// 升级前环境体检：案件库能否备份、升级目录能否写、磁盘空间、未保存的修改、授权状态。
/// </summary>
public sealed class UpdatePreflight(UpdatePreflightOptions options, UpdatePaths? paths = null)
{
    private readonly UpdatePaths _paths = paths ?? new UpdatePaths();

    public UpdatePreflightResult Run()
    {
        var result = new UpdatePreflightResult();
        result.Attach(CheckDatabase());
        result.Attach(CheckUpdateFolder());
        result.Attach(CheckDiskSpace());
        // Unsaved changes only warn and do not block the update.
        result.Attach(options.DraftSaved
            ? new UpdatePreflightItem("draft", "未保存的修改", UpdatePreflightLevel.Ok, "当前案件已保存。", null)
            : new UpdatePreflightItem("draft", "未保存的修改", UpdatePreflightLevel.Warn, "当前案件有尚未保存的修改。", "升级前请先保存案件，避免修改丢失。"));
        result.Attach(new UpdatePreflightItem("license", "授权状态", UpdatePreflightLevel.Note,
            string.IsNullOrWhiteSpace(options.LicenseSnapshot) ? "未读取" : options.LicenseSnapshot, "升级不改动授权文件。"));
        return result;
    }

    /// <summary>服务器那边放不放行：检查失败算阻断，已是最新只作提示。</summary>
    public static UpdatePreflightItem ServerItem(AppUpdateCheckResult check)
    {
        if (!check.Ok)
        {
            // A failed server check blocks the update.
            return new UpdatePreflightItem("server", "更新服务器", UpdatePreflightLevel.Fail, check.Message, "稍后点「重新检查」。");
        }

        if (!check.UpdateAvailable || check.Release is null)
        {
            // Already up to date, or no release given: informational only.
            return new UpdatePreflightItem("server", "更新服务器", UpdatePreflightLevel.Note, check.Message, null);
        }

        var release = check.Release;
        return new UpdatePreflightItem("server", "更新服务器",
            release.Mandatory ? UpdatePreflightLevel.Warn : UpdatePreflightLevel.Ok,
            $"可升级到 {release.Version}（{release.Bytes:N0} 字节）。",
            release.Mandatory ? "这是必须更新的版本。" : null);
    }

    private UpdatePreflightItem CheckDatabase()
    {
        if (string.IsNullOrWhiteSpace(options.DatabasePath))
        {
            // With no database path there is nothing to back up, so this blocks.
            return new UpdatePreflightItem("database", "案件数据库", UpdatePreflightLevel.Fail, "没有打开的案件数据库，无法做升级前备份。", "请先打开案件库后再升级。");
        }

        if (!File.Exists(options.DatabasePath))
        {
            return new UpdatePreflightItem("database", "案件数据库", UpdatePreflightLevel.Fail, "案件数据库不存在：" + options.DatabasePath, "请确认案件库没有被移动或删除。");
        }

        try
        {
            var (quickCheck, userVersion) = UpdateBackupService.CheckSqliteCopy(options.DatabasePath);
            // A pass requires the quick check text to equal "ok", ignoring case; any other text
            // blocks.
            return string.Equals(quickCheck, "ok", StringComparison.OrdinalIgnoreCase)
                ? new UpdatePreflightItem("database", "案件数据库", UpdatePreflightLevel.Ok, $"完整性检查通过（版本 {userVersion}）。", null)
                : new UpdatePreflightItem("database", "案件数据库", UpdatePreflightLevel.Fail, "完整性检查未通过：" + quickCheck, "请联系技术支持修复案件库后再升级。");
        }
        catch (Exception ex)
        {
            // Read errors, such as a file held by another program, also block.
            return new UpdatePreflightItem("database", "案件数据库", UpdatePreflightLevel.Fail, "读取案件库失败：" + ex.Message, "请关闭占用案件库的程序后重试。");
        }
    }

    private UpdatePreflightItem CheckUpdateFolder()
    {
        try
        {
            Directory.CreateDirectory(_paths.UpdateRoot);
            // A uniquely named file is written and then deleted, proving the folder allows both
            // operations; any exception makes the item Fail.
            var probe = Path.Combine(_paths.UpdateRoot, ".probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return new UpdatePreflightItem("folder", "升级目录", UpdatePreflightLevel.Ok, _paths.UpdateRoot, null);
        }
        catch (Exception ex)
        {
            return new UpdatePreflightItem("folder", "升级目录", UpdatePreflightLevel.Fail, "升级目录不可写：" + ex.Message, "请检查用户目录权限或安全软件拦截。");
        }
    }

    private UpdatePreflightItem CheckDiskSpace()
    {
        try
        {
            // Resolves the drive root so DriveInfo gets a drive; if no root is found, the path
            // itself is used.
            var root = Path.GetPathRoot(Path.GetFullPath(_paths.UpdateRoot));
            var free = new DriveInfo(root ?? _paths.UpdateRoot).AvailableFreeSpace;
            // Bytes become GB with one decimal, e.g. 2147483648 gives "2.0".
            var text = $"可用 {free / 1024.0 / 1024 / 1024:0.0} GB";
            return free >= UpdatePaths.MinFreeBytes
                ? new UpdatePreflightItem("disk", "磁盘空间", UpdatePreflightLevel.Ok, text, null)
                : new UpdatePreflightItem("disk", "磁盘空间", UpdatePreflightLevel.Warn, text + "，低于建议的 1.5 GB。", "请清理磁盘后再升级，以免备份或解包中途失败。");
        }
        catch (Exception ex)
        {
            // Failing to read free space only adds a Note and never blocks.
            return new UpdatePreflightItem("disk", "磁盘空间", UpdatePreflightLevel.Note, "读不出可用空间：" + ex.Message, null);
        }
    }
}
