/*
 * Wraps Windows DPAPI under the current user's scope, with no extra entropy, so only that user
 * account can unprotect what it protected. Both methods copy the span to an array for
 * ProtectedData and turn a CryptographicException into null.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace MIRARIO.Calc.App.Licensing.Native;

/// <summary>Windows DPAPI for the current user (System.Security.Cryptography.ProtectedData); null on failure.</summary>
[SupportedOSPlatform("windows")]
internal static class Dpapi
{
    public static byte[]? Protect(ReadOnlySpan<byte> plain)
    {
        try
        {
            return ProtectedData.Protect(plain.ToArray(), null, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            // Only CryptographicException is caught; any other exception reaches the caller.
            return null;
        }
    }

    public static byte[]? Unprotect(ReadOnlySpan<byte> cipher)
    {
        try
        {
            return ProtectedData.Unprotect(cipher.ToArray(), null, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
