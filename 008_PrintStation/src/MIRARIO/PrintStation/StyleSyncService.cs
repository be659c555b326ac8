using System.Security.Cryptography;
using System.Text.Json;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.PrintStation;

/// <summary>一次样式同步的结果；Error 为 null 表示成功。</summary>
public sealed record StyleSyncOutcome(string? Error, int Updated, string Summary);

/// <summary>
/// 从样式服务器（station.json 的 styleServerUrl）拉取文书样式包并经 <see cref="TemplateImporter"/> 装入模板目录。
/// 协议同桌面端的样式同步：<c>GET {base}/api/win/v5/doc-styles</c> → <c>{ok,msg,items:[{templateId,version,sha256,url,minAppVersion}]}</c>
/// （也可包在 data 里），包从 url 或 <c>/api/win/v5/doc-styles/{id}/{version}.zip</c> 下载并核对 sha256。
/// 打印站服务所有地区，取不分区划的清单。已装的版本与包哈希记在 data/style-sync.json。
/// </summary>
public sealed class StyleSyncService
{
    private const string CatalogPath = "/api/win/v5/doc-styles";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly StationPaths _paths;
    private readonly StationOptions _options;
    private readonly StationLog _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public StyleSyncService(StationPaths paths, StationOptions options, StationLog log)
    {
        _paths = paths;
        _options = options;
        _log = log;
    }

    /// <summary>开了 styleSyncEnabled 且配了 styleServerUrl 才定时同步。</summary>
    public bool Enabled => _options.StyleSyncEnabled && !string.IsNullOrWhiteSpace(_options.StyleServerUrl);

    /// <summary>最近一次同步时间（UTC）。</summary>
    public DateTimeOffset? LastRunAt { get; private set; }

    public string? LastSummary { get; private set; }

    public string? LastError { get; private set; }

    private string StatePath => Path.Combine(_paths.DataDirectory, "style-sync.json");

    /// <summary>启用时立刻同步一次，之后每 styleSyncIntervalMinutes 分钟一次。</summary>
    public void Start()
    {
        if (!Enabled)
        {
            return;
        }

        var interval = TimeSpan.FromMinutes(Math.Max(1, _options.StyleSyncIntervalMinutes));
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(interval);
            do
            {
                await SyncAsync().ConfigureAwait(false);
            }
            while (await timer.WaitForNextTickAsync().ConfigureAwait(false));
        });
    }

    public async Task<StyleSyncOutcome> SyncAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var outcome = await RunAsync().ConfigureAwait(false);
            LastRunAt = DateTimeOffset.UtcNow;
            LastSummary = outcome.Summary;
            LastError = outcome.Error;
            if (outcome.Error is null)
            {
                _log.Info("样式同步：" + outcome.Summary);
            }
            else
            {
                _log.Warn("样式同步失败：" + outcome.Error);
            }

            return outcome;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<StyleSyncOutcome> RunAsync()
    {
        if (string.IsNullOrWhiteSpace(_options.StyleServerUrl))
        {
            return new StyleSyncOutcome("未配置 styleServerUrl。", 0, "未配置样式服务器。");
        }

        var baseUrl = _options.StyleServerUrl.Trim().TrimEnd('/');
        List<CatalogItem> items;
        try
        {
            using var response = await Http.GetAsync(baseUrl + CatalogPath).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Failed($"样式服务器返回 {(int)response.StatusCode}。");
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var body = doc.RootElement;
            if (body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
            {
                return Failed("样式服务器拒绝：" + (body.TryGetProperty("msg", out var msg) ? msg.ToString() : string.Empty));
            }

            if (!body.TryGetProperty("items", out var list) && body.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                data.TryGetProperty("items", out list);
            }

            items = list.ValueKind == JsonValueKind.Array ? list.Deserialize<List<CatalogItem>>(Json) ?? new() : new();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Failed("取不到样式清单：" + ex.Message);
        }

        var state = LoadState();
        var updated = 0;
        var notes = new List<string>();
        foreach (var item in items)
        {
            var id = item.TemplateId?.Trim() ?? string.Empty;
            var version = item.Version?.Trim() ?? string.Empty;
            if (id.Length == 0 || version.Length == 0)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(item.MinAppVersion) && TemplateStore.CompareVersions(BuildInfo.Version, item.MinAppVersion.Trim()) < 0)
            {
                notes.Add($"{id} 需要 {item.MinAppVersion} 起，已跳过");
                continue;
            }

            if (state.TryGetValue(id, out var installed)
                && string.Equals(installed.Version, version, StringComparison.OrdinalIgnoreCase)
                && string.Equals(installed.Sha256, item.Sha256, StringComparison.OrdinalIgnoreCase)
                && string.Equals(LocalActiveVersion(id), version, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var url = string.IsNullOrWhiteSpace(item.Url) ? $"{CatalogPath}/{id}/{version}.zip" : item.Url.Trim();
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                url = baseUrl + (url.StartsWith('/') ? url : "/" + url);
            }

            byte[] zip;
            try
            {
                zip = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                notes.Add($"{id} 下载失败");
                continue;
            }

            if (!string.IsNullOrWhiteSpace(item.Sha256)
                && !string.Equals(Convert.ToHexString(SHA256.HashData(zip)), item.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                notes.Add($"{id} 校验失败（sha256 不符），已丢弃");
                continue;
            }

            var result = TemplateImporter.Import(_paths.TemplateDirectory, zip);
            if (!result.Ok)
            {
                notes.Add($"{id}：{result.Message}");
                continue;
            }

            state[id] = new InstalledStyle { Version = version, Sha256 = item.Sha256 };
            updated++;
        }

        SaveState(state);
        var summary = updated == 0 ? $"样式已是最新（清单 {items.Count} 项）。" : $"已更新 {updated} 个样式包。";
        if (notes.Count > 0)
        {
            summary += " " + string.Join("；", notes);
        }

        return new StyleSyncOutcome(null, updated, summary);
    }

    private static StyleSyncOutcome Failed(string error) => new(error, 0, error);

    /// <summary>现场 manifest 的生效版本（与桌面端一样按它判断是否已是最新：重启时随包 manifest 会覆盖它）。</summary>
    private string? LocalActiveVersion(string templateId)
    {
        var path = Path.Combine(_paths.TemplateDirectory, templateId, "manifest.json");
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllText(path), LayoutJsonContext.Default.TemplateManifest)?.ActiveVersion?.Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    private Dictionary<string, InstalledStyle> LoadState()
    {
        try
        {
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<Dictionary<string, InstalledStyle>>(File.ReadAllText(StatePath), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new();
        }
    }

    private void SaveState(Dictionary<string, InstalledStyle> state)
    {
        try
        {
            Directory.CreateDirectory(_paths.DataDirectory);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("样式同步状态写入失败：" + ex.Message);
        }
    }

    private sealed class CatalogItem
    {
        public string? TemplateId { get; set; }
        public string? Version { get; set; }
        public string? Sha256 { get; set; }
        public string? Url { get; set; }
        public string? MinAppVersion { get; set; }
    }

    private sealed class InstalledStyle
    {
        public string Version { get; set; } = string.Empty;
        public string? Sha256 { get; set; }
    }
}
