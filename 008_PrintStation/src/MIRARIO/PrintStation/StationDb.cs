/*
 * Keeps a print station's state in one SQLite file: a queue of print tasks, an append-only print
 * audit log, per-printer calibration settings and a registry of client machines. Every public
 * method opens its own short-lived connection through Open, runs one or two statements and
 * disposes it, so no connection or transaction is shared between calls. The constructor creates
 * the folder and all tables before returning, so a new instance is usable at once. Tasks move
 * between statuses through these methods: TryClaimNext turns pending into rendering, Update writes
 * any later status, RecoverStale and CancelExpired sweep stuck or expired rows, TryRequeueFailed
 * resets failed or canceled rows, and PurgeFinishedBefore deletes old finished ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace MIRARIO.PrintStation;

/// <summary>
/// 打印工控机的 SQLite 数据库。
/// 每次操作打开短连接，WAL 模式 + busy_timeout 应对并发访问。
/// </summary>
public sealed class StationDb
{
    /// <summary>
    /// Built once in the constructor and reused by every Open call; it is the only state an
    /// instance keeps.
    /// </summary>
    private readonly string _connectionString;

    public StationDb(string databasePath)
    {
        // For a bare file name the directory part is empty, so nothing is created and the file
        // lands in the process's current directory.
        var dir = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // ReadWriteCreate makes SQLite create the database file when it does not exist yet.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();

        // Must run after _connectionString is assigned, because EnsureSchema connects through
        // Open.
        EnsureSchema();
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running it against an existing file changes nothing.
    /// Adding a column here only affects newly created databases; an existing file keeps its old
    /// table shape.
    /// </summary>
    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The (status, next_retry_at) index matches the filter in TryClaimNext, and the created_at
        // indexes match the ordering used by List and ListAudits.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS tasks (
              job_id           TEXT PRIMARY KEY,
              batch_id         TEXT,
              seq_in_batch     INTEGER,
              seq_total        INTEGER,
              template_id      TEXT NOT NULL,
              template_version TEXT NOT NULL,
              content_hash     TEXT NOT NULL,
              case_no          TEXT,
              client_host      TEXT,
              operator         TEXT,
              printer          TEXT,
              copies           INTEGER NOT NULL DEFAULT 1,
              payload_json     TEXT NOT NULL,
              status           TEXT NOT NULL,
              retry_count      INTEGER NOT NULL DEFAULT 0,
              max_retry        INTEGER NOT NULL DEFAULT 3,
              next_retry_at    INTEGER,
              started_at       INTEGER,
              expire_at        INTEGER,
              error_message    TEXT,
              created_at       INTEGER NOT NULL,
              finished_at      INTEGER,
              print_seq        INTEGER NOT NULL DEFAULT 1,
              region_code      TEXT,
              source           TEXT
            );

            CREATE INDEX IF NOT EXISTS ix_tasks_status ON tasks(status, next_retry_at);
            CREATE INDEX IF NOT EXISTS ix_tasks_created ON tasks(created_at);

            CREATE TABLE IF NOT EXISTS print_audit (
              id               INTEGER PRIMARY KEY AUTOINCREMENT,
              job_id           TEXT,
              case_no          TEXT,
              template_id      TEXT,
              template_version TEXT,
              print_seq        INTEGER,
              operator         TEXT,
              client_host      TEXT,
              station          TEXT,
              printer          TEXT,
              copies           INTEGER,
              result           TEXT,
              pdf_sha256       TEXT,
              detail           TEXT,
              created_at       INTEGER,
              source           TEXT
            );

            CREATE INDEX IF NOT EXISTS ix_audit_created ON print_audit(created_at);
            CREATE INDEX IF NOT EXISTS ix_audit_job ON print_audit(job_id);

            CREATE TABLE IF NOT EXISTS calibration (
              printer      TEXT PRIMARY KEY,
              offset_x_mm  REAL NOT NULL DEFAULT 0,
              offset_y_mm  REAL NOT NULL DEFAULT 0,
              scale        REAL NOT NULL DEFAULT 1.0,
              paper        TEXT NOT NULL DEFAULT 'A4',
              tray         TEXT NOT NULL DEFAULT 'auto',
              duplex       TEXT NOT NULL DEFAULT 'none',
              updated_at   INTEGER NOT NULL DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS clients (
              client_id    TEXT PRIMARY KEY,
              host_name    TEXT,
              ip           TEXT,
              enabled      INTEGER NOT NULL DEFAULT 1,
              last_seen_at INTEGER
            );
            """;
        // Microsoft.Data.Sqlite runs every statement in the command text in sequence, so this one
        // call creates all tables and indexes.
        cmd.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------- 任务

    /// <summary>登记任务；jobId 已存在返回 false（幂等）。</summary>
    public bool Enqueue(PrintTask task)
    {
        // INSERT OR IGNORE turns a duplicate job_id into a no-op instead of an error.
        // next_retry_at, started_at, error_message and finished_at are always inserted as NULL,
        // whatever the task object holds, while the status comes from the task itself.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT OR IGNORE INTO tasks
              (job_id, batch_id, seq_in_batch, seq_total, template_id, template_version, content_hash,
               case_no, client_host, operator, printer, copies, payload_json, status,
               retry_count, max_retry, next_retry_at, started_at, expire_at, error_message,
               created_at, finished_at, print_seq, region_code, source)
            VALUES
              (@job_id, @batch_id, @seq_in_batch, @seq_total, @template_id, @template_version, @content_hash,
               @case_no, @client_host, @operator, @printer, @copies, @payload_json, @status,
               @retry_count, @max_retry, NULL, NULL, @expire_at, NULL,
               @created_at, NULL, @print_seq, @region_code, @source);
            """;
        Bind(cmd, task);
        // One affected row means a new task was stored; zero means the row was skipped, for
        // example an existing job_id, and yields false.
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Returns null when no row has this job_id; otherwise the row is mapped by column name through
    /// MapTask.
    /// </summary>
    public PrintTask? Get(string jobId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM tasks WHERE job_id = $id";
        cmd.Parameters.AddWithValue("$id", jobId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? MapTask(reader) : null;
    }

    public bool Exists(string jobId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM tasks WHERE job_id = $id LIMIT 1";
        cmd.Parameters.AddWithValue("$id", jobId);
        // ExecuteScalar returns null when the query yields no row, so any non-null value means the
        // job exists.
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>原子抢占最早一条到期的 pending 任务；抢到返回该条（已是 rendering）。</summary>
    public PrintTask? TryClaimNext(long now)
    {
        // Claiming takes two steps on one connection without a transaction: find a candidate id,
        // then flip it only if it is still pending. If another connection claims the same row in
        // between, the update matches nothing and this call returns null instead of trying another
        // job.
        using var conn = Open();
        string? jobId;
        using (var select = conn.CreateCommand())
        {
            // Picks the oldest due pending task. A NULL next_retry_at counts as due. With
            // now=1000, a row waiting until 1200 is skipped, while rows with 900 or NULL qualify.
            select.CommandText = """
                SELECT job_id FROM tasks
                WHERE status = 'pending' AND (next_retry_at IS NULL OR next_retry_at <= $now)
                ORDER BY created_at
                LIMIT 1
                """;
            select.Parameters.AddWithValue("$now", now);
            // A missing row gives a null scalar, and the as-cast also yields null, which the next
            // check turns into "nothing to claim".
            jobId = select.ExecuteScalar() as string;
        }

        if (jobId is null)
        {
            return null;
        }

        using var update = conn.CreateCommand();
        // The status = 'pending' guard makes the update a compare-and-set, so a row already
        // claimed elsewhere is not overwritten.
        update.CommandText = """
            UPDATE tasks SET status = 'rendering', started_at = $now
            WHERE job_id = $id AND status = 'pending'
            """;
        update.Parameters.AddWithValue("$now", now);
        update.Parameters.AddWithValue("$id", jobId);
        // On success the row is re-read through Get on a fresh connection, so the result already
        // carries status rendering and started_at = now.
        return update.ExecuteNonQuery() == 1 ? Get(jobId) : null;
    }

    /// <summary>
    /// status, error_message and next_retry_at are always overwritten, so passing null clears the
    /// error and the retry time. The other columns use COALESCE, so a null argument keeps the
    /// stored value and this method can never reset them to NULL. Example: Update(id, "done",
    /// finishedAt: 1700) sets finished_at, clears error and next retry, and keeps retry_count,
    /// started_at, print_seq and printer. An unknown jobId updates nothing and raises no error.
    /// </summary>
    public void Update(string jobId, string status, string? errorMessage = null, long? finishedAt = null,
        int? retryCount = null, long? nextRetryAt = null, long? startedAt = null, int? printSeq = null,
        string? printer = null)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE tasks SET
              status = @status,
              error_message = @error,
              finished_at = COALESCE(@finished_at, finished_at),
              retry_count = COALESCE(@retry_count, retry_count),
              next_retry_at = @next_retry_at,
              started_at = COALESCE(@started_at, started_at),
              print_seq = COALESCE(@print_seq, print_seq),
              printer = COALESCE(@printer, printer)
            WHERE job_id = @id
            """;
        cmd.Parameters.AddWithValue("@status", status);
        // A null argument must be bound as DBNull.Value; the same pattern repeats for each
        // optional value below.
        cmd.Parameters.AddWithValue("@error", (object?)errorMessage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@finished_at", (object?)finishedAt ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@retry_count", (object?)retryCount ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@next_retry_at", (object?)nextRetryAt ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@started_at", (object?)startedAt ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@print_seq", (object?)printSeq ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@printer", (object?)printer ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", jobId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only a task that is still pending can be canceled here; a missing id or a task in any other
    /// status makes it return false without changes.
    /// </summary>
    public bool TryCancelPending(string jobId, long now)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE tasks SET status = 'canceled', finished_at = $now
            WHERE job_id = $id AND status = 'pending'
            """;
        cmd.Parameters.AddWithValue("$now", now);
        cmd.Parameters.AddWithValue("$id", jobId);
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>把 failed/canceled 任务重置为 pending（重新打印）。</summary>
    public bool TryRequeueFailed(string jobId, long now)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Clears the retry count, retry time, error, finish and start times so the row looks
        // freshly queued and TryClaimNext can pick it on its next poll. print_seq and printer are
        // left as stored. Rows in any status other than failed or canceled are not matched, and
        // the method returns false.
        cmd.CommandText = """
            UPDATE tasks SET status = 'pending', retry_count = 0, next_retry_at = NULL,
                             error_message = NULL, finished_at = NULL, started_at = NULL
            WHERE job_id = $id AND status IN ('failed', 'canceled')
            """;
        cmd.Parameters.AddWithValue("$now", now);
        cmd.Parameters.AddWithValue("$id", jobId);
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>启动恢复：超时中断的 rendering/printing → 退回 pending 或 failed。</summary>
    public int RecoverStale(long now, int timeoutSeconds, int maxRetry)
    {
        // Both updates select rows stuck in rendering or printing whose started_at is older than
        // now minus timeoutSeconds; rows with a NULL started_at are never touched. The two
        // retry_count conditions do not overlap, so each stale row is changed by exactly one of
        // them. The limit is the maxRetry argument, not each row's max_retry column.
        using var conn = Open();
        var affected = 0;
        using (var back = conn.CreateCommand())
        {
            // Rows under the limit go back to pending with one more retry and next_retry_at = now,
            // so they are due immediately. Example: now=10000, timeoutSeconds=300 gives cutoff
            // 9700; a row started at 9600 with retry_count 1 and maxRetry 3 becomes pending with
            // retry_count 2.
            back.CommandText = """
                UPDATE tasks
                SET status = 'pending', started_at = NULL,
                    retry_count = retry_count + 1,
                    next_retry_at = $now,
                    error_message = '任务中断后自动重试'
                WHERE status IN ('rendering', 'printing')
                  AND started_at IS NOT NULL AND started_at < $cutoff
                  AND retry_count < $maxRetry
                """;
            back.Parameters.AddWithValue("$now", now);
            // The comparison is strict, so a task started exactly at the cutoff is not yet
            // considered stale.
            back.Parameters.AddWithValue("$cutoff", now - timeoutSeconds);
            back.Parameters.AddWithValue("$maxRetry", maxRetry);
            affected += back.ExecuteNonQuery();
        }

        using (var fail = conn.CreateCommand())
        {
            // Rows that have used up their retries become failed with a finish time; in the
            // example above, a row with retry_count 3 ends here.
            fail.CommandText = """
                UPDATE tasks
                SET status = 'failed', finished_at = $now,
                    error_message = '任务中断且已超过最大重试次数'
                WHERE status IN ('rendering', 'printing')
                  AND started_at IS NOT NULL AND started_at < $cutoff
                  AND retry_count >= $maxRetry
                """;
            fail.Parameters.AddWithValue("$now", now);
            fail.Parameters.AddWithValue("$cutoff", now - timeoutSeconds);
            fail.Parameters.AddWithValue("$maxRetry", maxRetry);
            affected += fail.ExecuteNonQuery();
        }

        // The total count of rows moved back to pending or marked failed.
        return affected;
    }

    public int CancelExpired(long now)
    {
        // Only pending and rendering tasks expire; a task already printing is left alone, as is
        // any row with a NULL expire_at. The test is strict, so expire_at equal to now has not
        // expired yet. Returns how many rows were canceled.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE tasks SET status = 'canceled', finished_at = $now,
                             error_message = '任务已过期（expireAt）'
            WHERE status IN ('pending', 'rendering')
              AND expire_at IS NOT NULL AND expire_at < $now
            """;
        cmd.Parameters.AddWithValue("$now", now);
        return cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<PrintTask> List(string? status, int limit, int offset)
    {
        // A null status lists every task; otherwise only that exact status, newest first by
        // created_at.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = status is null
            ? "SELECT * FROM tasks ORDER BY created_at DESC LIMIT $limit OFFSET $offset"
            : "SELECT * FROM tasks WHERE status = $status ORDER BY created_at DESC LIMIT $limit OFFSET $offset";
        // The page size is forced into 1..500 and a negative offset becomes 0. Example: limit 0
        // reads 1 row, limit 1000 reads 500.
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 500));
        cmd.Parameters.AddWithValue("$offset", Math.Max(0, offset));
        if (status is not null)
        {
            cmd.Parameters.AddWithValue("$status", status);
        }

        var list = new List<PrintTask>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(MapTask(reader));
        }

        return list;
    }

    public Dictionary<string, int> CountByStatus()
    {
        // Only statuses that occur in the table appear as keys; a status with no rows is absent
        // rather than mapped to 0. Keys are compared case-sensitively.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT status, COUNT(*) FROM tasks GROUP BY status";
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result[reader.GetString(0)] = reader.GetInt32(1);
        }

        return result;
    }

    public int PurgeFinishedBefore(long cutoff)
    {
        // Deletes only done, failed or canceled rows with a finish time before the cutoff; pending
        // and in-progress tasks are never removed, and print_audit rows are not affected.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            DELETE FROM tasks
            WHERE status IN ('done', 'failed', 'canceled')
              AND finished_at IS NOT NULL AND finished_at < $cutoff
            """;
        cmd.Parameters.AddWithValue("$cutoff", cutoff);
        return cmd.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------- 审计

    public void AddAudit(AuditRecord record)
    {
        // Appends one audit row; the id is assigned by AUTOINCREMENT, so the Id on the record
        // passed in is not written.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO print_audit
              (job_id, case_no, template_id, template_version, print_seq, operator, client_host,
               station, printer, copies, result, pdf_sha256, detail, created_at, source)
            VALUES
              ($job_id, $case_no, $template_id, $template_version, $print_seq, $operator, $client_host,
               $station, $printer, $copies, $result, $pdf_sha256, $detail, $created_at, $source)
            """;
        cmd.Parameters.AddWithValue("$job_id", (object?)record.JobId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$case_no", (object?)record.CaseNo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$template_id", (object?)record.TemplateId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$template_version", (object?)record.TemplateVersion ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$print_seq", record.PrintSeq);
        cmd.Parameters.AddWithValue("$operator", (object?)record.Operator ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$client_host", (object?)record.ClientHost ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$station", (object?)record.Station ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$printer", (object?)record.Printer ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$copies", record.Copies);
        cmd.Parameters.AddWithValue("$result", record.Result);
        cmd.Parameters.AddWithValue("$pdf_sha256", (object?)record.PdfSha256 ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$detail", (object?)record.Detail ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$created_at", record.CreatedAt);
        cmd.Parameters.AddWithValue("$source", (object?)record.Source ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public int CountAudits(string? jobId = null)
    {
        // With a null jobId every audit row is counted; otherwise only rows for that job.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = jobId is null
            ? "SELECT COUNT(*) FROM print_audit"
            : "SELECT COUNT(*) FROM print_audit WHERE job_id = $id";
        if (jobId is not null)
        {
            cmd.Parameters.AddWithValue("$id", jobId);
        }

        // COUNT returns a 64-bit value, which Convert narrows to int.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    public IReadOnlyList<AuditRecord> ListAudits(int limit, int offset, string? caseNo = null, string? source = null)
    {
        // A null source binds as NULL, so "$source IS NULL" is true and the source filter is
        // switched off. caseNo is a substring match, newest rows first, with the same 1..500 limit
        // and non-negative offset as List.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = caseNo is null
            ? "SELECT * FROM print_audit WHERE ($source IS NULL OR source = $source) ORDER BY created_at DESC LIMIT $limit OFFSET $offset"
            : "SELECT * FROM print_audit WHERE case_no LIKE $case AND ($source IS NULL OR source = $source) ORDER BY created_at DESC LIMIT $limit OFFSET $offset";
        cmd.Parameters.AddWithValue("$source", (object?)source ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 500));
        cmd.Parameters.AddWithValue("$offset", Math.Max(0, offset));
        if (caseNo is not null)
        {
            // Wrapping in % turns caseNo into a "contains" search; for example "123" also matches
            // "A1234". Any % or _ inside caseNo acts as a wildcard too.
            cmd.Parameters.AddWithValue("$case", "%" + caseNo + "%");
        }

        var list = new List<AuditRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new AuditRecord
            {
                Id = reader.GetInt64(reader.GetOrdinal("id")),
                JobId = NullableString(reader, "job_id"),
                CaseNo = NullableString(reader, "case_no"),
                TemplateId = NullableString(reader, "template_id"),
                TemplateVersion = NullableString(reader, "template_version"),
                PrintSeq = reader.GetInt32(reader.GetOrdinal("print_seq")),
                Operator = NullableString(reader, "operator"),
                ClientHost = NullableString(reader, "client_host"),
                Station = NullableString(reader, "station"),
                Printer = NullableString(reader, "printer"),
                Copies = reader.GetInt32(reader.GetOrdinal("copies")),
                Result = reader.GetString(reader.GetOrdinal("result")),
                PdfSha256 = NullableString(reader, "pdf_sha256"),
                Detail = NullableString(reader, "detail"),
                CreatedAt = reader.GetInt64(reader.GetOrdinal("created_at")),
                Source = NullableString(reader, "source")
            });
        }

        return list;
    }

    // ---------------------------------------------------------------- 标定

    public CalibrationRecord? GetCalibration(string printer)
    {
        // Returns null when nothing has been saved for this printer, leaving the choice of
        // defaults to the caller.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM calibration WHERE printer = $p";
        cmd.Parameters.AddWithValue("$p", printer);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new CalibrationRecord
        {
            Printer = reader.GetString(reader.GetOrdinal("printer")),
            OffsetXMm = reader.GetDouble(reader.GetOrdinal("offset_x_mm")),
            OffsetYMm = reader.GetDouble(reader.GetOrdinal("offset_y_mm")),
            Scale = reader.GetDouble(reader.GetOrdinal("scale")),
            Paper = reader.GetString(reader.GetOrdinal("paper")),
            Tray = reader.GetString(reader.GetOrdinal("tray")),
            Duplex = reader.GetString(reader.GetOrdinal("duplex")),
            UpdatedAt = reader.GetInt64(reader.GetOrdinal("updated_at"))
        };
    }

    public IReadOnlyList<CalibrationRecord> ListCalibration()
    {
        // Names are read first and the reader is closed before loading each printer through
        // GetCalibration, which opens its own connection per printer. A printer deleted between
        // the two steps comes back as null and is filtered out. The result is sorted by printer
        // name.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT printer FROM calibration ORDER BY printer";
        var names = new List<string>();
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                names.Add(reader.GetString(0));
            }
        }

        return names.Select(GetCalibration).Where(c => c is not null).Select(c => c!).ToList();
    }

    public void SaveCalibration(CalibrationRecord record)
    {
        // Upsert keyed on printer: a new printer is inserted, an existing one has every other
        // column replaced.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO calibration (printer, offset_x_mm, offset_y_mm, scale, paper, tray, duplex, updated_at)
            VALUES ($p, $x, $y, $s, $paper, $tray, $duplex, $at)
            ON CONFLICT(printer) DO UPDATE SET
              offset_x_mm = $x, offset_y_mm = $y, scale = $s,
              paper = $paper, tray = $tray, duplex = $duplex, updated_at = $at
            """;
        cmd.Parameters.AddWithValue("$p", record.Printer);
        cmd.Parameters.AddWithValue("$x", record.OffsetXMm);
        cmd.Parameters.AddWithValue("$y", record.OffsetYMm);
        // A scale of zero or below is stored as 1.0; for example 0 or -0.5 both become 1.0.
        cmd.Parameters.AddWithValue("$s", record.Scale <= 0 ? 1.0 : record.Scale);
        cmd.Parameters.AddWithValue("$paper", record.Paper);
        cmd.Parameters.AddWithValue("$tray", record.Tray);
        cmd.Parameters.AddWithValue("$duplex", record.Duplex);
        cmd.Parameters.AddWithValue("$at", record.UpdatedAt);
        cmd.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------- 客户端

    public bool AnyClientRegistered()
    {
        // True as soon as one client row exists, enabled or not.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM clients";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
    }

    /// <summary>
    /// An unknown client gives a null scalar and therefore false. SQLite returns integers as long,
    /// and only exactly 1 counts as enabled.
    /// </summary>
    public bool IsClientEnabled(string clientId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT enabled FROM clients WHERE client_id = $id";
        cmd.Parameters.AddWithValue("$id", clientId);
        return cmd.ExecuteScalar() is long v && v == 1;
    }

    public void RegisterClient(string clientId, string? host, string? ip, long now)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // A new client starts enabled. For an existing client the enabled flag is kept, while
        // last_seen_at, host_name and ip are replaced, so a null host or ip clears the stored
        // value.
        cmd.CommandText = """
            INSERT INTO clients (client_id, host_name, ip, enabled, last_seen_at)
            VALUES ($id, $host, $ip, 1, $now)
            ON CONFLICT(client_id) DO UPDATE SET last_seen_at = $now, host_name = $host, ip = $ip
            """;
        cmd.Parameters.AddWithValue("$id", clientId);
        cmd.Parameters.AddWithValue("$host", (object?)host ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ip", (object?)ip ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$now", now);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Updates an existing client only; an unknown id changes nothing and does not create a row.
    /// </summary>
    public void SetClientEnabled(string clientId, bool enabled)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE clients SET enabled = $enabled WHERE client_id = $id";
        cmd.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", clientId);
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<ClientRecord> ListClients()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // SQLite sorts NULL below every value, so with DESC clients never seen appear last.
        cmd.CommandText = "SELECT * FROM clients ORDER BY last_seen_at DESC";
        var list = new List<ClientRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new ClientRecord
            {
                ClientId = reader.GetString(reader.GetOrdinal("client_id")),
                HostName = NullableString(reader, "host_name"),
                Ip = NullableString(reader, "ip"),
                Enabled = reader.GetInt32(reader.GetOrdinal("enabled")) == 1,
                LastSeenAt = reader.IsDBNull(reader.GetOrdinal("last_seen_at"))
                    ? null
                    : reader.GetInt64(reader.GetOrdinal("last_seen_at"))
            });
        }

        return list;
    }

    // ---------------------------------------------------------------- 映射

    private static void Bind(SqliteCommand cmd, PrintTask task)
    {
        cmd.Parameters.AddWithValue("@job_id", task.JobId);
        cmd.Parameters.AddWithValue("@batch_id", (object?)task.BatchId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@seq_in_batch", (object?)task.SeqInBatch ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@seq_total", (object?)task.SeqTotal ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@template_id", task.TemplateId);
        cmd.Parameters.AddWithValue("@template_version", task.TemplateVersion);
        cmd.Parameters.AddWithValue("@content_hash", task.ContentHash);
        cmd.Parameters.AddWithValue("@case_no", (object?)task.CaseNo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@client_host", (object?)task.ClientHost ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@operator", (object?)task.Operator ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@printer", (object?)task.Printer ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@copies", task.Copies);
        cmd.Parameters.AddWithValue("@payload_json", task.PayloadJson);
        cmd.Parameters.AddWithValue("@status", task.Status);
        cmd.Parameters.AddWithValue("@retry_count", task.RetryCount);
        cmd.Parameters.AddWithValue("@max_retry", task.MaxRetry);
        cmd.Parameters.AddWithValue("@expire_at", (object?)task.ExpireAt ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@created_at", task.CreatedAt);
        cmd.Parameters.AddWithValue("@print_seq", task.PrintSeq);
        cmd.Parameters.AddWithValue("@region_code", (object?)task.RegionCode ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@source", (object?)task.Source ?? DBNull.Value);
    }

    /// <summary>
    /// Columns are looked up by name with GetOrdinal, so mapping depends on the names returned by
    /// SELECT *, not on their order.
    /// </summary>
    private static PrintTask MapTask(SqliteDataReader reader) => new()
    {
        JobId = reader.GetString(reader.GetOrdinal("job_id")),
        BatchId = NullableString(reader, "batch_id"),
        SeqInBatch = reader.IsDBNull(reader.GetOrdinal("seq_in_batch")) ? null : reader.GetInt32(reader.GetOrdinal("seq_in_batch")),
        SeqTotal = reader.IsDBNull(reader.GetOrdinal("seq_total")) ? null : reader.GetInt32(reader.GetOrdinal("seq_total")),
        TemplateId = reader.GetString(reader.GetOrdinal("template_id")),
        TemplateVersion = reader.GetString(reader.GetOrdinal("template_version")),
        ContentHash = reader.GetString(reader.GetOrdinal("content_hash")),
        CaseNo = NullableString(reader, "case_no"),
        ClientHost = NullableString(reader, "client_host"),
        Operator = NullableString(reader, "operator"),
        Printer = NullableString(reader, "printer"),
        Copies = reader.GetInt32(reader.GetOrdinal("copies")),
        PayloadJson = reader.GetString(reader.GetOrdinal("payload_json")),
        Status = reader.GetString(reader.GetOrdinal("status")),
        RetryCount = reader.GetInt32(reader.GetOrdinal("retry_count")),
        MaxRetry = reader.GetInt32(reader.GetOrdinal("max_retry")),
        NextRetryAt = NullableLong(reader, "next_retry_at"),
        StartedAt = NullableLong(reader, "started_at"),
        ExpireAt = NullableLong(reader, "expire_at"),
        ErrorMessage = NullableString(reader, "error_message"),
        CreatedAt = reader.GetInt64(reader.GetOrdinal("created_at")),
        FinishedAt = NullableLong(reader, "finished_at"),
        PrintSeq = reader.GetInt32(reader.GetOrdinal("print_seq")),
        RegionCode = NullableString(reader, "region_code"),
        Source = NullableString(reader, "source")
    };

    /// <summary>
    /// Turns a SQL NULL into a C# null; used for columns the schema allows to be NULL.
    /// </summary>
    private static string? NullableString(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    /// <summary>
    /// Same NULL handling as NullableString, for 64-bit integer columns such as the timestamps.
    /// </summary>
    private static long? NullableLong(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
    }
}
