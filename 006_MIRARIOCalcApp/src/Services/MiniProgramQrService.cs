/*
 * Builds query URLs carrying a machine code and a timestamp, and renders URLs as QR code PNG bytes
 * through QRCoder. BuildCalcUrl stamps milliseconds while BuildV5TargetText stamps seconds.
 * CreateV5Png composes the V5 URL at the current time and renders it with the same settings as
 * CreateUrlPng.
 */
using System;
using QRCoder;

namespace MIRARIO.Calc.App.Services;

/// <summary>
/// 默认启动页上传坐标二维码。
/// </summary>
public static class MiniProgramQrService
{
    public const string MultiCalcUrl = "https://www.calc-service.example/calc/multi/index";
    public const string FyfCalcUrl = "https://www.calc-service.example/calc/fyf/index";
    public const string V5RegisterUrl = "https://www.calc-service.example/win/calc/v5/register";

    public static string BuildCalcUrl(string baseUrl, string machineCode, DateTimeOffset? now = null)
    {
        // A now one second past the Unix epoch gives time=1000.
        var timestamp = (now ?? DateTimeOffset.Now).ToUnixTimeMilliseconds();
        // A null machine code becomes an empty value, and escaping keeps characters such as & or
        // spaces from splitting the query.
        return $"{baseUrl}?mchid={Uri.EscapeDataString(machineCode ?? string.Empty)}&from=win&type=qrcode&time={timestamp}";
    }

    /// <summary>
    /// 为地址生成二维码 PNG 字节。
    /// </summary>
    public static byte[]? CreateUrlPng(string url, int pixelsPerModule = 6)
    {
        using var generator = new QRCodeGenerator();
        // Error correction level M, UTF-8 forced without a BOM, default ECI mode, and -1 lets
        // QRCoder choose the smallest version that fits.
        using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M, true, false, QRCodeGenerator.EciMode.Default, -1);
        using var png = new PngByteQRCode(data);
        // pixelsPerModule sets each module's size in pixels, and the quiet-zone border is included
        // in the image.
        return png.GetGraphic(pixelsPerModule, drawQuietZones: true);
    }

    public static string BuildV5TargetText(string mchid, string sid, string version = "5.0.0", DateTimeOffset? timestamp = null)
    {
        var unixTime = (timestamp ?? DateTimeOffset.Now).ToUnixTimeSeconds();
        // Only mchid is escaped; version and sid are inserted as given.
        return $"{V5RegisterUrl}?mchid={Uri.EscapeDataString(mchid)}&ver={version}&sid={sid}&t={unixTime}";
    }

    /// <summary>
    /// 生成只含授权绑定字段的登记二维码，不写数据库、不联网。
    /// </summary>
    public static byte[] CreateV5Png(string mchid, string sid, string version = "5.0.0", int pixelsPerModule = 6)
    {
        // No timestamp is passed, so the code embeds the time of this call.
        var url = BuildV5TargetText(mchid, sid, version);
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M, true, false, QRCodeGenerator.EciMode.Default, -1);
        using var png = new PngByteQRCode(data);
        return png.GetGraphic(pixelsPerModule, drawQuietZones: true);
    }
}
