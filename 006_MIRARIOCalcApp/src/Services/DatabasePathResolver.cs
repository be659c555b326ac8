/*
 * Picks the database file to open at startup, in priority order: an explicitly forced path, then a
 * previously saved path that still exists, then a default. The default is a legacy-named file in
 * the working directory if one is there. Otherwise it is a file under an application data folder,
 * which is created so the caller can create the database in it. Resolve falls back to
 * ResolveDefault only when the first two checks fail.
 */
using System;
using System.IO;

namespace MIRARIO.Calc.App.Services;

/// <summary>
/// 收口历史旧库文件名、默认发布库文件名和启动解析。
/// </summary>
public static class DatabasePathResolver
{
    /// <summary>
    /// 历史开发兼容库文件名。
    /// </summary>
    public const string LegacyFileName = "legacy-cases.db";

    /// <summary>
    /// 默认发布存储库文件名。
    /// </summary>
    public const string DefaultFileName = "cases.db";

    /// <summary>
    /// 解析启动数据库路径。
    /// </summary>
    /// <param name="forcedPath">命令行显式指定的数据库路径。</param>
    /// <param name="savedPath">上次保存的数据库路径。</param>
    /// <param name="currentDirectory">当前工作目录。</param>
    /// <param name="appDataRoot">应用数据根目录。</param>
    public static string Resolve(
        string? forcedPath,
        string? savedPath,
        string? currentDirectory = null,
        string? appDataRoot = null)
    {
        // A forced path is returned without checking that it exists, so it may name a file that
        // does not exist yet.
        if (!string.IsNullOrEmpty(forcedPath))
        {
            return forcedPath;
        }

        // A saved path whose file has since been removed falls through to the default instead of
        // being returned.
        if (!string.IsNullOrEmpty(savedPath) && File.Exists(savedPath))
        {
            return savedPath;
        }

        return ResolveDefault(currentDirectory, appDataRoot);
    }

    /// <summary>
    /// 解析默认启动数据库路径。
    /// </summary>
    /// <param name="currentDirectory">当前工作目录。</param>
    /// <param name="appDataRoot">应用数据根目录。</param>
    public static string ResolveDefault(
        string? currentDirectory = null,
        string? appDataRoot = null)
    {
        // A null or whitespace currentDirectory falls back to the process's current directory.
        var legacyPath = Path.Combine(
            string.IsNullOrWhiteSpace(currentDirectory) ? Environment.CurrentDirectory : currentDirectory,
            LegacyFileName);
        if (File.Exists(legacyPath))
        {
            return legacyPath;
        }

        var dataRoot = string.IsNullOrWhiteSpace(appDataRoot)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MIRARIO.Calc")
            : appDataRoot;
        var dataPath = Path.Combine(dataRoot, DefaultFileName);
        var dataDir = Path.GetDirectoryName(dataPath);
        // CreateDirectory does nothing if the folder already exists, so repeated startups are
        // harmless.
        if (!string.IsNullOrEmpty(dataDir))
        {
            Directory.CreateDirectory(dataDir);
        }

        return dataPath;
    }
}
