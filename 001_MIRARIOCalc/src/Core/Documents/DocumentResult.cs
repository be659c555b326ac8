namespace MIRARIO.Calc.Core.Documents;

/// <summary>文书渲染结果：文件名、MIME 类型与字节内容；由宿主落盘 / 下载。</summary>
public sealed record DocumentResult(string FileName, string MimeType, byte[] Content);
