/*
 * Derives a machine code from the SHA-256 of machine name, user name and a fixed suffix, so it is
 * the same on every call for one machine and user.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MIRARIO.Calc.App.Services;

public static class MachineCode
{
    public static string Create()
    {
        var raw = Environment.MachineName + "|" + Environment.UserName + "|ZG122";
        // Keeps the first 16 uppercase hex characters, that is the first 8 hash bytes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 16);
    }
}
