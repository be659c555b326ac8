using System;

namespace MIRARIO.Calc.Rendering;

/// <summary>
/// 一个（模板, 地区）版本的描述符：manifest 里声明的元数据 + 加载好的布局（不可用时
/// 带上加载错误）。Station.Host 的模板列表端点和文书出具端点共用它。
/// </summary>
public sealed class TemplateDescriptor
{
    public required string TemplateId { get; init; }

    /// <summary>版本号（v1/p4…）；退役模板为 "none"。</summary>
    public required string Version { get; init; }

    /// <summary>
    /// Empty when the manifest has no title.
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>退役 / 暂缺的说明（公安局/检察院退役、事理图 v1/v2 待补等）。</summary>
    public string? Note { get; init; }

    /// <summary>布局；退役或加载失败时为 null。</summary>
    public DocumentLayout? Layout { get; init; }

    /// <summary>布局文件路径（诊断用）；退役时为 null。</summary>
    public string? LayoutPath { get; init; }

    /// <summary>是否可用（退役 / 加载失败 / 缺失为 false）。</summary>
    public bool Available { get; init; }

    /// <summary>命中的地区式样区划前缀（6/4/2 位）；空串表示公共式样。</summary>
    public string MatchedRegion { get; init; } = string.Empty;
}
