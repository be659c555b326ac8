/*
 * Settable classes describing a template manifest: an active version, an enabled flag that
 * defaults to true, an optional title and note, and an optional list of per-region variants, each
 * with its own version and note.
 */
using System;
using System.Collections.Generic;

namespace MIRARIO.Calc.Rendering;

/// <summary>
/// 模板目录里的 manifest.json：模板清单 + 生效版本（真正的版本目录是 v1/p4 这类）。
/// </summary>
public sealed class TemplateManifest
{
    /// <summary>退役模板的生效版本为 "none"，并附一句说明。</summary>
    public string ActiveVersion { get; set; } = string.Empty;

    /// <summary>退役 / 暂不出具：服务端直接拒绝出具，UI 灰掉按钮。</summary>
    public bool Enabled { get; set; } = true;

    public string? Title { get; set; }

    public string? Note { get; set; }

    public List<TemplateVariantSpec>? Variants { get; set; }
}

public sealed class TemplateVariantSpec
{
    /// <summary>局部流程的区域名（甲/乙/丙/内部/亲属/路面）。</summary>
    public string Region { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string? RegionName { get; set; }

    public string? Note { get; set; }
}
