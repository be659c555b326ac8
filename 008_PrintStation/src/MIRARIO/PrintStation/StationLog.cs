/*
 * Records each log entry in three places: a bounded in-memory queue read by Tail, an optional
 * daily file under the log directory, and subscribers of the Written event, which the constructor
 * wires to the console by default. Each Write timestamps the entry, trims the queue, appends to
 * the file under a lock, then raises the event. File errors are swallowed. A directory that cannot
 * be created or pruned turns file output off for the lifetime of the instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MIRARIO.PrintStation
{
    public sealed record LogEntry(DateTimeOffset Time, string Level, string Message)
    {
        public override string ToString()
        {
            return $"{Time:yyyy-MM-dd HH:mm:ss} [{Level}] {Message}";
        }
    }

    /// <summary>
    /// 打印站日志：
    /// - **磁盘**：<c>{root}/logs/station-yyyyMMdd.log</c>（追加，保留最近 14 天）—— 权威留存，
    ///   进程被结束也有得查。
    /// - **内存环形**：2000 条，供 Tail 取最近若干条。
    /// - **控制台**：同一行照常输出。
    /// 写失败（权限 / 磁盘满）静默吞掉：日志设施绝不能把服务打垮。
    /// </summary>
    public sealed class StationLog
    {
        private const int Capacity = 2000;
        private const int KeepDays = 14;

        private readonly ConcurrentQueue<LogEntry> _entries = new();
        private readonly string? _logDirectory;
        private readonly object _fileGate = new();

        public StationLog(bool writeToConsole = true, string? logDirectory = null)
        {
            _logDirectory = logDirectory;
            if (_logDirectory is not null)
            {
                try
                {
                    Directory.CreateDirectory(_logDirectory);
                    PruneOldFiles(_logDirectory);
                }
                catch (IOException)
                {
                    // With the directory cleared, AppendToFile returns at once, so logging
                    // continues in memory and on the console only.
                    _logDirectory = null;
                }
                catch (UnauthorizedAccessException)
                {
                    _logDirectory = null;
                }
            }

            if (writeToConsole)
            {
                Written += entry => Console.WriteLine(entry.ToString());
            }
        }

        public string? LogDirectory => _logDirectory;

        public event Action<LogEntry>? Written;

        public void Info(string message) => Write("INF", message);

        public void Warn(string message) => Write("WRN", message);

        public void Error(string message) => Write("ERR", message);

        private void Write(string level, string message)
        {
            var entry = new LogEntry(DateTimeOffset.Now, level, message);
            _entries.Enqueue(entry);
            // Trimming after the enqueue keeps the queue near Capacity; concurrent writers can
            // briefly push the count past 2000 before the oldest entries are dequeued.
            while (_entries.Count > Capacity && _entries.TryDequeue(out _))
            {
            }

            AppendToFile(entry);
            Written?.Invoke(entry);
        }

        private void AppendToFile(LogEntry entry)
        {
            if (_logDirectory is null)
            {
                return;
            }

            try
            {
                lock (_fileGate)
                {
                    // The file name comes from the entry's own timestamp, so entries written after
                    // local midnight go to a new station-yyyyMMdd.log without any separate
                    // rotation step.
                    var file = Path.Combine(_logDirectory, $"station-{entry.Time:yyyyMMdd}.log");
                    File.AppendAllText(file, entry + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static void PruneOldFiles(string directory)
        {
            // Files last written before local midnight fourteen days ago are deleted; per-file
            // errors are ignored so one locked file does not stop the rest.
            var cutoff = DateTime.Now.Date.AddDays(-KeepDays);
            foreach (var file in Directory.EnumerateFiles(directory, "station-*.log"))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoff)
                    {
                        File.Delete(file);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public IReadOnlyList<string> Tail(int count)
        {
            // The count is clamped to 1..2000, so zero or negative requests still ask for one
            // entry; the double Reverse returns the newest entries in oldest-first order.
            var take = Math.Clamp(count, 1, Capacity);
            return _entries.Reverse().Take(take).Reverse().Select(e => e.ToString()).ToList();
        }
    }
}
