using System;
using System.IO;
using System.Threading;

namespace MIRARIO.PrintStation
{
    /// <summary>
    /// 同一台计算机、同一打印站标识只允许运行一个实例。
    /// 互斥量随进程退出自动释放；这里不依赖 PID 文件（容器重启不留陈旧锁）。
    /// </summary>
    public sealed class SingleInstance : IDisposable
    {
        private readonly Mutex? _mutex;

        private SingleInstance(Mutex? mutex, bool acquired)
        {
            _mutex = mutex;
            Acquired = acquired;
        }

        public bool Acquired { get; }

        public static SingleInstance TryAcquire(string stationId)
        {
            // The mutex name includes the station id, so different station ids on one machine can
            // run side by side. "Global\" makes it machine-wide: without it the name is per login
            // session (Windows and .NET on Linux alike).
            var name = @"Global\MIRARIO.PrintStation." + stationId;
            try
            {
                var mutex = new Mutex(initiallyOwned: true, name, out var createdNew);
                // createdNew false means another process already holds it; Acquired is then false
                // and Dispose will not release it.
                return new SingleInstance(mutex, createdNew);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException ||
                                       ex is IOException ||
                                       ex is WaitHandleCannotBeOpenedException)
            {
                // If the mutex cannot be created or opened, this reports not acquired, as if
                // another instance were running.
                return new SingleInstance(null, false);
            }
        }

        public void Dispose()
        {
            if (_mutex is null)
            {
                return;
            }

            try
            {
                if (Acquired)
                {
                    // Release must happen on the acquiring thread; ApplicationException from a
                    // wrong-thread release is swallowed and the handle is still disposed.
                    _mutex.ReleaseMutex();
                }
            }
            catch (ApplicationException)
            {
            }
            finally
            {
                _mutex.Dispose();
            }
        }
    }
}
