namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 业务块的角色：决定编辑器的排版与打印输出时的语法。
/// </summary>
public enum AgreementBlockKind
{
    /// <summary>标题（打印为 # 行）。</summary>
    Title,
    /// <summary>编号（打印为 [right] 行）。</summary>
    Number,
    /// <summary>分段标记（打印为整行加粗）。</summary>
    Heading,
    /// <summary>正文段（含"经调解，双方达成如下协议："）。</summary>
    Body,
    /// <summary>落款（当事人 / 人民调解员 / 日期）。</summary>
    Footer,
    /// <summary>居中行（打印为 [center] 行）。</summary>
    Center,
    /// <summary>右对齐行（打印为 [right] 行）。</summary>
    Right,
    /// <summary>签名行（打印为原文）。</summary>
    Signature,
}

/// <summary>业务块来源：解析文本自动填入 vs 锁定。</summary>
public enum AgreementBlockSource
{
    AutoFromText,
    Locked,
}

/// <summary>
/// 一个「业务块」= 文档中的一行。
/// Text 保留原始文本（首行缩进空格保留以保持可往返）。
/// </summary>
public sealed record AgreementBlock(AgreementBlockKind Kind, string Text, int Indent)
{
    /// <summary>去掉前导空格与全角空格后的文本。</summary>
    public string TrimmedText => Text.TrimStart(' ', '\u3000');

    /// <summary>解析自文本（默认）或已锁定。</summary>
    public AgreementBlockSource Source { get; init; } = AgreementBlockSource.AutoFromText;
}
