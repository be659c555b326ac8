/*
 * Runs a polling loop that asks the print station service to process one unit of work per pass
 * until the token is cancelled. An idle pass waits one second before polling again. An unexpected
 * exception is logged and followed by a three-second pause. Cancellation, whether during a call or
 * during either pause, ends the loop and logs that it stopped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MIRARIO.PrintStation
{
    internal static class PrintWorker
    {
        public static async Task RunAsync(PrintStationService service, StationLog log, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var handled = await service.ProcessOnceAsync(ct).ConfigureAwait(false);
                    if (!handled)
                    {
                        await Task.Delay(1000, ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    log.Error("打印循环异常：" + ex.Message);
                    try
                    {
                        await Task.Delay(3000, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }

            log.Info("打印循环已停止。");
        }
    }
}
