/*
 * Derives every station file location from one root directory, taken from --root or else the
 * application base directory. It also provides the argument lookup that StationOptionsStore uses.
 */
using System;
using System.IO;

namespace MIRARIO.PrintStation
{
    public sealed class StationPaths
    {
        // 打印站运行目录就是打包解压出来的目录，所有相对路径都以此为基准。
        private StationPaths(string root)
        {
            Root = root;
            DataDirectory = Path.Combine(root, "data");
            TemplateDirectory = Path.Combine(root, "templates");
            ArtifactDirectory = Path.Combine(DataDirectory, "artifacts");
            DatabasePath = Path.Combine(DataDirectory, "station.db");
            ConfigPath = Path.Combine(root, "station.json");
        }

        public string Root { get; }

        public string DataDirectory { get; }

        public string TemplateDirectory { get; }

        public string ArtifactDirectory { get; }

        public string DatabasePath { get; }

        public string ConfigPath { get; }

        public static StationPaths Parse(string[] args)
        {
            // Path.GetFullPath resolves a relative --root against the current working directory,
            // not the application directory.
            var root = ArgValue(args, "--root") ?? AppContext.BaseDirectory;

            return new StationPaths(Path.GetFullPath(root));
        }

        /// <summary>
        /// Both "--name value" and "--name=value" match case-insensitively, and the first match
        /// wins. A bare name as the last argument yields null: { "--port" } gives null, while {
        /// "--port=9000" } gives "9000".
        /// </summary>
        public static string? ArgValue(string[] args, string name)
        {
            for (var index = 0; index < args.Length; index++)
            {
                var arg = args[index];
                if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase) &&
                    index + 1 < args.Length)
                {
                    return args[index + 1];
                }

                if (arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                {
                    return arg[(name.Length + 1)..];
                }
            }

            return null;
        }
    }
}
