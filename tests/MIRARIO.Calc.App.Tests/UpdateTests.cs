/*
 * Tests the update pipeline with scratch folders, SQLite case databases and a CloudStub host that
 * accepts releases published over HTTP. The helpers create a case_record table at user_version 6
 * with a chosen number of rows, run SQL over unpooled connections, and publish a package under a
 * version. The tests follow the update order: check and preflight, download and refusal of a
 * corrupted package, backup and its verification, and the prepared apply plan. They then cover the
 * state the health checks record after update, rollback or abort, the install switches run in a
 * child dotnet process, and the exit gate with its prepare-exit marker.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Data.Sqlite;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Styles;
using MIRARIO.Calc.App.Services.Update;
using MIRARIO.CloudStub;
using Xunit;

namespace MIRARIO.Calc.App.Tests;

/// <summary>Update: check against the update stand-in, download, backup, apply callbacks, install switches.</summary>
public class UpdateTests
{
    /// <summary>
    /// Each call creates a new uniquely suffixed temp folder, so two calls with the same name never
    /// share files.
    /// </summary>
    private static string Scratch(string name) => Directory.CreateTempSubdirectory(name + "-").FullName;

    /// <summary>A case database with <paramref name="cases"/> rows (what the backup and the install check count).</summary>
    private static string CaseDatabase(string folder, int cases)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "cases.db");
        // user_version 6 is the value the backup later records in its manifest; one INSERT per
        // case gives ids case-0, case-1 and so on.
        Execute(path, "CREATE TABLE case_record(id TEXT); PRAGMA user_version = 6;");
        for (var i = 0; i < cases; i++) Execute(path, $"INSERT INTO case_record VALUES ('case-{i}');");
        return path;
    }

    private static void Execute(string database, string sql)
    {
        // Pooling=False keeps no pooled connection holding the database file open after each
        // statement, so backup, apply and install code can copy or change it right after.
        using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static object? Scalar(string database, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Starts a stub on its own scratch data folder and also returns that folder, so a test can
    /// overwrite stored release files in place.
    /// </summary>
    private static async Task<(Microsoft.AspNetCore.Builder.WebApplication Stub, string Url, string Data)> StubAsync()
    {
        var data = Scratch("update-stub");
        var (stub, url) = await CloudStubHost.StartAsync(data);
        return (stub, url, data);
    }

    private static async Task PublishAsync(string url, string version, byte[] package)
    {
        using var http = new HttpClient();
        // Posts the package bytes as the request body, with the version and a fixed note in the
        // query; EnsureSuccessStatusCode throws if the stub rejects the post.
        var response = await http.PostAsync($"{url}/api/win/v5/app-update/releases?version={version}&notes=修正", new ByteArrayContent(package));
        response.EnsureSuccessStatusCode();
    }

    [AvaloniaFact]
    public async Task Update_window_checks_the_stand_in_up_to_date_then_a_newer_release_with_preflight_rows()
    {
        var (stub, url, _) = await StubAsync();
        await using var _ = stub;
        // Publishing the app's own version first makes the window show 已是最新 (up to date);
        // publishing 99.0.0 afterwards turns it to 有新版本 (new version) on the recheck.
        await PublishAsync(url, DocumentStyleSyncService.AppVersion, [1, 2, 3]);
        var window = new UpdateWindow(new AppSettings { ServerBaseUrl = url, RegionCode = "110000" }, string.Empty);
        window.Show();
        var pill = window.FindControl<TextBlock>("StatePillText")!;
        await MainUi.UntilAsync(() => pill.Text == "已是最新");

        await PublishAsync(url, "99.0.0", [4, 5, 6, 7]);
        DocWindows.Click(window, "重新检查");
        await MainUi.UntilAsync(() => pill.Text == "有新版本");
        Assert.Contains("99.0.0", window.FindControl<TextBlock>("StatusText")!.Text);
        window.Close();

        // A direct check for the same version and region returns the 99.0.0 release, which the
        // preflight's server row must then mention.
        var check = await new UpdateClient(url).CheckAsync(DocumentStyleSyncService.AppVersion, null, "110000", "stable", "x64", "linux");
        var paths = new UpdatePaths(Scratch("update-preflight"));
        // With a one-case database and an unsaved draft the preflight still passes. Among the
        // warnings other than the disk row, the draft warning must be the only one.
        var preflight = new UpdatePreflight(new UpdatePreflightOptions { DatabasePath = CaseDatabase(paths.AppDataRoot, 1), DraftSaved = false }, paths).Run();
        preflight.Attach(UpdatePreflight.ServerItem(check));
        Assert.True(preflight.Ok, preflight.Summary);
        Assert.Equal(UpdatePreflightLevel.Ok, preflight.Items.Single(i => i.Id == "database").Level);
        Assert.Equal("draft", Assert.Single(preflight.Warnings.Where(i => i.Id != "disk")).Id);
        Assert.Contains("99.0.0", preflight.Items.Single(i => i.Id == "server").Detail);

        // Without a database path, the database row becomes the first blocker.
        var blocked = new UpdatePreflight(new UpdatePreflightOptions { DatabasePath = null }, paths).Run();
        Assert.Equal("database", blocked.FirstBlocker?.Id);
    }

    [Fact]
    public async Task Package_is_downloaded_and_verified_and_a_corrupted_one_refused()
    {
        var (stub, url, data) = await StubAsync();
        await using var _ = stub;
        // (byte)i wraps around, so the package is the sequence 0 to 255 repeated over 5000 bytes.
        var package = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        await PublishAsync(url, "99.0.1", package);
        // Checking from 3.15.1 without a region returns the 99.0.1 release published just before.
        var release = (await new UpdateClient(url).CheckAsync("3.15.1", null, null, "stable", "x64", "linux")).Release!;
        var verifier = new UpdatePackageVerifier(url, new UpdatePaths(Scratch("update-download")));

        var downloaded = await verifier.DownloadAsync(release);
        Assert.True(downloaded.Ok, downloaded.Message);
        Assert.Equal(package, File.ReadAllBytes(downloaded.PackageFile!));

        package[100] ^= 0xFF;
        // Flipping byte 100 and overwriting the stub's stored package keeps the release metadata
        // but changes the content. The second download must then fail its check and leave no
        // target file behind.
        File.WriteAllBytes(Path.Combine(data, "updates", "99.0.1", "package.zip"), package);
        var refused = await verifier.DownloadAsync(release);
        Assert.False(refused.Ok);
        Assert.Contains("校验不通过", refused.Message);
        Assert.False(File.Exists(verifier.BuildTargetFile(release)));
    }

    [Fact]
    public void Backup_is_created_verified_and_a_changed_copy_fails_verification()
    {
        var paths = new UpdatePaths(Scratch("update-backup"));
        // HashProgramFiles false skips hashing files under the scratch AppRoot, so only the
        // database copy is checked.
        var service = new UpdateBackupService(paths) { AppRoot = Scratch("update-app"), HashProgramFiles = false };
        var backup = service.Create(new UpdateBackupRequest { DatabasePath = CaseDatabase(paths.AppDataRoot, 2), FromVersion = "3.15.1", ToVersion = "99.0.0" });
        Assert.True(backup.Ok, backup.Message);
        // The manifest records the database's user_version, which is 6 from CaseDatabase.
        Assert.Equal(6, backup.Manifest!.Database!.UserVersion);
        Assert.True(service.Verify(backup.Directory!).Ok);

        // Appending one byte to the backed-up database copy must make Verify report an error
        // naming that copy's relative path.
        File.AppendAllText(Path.Combine(backup.Directory!, backup.Manifest.Database.BackupRel), "x");
        Assert.Contains(service.Verify(backup.Directory!).Errors, e => e.Contains(backup.Manifest.Database.BackupRel));
    }

    [Fact]
    public void Update_callbacks_record_the_state_the_main_window_reads()
    {
        var paths = new UpdatePaths(Scratch("update-apply"));
        var database = CaseDatabase(paths.AppDataRoot, 2);
        var appRoot = Scratch("update-app");
        var backup = new UpdateBackupService(paths) { AppRoot = appRoot, HashProgramFiles = false }
            .Create(new UpdateBackupRequest { DatabasePath = database, FromVersion = "3.15.1", ToVersion = "99.0.0" });
        var package = Path.Combine(appRoot, "package.zip");
        File.WriteAllBytes(package, [1]);
        var applier = new UpdateApplier(paths);
        var store = new UpdateStateStore(paths);
        var health = new UpdateHealthCheck(paths);
        // Runs once per scenario and prepares a fresh plan from the same backup. It checks that
        // the state reads "running" and that the generated script contains the plan's nonce, and
        // on non-Windows systems it expects Launch to fail.
        UpdatePendingPlan Prepare()
        {
            var prepared = applier.Prepare(new UpdateApplyRequest
            {
                PackageFile = package, BackupDirectory = backup.Directory!, BackupId = backup.BackupId, DatabasePath = database,
                AppRoot = appRoot, StationRoot = null!, WorkingDirectory = appRoot, FromVersion = "3.15.1", ToVersion = "99.0.0"
            });
            Assert.True(prepared.Ok, prepared.Message);
            Assert.Equal("running", store.TryReadState()!.Result);
            Assert.Contains(prepared.Plan!.Nonce, File.ReadAllText(paths.ScriptFile));
            if (!OperatingSystem.IsWindows()) Assert.False(applier.Launch(prepared, appRoot).Ok);
            return prepared.Plan;
        }

        var updated = Prepare();
        // After the update health check, the store is ready for this plan's nonce, records result
        // ok coming from 3.15.1, and has nothing pending.
        Assert.True(health.RunAfterUpdate(updated.OperationId).Ok);
        Assert.True(store.IsReadyFor(updated.Nonce));
        Assert.Equal(("ok", "3.15.1"), (store.TryReadState()!.Result, store.TryReadState()!.From));
        Assert.False(store.HasPending);

        var rolledBack = Prepare();
        // A row added after preparing must be gone after the rollback check: the count returns to
        // the two rows the backup holds.
        Execute(database, "INSERT INTO case_record VALUES ('written-by-new-version');");
        health.RunAfterRollback(rolledBack.OperationId);
        Assert.Equal("rollback", store.TryReadState()!.Action);
        Assert.Equal(2L, Scalar(database, "SELECT COUNT(*) FROM case_record;"));

        var aborted = Prepare();
        // Abort records result "aborted" and action "abort"; an unknown operation id makes the
        // update health check fail.
        health.RunAfterAbort(aborted.OperationId);
        Assert.Equal(("aborted", "abort"), (store.TryReadState()!.Result, store.TryReadState()!.Action));
        Assert.False(health.RunAfterUpdate("no-such-operation").Ok);
    }

    /// <summary>
    /// Runs the built app DLL in a child dotnet process with both config-home variables set to the
    /// scratch folder. It reads stdout to the end before waiting, so the child cannot stall on a
    /// full pipe. It returns the exit code and the text of MIRARIO.Calc/update/_update.log, or
    /// empty text if that log is missing.
    /// </summary>
    private static (int Code, string Log) RunApp(string configHome, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MIRARIO.Calc.App.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["XDG_CONFIG_HOME"] = configHome;
        info.Environment["APPDATA"] = configHome;
        using var process = Process.Start(info)!;
        process.StandardOutput.ReadToEnd();
        process.WaitForExit(60_000);
        var log = Path.Combine(configHome, "MIRARIO.Calc", "update", "_update.log");
        return (process.ExitCode, File.Exists(log) ? File.ReadAllText(log) : string.Empty);
    }

    [Fact]
    public void Install_switches_snapshot_and_verify_a_scratch_data_folder()
    {
        var configHome = Scratch("install-home");
        var database = CaseDatabase(Path.Combine(configHome, "MIRARIO.Calc"), 3);
        var installDir = Scratch("install-dir");
        // Places a dummy file with the platform's executable name in the install folder.
        File.WriteAllText(Path.Combine(installDir, OperatingSystem.IsWindows() ? "MIRARIO.Calc.App.exe" : "MIRARIO.Calc.App"), "app");

        // The backup switch snapshots the three-case database and must log 案件 3 条 (3 cases).
        var (code, log) = RunApp(configHome, "--backup-for-install", installDir);
        Assert.Equal(0, code);
        Assert.Contains("装前快照就绪", log);
        Assert.Contains("案件 3 条", log);

        (code, log) = RunApp(configHome, "--verify-after-install");
        Assert.Equal(0, code);
        Assert.Contains("覆盖安装后核对通过", log);

        // After one case is deleted, the verify switch must exit with code 3 and log 案件数减少 (fewer
        // cases).
        Execute(database, "DELETE FROM case_record WHERE id = 'case-0';");
        (code, log) = RunApp(configHome, "--verify-after-install");
        Assert.Equal(3, code);
        Assert.Contains("案件数减少", log);
    }

    [Fact]
    public void Exit_gate_asks_once_allows_after_consent_and_lets_a_failed_update_exit_finalize_again()
    {
        // The first close asks, and a second close while that prompt is open stays pending.
        // Declining returns to asking, and consenting allows the next close.
        var gate = new UpdateExitGate();
        Assert.Equal(CloseGateDecision.CancelAndAsk, gate.OnCloseRequested());
        Assert.Equal(CloseGateDecision.CancelWithPromptPending, gate.OnCloseRequested());
        gate.CompleteExitPrompt(false);
        Assert.Equal(CloseGateDecision.CancelAndAsk, gate.OnCloseRequested());
        gate.CompleteExitPrompt(true);
        Assert.Equal(CloseGateDecision.Allow, gate.OnCloseRequested());

        // Update exit and finalize each start only once; AbortUpdateExit lets finalize start
        // again, and a later close asks as usual.
        var update = new UpdateExitGate();
        Assert.True(update.TryBeginUpdateExit());
        Assert.False(update.TryBeginUpdateExit());
        Assert.True(update.TryBeginFinalize());
        Assert.False(update.TryBeginFinalize());
        update.AbortUpdateExit();
        Assert.True(update.TryBeginFinalize());
        Assert.Equal(CloseGateDecision.CancelAndAsk, update.OnCloseRequested());

        var paths = new UpdatePaths(Scratch("prepare-exit"));
        // ShouldExitNow is false before the marker file exists, then true exactly once after it
        // appears.
        var watcher = new UpdatePrepareExitWatcher(paths);
        Assert.False(watcher.ShouldExitNow());
        Directory.CreateDirectory(paths.UpdateRoot);
        File.WriteAllText(paths.PrepareExitMarkerFile, "");
        Assert.True(watcher.ShouldExitNow());
        Assert.False(watcher.ShouldExitNow());
    }
}
