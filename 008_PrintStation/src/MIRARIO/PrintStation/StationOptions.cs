using System;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.PrintStation
{
    /// <summary>
    /// Defaults here apply both to a fresh station.json and to any field missing from a loaded one.
    /// </summary>
    public sealed class StationOptions
    {
        public string StationId { get; set; } = string.Empty;

        public int Port { get; set; } = 8899;

        public string ListenAddress { get; set; } = "0.0.0.0";

        public string DataDirectory { get; set; } = "data";

        public string TemplateDirectory { get; set; } = "templates";

        public string Token { get; set; } = string.Empty;

        public bool AllowAnonymousLocal { get; set; } = true;

        /// <summary>
        /// ArtifactRetentionHours 72 means artifacts older than three days are eligible for
        /// removal.
        /// </summary>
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

        // 留空时用 Environment.MachineName + "-print"。
        public string ResolveStationId()
        {
            return string.IsNullOrWhiteSpace(StationId)
                ? Environment.MachineName + "-print"
                : StationId;
        }
    }
}
