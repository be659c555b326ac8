using MIRARIO.Calc.App.Services;

namespace MIRARIO.Calc.App.Licensing;

/// <summary>
/// The licence as last read: its status and, when a licence is in force, its payload
/// (null = unlicensed).
/// </summary>
public sealed record LicenseState(LicenseStatus Status, LicensePayload? Payload, string Detail)
{
    public static LicenseState NotActivated { get; } =
        new(LicenseStatus.NotActivated, null, "本机尚未激活授权，可联网获取或手动输入授权码。");

    public string StatusText => Status switch
    {
        LicenseStatus.Active => "已授权",
        LicenseStatus.Expired => "授权已过期",
        LicenseStatus.MachineMismatch => "授权与本机不符",
        LicenseStatus.InvalidCode => "授权码无效",
        LicenseStatus.Tampered => "授权文件已损坏",
        LicenseStatus.TimeRolledBack => "系统时间异常",
        _ => "未授权",
    };

    public string Summary => LicenseChannel.Summary(this);

    public string EditionName => Payload?.EditionName ?? "未授权";

    public string TypeName => Payload?.TypeName ?? string.Empty;

    public DateTime? ExpireAt => Payload?.ExpireAt;

    public bool IsPerpetual => Payload is not null && Payload.ExpireAt is null;

    /// <summary>The licence asks for calculation on the server (CalcMode.Server).</summary>
    public bool RequiresServerCalc => Payload?.CalcMode == CalcMode.Server;

    public bool CanCalculate => Status == LicenseStatus.Active && Payload is not null;
}
