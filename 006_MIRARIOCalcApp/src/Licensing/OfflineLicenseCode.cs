namespace MIRARIO.Calc.App.Licensing;

/// <summary>What a licence code says about itself (read before it is verified).</summary>
public sealed record LicensePayload(
    LicenseEdition Edition,
    LicenseType Type,
    CalcMode CalcMode,
    DateTime? ExpireAt,
    int Serial)
{
    public string EditionName => OfflineLicenseCode.EditionName(Edition);

    public string TypeName => OfflineLicenseCode.TypeName(Type);

    public string DisplayText =>
        $"{EditionName} · {TypeName} · {(ExpireAt.HasValue ? "到期 " + ExpireAt.Value.ToString("yyyy-MM-dd") : "永久")}";
}

/// <summary>
/// The 20-character licence code (Crockford Base32, 100 bits): edition (2 bits), type (3),
/// calculation mode (1), expiry in days after 2024-01-01 (16; 0 = perpetual), serial (18), then a
/// 60-bit tag the issuer computes over the machine code and the first 40 bits.
/// </summary>
public static class OfflineLicenseCode
{
    public const int Length = 20;
    private static readonly DateTime Epoch = new(2024, 1, 1);

    /// <summary>Reads the fields of a normalised 20-character code; false when it is not one.</summary>
    public static bool TryReadPayload(string? code, out LicensePayload payload)
    {
        payload = null!;
        var bits = ToBits(code);
        if (bits is null)
        {
            return false;
        }

        var edition = (int)Take(bits, 0, 2);
        var type = (int)Take(bits, 2, 3);
        var mode = (int)Take(bits, 5, 1);
        var days = (int)Take(bits, 6, 16);
        var serial = (int)Take(bits, 22, 18);
        if (!Enum.IsDefined(typeof(LicenseEdition), edition) || !Enum.IsDefined(typeof(LicenseType), type))
        {
            return false;
        }

        payload = new LicensePayload(
            (LicenseEdition)edition,
            (LicenseType)type,
            (CalcMode)mode,
            days == 0 ? null : Epoch.AddDays(days),
            serial);
        return true;
    }

    /// <summary>
    /// True only when the tag of the code is the issuer's tag for this machine. The issuer's key is
    /// not part of this source tree, so no code verifies and no licence is accepted by this build.
    /// </summary>
    public static bool Verify(string code, string machineCode) => false;

    public static string EditionName(LicenseEdition edition) => edition switch
    {
        LicenseEdition.Pro => "专业版",
        LicenseEdition.Enterprise => "企业版",
        _ => "标准版",
    };

    public static string TypeName(LicenseType type) => type switch
    {
        LicenseType.Annual => "年度",
        LicenseType.HalfYear => "半年",
        LicenseType.Quarter => "季度",
        LicenseType.Month => "月度",
        LicenseType.Trial => "试用",
        _ => "永久",
    };

    private static bool[]? ToBits(string? code)
    {
        var normalized = CrockfordBase32.Normalize(code);
        if (normalized.Length != Length)
        {
            return null;
        }

        var bits = new bool[Length * 5];
        for (var i = 0; i < Length; i++)
        {
            var v = CrockfordBase32.ValueOf(normalized[i]);
            for (var b = 0; b < 5; b++)
            {
                bits[i * 5 + b] = ((v >> (4 - b)) & 1) == 1;
            }
        }

        return bits;
    }

    private static ulong Take(bool[] bits, int start, int count)
    {
        ulong value = 0;
        for (var i = 0; i < count; i++)
        {
            value = (value << 1) | (bits[start + i] ? 1UL : 0UL);
        }

        return value;
    }
}
