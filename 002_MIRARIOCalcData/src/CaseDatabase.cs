using Microsoft.Data.Sqlite;

namespace MIRARIO.Calc.Data;

/// <summary>
/// Opens the local case database and applies its schema.
/// 打开案件库并建表。
/// </summary>
public static class CaseDatabase
{
    /// <summary>
    /// Schema version. 0 means a fresh database; later versions migrate in place.
    /// 数据库结构版本。0 表示新库；更高的值就地迁移。
    /// </summary>
    public const int SchemaVersion = 6;

    /// <summary>
    /// The complete current schema, run only on fresh databases. It must equal what the upgrade
    /// steps produce on an old database, so a new column added here also needs its own step in
    /// Migrate and a SchemaVersion bump.
    /// </summary>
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
            formula    TEXT,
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

    /// <summary>Open (creating if needed) the database file. 打开（必要时新建）数据库文件。</summary>
    public static SqliteConnection Open(string databasePath)
    {
        // The builder formats the path as a connection string, so a path with special characters
        // is escaped rather than spliced into the string by hand.
        var builder = new SqliteConnectionStringBuilder { DataSource = databasePath };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        // SQLite leaves foreign keys off for each new connection, so without this the ON DELETE
        // CASCADE rules would not remove a case's parties and items when the case_record row is
        // deleted.
        Execute(connection, "PRAGMA foreign_keys = ON;");
        // Migrating before returning means every caller of Open sees the current schema.
        Migrate(connection);
        return connection;
    }

    /// <summary>
    /// Bring the schema up to date.
    /// 把结构推到最新。
    /// </summary>
    public static void Migrate(SqliteConnection connection)
    {
        // Worked example: a database stamped 3 runs the version < 4, < 5 and < 6 blocks, then is
        // stamped 6.
        int version = ReadUserVersion(connection);

        // A file stamped higher than SchemaVersion is also returned unchanged; nothing here
        // downgrades it.
        if (version >= SchemaVersion)
        {
            return;
        }

        // All steps and the version stamp run in one transaction, so a failure leaves no step half done.
        using var transaction = connection.BeginTransaction();
        // SQLite reports user_version 0 for a brand-new empty file, which is why 0 means "create
        // everything".
        if (version == 0)
        {
            // Fresh database: write the current shape directly.
            // 新库直接落当前版本的结构。
            Execute(connection, Ddl);
        }
        else
        {
            // The guards are cumulative rather than else-if, so an older database passes through
            // every later block in turn. ALTER TABLE ADD COLUMN fails on a column that already
            // exists, so each block must run only once, which the final version stamp ensures.
            if (version < 2)
            {
                // Columns the original baseline was missing for common client fields.
                // 补上原基线没有的常用客户端字段。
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
                // IF NOT EXISTS lets this step pass even if a work_log table is already present.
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
                // 参与人的年龄 / 代理人 / 其他信息 —— 各类文书的表格由它们组成。
                // 这里只在老库补齐。
                Execute(connection, "ALTER TABLE case_party ADD COLUMN age TEXT;");
                Execute(connection, "ALTER TABLE case_party ADD COLUMN agent TEXT;");
                Execute(connection, "ALTER TABLE case_party ADD COLUMN other_info TEXT;");
            }

            if (version < 5)
            {
                // 按身体结构项计算时，「伤残系数」一栏只填自己的系数。
                Execute(connection, "ALTER TABLE case_party ADD COLUMN ratio_self_only INTEGER NOT NULL DEFAULT 0;");
            }

            if (version < 6)
            {
                // 机动车 / 非机动车结构项的每条计算公式：随案件保存，能看出数额是怎么算出来的。
                Execute(connection, "ALTER TABLE case_item ADD COLUMN formula TEXT;");
            }
        }

        // The stamp is written last, inside the same transaction, so it only moves forward
        // together with the steps it records.
        Execute(connection, $"PRAGMA user_version = {SchemaVersion};");
        transaction.Commit();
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
        // Multi-statement text such as Ddl runs in one call, because ExecuteNonQuery executes each
        // statement in the command text.
        command.ExecuteNonQuery();
    }
}
