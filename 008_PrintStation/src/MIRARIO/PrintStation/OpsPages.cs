/*
 * Serves the operations page by reading an HTML file embedded in this assembly and returning its
 * text, or a short fallback page when that resource cannot be found.
 */
using System.IO;

namespace MIRARIO.PrintStation
{
    // 运维页是嵌进程序集的静态资源，模板目录操作之外的增删改都走 API，
    // 所以这里只需要原样吐出 HTML。
    public static class OpsPages
    {
        private const string ResourceName = "MIRARIO.PrintStation.Ops.ops.html";

        public static string Index()
        {
            using var stream = typeof(OpsPages).Assembly.GetManifestResourceStream(ResourceName);
            if (stream is null)
            {
                return "<html><body>运维页资源缺失，请查看控制台日志。</body></html>";
            }

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
