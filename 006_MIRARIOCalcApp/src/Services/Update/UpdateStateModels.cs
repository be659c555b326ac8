/*
 * Models for the files that the app and the update script exchange: the pending plan with its
 * paths, the final state record, and the ready marker. UpdateReadyMarker writes its text with
 * ToText and reads it back with TryParse.
 */
namespace MIRARIO.Calc.App.Services.Update;

/// <summary>升级脚本读取的 pending.json：本次升级的全部参数。</summary>
public sealed class UpdatePendingPlan
{
    /// <summary>本次升级的操作号，脚本回传给 --after-update / --after-rollback / --after-abort。</summary>
    public string OperationId { get; set; } = string.Empty;
    /// <summary>新版本自检通过后写进 ready.ok 的一次性随机数。</summary>
    public string Nonce { get; set; } = string.Empty;
    public string FromVersion { get; set; } = string.Empty;
    public string ToVersion { get; set; } = string.Empty;
    public string PackageFile { get; set; } = string.Empty;
    public string BackupDirectory { get; set; } = string.Empty;
    public string BackupId { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = string.Empty;
    public int Attempts { get; set; }
    /// <summary>
    /// Starts as a new object, so Paths is not null on a freshly created plan.
    /// </summary>
    public UpdatePendingPaths Paths { get; set; } = new();
}

/// <summary>脚本要用到的目录与文件。</summary>
public sealed class UpdatePendingPaths
{
    public string AppRoot { get; set; } = string.Empty;
    public string? StationRoot { get; set; }
    public string DatabasePath { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;
    /// <summary>升级前程序文件移到这里，回滚时从这里搬回。</summary>
    public string PreviousDirectory { get; set; } = string.Empty;
    public string ReadyFile { get; set; } = string.Empty;
    public string LogFile { get; set; } = string.Empty;
}

/// <summary>
/// update/state.json：上一次升级的结局，主界面的「版本」一行读它。
/// Result：none / running / ok / failed；Action：rollback / abort（可空）。
/// </summary>
public sealed class UpdateState
{
    /// <summary>
    /// Defaults to "none" until an outcome is written.
    /// </summary>
    public string Result { get; set; } = "none";
    public string? Action { get; set; }
    public string? OperationId { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public string? Message { get; set; }
    public string? UpdatedAt { get; set; }
    public string? LogFile { get; set; }
}

/// <summary>update/ready.ok：两行文本「result=…」「nonce=…」。</summary>
public sealed class UpdateReadyMarker
{
    public string Result { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;

    /// <summary>
    /// Lines end with "\n" only.
    /// </summary>
    public string ToText() => $"result={Result}\nnonce={Nonce}\n";

    public static UpdateReadyMarker? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Null or blank text gives no marker.
            return null;
        }

        var marker = new UpdateReadyMarker();
        foreach (var raw in text.Split('\n'))
        {
            // Trimming also drops a trailing '\r', so CRLF text parses the same way.
            var line = raw.Trim();
            var eq = line.IndexOf('=');
            // Lines with no '=' or starting with '=' are skipped.
            if (eq <= 0) continue;
            // Only the first '=' splits, so "nonce=a=b" gives the value "a=b".
            var value = line[(eq + 1)..].Trim();
            // Keys match case-insensitively; unknown keys are ignored, and a repeated key keeps
            // its last value.
            switch (line[..eq].Trim().ToLowerInvariant())
            {
                case "result": marker.Result = value; break;
                case "nonce": marker.Nonce = value; break;
            }
        }

        // A marker without a result is rejected; an empty nonce is still accepted.
        return marker.Result.Length == 0 ? null : marker;
    }
}
