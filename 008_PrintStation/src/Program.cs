using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
#if WINDOWS
using System.Windows.Forms;
#endif
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MIRARIO.Calc.Rendering;
using MIRARIO.PrintStation;
using MIRARIO.Printing;

/// <summary>打印站进程：HTTP 接口 + 系统托盘。</summary>
/// <remarks>
/// 接口走 ASP.NET Core Kestrel；托盘用 WinForms 跑在独立 STA 线程。
/// 启动顺序：解析参数 → 读站点配置 → 打开数据库 + 扫描模板 → 构建打印服务 → 启动 HTTP → 显示托盘。
/// </remarks>
public class Program
{
    private static async Task<int> Main(string[] args)
    {
        var paths = StationPaths.Parse(args);
        var options = StationOptionsStore.LoadOrCreate(paths, args);
        var log = new StationLog(true, Path.Combine(paths.DataDirectory, "logs"));
        // Templates are ensured before TemplateStore is created over the same directory.
        StationOptionsStore.EnsureTemplates(paths, log);

        var db = new StationDb(paths.DatabasePath);
        var artifacts = new ArtifactStore(paths.ArtifactDirectory);
        var templates = new TemplateStore(paths.TemplateDirectory);
        PrintFontSet fonts;
        try
        {
            fonts = PrintFontSet.Create(options.Print);
        }
        catch (Exception ex)
        {
            ShowError("字体初始化失败：" + ex.Message);
            // Exit codes: 3 means font setup failed, 2 means another instance holds the lock, and
            // 0 means a normal shutdown.
            return 3;
        }

        var renderer = new DocumentRenderer(fonts, new RenderOptions { PrintDpi = 600 }, forGdiPlus: false);
        IPrintBackend backend = PrintBackendFactory.Create(options);
        var service = new PrintStationService(options, db, artifacts, templates, renderer, backend, log);

        var styleSync = new StyleSyncService(paths, options, log);

        // The instance lock is taken before the web host is built, so a second process exits with
        // code 2 without binding the listen address.
        using var single = SingleInstance.TryAcquire(options.ResolveStationId());
        if (!single.Acquired)
        {
            ShowError("打印站已在运行（同一台机器只允许一个实例）。");
            return 2;
        }

        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton(service);
        builder.Services.AddSingleton(db);
        builder.Services.AddSingleton(log);
        builder.Services.AddSingleton(styleSync);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);     // 静默默认请求日志，免得污染托盘日志
        var listenUrl = $"http://{options.ListenAddress}:{options.Port}";
        builder.WebHost.UseUrls(listenUrl);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            var cap = options.MaxFileRequestBytes <= 0 ? 33_554_432 : options.MaxFileRequestBytes;
            // Kestrel's hard ceiling is the file cap plus 4 MiB. With the default cap that is
            // 33,554,432 + 4,194,304 = 37,748,736 bytes. This ceiling also bounds bodies that
            // declare no Content-Length.
            kestrel.Limits.MaxRequestBodySize = cap + 4L * 1024 * 1024;
        });

        var app = builder.Build();

        var authGuard = new AuthGuard(options.AuthFailureLimitPerMinute);
        // Only paths under /v1 and /ops are checked here. Ops paths are always open to loopback
        // callers. Other callers need OpsLanEnabled and the station token, and their failures are
        // counted by authGuard.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            var isApi = path.StartsWith("/v1", StringComparison.OrdinalIgnoreCase);
            var isOps = path.StartsWith("/ops", StringComparison.OrdinalIgnoreCase);
            if (!isApi && !isOps)
            {
                await next();
                return;
            }

            var remoteIp = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            var isLocal = IsLoopback(context.Connection.RemoteIpAddress);
            if (isOps)
            {
                if (!isLocal)
                {
                    if (!options.OpsLanEnabled)
                    {
                        await Fail(context, 403, "forbidden", "运维接口仅允许本机访问（可在 station.json 开 opsLanEnabled）。");
                        return;
                    }

                    if (authGuard.IsLimited(remoteIp))
                    {
                        await Fail(context, 429, "rate_limited", "认证失败次数过多，请稍后再试。");
                        return;
                    }

                    if (!HasToken(context, options.Token))
                    {
                        authGuard.RegisterFailure(remoteIp);
                        await Fail(context, 401, "unauthorized", "运维接口需要站点令牌。");
                        return;
                    }
                }

                await next();
                return;
            }

            // A local anonymous request returns here, before the rate limit and client
            // registration, so it is never recorded as a client.
            if (options.AllowAnonymousLocal && isLocal)
            {
                await next();
                return;
            }

            // The limit is checked before the token, so an address that has hit the limit gets 429
            // even when it sends the correct token.
            if (authGuard.IsLimited(remoteIp))
            {
                await Fail(context, 429, "rate_limited", "认证失败次数过多，请稍后再试。");
                return;
            }

            if (!HasToken(context, options.Token))
            {
                authGuard.RegisterFailure(remoteIp);
                await Fail(context, 401, "unauthorized", "缺少或错误的站点令牌。");
                return;
            }

            var clientId = context.Request.Headers["X-MIRARIO-Client-Id"].ToString();
            var clientHost = context.Request.Headers["X-MIRARIO-Client-Host"].ToString();
            var clientIp = context.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
            var now = DateTimeOffset.Now.ToUnixTimeSeconds();
            // Once any client has been registered, every token request must carry a client id that
            // the database reports as enabled. Until then any holder of the token is admitted and
            // its id is recorded below.
            if (db.AnyClientRegistered())
            {
                if (string.IsNullOrWhiteSpace(clientId) || !db.IsClientEnabled(clientId))
                {
                    await Fail(context, 403, "forbidden", "该客户端未获授权或已被停用。");
                    return;
                }
            }

            // A blank client id is never registered. A non-blank one is recorded with the caller's
            // host header, remote IP and the current Unix seconds.
            if (!string.IsNullOrWhiteSpace(clientId))
            {
                db.RegisterClient(clientId, clientHost, clientIp, now);
            }

            await next();
        });

        app.MapGet("/v1/capabilities", (PrintStationService svc) => Results.Json(svc.GetCapabilities(), PrintApiJsonContext.Default.StationCapabilities));

        app.MapPost("/v1/preview", async (HttpContext context, PrintStationService svc) =>
        {
            PreviewRequest? request;
            try
            {
                request = await context.Request.ReadFromJsonAsync(PrintApiJsonContext.Default.PreviewRequest, context.RequestAborted);
            }
            catch (JsonException ex)
            {
                return Results.Json(new PrintApiError { Code = "bad_request", Message = "请求体不是合法 JSON：" + ex.Message }, PrintApiJsonContext.Default.PrintApiError, statusCode: 400);
            }

            if (request is null)
            {
                return Results.Json(new PrintApiError { Code = "bad_request", Message = "请求体为空。" }, PrintApiJsonContext.Default.PrintApiError, statusCode: 400);
            }

            return Results.Json(svc.Preview(request, context.Request.Headers["X-MIRARIO-Client-Host"].ToString(), context.Request.Headers["X-MIRARIO-Operator"].ToString()), PrintApiJsonContext.Default.PreviewResponse);
        });

        app.MapPost("/v1/print", async (HttpContext context, PrintStationService svc) =>
        {
            PrintJob? job;
            try
            {
                job = await context.Request.ReadFromJsonAsync(PrintApiJsonContext.Default.PrintJob, context.RequestAborted);
            }
            catch (JsonException ex)
            {
                return Results.Json(new PrintApiError { Code = "bad_request", Message = "请求体不是合法 JSON：" + ex.Message }, PrintApiJsonContext.Default.PrintApiError, statusCode: 400);
            }

            if (job is null)
            {
                return Results.Json(new PrintApiError { Code = "bad_request", Message = "请求体为空。" }, PrintApiJsonContext.Default.PrintApiError, statusCode: 400);
            }

            return Results.Json(svc.Submit(job, context.Request.Headers["X-MIRARIO-Client-Host"].ToString(), context.Request.Headers["X-MIRARIO-Operator"].ToString()), PrintApiJsonContext.Default.PrintJobAccepted);
        });

        app.MapPost("/v1/print-file", async (HttpContext context, PrintStationService svc) =>
        {
            var cap = svc.Options.MaxFileRequestBytes <= 0 ? 33_554_432 : svc.Options.MaxFileRequestBytes;
            // Only a declared Content-Length is checked here. A chunked body skips this 413 and is
            // bounded only by the Kestrel limit.
            if (context.Request.ContentLength is { } contentLength && contentLength > 0 && contentLength > cap)
            {
                return Results.Json(
                    new PrintApiError
                    {
                        Code = "file_too_large",
                        Message = $"请求体 {contentLength / 1024} KB，超过上限 {cap / 1024} KB。",
                    },
                    PrintApiJsonContext.Default.PrintApiError,
                    statusCode: 413);
            }

            PrintFileRequest? request;
            try
            {
                request = await context.Request.ReadFromJsonAsync(PrintApiJsonContext.Default.PrintFileRequest, context.RequestAborted);
            }
            catch (JsonException ex)
            {
                return Results.Json(new PrintApiError { Code = "bad_request", Message = "请求体不是合法 JSON：" + ex.Message }, PrintApiJsonContext.Default.PrintApiError, statusCode: 400);
            }

            if (request is null)
            {
                return Results.Json(new PrintApiError { Code = "bad_request", Message = "请求体为空。" }, PrintApiJsonContext.Default.PrintApiError, statusCode: 400);
            }

            try
            {
                // PrintFile errors are mapped here. StationException from the job routes below
                // reaches the wrapping middleware instead.
                var accepted = svc.PrintFile(request, context.Request.Headers["X-MIRARIO-Client-Host"].ToString(), context.Request.Headers["X-MIRARIO-Operator"].ToString());
                return Results.Json(accepted, PrintApiJsonContext.Default.PrintJobAccepted);
            }
            catch (StationException ex)
            {
                return Results.Json(new PrintApiError { Code = ex.Code, Message = ex.Message }, PrintApiJsonContext.Default.PrintApiError, statusCode: ex.StatusCode);
            }
        });

        app.MapGet("/v1/jobs/{jobId}", (string jobId, PrintStationService svc) => Results.Json(svc.GetStatus(jobId), PrintApiJsonContext.Default.PrintJobStatus));
        app.MapPost("/v1/jobs/{jobId}/cancel", (string jobId, PrintStationService svc) => Results.Json(svc.Cancel(jobId), PrintApiJsonContext.Default.PrintJobStatus));
        app.MapPost("/v1/jobs/{jobId}/reprint", (string jobId, PrintStationService svc) => Results.Json(svc.Reprint(jobId), PrintApiJsonContext.Default.PrintJobStatus));

        // 运维推送样式包 zip；写入模板目录。鉴权走站点令牌。
        app.MapPost("/v1/templates/package", async (HttpContext context) =>
        {
            // The pattern is false when Content-Length is absent, so such an upload is read fully
            // into memory below, up to the Kestrel limit. 8 MiB is 8,388,608 bytes.
            if (context.Request.ContentLength is > 8L * 1024 * 1024)
            {
                return FailResult(413, "bad_request", "样式包太大（上限 8MB）。");
            }

            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                await context.Request.Body.CopyToAsync(ms);
                bytes = ms.ToArray();
            }

            if (bytes.Length == 0)
            {
                return FailResult(400, "bad_request", "请求体为空（应传 zip）。");
            }

            var outcome = TemplateImporter.Import(paths.TemplateDirectory, bytes);
            if (!outcome.Ok)
            {
                log.Warn("样式推送被拒：" + outcome.Message);
                return FailResult(400, "bad_request", outcome.Message);
            }

            log.Info("收到样式推送：" + outcome.Message + (outcome.Regions.Count > 0 ? "；地区 " + string.Join(",", outcome.Regions) : string.Empty));
            return Ok(new { ok = true, templateId = outcome.TemplateId, written = outcome.Written, regions = outcome.Regions, message = outcome.Message });
        });

        // 站点自运维页。
        app.MapGet("/ops", () => Results.Content(OpsPages.Index(), "text/html; charset=utf-8"));
        app.MapGet("/ops/status", (PrintStationService svc, StyleSyncService styleSync) =>
        {
            var stationId = options.ResolveStationId();
            var version = BuildInfo.Version;
            var buildTime = BuildInfo.BuildTime;
            var paused = svc.Paused;
            var backend = svc.Backend.Name;
            var dryRun = options.DryRun;
            var counts = svc.Database.CountByStatus();
            var audits = svc.Database.CountAudits(null);
            var templateRoot = svc.Templates.Root;
            var pid = Environment.ProcessId;
            var sync = new
            {
                enabled = styleSync.Enabled,
                server = options.StyleServerUrl,
                intervalMinutes = options.StyleSyncIntervalMinutes,
                lastRun = styleSync.LastRunAt?.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                lastSummary = styleSync.LastSummary,
                lastError = styleSync.LastError,
            };

            return Ok(new { stationId, version, buildTime, paused, backend, dryRun, counts, audits, templateRoot, pid, styleSync = sync });
        });

        app.MapPost("/ops/style-sync", async (StyleSyncService styleSync) =>
        {
            var outcome = await styleSync.SyncAsync();
            return Ok(new { ok = outcome.Error is null, updated = outcome.Updated, message = outcome.Summary });
        });

        app.MapGet("/ops/printers", (PrintStationService svc) => Ok(svc.GetCapabilities().Printers));

        app.MapGet("/ops/templates", (PrintStationService svc) => Ok(svc.Templates.List().Select(t => new
        {
            t.TemplateId,
            t.Title,
            t.Version,
            t.Available,
            t.Note,
            t.LayoutPath,
            Regions = svc.Templates.EnumerateRegionStyles(t.TemplateId),
        })));

        // With no paging parameters the list returns 50 rows from offset 0.
        app.MapGet("/ops/jobs", (PrintStationService svc, string? status, int? limit, int? offset) =>
            Ok(svc.Database.List(status, limit ?? 50, offset ?? 0).Select(t => new
            {
                t.JobId,
                t.Status,
                t.TemplateId,
                t.TemplateVersion,
                t.CaseNo,
                t.Operator,
                t.ClientHost,
                t.Printer,
                t.Copies,
                t.Source,
                t.RetryCount,
                t.PrintSeq,
                t.ErrorMessage,
                t.CreatedAt,
                t.StartedAt,
                t.FinishedAt,
            })));

        app.MapPost("/ops/jobs/{jobId}/retry", (string jobId, PrintStationService svc) =>
        {
            var ok = svc.Database.TryRequeueFailed(jobId, DateTimeOffset.Now.ToUnixTimeSeconds());
            // TryRequeueFailed returns false when the job's current state does not allow
            // requeueing, which is reported as 409.
            return ok ? Ok(new { jobId, requeued = true }) : FailResult(409, "conflict", "任务当前状态不允许重排。");
        });

        app.MapPost("/ops/jobs/{jobId}/cancel", (string jobId, PrintStationService svc) => Results.Json(svc.Cancel(jobId), PrintApiJsonContext.Default.PrintJobStatus));

        app.MapGet("/ops/audits", (PrintStationService svc, int? limit, int? offset, string? caseNo, string? source) =>
            Ok(svc.Database.ListAudits(limit ?? 50, offset ?? 0, caseNo, source).Select(a => new
            {
                a.Id,
                a.JobId,
                a.CaseNo,
                a.TemplateId,
                a.TemplateVersion,
                a.PrintSeq,
                a.Operator,
                a.ClientHost,
                a.Station,
                a.Printer,
                a.Copies,
                a.Source,
                a.Result,
                a.PdfSha256,
                a.Detail,
                a.CreatedAt,
            })));

        app.MapGet("/ops/calibration", (PrintStationService svc) => Ok(svc.Database.ListCalibration()));
        app.MapPut("/ops/calibration", async (HttpContext context, PrintStationService svc) =>
        {
            var record = await context.Request.ReadFromJsonAsync<CalibrationRecord>(context.RequestAborted);
            if (record is null || string.IsNullOrWhiteSpace(record.Printer))
            {
                return FailResult(400, "bad_request", "缺少 printer。");
            }

            // The server overwrites UpdatedAt, so any value sent by the client is ignored.
            record.UpdatedAt = DateTimeOffset.Now.ToUnixTimeSeconds();
            svc.Database.SaveCalibration(record);
            return Ok(record);
        });

        app.MapPost("/ops/pause", (HttpContext context, PrintStationService svc, string? reason) =>
        {
            svc.Pause(reason);
            return Ok(new { paused = true, reason });
        });

        app.MapPost("/ops/resume", (PrintStationService svc) =>
        {
            svc.Resume();
            return Ok(new { paused = false });
        });

        app.MapGet("/ops/log", (int? lines) => Ok(log.Tail(lines ?? 200)));

        app.MapGet("/ops/clients", (PrintStationService svc) => Ok(svc.Database.ListClients().Select(c => new
        {
            c.ClientId,
            c.HostName,
            c.Ip,
            c.Enabled,
            c.LastSeenAt,
        })));
        // The enabled flag is bound from the query string.
        app.MapPost("/ops/clients/{clientId}/enabled", (string clientId, bool enabled, PrintStationService svc) =>
        {
            svc.Database.SetClientEnabled(clientId, enabled);
            return Ok(new { clientId, enabled });
        });

        // The token is shown only to loopback callers, even when opsLanEnabled admits LAN callers
        // to the other ops routes.
        app.MapGet("/ops/token", (HttpContext context) => IsLoopback(context.Connection.RemoteIpAddress) ? Ok(new { token = options.Token }) : FailResult(403, "forbidden", "令牌仅允许在本机查看。"));

        // This wraps the endpoints and maps StationException to its own status and code. Anything
        // else becomes a 500 and is logged. Errors thrown in the auth middleware above are not
        // caught here.
        app.Use(async (context, next) =>
        {
            try
            {
                await next();
            }
            catch (StationException ex)
            {
                await Fail(context, ex.StatusCode, ex.Code, ex.Message);
            }
            catch (Exception ex)
            {
                log.Error($"未处理异常 {context.Request.Method} {context.Request.Path}：{ex}");
                await Fail(context, 500, "station_error", "打印站内部错误，详见运维页日志。");
            }
        });

        // Style sync starts only after Kestrel is listening.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            log.Info($"打印站已启动：{listenUrl}（站点 {options.ResolveStationId()}，后端 {backend.Name}{(options.DryRun ? "，试运行" : string.Empty)}）");
            log.Info("模板目录：" + paths.TemplateDirectory + "；数据目录：" + paths.DataDirectory);
            log.Info("站点令牌：" + (string.IsNullOrEmpty(options.Token) ? "（未设置）" : "已设置，本机可在运维页查看"));
            styleSync.Start();
        });

        // The worker is started before the host and ends on ApplicationStopping. The task is not
        // awaited.
        _ = Task.Run(() => PrintWorker.RunAsync(service, log, app.Lifetime.ApplicationStopping));

        await app.StartAsync();

#if WINDOWS
        // The tray needs an STA thread with its own message loop. As a background thread it does
        // not keep the process alive, and exiting from the tray stops the host.
        var trayThread = new Thread(() =>
        {
            ApplicationConfiguration.Initialize();
            using var tray = new TrayHost(service, options, paths, log, () => app.Lifetime.StopApplication());
            Application.Run();
        })
        {
            IsBackground = true,
            Name = "PrintStation.Tray",
        };
        trayThread.SetApartmentState(ApartmentState.STA);
        trayThread.Start();
#endif

        try
        {
            await app.WaitForShutdownAsync();
        }
        finally
        {
            // Fonts are disposed only after the host has stopped, so a request still rendering
            // cannot use a disposed font set.
            await app.StopAsync();
            fonts.Dispose();
        }

        return 0;
    }

    // ------------------------------------------------------------------ 辅助

    internal static void ShowError(string message)
    {
        // MessageBox can throw when no interactive desktop is available, so the message falls back
        // to stderr.
#if WINDOWS
        try
        {
            MessageBox.Show(message, "打印站", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception)
        {
            Console.Error.WriteLine(message);
        }
#else
        Console.Error.WriteLine(message);
#endif
    }

    internal static bool IsLoopback(IPAddress? address)
    {
        return address is not null && (IPAddress.IsLoopback(address) || (address.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(address.MapToIPv4())));
    }

    internal static bool HasToken(HttpContext context, string expected)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header))
        {
            return false;
        }

        // Both "Bearer <token>" and a bare token are accepted, and the prefix is matched
        // case-insensitively.
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : header.Trim();
        // An empty configured token makes every token check fail, so an unset token never admits
        // anyone.
        if (token.Length == 0 || expected.Length == 0)
        {
            return false;
        }

        var a = Encoding.UTF8.GetBytes(token);
        var b = Encoding.UTF8.GetBytes(expected);
        // FixedTimeEquals only runs on inputs of equal length. A length mismatch returns false at
        // once.
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// Ops responses are mostly anonymous objects, so they go through the reflection serializer
    /// with OpsJson.Options rather than the source-generated context.
    /// </summary>
    internal static IResult Ok(object value) => Results.Text(JsonSerializer.Serialize(value, OpsJson.Options), "application/json; charset=utf-8");

    internal static IResult FailResult(int status, string code, string message) => Results.Json(new PrintApiError { Code = code, Message = message }, PrintApiJsonContext.Default.PrintApiError, statusCode: status);

    internal static async Task Fail(HttpContext context, int status, string code, string message)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsJsonAsync(new PrintApiError { Code = code, Message = message }, PrintApiJsonContext.Default.PrintApiError);
    }
}
