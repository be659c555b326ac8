/*
 * Holds the station configuration as settable properties with defaults. The values are filled by
 * JSON deserialization in StationOptionsStore and can then be overridden by command-line
 * arguments. They cover network binding, authentication, job limits, rendering, style sync and
 * file-print limits.
 */
using System;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.PrintStation
{
    public sealed class StationOptions
    {
        /// <summary>
        /// An empty StationId is resolved at runtime by ResolveStationId; StationOptionsStore also
        /// writes the same machine-derived value into the options on load.
        /// </summary>
        public string StationId { get; set; } = string.Empty;

        public int Port { get; set; } = 8899;

        public string ListenAddress { get; set; } = "0.0.0.0";

        public string DataDirectory { get; set; } = "data";

        public string TemplateDirectory { get; set; } = "templates";

        public string Token { get; set; } = string.Empty;

        public bool AllowAnonymousLocal { get; set; } = true;

        public int ArtifactRetentionHours { get; set; } = 72;

        public int JobTimeoutSeconds { get; set; } = 300;

        public int MaxRetry { get; set; } = 3;

        public int DefaultExpireMinutes { get; set; } = 10;

        public int MaxPreviewPages { get; set; } = 30;

        public string Backend { get; set; } = "auto";

        public int PrintDpi { get; set; } = 600;

        public PrintFontOptions Print { get; set; } = new();

        public int AuthFailureLimitPerMinute { get; set; } = 10;

        public bool OpsLanEnabled { get; set; }

        public string? DefaultPrinter { get; set; }

        public bool DryRun { get; set; }

        public string? StyleServerUrl { get; set; }

        public bool StyleSyncEnabled { get; set; } = false;

        public int StyleSyncIntervalMinutes { get; set; } = 60;

        // 文件打印（扫描件/照片）：≤0 时用服务里的缺省值，再按服务里的范围收紧。
        public int MaxFilePages { get; set; } = 10;

        /// <summary>
        /// The byte limits are 8 MiB per page and 32 MiB per request; for example, 8 * 1024 * 1024
        /// = 8,388,608 bytes.
        /// </summary>
        public int MaxFilePageBytes { get; set; } = 8 * 1024 * 1024;

        public int MaxFileRequestBytes { get; set; } = 32 * 1024 * 1024;

        public int FilePrintDpi { get; set; } = 300;

        public double FilePrintMaxScale { get; set; } = 1.0;

        public double FilePrintSafeMarginMm { get; set; } = 5.0;

        // 留空时用 Environment.MachineName + "-print"。
        public string ResolveStationId()
        {
            // Whitespace-only ids count as empty; for example, on a machine named PC01 with
            // StationId "  ", this returns PC01-print.
            return string.IsNullOrWhiteSpace(StationId)
                ? Environment.MachineName + "-print"
                : StationId;
        }
    }
}
