/*
 * Records calculations and generated documents per case in a SQLite work_log table, and reads them
 * back as period statistics, per-case workbench flags and each case's latest activity. Each
 * instance method opens its own connection through CaseDatabase.Open and hands it to a static
 * overload of the same name; the static overloads run on a caller-supplied connection instead.
 * Times are stored as invariant-culture text in DateFormat. Record, Query and LoadLastActivity all
 * depend on that one format, so string comparison and MAX match time order. DeleteForCase removes
 * a case's rows so that later counts no longer include that case id.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.Data;

/// <summary>
/// 工作日志种类：计算与文书生成。
/// </summary>
public enum WorkLogKind
{
    /// <summary>
    /// Written to the kind column as the text "calculation"; Record writes every other value as
    /// "document".
    /// </summary>
    Calculation,
    DocumentDrawn
}

/// <summary>
/// 工作日志的一条记录。
/// <para>
/// Category 字段承载「工作种类」：计算记作空串，
/// 文书记作对应的 <see cref="DocumentCategory"/>。
/// </para>
/// </summary>
public sealed record WorkLogEntry(
    long Id,
    string CaseId,
    WorkLogKind Kind,
    string Category,
    string DocKey,
    string Title,
    DateTime OccurredAt);

/// <summary>统计结果：四个计数 + 协议金额合计。</summary>
/// <param name="CalculationCount">计算的次数。</param>
/// <param name="DocumentCount">生成文书的份数。</param>
/// <param name="MediationCount">调解材料的份数：人调 + 交管文书。</param>
/// <param name="CaseCount">去重后的案件数。</param>
/// <param name="TotalAmount">统计范围内案件的条目金额合计（元）。</param>
public sealed record WorkLogStatistics(
    int CalculationCount,
    int DocumentCount,
    int MediationCount,
    int CaseCount,
    decimal TotalAmount);

/// <summary>案件在工作台上的处理状态。</summary>
/// <param name="HasCalculation">做过计算。</param>
/// <param name="HasPeopleMediation">日志里有 PeopleMediation 类别的记录。</param>
/// <param name="HasTrafficPoliceMediation">日志里有 TrafficPoliceMediation 类别的记录。</param>
/// <param name="HasMediation">有过任一调解材料（即 HasPeopleMediation || HasTrafficPoliceMediation）。</param>
public sealed record CaseWorkFlags(
    bool HasCalculation,
    bool HasPeopleMediation,
    bool HasTrafficPoliceMediation)
{
    /// <summary>
    /// All three flags are false, so HasMediation is false as well.
    /// </summary>
    public static readonly CaseWorkFlags None = new(false, false, false);

    public bool HasMediation => HasPeopleMediation || HasTrafficPoliceMediation;
}

/// <summary>
/// 工作日志仓储。记工具本身发起的动作（计算、文书生成）。
/// 实例方法自己开关连接。
/// </summary>
public sealed class WorkLogRepository
{
    // 写入用当地时间、字典序即时间序，范围查询走字符串比较。
    internal const string DateFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Only the path is kept; no connection stays open between calls.
    /// </summary>
    private readonly string _databasePath;

    public WorkLogRepository(string databasePath)
    {
        // Null, empty and whitespace-only paths are rejected here, so later opens never receive
        // them.
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("数据库路径不能为空。", nameof(databasePath));
        _databasePath = databasePath;
    }

    /// <summary>
    /// 记一笔。CaseId 为空时不记，避免日志里出现对不上案件的孤儿记录。
    /// </summary>
    /// <param name="category"><see cref="WorkLogKind.Calculation"/> 不填（记作空串）；
    /// <see cref="WorkLogKind.DocumentDrawn"/> 按文书类别填。</param>
    public void Record(
        string caseId,
        WorkLogKind kind,
        DocumentCategory? category = null,
        string? docKey = null,
        string? title = null,
        DateTime? occurredAt = null)
    {
        // A blank case id returns before any connection is opened. The static overload checks
        // again because it can be called directly.
        if (string.IsNullOrWhiteSpace(caseId))
            return;
        using var connection = CaseDatabase.Open(_databasePath);
        Record(connection, caseId, kind, category, docKey, title, occurredAt);
    }

    /// <summary>
    /// 唯一的写入语句所在，在调用方给出的连接上执行。
    /// </summary>
    public static void Record(
        SqliteConnection connection,
        string caseId,
        WorkLogKind kind,
        DocumentCategory? category = null,
        string? docKey = null,
        string? title = null,
        DateTime? occurredAt = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (string.IsNullOrWhiteSpace(caseId))
            return;
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO work_log (case_id, kind, category, doc_key, title, occurred_at)
            VALUES ($case, $kind, $category, $key, $title, $time);
            """;
        command.Parameters.AddWithValue("$case", caseId);
        // Query and LoadCaseFlags compare against these exact strings, so changing them would
        // break counting and flags.
        command.Parameters.AddWithValue("$kind", kind == WorkLogKind.Calculation ? "calculation" : "document");
        // A missing category is stored as an empty string, not NULL. A present one is stored as
        // its enum name, e.g. "PeopleMediation", which is what the IN list in Query and the nameof
        // checks in LoadCaseFlags match.
        command.Parameters.AddWithValue("$category", category?.ToString() ?? string.Empty);
        // AddWithValue cannot take a C# null here, so a missing key or title becomes SQL NULL
        // through DBNull.
        command.Parameters.AddWithValue("$key", (object?)docKey ?? DBNull.Value);
        command.Parameters.AddWithValue("$title", (object?)title ?? DBNull.Value);
        // The default is local now. Zero-padded fixed-width fields make text order equal time
        // order. Fractional seconds are dropped.
        command.Parameters.AddWithValue("$time", (occurredAt ?? DateTime.Now).ToString(DateFormat, CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>统计时段内的活动：[起, 止) 半开区间。</summary>
    public WorkLogStatistics Query(DateTime fromInclusive, DateTime toExclusive)
    {
        using var connection = CaseDatabase.Open(_databasePath);
        return Query(connection, fromInclusive, toExclusive);
    }

    /// <summary>
    /// 活动数统计 + 该时段去重案件的条目金额合计。
    /// 金额按「当前在库的案件」取——日志本身不留金额快照。
    /// </summary>
    public static WorkLogStatistics Query(SqliteConnection connection, DateTime fromInclusive, DateTime toExclusive)
    {
        ArgumentNullException.ThrowIfNull(connection);
        using var command = connection.CreateCommand();
        // SUM over zero matching rows gives NULL, and COALESCE turns it into 0. Mediation rows are
        // document rows with one of the two mediation categories, so MediationCount never exceeds
        // DocumentCount.
        command.CommandText = """
            SELECT
                COALESCE(SUM(CASE WHEN kind = 'calculation' THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN kind = 'document' THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN kind = 'document'
                                   AND category IN ('PeopleMediation', 'TrafficPoliceMediation')
                             THEN 1 ELSE 0 END), 0),
                COUNT(DISTINCT case_id)
            FROM work_log
            WHERE occurred_at >= $from AND occurred_at < $to;
            """;
        // Bounds use the same format as stored values, so sub-second parts are truncated. A
        // toExclusive of 10:00:00.5 becomes 10:00:00, which excludes rows stamped 10:00:00.
        command.Parameters.AddWithValue("$from", fromInclusive.ToString(DateFormat, CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$to", toExclusive.ToString(DateFormat, CultureInfo.InvariantCulture));

        using var reader = command.ExecuteReader();
        // An aggregate query without GROUP BY returns one row, so this branch is only a fallback.
        if (!reader.Read())
            return new WorkLogStatistics(0, 0, 0, 0, 0m);

        var calculationCount = reader.GetInt32(0);
        var documentCount = reader.GetInt32(1);
        var mediationCount = reader.GetInt32(2);
        var caseCount = reader.GetInt32(3);
        // Closes the first result set before the amount query runs on the same connection.
        reader.Close();

        var amountCommand = connection.CreateCommand();
        try
        {
            // The inner query sums amount_cents per case, for case ids that have a log row in the
            // range. The outer query adds those sums together. A case with no case_item rows adds
            // nothing, and COALESCE yields 0 when no case matches.
            amountCommand.CommandText = """
                SELECT COALESCE(SUM(t.cents), 0) FROM (
                    SELECT ci.case_id, SUM(ci.amount_cents) AS cents
                    FROM case_item ci
                    WHERE ci.case_id IN (
                        SELECT DISTINCT case_id FROM work_log
                        WHERE occurred_at >= $from AND occurred_at < $to
                    )
                    GROUP BY ci.case_id
                ) t;
                """;
            amountCommand.Parameters.AddWithValue("$from", fromInclusive.ToString(DateFormat, CultureInfo.InvariantCulture));
            amountCommand.Parameters.AddWithValue("$to", toExclusive.ToString(DateFormat, CultureInfo.InvariantCulture));
            // Cents become yuan. For example, 12345 cents gives 123.45m.
            var totalAmount = Convert.ToInt64(amountCommand.ExecuteScalar()) / 100m;
            return new WorkLogStatistics(calculationCount, documentCount, mediationCount, caseCount, totalAmount);
        }
        finally
        {
            amountCommand.Dispose();
        }
    }

    /// <summary>
    /// 一次性读出「每个案件的工作台标记」，省得工作台每格查一次库。
    /// </summary>
    public IReadOnlyDictionary<string, CaseWorkFlags> LoadCaseFlags()
    {
        using var connection = CaseDatabase.Open(_databasePath);
        return LoadCaseFlags(connection);
    }

    public static IReadOnlyDictionary<string, CaseWorkFlags> LoadCaseFlags(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The tuple is a value copy, so each update must be written back into the dictionary.
        var flags = new Dictionary<string, (bool Calc, bool People, bool Traffic)>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT case_id, kind, category FROM work_log;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = reader.GetString(0);
            var kind = reader.GetString(1);
            // A NULL category is treated like the empty string written for calculations.
            var category = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
            // For a case seen for the first time, TryGetValue leaves the state at its default,
            // with all three flags false.
            flags.TryGetValue(id, out var state);
            if (kind == "calculation")
                state.Calc = true;
            // The mediation flags look only at the category text, whatever the row's kind.
            if (category == nameof(DocumentCategory.PeopleMediation))
                state.People = true;
            if (category == nameof(DocumentCategory.TrafficPoliceMediation))
                state.Traffic = true;
            flags[id] = state;
        }
        // Only case ids that have at least one log row appear in the result.
        return flags.ToDictionary(kv => kv.Key, kv => new CaseWorkFlags(kv.Value.Calc, kv.Value.People, kv.Value.Traffic));
    }

    /// <summary>
    /// 删一个案件的全部记录，返回删掉几条。删案件时要连带清干净——
    /// 否则统计会出现「只剩日志、案件已无」的孤儿案件数。
    /// </summary>
    public int DeleteForCase(string caseId)
    {
        // A blank id deletes nothing and returns 0 without opening the database.
        if (string.IsNullOrWhiteSpace(caseId))
            return 0;
        using var connection = CaseDatabase.Open(_databasePath);
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM work_log WHERE case_id = $id;";
        command.Parameters.AddWithValue("$id", caseId);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// 一次性读出「每个案件最近一次活动」，给工作台排序用。
    /// </summary>
    public IReadOnlyDictionary<string, DateTime> LoadLastActivity()
    {
        using var connection = CaseDatabase.Open(_databasePath);
        return LoadLastActivity(connection);
    }

    public static IReadOnlyDictionary<string, DateTime> LoadLastActivity(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var map = new Dictionary<string, DateTime>();
        using var command = connection.CreateCommand();
        // MAX compares text, which picks the latest time only because every row uses DateFormat.
        command.CommandText = "SELECT case_id, MAX(occurred_at) FROM work_log GROUP BY case_id;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = reader.GetString(0);
            // A NULL value or one that does not parse is skipped for that case instead of
            // throwing.
            if (!reader.IsDBNull(1)
                && DateTime.TryParseExact(
                    reader.GetString(1), DateFormat,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var last))
            {
                // Stored times were local, so the parsed value is marked Local; otherwise its Kind
                // would be Unspecified.
                map[id] = DateTime.SpecifyKind(last, DateTimeKind.Local);
            }
        }
        return map;
    }
}
