/*
 * Stores accident cases in a SQLite database across three tables: case_record holds one header row
 * per case, case_party holds one row per party, and case_item holds one row per compensation item
 * of a party, with optional formula text. Save deletes the case's header row and reinserts
 * everything inside a single transaction. Load reads the three tables in turn and rebuilds a
 * CaseRecord whose parties come back ordered by seq, each with its own item amounts. Instance
 * methods open and dispose a connection per call through CaseDatabase.Open, while the static
 * overloads use a connection the caller supplies. Amounts are stored as integer cents and read
 * back as yuan.
 */
using System.Data.Common;
using System.Globalization;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;
using Microsoft.Data.Sqlite;

namespace MIRARIO.Calc.Data;

/// <summary>
/// 案情持久化：整体替换式保存与读取。
/// 保存 = 清空该 case_id 已有的行后批量重插（不搞字段级 diff）。
/// 金额落库使用 INTEGER 分（读取时 cents / 100m）。
/// </summary>
public sealed class CaseRepository
{
    /// <summary>
    /// Only the path is kept, so no connection is shared between calls.
    /// </summary>
    private readonly string _databasePath;

    public CaseRepository(string databasePath)
    {
        // Rejects null, empty or whitespace-only paths at construction instead of at the first
        // Open.
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("数据库路径不能为空。", nameof(databasePath));
        _databasePath = databasePath;
    }

    /// <summary>保存案情：清空 case_id 已有行，批量重插。</summary>
    public void Save(CaseRecord record)
    {
        // The connection is disposed when this method returns, after the static overload has
        // committed.
        using var connection = CaseDatabase.Open(_databasePath);
        Save(connection, record);
    }

    /// <summary>使用调用方提供的连接保存（便于测试注入内存库）。</summary>
    public static void Save(SqliteConnection connection, CaseRecord record)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(record);

        // One timestamp is used for both created_at and updated_at. Because the header row is
        // deleted and reinserted, both columns carry the time of this save. The "O" form of a UTC
        // time has a fixed layout ending in Z, so ordering these strings as text matches ordering
        // by time, which the listing queries rely on.
        string isoNow = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        // If any statement throws before Commit, disposing the uncommitted transaction rolls it
        // back, so the previously saved case stays intact.
        using var tx = connection.BeginTransaction();

        // 保存流程：先删该 case_id 原有行（INSERT OR REPLACE 不足以
        // 清理残留旧方），再批量重插。
        using (var del = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite requires each command to be enlisted in the connection's
            // active transaction, otherwise executing it throws; every command below sets
            // Transaction for this reason.
            del.Transaction = tx;
            // Only case_record is named here; the case_party and case_item rows of this id are not
            // removed by any statement in this method, so reinserting them depends on the schema
            // removing them together with the header row.
            del.CommandText = "DELETE FROM case_record WHERE case_id = $id;";
            del.Parameters.AddWithValue("$id", record.CaseId);
            del.ExecuteNonQuery();
        }

        using (var insertCase = connection.CreateCommand())
        {
            insertCase.Transaction = tx;
            insertCase.CommandText = """
                INSERT INTO case_record (case_id, accident_time, region_code, standard, accident_address, description, created_at, updated_at)
                VALUES ($id, $time, $region, $standard, $address, $desc, $created, $updated);
                """;
            insertCase.Parameters.AddWithValue("$id", record.CaseId);
            // The cast to object? lets the ?? operator combine a string with DBNull.Value, so a
            // missing optional field is stored as SQL NULL.
            insertCase.Parameters.AddWithValue("$time", (object?)record.AccidentTime ?? DBNull.Value);
            insertCase.Parameters.AddWithValue("$region", (object?)record.RegionCode ?? DBNull.Value);
            // The enum is stored as its integer value; Load casts it back.
            insertCase.Parameters.AddWithValue("$standard", (int)record.Standard);
            insertCase.Parameters.AddWithValue("$address", (object?)record.AccidentAddress ?? DBNull.Value);
            insertCase.Parameters.AddWithValue("$desc", (object?)record.Description ?? DBNull.Value);
            insertCase.Parameters.AddWithValue("$created", isoNow);
            insertCase.Parameters.AddWithValue("$updated", isoNow);
            insertCase.ExecuteNonQuery();
        }

        // Rows are inserted in the order of Parties; Load returns them sorted by seq, not in this
        // order.
        foreach (CasePartyRecord party in record.Parties)
        {
            using (var insertParty = connection.CreateCommand())
            {
                insertParty.Transaction = tx;
                insertParty.CommandText = """
                    INSERT INTO case_party (
                        case_id, seq, name, transport_mode, liability_degree, liability_ratio, injury_status,
                        gender, birth_date, nation, id_card, phone, address, plate_no, vehicle_model, insurance_no,
                        age, agent, other_info, ratio_self_only
                    ) VALUES (
                        $id, $seq, $name, $mode, $degree, $ratio, $injury,
                        $gender, $birth, $nation, $idcard, $phone, $addr, $plate, $model, $insurance,
                        $age, $agent, $other, $ratioSelf
                    );
                    """;
                insertParty.Parameters.AddWithValue("$id", record.CaseId);
                insertParty.Parameters.AddWithValue("$seq", party.Seq);
                insertParty.Parameters.AddWithValue("$name", party.Name);
                insertParty.Parameters.AddWithValue("$mode", party.TransportMode);
                insertParty.Parameters.AddWithValue("$degree", party.LiabilityDegree);
                insertParty.Parameters.AddWithValue("$ratio", (object?)party.LiabilityRatio ?? DBNull.Value);
                insertParty.Parameters.AddWithValue("$injury", (object?)party.InjuryStatus ?? DBNull.Value);
                insertParty.Parameters.AddWithValue("$gender", (object?)party.Gender ?? DBNull.Value);
                insertParty.Parameters.AddWithValue("$birth", (object?)party.BirthDate ?? DBNull.Value);
                insertParty.Parameters.AddWithValue("$nation", (object?)party.Nation ?? DBNull.Value);
                insertParty.Parameters.AddWithValue("$idcard", (object?)party.IdCard ?? DBNull.Value);
                insertParty.Parameters.AddWithValue("$phone", (object?)party.Phone ?? DBNull.Value);
                insertParty.Parameters.AddWithValue("$addr", (object?)party.Address ?? DBNull.Value);
                insertParty.Parameters.AddWithValue("$plate", (object?)party.PlateNo ?? DBNull.Value);
                insertParty.Parameters.AddWithValue("$model", (object?)party.VehicleModel ?? DBNull.Value);
                insertParty.Parameters.AddWithValue("$insurance", (object?)party.InsuranceNo ?? DBNull.Value);
                insertParty.Parameters.AddWithValue("$age", (object?)party.Age ?? DBNull.Value);
                insertParty.Parameters.AddWithValue("$agent", (object?)party.Agent ?? DBNull.Value);
                insertParty.Parameters.AddWithValue("$other", (object?)party.Other ?? DBNull.Value);
                // The flag is stored as integer 1 or 0; Load treats NULL or 0 as false.
                insertParty.Parameters.AddWithValue("$ratioSelf", party.RatioSelfOnly ? 1 : 0);
                insertParty.ExecuteNonQuery();
            }

            // Each dictionary entry becomes one case_item row keyed by case id, party seq and item
            // id.
            foreach ((int itemId, decimal yuan) in party.Items)
            {
                using var insertItem = connection.CreateCommand();
                insertItem.Transaction = tx;
                insertItem.CommandText = """
                    INSERT INTO case_item (case_id, party_seq, item_id, amount_cents, formula)
                    VALUES ($id, $seq, $item, $cents, $formula);
                    """;
                insertItem.Parameters.AddWithValue("$id", record.CaseId);
                insertItem.Parameters.AddWithValue("$seq", party.Seq);
                insertItem.Parameters.AddWithValue("$item", itemId);
                // Converts yuan to whole cents, e.g. 12.345 becomes 1234.5 and rounds to 1235.
                insertItem.Parameters.AddWithValue("$cents", ToCents(yuan));
                var formula = party.FormulaOf(itemId);
                // An empty formula is stored as NULL; Load only records formulas from non-NULL
                // cells, so such an item comes back with no formula entry.
                insertItem.Parameters.AddWithValue("$formula", formula.Length == 0 ? DBNull.Value : formula);
                insertItem.ExecuteNonQuery();
            }
        }

        // Nothing becomes visible to other connections until this point, after all header, party
        // and item rows have been written.
        tx.Commit();
    }

    /// <summary>读取案情；不存在返回 null。</summary>
    public CaseRecord? Load(string caseId)
    {
        using var connection = CaseDatabase.Open(_databasePath);
        return Load(connection, caseId);
    }

    /// <summary>使用调用方提供的连接读取。</summary>
    public static CaseRecord? Load(SqliteConnection connection, string caseId)
    {
        // caseId is not checked here; it is only bound as a query parameter.
        ArgumentNullException.ThrowIfNull(connection);

        string? accidentTime;
        string? regionCode;
        int standardInt;
        string? accidentAddress;
        string? description;
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT accident_time, region_code, standard, accident_address, description FROM case_record WHERE case_id = $id;";
            cmd.Parameters.AddWithValue("$id", caseId);
            using var reader = cmd.ExecuteReader();
            // A case without a header row counts as absent, and no party or item query is run for
            // it.
            if (!reader.Read())
                return null; // 不存在返回 null

            // Optional text columns map SQL NULL back to null.
            accidentTime = reader.IsDBNull(0) ? null : reader.GetString(0);
            regionCode = reader.IsDBNull(1) ? null : reader.GetString(1);
            // standard is read as a non-null integer.
            standardInt = reader.GetInt32(2);
            accidentAddress = reader.IsDBNull(3) ? null : reader.GetString(3);
            description = reader.IsDBNull(4) ? null : reader.GetString(4);
        }

        // 当事人（按 seq 升序）
        var partyRows = new List<(
            int Seq, string Name, int TransportMode, int LiabilityDegree, decimal? LiabilityRatio, int? InjuryStatus,
            string? Gender, string? BirthDate, string? Nation, string? IdCard, string? Phone, string? Address,
            string? PlateNo, string? VehicleModel, string? InsuranceNo, string? Age, string? Agent, string? Other, bool RatioSelfOnly)>();

        // Party rows are buffered into tuples first, and each reader is disposed before the next
        // command runs; items are attached afterwards by seq.
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = """
                SELECT seq, name, transport_mode, liability_degree, liability_ratio, injury_status,
                       gender, birth_date, nation, id_card, phone, address, plate_no, vehicle_model, insurance_no,
                       age, agent, other_info, ratio_self_only
                FROM case_party WHERE case_id = $id ORDER BY seq;
                """;
            cmd.Parameters.AddWithValue("$id", caseId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Tuple positions must follow the SELECT column order. liability_ratio is read as
                // a double and cast to decimal, and ratio_self_only is true only for a non-NULL,
                // non-zero value.
                partyRows.Add((
                    reader.GetInt32(0),
                    reader.GetString(1),
                    reader.GetInt32(2),
                    reader.GetInt32(3),
                    reader.IsDBNull(4) ? null : (decimal)reader.GetDouble(4),
                    reader.IsDBNull(5) ? null : reader.GetInt32(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    reader.IsDBNull(7) ? null : reader.GetString(7),
                    reader.IsDBNull(8) ? null : reader.GetString(8),
                    reader.IsDBNull(9) ? null : reader.GetString(9),
                    reader.IsDBNull(10) ? null : reader.GetString(10),
                    reader.IsDBNull(11) ? null : reader.GetString(11),
                    reader.IsDBNull(12) ? null : reader.GetString(12),
                    reader.IsDBNull(13) ? null : reader.GetString(13),
                    reader.IsDBNull(14) ? null : reader.GetString(14),
                    reader.IsDBNull(15) ? null : reader.GetString(15),
                    reader.IsDBNull(16) ? null : reader.GetString(16),
                    reader.IsDBNull(17) ? null : reader.GetString(17),
                    !reader.IsDBNull(18) && reader.GetInt32(18) != 0));
            }
        }

        // 赔偿项（按当事人 seq 分组）
        var itemsBySeq = new Dictionary<int, Dictionary<int, decimal>>();
        // Holds formulas only for items whose formula column is not NULL, so a party with none
        // gets no entry.
        var formulasBySeq = new Dictionary<int, Dictionary<int, string>>();
        using (var cmd = connection.CreateCommand())
        {
            // No ORDER BY is needed because results are keyed by seq and item id; if the same pair
            // appears twice, the last row read overwrites the earlier one.
            cmd.CommandText = "SELECT party_seq, item_id, amount_cents, formula FROM case_item WHERE case_id = $id;";
            cmd.Parameters.AddWithValue("$id", caseId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                int seq = reader.GetInt32(0);
                int itemId = reader.GetInt32(1);
                // Exact decimal division, e.g. 1235 cents becomes 12.35.
                decimal yuan = FromCents(reader.GetInt64(2));
                // Creates the per-party dictionary on the first item seen for that seq.
                if (!itemsBySeq.TryGetValue(seq, out var bucket))
                {
                    bucket = new Dictionary<int, decimal>();
                    itemsBySeq[seq] = bucket;
                }
                bucket[itemId] = yuan;
                if (!reader.IsDBNull(3))
                {
                    if (!formulasBySeq.TryGetValue(seq, out var formulas))
                        formulasBySeq[seq] = formulas = new Dictionary<int, string>();
                    formulas[itemId] = reader.GetString(3);
                }
            }
        }

        // Items whose seq matches no party row are dropped; a party with no items gets an empty
        // dictionary, and a party with no stored formulas gets null for Formulas.
        var parties = partyRows
            .Select(p => new CasePartyRecord(
                Seq: p.Seq,
                Name: p.Name,
                TransportMode: p.TransportMode,
                LiabilityDegree: p.LiabilityDegree,
                LiabilityRatio: p.LiabilityRatio,
                Items: itemsBySeq.TryGetValue(p.Seq, out var bucket) ? bucket : new Dictionary<int, decimal>(),
                InjuryStatus: p.InjuryStatus,
                Gender: p.Gender,
                BirthDate: p.BirthDate,
                Nation: p.Nation,
                IdCard: p.IdCard,
                Phone: p.Phone,
                Address: p.Address,
                PlateNo: p.PlateNo,
                VehicleModel: p.VehicleModel,
                InsuranceNo: p.InsuranceNo,
                Age: p.Age,
                Agent: p.Agent,
                Other: p.Other,
                RatioSelfOnly: p.RatioSelfOnly,
                Formulas: formulasBySeq.TryGetValue(p.Seq, out var formulas) ? formulas : null))
            .ToArray();

        // The stored integer is cast back to the enum without checking that it is a defined
        // member.
        return new CaseRecord(
            CaseId: caseId,
            AccidentTime: accidentTime,
            RegionCode: regionCode,
            Standard: (TrafficInsuranceStandard)standardInt,
            Parties: parties,
            AccidentAddress: accidentAddress,
            Description: description);
    }

    /// <summary>列出全部 caseId，按 updated_at DESC 排序。</summary>
    public IReadOnlyList<string> ListCaseIds()
    {
        // Sorting by updated_at as text gives newest-first order because the saved timestamps
        // share one sortable UTC layout.
        using var connection = CaseDatabase.Open(_databasePath);
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT case_id FROM case_record ORDER BY updated_at DESC;";
        var ids = new List<string>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>案情历史条目：编号、事故时间、最后保存时间（UTC 落库，返回本地时间）及当事人姓名。</summary>
    public sealed record CaseHead(string CaseId, string? AccidentTime, DateTime UpdatedAt, IReadOnlyList<string> PartyNames);

    /// <summary>按最后保存时间倒序列出案情历史简要信息（编号、时间、当事人姓名）。</summary>
    public IReadOnlyList<CaseHead> ListCaseHeads()
    {
        using var connection = CaseDatabase.Open(_databasePath);
        using var cmd = connection.CreateCommand();
        // The LEFT JOIN yields one row per party, or a single row with NULL name for a case with
        // no parties. Ordering by updated_at and then case_id keeps all rows of a case adjacent,
        // and the loop below depends on that to group them.
        cmd.CommandText = """
            SELECT r.case_id, r.accident_time, r.updated_at, p.name
            FROM case_record r
            LEFT JOIN case_party p ON p.case_id = r.case_id
            ORDER BY r.updated_at DESC, r.case_id DESC, p.seq;
            """;

        // Running state for the case currently being grouped; it is flushed into heads whenever
        // the case id changes.
        var heads = new List<CaseHead>();
        var names = new List<string>();
        string? currentId = null;
        string? accidentTime = null;
        DateTime updatedAt = DateTime.MinValue;

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            string id = reader.GetString(0);
            // A new id closes the previous group; the header fields are taken from the first row
            // of each group only.
            if (!string.Equals(currentId, id, StringComparison.Ordinal))
            {
                if (currentId is not null)
                    heads.Add(new CaseHead(currentId, accidentTime, updatedAt, names.ToArray()));
                currentId = id;
                accidentTime = reader.IsDBNull(1) ? null : reader.GetString(1);
                // A missing or unparseable timestamp becomes DateTime.MinValue rather than failing
                // the listing.
                updatedAt = ParseUtc(reader.IsDBNull(2) ? null : reader.GetString(2));
                names = new List<string>();
            }

            // A NULL name comes from the LEFT JOIN for a case without parties; blank names are
            // skipped as well, so PartyNames may be empty.
            if (!reader.IsDBNull(3))
            {
                string name = reader.GetString(3);
                if (!string.IsNullOrWhiteSpace(name))
                    names.Add(name);
            }
        }

        // Flushes the last group, which the loop never closes; with no cases at all the result is
        // an empty list.
        if (currentId is not null)
            heads.Add(new CaseHead(currentId, accidentTime, updatedAt, names.ToArray()));
        return heads;
    }

    private static DateTime ParseUtc(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return DateTime.MinValue;
        // RoundtripKind keeps a trailing Z as a UTC kind, so ToLocalTime converts it; a text with
        // no zone marker has an unspecified kind, which ToLocalTime also treats as UTC.
        if (!DateTime.TryParse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTime parsed))
        {
            return DateTime.MinValue;
        }
        return parsed.ToLocalTime();
    }

    /// <summary>删除案情（case_party / case_item 靠 CASCADE 外键连带删除）。</summary>
    public bool Delete(string caseId)
    {
        // Opens its own connection and runs a single DELETE outside any transaction.
        using var connection = CaseDatabase.Open(_databasePath);
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM case_record WHERE case_id = $id;";
        cmd.Parameters.AddWithValue("$id", caseId);
        // Returns true when a header row was removed, and false for an unknown id.
        int changed = cmd.ExecuteNonQuery();
        return changed > 0;
    }

    /// <summary>
    /// AwayFromZero rounds halves outward: 0.005 yuan gives 1 cent and -0.005 gives -1, where
    /// banker's rounding would give 0. A product beyond the long range makes the cast throw
    /// OverflowException.
    /// </summary>
    internal static long ToCents(decimal yuan) =>
        (long)Math.Round(yuan * 100m, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Reverses ToCents exactly for any stored integer, since decimal division by 100 needs no
    /// rounding.
    /// </summary>
    internal static decimal FromCents(long cents) => cents / 100m;
}
