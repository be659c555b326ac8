/*
 * Collects hardware and OS identifiers on Linux and macOS by reading system files, and returns
 * them together in one UnixHardwareInfo. Each reader catches its own errors and falls back to an
 * empty string, so a missing file or a denied read only blanks that one field. The root volume
 * value first finds the device mounted at "/" in mountinfo and then maps it to a UUID via the
 * by-uuid symlinks, falling back to the device path. The processor value combines the CPU model
 * text with the number of processor entries.
 */
using System;
using System.IO;

namespace MIRARIO.Calc.App.Licensing.Native;

internal readonly record struct UnixHardwareInfo(
    string MachineId,
    string VolumeSerial,
    string SystemUuid,
    string ProcessorId,
    string BoardSerial)
{
    public static UnixHardwareInfo Empty =>
        new(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
}

/// <summary>
/// 非 Windows 系统(Linux / macOS)的指纹采集:
/// - machine-id: /etc/machine-id 或 /var/lib/dbus/machine-id
/// - root volume serial: /proc/self/mountinfo 取根分区设备,再经 /dev/disk/by-uuid/... 映射为 UUID
/// - system UUID: /sys/class/dmi/id/product_uuid
/// - processor: /proc/cpuinfo 的 model name 与处理器数量
/// - board serial: /sys/class/dmi/id/board_serial
/// </summary>
internal static class UnixFingerprint
{
    public static UnixHardwareInfo Read() => new(
        ReadFirstNonEmpty("/etc/machine-id", "/var/lib/dbus/machine-id"),
        ReadRootFileSystemUuid(),
        ReadFirstNonEmpty("/sys/class/dmi/id/product_uuid"),
        ReadProcessorId(),
        ReadFirstNonEmpty("/sys/class/dmi/id/board_serial"));

    /// <summary>
    /// Paths are tried in order, and the first one with non-whitespace content wins, trimmed.
    /// </summary>
    private static string ReadFirstNonEmpty(params string[] paths)
    {
        foreach (var path in paths)
        {
            var value = ReadSmallFile(path);
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return string.Empty;
    }

    private static string ReadSmallFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return string.Empty;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            var buffer = new char[4096];
            // A single read of at most 4096 characters is taken, which is enough for these
            // one-line system files; longer content is cut off.
            var read = reader.Read(buffer, 0, buffer.Length);
            return read <= 0 ? string.Empty : new string(buffer, 0, read);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string ReadRootFileSystemUuid()
    {
        var device = ReadRootDevice();
        if (string.IsNullOrEmpty(device)) return string.Empty;

        // 从 /dev/disk/by-uuid/* 倒查:找到对应设备 uuid
        var uuid = MapDeviceToUuid(device);
        // When no by-uuid link matches, the device path itself, such as "/dev/sda1", is used as
        // the volume value.
        return string.IsNullOrEmpty(uuid) ? device : uuid;
    }

    /// <summary>直接读 /proc/self/mountinfo 的挂载点信息,找到以 / 挂载的分区块设备。</summary>
    private static string ReadRootDevice()
    {
        try
        {
            if (!File.Exists("/proc/self/mountinfo")) return string.Empty;
            foreach (var line in File.ReadLines("/proc/self/mountinfo"))
            {
                var parts = line.Split(' ');
                // Fields are split on single spaces; lines with fewer than five fields cannot hold
                // a mount point and are skipped.
                if (parts.Length < 5) continue;
                // mountinfo: [id] [parent] [maj:min] [root] [mount point] [opts] [- type src options]
                var mountPoint = parts[4];
                if (mountPoint != "/") continue;

                // The optional fields before the lone "-" vary in number, so the source is located
                // relative to that separator rather than at a fixed index.
                var separator = Array.IndexOf(parts, "-");
                if (separator >= 0 && separator + 2 < parts.Length)
                {
                    // 挂载源字段是 (separator + 2)
                    var source = parts[separator + 2];
                    if (source.StartsWith("/dev/", StringComparison.Ordinal))
                        return source;
                }
            }
        }
        catch { }
        return string.Empty;
    }

    private static string MapDeviceToUuid(string device)
    {
        try
        {
            if (!Directory.Exists("/dev/disk/by-uuid")) return string.Empty;
            // The device path and each link target are normalized with GetFullPath before an
            // exact, case-sensitive comparison.
            var target = Path.GetFullPath(device);
            foreach (var link in Directory.EnumerateFiles("/dev/disk/by-uuid"))
            {
                try
                {
                    // Symlinks are followed to their final target; a link that cannot be resolved
                    // is skipped without ending the scan.
                    var resolved = File.ResolveLinkTarget(link, returnFinalTarget: true);
                    if (resolved is null) continue;
                    var path = Path.GetFullPath(resolved.FullName);
                    if (string.Equals(path, target, StringComparison.Ordinal))
                    {
                        // The link's file name is the filesystem UUID that is returned.
                        return Path.GetFileName(link);
                    }
                }
                catch { }
            }
        }
        catch { }
        return string.Empty;
    }

    private static string ReadProcessorId()
    {
        try
        {
            if (!File.Exists("/proc/cpuinfo")) return string.Empty;
            var model = string.Empty;
            var count = 0;
            foreach (var line in File.ReadLines("/proc/cpuinfo"))
            {
                // Every line starting with "processor" is counted, while the model is taken from
                // the first "model name" or "Model" line only.
                if (line.StartsWith("processor", StringComparison.Ordinal)) count++;
                else if (model.Length == 0 && line.StartsWith("model name", StringComparison.Ordinal))
                {
                    var idx = line.IndexOf(':');
                    if (idx > 0) model = line[(idx + 1)..].Trim();
                }
                else if (model.Length == 0 && line.StartsWith("Model", StringComparison.Ordinal))
                {
                    // ARM Linux 用 "Model: xxx"
                    var idx = line.IndexOf(':');
                    if (idx > 0) model = line[(idx + 1)..].Trim();
                }
            }

            if (model.Length == 0 && count == 0) return string.Empty;
            // The model and the count are joined with '#', for example a model "X" with 8
            // processor lines gives "X#8", and a count with no model gives "#8".
            return $"{model}#{count}";
        }
        catch
        {
            return string.Empty;
        }
    }
}
