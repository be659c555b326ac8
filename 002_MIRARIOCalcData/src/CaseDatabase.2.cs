using Microsoft.Data.Sqlite;

namespace MIRARIO.Calc.Data;

/// <summary>
/// 本地 SQLite 数据库（每用户一个文件）。
/// 打开时自动全量建表 + 版本化迁移。
/// </summary>
public static class CaseDatabase
{
    /// <summary>当前 schema 版本。<c>PRAGMA user_version</c> 记录已应用版本，打开时据此迁移。</summary>
    public const int SchemaVersion = 5;

    /// <summary>当前完整 schema（案件、当事人、赔偿项目、工作日志），每条 DDL 必须幂等（IF NOT EXISTS）。</summary>
    private const string Ddl = """
        CREATE TABLE IF NOT EXISTS case_record (
            case_id          TEXT PRIMARY KEY,
            accident_time    TEXT,
            region_code      TEXT,
            standard         INTEGER NOT NULL DEFAULT 2,
            accident_address TEXT,
            description      TEXT,
            created_at       TEXT NOT NULL,
            updated_at       TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS case_party (
            case_id          TEXT    NOT NULL,
            seq              INTEGER NOT NULL,
            name             TEXT    NOT NULL,
            transport_mode   INTEGER NOT NULL,
            liability_degree INTEGER NOT NULL,
            liability_ratio  REAL,
            injury_status    INTEGER,
            gender           TEXT,
            birth_date       TEXT,
            nation           TEXT,
            id_card          TEXT,
            phone            TEXT,
            address          TEXT,
            plate_no         TEXT,
            vehicle_model    TEXT,
            insurance_no     TEXT,
            age              TEXT,
            agent            TEXT,
            other_info       TEXT,
            ratio_self_only  INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (case_id, seq),
            FOREIGN KEY (case_id) REFERENCES case_record (case_id) ON DELETE CASCADE
        );

        CREATE TABLE IF NOT EXISTS case_item (
            case_id    TEXT    NOT NULL,
            party_seq  INTEGER NOT NULL,
            item_id    INTEGER NOT NULL,
            amount_cents INTEGER NOT NULL,
            PRIMARY KEY (case_id, party_seq, item_id),
            FOREIGN KEY (case_id, party_seq) REFERENCES case_party (case_id, seq) ON DELETE CASCADE
        );

        CREATE INDEX IF NOT EXISTS ix_case_party_case ON case_party (case_id);
        CREATE INDEX IF NOT EXISTS ix_case_item_case  ON case_item  (case_id);

        CREATE TABLE IF NOT EXISTS work_log (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            case_id     TEXT NOT NULL,
            kind        TEXT NOT NULL,
            category    TEXT NOT NULL DEFAULT '',
            doc_key     TEXT,
            title       TEXT,
            occurred_at TEXT NOT NULL
        );

        CREATE INDEX IF NOT EXISTS ix_work_log_time ON work_log (occurred_at);
        CREATE INDEX IF NOT EXISTS ix_work_log_case ON work_log (case_id);
        """;

    /// <summary>打开（必要时建库）该用户的数据库并确保 schema 为最新。返回的连接由调用方持有并释放。</summary>
    public static SqliteConnection Open(string databasePath)
    {
        var connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        // SQLite keeps this setting per connection and leaves it off by default, so the ON DELETE
        // CASCADE clauses on case_party and case_item only take effect because it is set here,
        // before any migration runs.
        Execute(connection, "PRAGMA foreign_keys = ON;");
        Migrate(connection);
        return connection;
    }

    /// <summary>按数据库版本号执行所有尚未执行的迁移步骤；新库直接建全量 schema。</summary>
    public static void Migrate(SqliteConnection connection)
    {
        // A freshly created SQLite file reports 0 here, which is how a new database is told apart
        // from an old one.
        var version = ReadUserVersion(connection);
        // Any version at or above 5 skips everything, including a file stamped by a newer schema;
        // user_version is never lowered.
        if (version >= SchemaVersion)
        {
            return;
        }

        // Ddl already contains every column added by the later steps, so a new database must not
        // also run the ALTER statements, which would fail on duplicate columns.
        if (version == 0)
        {
            Execute(connection, Ddl);
        }
        else
        {
            // These checks are independent ifs, not else-if, so they accumulate: version 1 runs
            // all four blocks in order, while version 3 runs only the blocks for 4 and 5.
            if (version < 2)
            {
                // ALTER TABLE ADD COLUMN has no IF NOT EXISTS form, so each step can run only once
                // per file; correctness depends on user_version matching the columns actually
                // present.
                Execute(connection, "ALTER TABLE case_record ADD COLUMN accident_address TEXT;");
                Execute(connection, "ALTER TABLE case_record ADD COLUMN description TEXT;");
                Execute(connection, "ALTER TABLE case_party ADD COLUMN gender TEXT;");
                Execute(connection, "ALTER TABLE case_party ADD COLUMN birth_date TEXT;");
                Execute(connection, "ALTER TABLE case_party ADD COLUMN nation TEXT;");
                Execute(connection, "ALTER TABLE case_party ADD COLUMN id_card TEXT;");
                Execute(connection, "ALTER TABLE case_party ADD COLUMN phone TEXT;");
                Execute(connection, "ALTER TABLE case_party ADD COLUMN address TEXT;");
                Execute(connection, "ALTER TABLE case_party ADD COLUMN plate_no TEXT;");
                Execute(connection, "ALTER TABLE case_party ADD COLUMN vehicle_model TEXT;");
                Execute(connection, "ALTER TABLE case_party ADD COLUMN insurance_no TEXT;");
            }

            if (version < 3)
            {
                // This repeats the work_log part of Ddl, so an upgraded database ends up with the
                // same table and indexes as a new one; the IF NOT EXISTS clauses make it harmless
                // if they already exist.
                Execute(connection, """
                    CREATE TABLE IF NOT EXISTS work_log (
                        id          INTEGER PRIMARY KEY AUTOINCREMENT,
                        case_id     TEXT NOT NULL,
                        kind        TEXT NOT NULL,
                        category    TEXT NOT NULL DEFAULT '',
                        doc_key     TEXT,
                        title       TEXT,
                        occurred_at TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS ix_work_log_time ON work_log (occurred_at);
                    CREATE INDEX IF NOT EXISTS ix_work_log_case ON work_log (case_id);
                    """);
            }

            if (version < 4)
            {
                Execute(connection, "ALTER TABLE case_party ADD COLUMN age TEXT;");
                Execute(connection, "ALTER TABLE case_party ADD COLUMN agent TEXT;");
                Execute(connection, "ALTER TABLE case_party ADD COLUMN other_info TEXT;");
            }

            if (version < 5)
            {
                // SQLite only allows adding a NOT NULL column when it has a non-null default, and
                // every existing party row receives 0.
                Execute(connection, "ALTER TABLE case_party ADD COLUMN ratio_self_only INTEGER NOT NULL DEFAULT 0;");
            }
        }

        // This line is reached only after every step succeeded; if a step throws, the exception
        // leaves user_version at its old value.
        Execute(connection, $"PRAGMA user_version = {SchemaVersion};");
    }

    private static int ReadUserVersion(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // The affected-row count is discarded; SQL errors surface as exceptions to Open or
        // Migrate.
        command.ExecuteNonQuery();
    }
}
