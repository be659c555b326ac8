namespace MIRARIO.Calc.App.Licensing;

/// <summary>
/// What is kept of an accepted licence in <c>v5/license.dat</c> (encrypted with SecretProtector):
/// the 20-character code and the server's licence id (null for a code typed by hand).
/// </summary>
public sealed class LicenseCachePayload
{
    public string Code { get; set; } = string.Empty;

    public string? LicenseId { get; set; }
}
