/*
 * Reads the firmware SMBIOS table through GetSystemFirmwareTable and pulls three identifiers from
 * it: the system UUID, the baseboard serial and the processor id. ReadRawTable sizes and copies
 * the table, Parse walks its structures, and ReadStringTable and GetString resolve the text fields
 * that a structure points to by index. Every failure on this path, whether in the native call, a
 * size check or the parsing, ends in SmbiosInfo.Empty or in an empty field, so Read never throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MIRARIO.Calc.App.Licensing.Native;

internal sealed record SmbiosInfo(string SystemUuid, string BoardSerial, string ProcessorId)
{
    /// <summary>
    /// Shared all-empty result returned on any failure; Parse also yields empty fields when a
    /// structure is missing.
    /// </summary>
    public static readonly SmbiosInfo Empty = new(string.Empty, string.Empty, string.Empty);
}

/// <summary>
/// Windows 用 Kernel32.GetSystemFirmwareTable(RSMB) 读 SMBIOS raw table,
/// 解析 Type 1(UUID) / Type 2(Board Serial) / Type 4(Processor ID)。
/// 读取失败时返回 <see cref="SmbiosInfo.Empty"/>。
/// </summary>
internal static class SmbiosReader
{
    // 'RSMB'
    private const uint SmbiosSignature = 0x52_53_4D_42;

    public static SmbiosInfo Read()
    {
        try
        {
            var raw = ReadRawTable();
            return raw is null ? SmbiosInfo.Empty : Parse(raw);
        }
        catch
        {
            return SmbiosInfo.Empty;
        }
    }

    private static byte[]? ReadRawTable()
    {
        // The first call passes a null buffer only to learn the required size; zero, or anything
        // over 4 MiB, is treated as unavailable.
        var size = NativeMethods.GetSystemFirmwareTable(SmbiosSignature, 0, IntPtr.Zero, 0);
        if (size is 0 or > (4u * 1024 * 1024))
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            var getSize2 = NativeMethods.GetSystemFirmwareTable(SmbiosSignature, 0, buffer, size);
            // The second call must return a nonzero size that fits the buffer, otherwise the table
            // is dropped; only the bytes actually returned are copied.
            if (getSize2 == 0 || getSize2 > size) return null;
            var result = new byte[(int)getSize2];
            Marshal.Copy(buffer, result, 0, (int)getSize2);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    internal static SmbiosInfo Parse(byte[] raw)
    {
        // Inputs shorter than 12 bytes are rejected before the header length is read from bytes 4
        // to 7.
        if (raw.Length < 12) return SmbiosInfo.Empty;

        // RawSMBIOSData header:
        //   [0] DMIVersion.Major [1] Minor [2] DmiRevision [3] Reserved
        //   [4..7] Length (little-endian)
        // Structures follow at offset 8.
        var tableLength = BitConverter.ToInt32(raw, 4);
        var start = 8;
        // The walk is clamped to the smaller of the declared length and the actual buffer; for
        // example, a 100-byte buffer declaring 500 bytes stops at offset 100.
        var end = Math.Min(raw.Length, start + tableLength);
        if (end <= start) return SmbiosInfo.Empty;

        string uuid = string.Empty;
        string boardSerial = string.Empty;
        string procId = string.Empty;

        var pos = start;
        // 防止 bogus 数据导致死循环
        var maxIterations = 4096;
        // Each pass needs at least the 4-byte structure header, and the 4096-iteration cap bounds
        // the loop even when the data does not move pos forward as expected.
        while (pos + 4 <= end && maxIterations-- > 0)
        {
            var type = raw[pos];
            var length = raw[pos + 1];
            // A declared length under 4 or a structure running past end stops the walk, keeping
            // whatever was found before it.
            if (length < 4) break;   // 非法
            var recordStart = pos;
            var recordEnd = pos + length;
            if (recordEnd > end) break;
            // The string table starts right after the formatted area, and bodyEnd is where the
            // next structure is expected to begin.
            var strings = ReadStringTable(raw, recordEnd, end, out var bodyEnd);

            switch (type)
            {
                case 1: // System Information
                    // The UUID is read only when the formatted area covers its 16 bytes at offset
                    // 0x08, and a UUID of all zeros or all 0xFF is treated as not set.
                    if (length >= 0x19 /* UUID 16 字节起始于 0x08*/)
                    {
                        var slice = raw.AsSpan(recordStart + 0x08, 16);
                        if (!IsBlankUuid(slice))
                        {
                            uuid = Convert.ToHexString(slice);
                        }
                    }
                    break;
                case 2: // Baseboard
                    if (length >= 0x08)
                    {
                        // Byte 0x07 holds a 1-based index into the structure's string table, not
                        // the serial text itself.
                        var serialIndex = raw[recordStart + 0x07];
                        boardSerial = GetString(strings, serialIndex);
                    }
                    break;
                case 4: // Processor
                    if (length >= 0x10)
                    {
                        // 0x08 Processor ID 8 字节
                        var slice = raw.AsSpan(recordStart + 0x08, 8);
                        // The 8 processor id bytes at offset 0x08 are hex-encoded only when they
                        // are neither all zeros nor all 0xFF.
                        if (!IsAllZeroOrOnes(slice))
                        {
                            procId = Convert.ToHexString(slice);
                        }
                    }
                    break;
            }

            pos = bodyEnd;
        }

        // When several structures of the same type exist, the last one that passes its checks
        // wins. Each value then passes through Clean.
        return new SmbiosInfo(
            Clean(uuid),
            Clean(boardSerial),
            Clean(procId));
    }

    /// <summary>返回 string table 结尾终止偏移量 bodyEnd 并解析字符串;
    /// 每条 SMBIOS 记录末尾以双 \0 结束字符串表。</summary>
    private static List<string> ReadStringTable(byte[] raw, int offset, int end, out int bodyEnd)
    {
        var result = new List<string>();
        var cursor = offset;
        // Strings are read as ASCII up to each zero byte; an empty string marks the end of the
        // table, and the run of zero bytes that follows it is skipped.
        while (cursor < end)
        {
            var stringStart = cursor;
            while (cursor < end && raw[cursor] != 0) cursor++;
            if (cursor == stringStart) // 空串起始 = 字符串表结尾,跳过其后的 \0
            {
                while (cursor < end && raw[cursor] == 0) cursor++;
                break;
            }
            result.Add(Encoding.ASCII.GetString(raw, stringStart, cursor - stringStart));
            cursor++;
        }
        // bodyEnd never falls below offset, so the caller's position cannot move backwards.
        bodyEnd = Math.Max(cursor, offset);
        return result;
    }

    private static string GetString(List<string> strings, int index)
    {
        // SMBIOS string indexes are 1-based and 0 means no string, so index 0 or one past the
        // count gives an empty string.
        if (index <= 0 || index > strings.Count) return string.Empty;
        return strings[index - 1];
    }

    private static bool IsBlankUuid(ReadOnlySpan<byte> span)
    {
        var allZero = true;
        var allOnes = true;
        foreach (var b in span)
        {
            if (b != 0) allZero = false;
            if (b != 0xFF) allOnes = false;
        }
        return allZero || allOnes;
    }

    private static bool IsAllZeroOrOnes(ReadOnlySpan<byte> span)
    {
        var allZero = true;
        var allOnes = true;
        foreach (var b in span)
        {
            if (b != 0) allZero = false;
            if (b != 0xFF) allOnes = false;
        }
        return allZero || allOnes;
    }

    private static string Clean(string value)
    {
        // Blank values and common placeholder texts such as "Default string" become empty, so they
        // are never reported as real identifiers.
        if (string.IsNullOrWhiteSpace(value) ||
            value.Equals("Not Settable", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Default string", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return value.Trim();
    }
}
