/*
 * Wraps one SQLite connection to a .maps file and provides the typed reads and writes for
 * equipment, mobs, quests and the user-defined stat columns. Open must run before any other
 * instance call: it enables WAL, applies the numbered schema migrations in a fixed order, and then
 * loads metadata. Each migration is recorded in schema_migrations so it runs once per file. Stat
 * definitions drive the equipment schema: adding one alters the equipment table, and the equipment
 * read and save paths rebuild their column lists from stat_definitions on each call. A static
 * Current slot with its ActiveChanged event lets the rest of the client share one open database.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace brimeVel.Client.Core.Database;

/// <summary>Manages a .maps SQLite database connection and all CRUD operations.</summary>
public class DatabaseManager : IDisposable
{
    /// <summary>
    /// Assigned only by Open, and every query helper goes through it, so instance members other
    /// than Dispose need Open to have run first.
    /// </summary>
    private SqliteConnection _conn = null!;

    // ── Global current database ────────────────────────────────────────────────
    /// <summary>The currently loaded .maps database, or null if none loaded.</summary>
    public static DatabaseManager? Current { get; private set; }

    /// <summary>Raised when Current changes (database opened or closed).</summary>
    public static event Action? ActiveChanged;

    /// <summary>Sets the active database and notifies subscribers.</summary>
    public static void SetCurrent(DatabaseManager? db)
    {
        // Current is assigned before the event fires, so handlers that read
        // DatabaseManager.Current see the new value. Passing null clears it and still raises the
        // event.
        Current = db;
        ActiveChanged?.Invoke();
    }

    /// <summary>
    /// Set at the start of Open, before the connection opens, so it holds the path even if opening
    /// or migrating throws.
    /// </summary>
    public string FilePath { get; private set; } = "";
    /// <summary>
    /// DbName and MudType come from db_meta through LoadMeta, or from CreateNew, and are empty
    /// strings when the keys are absent.
    /// </summary>
    public string DbName { get; private set; } = "";
    public string MudType { get; private set; } = "";

    // ── Connection management ──────────────────────────────────────────────────

    public void Open(string filePath)
    {
        FilePath = filePath;
        // The raw path goes into Data Source; with the default open mode, Microsoft.Data.Sqlite
        // creates a missing file, which is how CreateNew gets a fresh database.
        _conn = new SqliteConnection($"Data Source={filePath}");
        _conn.Open();
        // The order matters. The base migration creates db_meta and schema_migrations, migrations
        // 001 to 004 alter or add to that schema in sequence, and LoadMeta reads db_meta, so it
        // must come last.
        EnableWal();
        ApplyBaseMigration();
        ApplyMigration001LegendHubId();
        ApplyMigration002MobExtensions();
        ApplyMigration003QuestExtensions();
        ApplyMigration004CharacterBuilds();
        LoadMeta();
    }

    /// <summary>Create a brand-new .maps database with given metadata and initial stat columns.</summary>
    public static DatabaseManager CreateNew(string filePath, string dbName, string mudType, string notes,
        List<StatDefinition> stats)
    {
        // Open on a new path runs every migration, but LoadMeta finds no keys yet. That is why
        // DbName and MudType are assigned by hand after the meta rows are written.
        var db = new DatabaseManager();
        db.Open(filePath);
        db.SetMeta("db_name", dbName);
        db.SetMeta("mud_type", mudType);
        db.SetMeta("notes", notes);
        db.DbName = dbName;
        db.MudType = mudType;
        // Stat columns are added last, once the equipment table exists. Each one gets its own
        // transaction and migration record inside AddStatDefinition.
        db.ApplyStatMigrations(stats);
        return db;
    }

    private void LoadMeta()
    {
        // A missing key, or a value that is not text, comes back null from GetMeta and falls back
        // to an empty string.
        DbName = GetMeta("db_name") ?? "";
        MudType = GetMeta("mud_type") ?? "";
    }

    private string? GetMeta(string key)
    {
        using var cmd = Cmd("SELECT value FROM db_meta WHERE key=@k");
        cmd.Parameters.AddWithValue("@k", key);
        // ExecuteScalar gives null when no row matches, and the as cast turns that, or any
        // non-string value, into null.
        return cmd.ExecuteScalar() as string;
    }

    private void SetMeta(string key, string value)
    {
        // This is an upsert on the key primary key, so a second SetMeta with the same key
        // overwrites the value instead of failing.
        using var cmd = Cmd("INSERT INTO db_meta(key,value) VALUES(@k,@v) ON CONFLICT(key) DO UPDATE SET value=excluded.value");
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value);
        cmd.ExecuteNonQuery();
    }

    // ── Stat Definitions ──────────────────────────────────────────────────────

    public List<StatDefinition> GetStatDefinitions()
    {
        var list = new List<StatDefinition>();
        // Rows are ordered by sort_order. Callers build SELECT, INSERT and UPDATE column lists in
        // this order, and ReadEquipmentRow depends on that order matching the reader ordinals.
        using var cmd = Cmd("SELECT id,column_name,display_name,sort_order,data_type FROM stat_definitions ORDER BY sort_order");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new StatDefinition
            {
                Id = r.GetInt64(0),
                ColumnName = r.GetString(1),
                DisplayName = r.GetString(2),
                SortOrder = r.GetInt32(3),
                DataType = r.GetString(4),
            });
        return list;
    }

    public void AddStatDefinition(StatDefinition def)
    {
        // The migration id is keyed on the column name; a stat named str records stat_add_str.
        // Adding the same column a second time therefore returns here without touching the schema.
        var migId = $"stat_add_{def.ColumnName}";
        if (MigrationApplied(migId)) return;

        // The schema change, the definition row and the migration record commit together. If any
        // step throws, the uncommitted transaction is rolled back when it is disposed.
        using var tx = _conn.BeginTransaction();
        // ALTER TABLE ADD COLUMN with type suffix for REAL
        string colType = def.DataType switch { "REAL" => "REAL", "TEXT" => "TEXT", _ => "INTEGER" };
        // Any data type other than REAL or TEXT becomes an INTEGER column; BOOL, for example,
        // gives INTEGER. The raw DataType string is still stored in stat_definitions as given.
        ExecNonQuery($"ALTER TABLE equipment ADD COLUMN {QuoteIdent(def.ColumnName)} {colType}");
        using var cmd = Cmd("INSERT INTO stat_definitions(column_name,display_name,sort_order,data_type) VALUES(@cn,@dn,@so,@dt)");
        cmd.Parameters.AddWithValue("@cn", def.ColumnName);
        cmd.Parameters.AddWithValue("@dn", def.DisplayName);
        cmd.Parameters.AddWithValue("@so", def.SortOrder);
        cmd.Parameters.AddWithValue("@dt", def.DataType);
        cmd.ExecuteNonQuery();
        RecordMigration(migId);
        tx.Commit();
    }

    public void DeleteStatDefinition(StatDefinition def)
    {
        using var tx = _conn.BeginTransaction();
        // DROP COLUMN is supported in SQLite 3.35+ (Microsoft.Data.Sqlite bundles a modern version)
        ExecNonQuery($"ALTER TABLE equipment DROP COLUMN {QuoteIdent(def.ColumnName)}");
        // The definition row is matched by Id, while the column drop uses ColumnName. def must
        // therefore carry both values as read by GetStatDefinitions.
        using var cmd = Cmd("DELETE FROM stat_definitions WHERE id=@id");
        cmd.Parameters.AddWithValue("@id", def.Id);
        cmd.ExecuteNonQuery();
        // Remove migration record so re-adding works
        using var del = Cmd("DELETE FROM schema_migrations WHERE id=@id");
        del.Parameters.AddWithValue("@id", $"stat_add_{def.ColumnName}");
        del.ExecuteNonQuery();
        tx.Commit();
    }

    // ── Equipment ──────────────────────────────────────────────────────────────

    public DataTable GetEquipmentTable(string? nameFilter = null, string? zoneFilter = null)
    {
        // Each name in the column list is quoted with QuoteIdent. Because the list is rebuilt from
        // the live stat definitions, the returned DataTable gains or loses columns as stats are
        // added or dropped.
        var stats = GetStatDefinitions();
        string statCols = string.Join("", stats.Select(s => $", {QuoteIdent(s.ColumnName)}"));
        // WHERE 1=1 lets each optional filter append with AND without tracking whether it is the
        // first.
        string sql = $"SELECT id, item_name, mob_source, zone, secondary_affects{statCols} FROM equipment WHERE 1=1";

        var parms = new List<(string, object)>();
        // Blank or whitespace-only filters are ignored. Others match as substrings: sword becomes
        // %sword%, and the value is bound as a parameter rather than spliced into the SQL.
        if (!string.IsNullOrWhiteSpace(nameFilter)) { sql += " AND item_name LIKE @name"; parms.Add(("@name", $"%{nameFilter}%")); }
        if (!string.IsNullOrWhiteSpace(zoneFilter)) { sql += " AND zone LIKE @zone"; parms.Add(("@zone", $"%{zoneFilter}%")); }

        var table = new DataTable();
        using var cmd = Cmd(sql);
        foreach (var (k, v) in parms) cmd.Parameters.AddWithValue(k, v);
        using var r = cmd.ExecuteReader();
        // DataTable.Load consumes the whole reader and takes its column names and types from it.
        table.Load(r);
        return table;
    }

    public EquipmentItem GetEquipmentById(long id)
    {
        var stats = GetStatDefinitions();
        string statCols = string.Join("", stats.Select(s => $", {QuoteIdent(s.ColumnName)}"));
        using var cmd = Cmd($"SELECT id, item_name, mob_source, zone, secondary_affects{statCols} FROM equipment WHERE id=@id");
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        // An unknown id yields a new, unpopulated EquipmentItem rather than null or an exception.
        if (!r.Read()) return new EquipmentItem();
        // The same stats list built the SELECT above, which keeps ReadEquipmentRow's ordinals
        // aligned with the columns.
        return ReadEquipmentRow(r, stats);
    }

    /// <summary>
    /// Reads the five fixed columns at ordinals 0 to 4, then one column per stat starting at
    /// ordinal 5, in the order of stats.
    /// </summary>
    private static EquipmentItem ReadEquipmentRow(SqliteDataReader r, List<StatDefinition> stats)
    {
        var item = new EquipmentItem
        {
            Id = r.IsDBNull(0) ? 0L : r.GetInt64(0),
            ItemName = r.IsDBNull(1) ? "" : r.GetString(1),
            MobSource = r.IsDBNull(2) ? "" : r.GetString(2),
            Zone = r.IsDBNull(3) ? "" : r.GetString(3),
            SecondaryAffects = r.IsDBNull(4) ? "" : r.GetString(4),
        };
        // Stat values are kept as strings keyed by column name, with NULL becoming null. With
        // stats [str, dex], str is read from ordinal 5 and dex from ordinal 6.
        for (int i = 0; i < stats.Count; i++)
            item.Stats[stats[i].ColumnName] = r.IsDBNull(5 + i) ? null : r.GetValue(5 + i)?.ToString();
        return item;
    }

    public void SaveEquipment(EquipmentItem item)
    {
        var stats = GetStatDefinitions();
        // Id 0 marks an unsaved item and takes the insert path. Any other id updates that row, and
        // an id with no matching row changes nothing.
        if (item.Id == 0)
            InsertEquipment(item, stats);
        else
            UpdateEquipment(item, stats);
    }

    private void InsertEquipment(EquipmentItem item, List<StatDefinition> stats)
    {
        string statCols = string.Join("", stats.Select(s => $", {QuoteIdent(s.ColumnName)}"));
        // Parameters are named by position (@s0, @s1 and so on), matching the index
        // BindEquipmentParams uses for the same stats list.
        string statParams = string.Join("", stats.Select((s, i) => $", @s{i}"));
        string sql = $"INSERT INTO equipment(item_name,mob_source,zone,secondary_affects{statCols}) VALUES(@n,@ms,@z,@sa{statParams})";
        using var cmd = Cmd(sql);
        BindEquipmentParams(cmd, item, stats);
        cmd.ExecuteNonQuery();
    }

    private void UpdateEquipment(EquipmentItem item, List<StatDefinition> stats)
    {
        // Each assignment pairs a quoted column with its positional parameter, so the first stat
        // str produces , "str"=@s0.
        string statSets = string.Join("", stats.Select((s, i) => $", {QuoteIdent(s.ColumnName)}=@s{i}"));
        string sql = $"UPDATE equipment SET item_name=@n, mob_source=@ms, zone=@z, secondary_affects=@sa{statSets} WHERE id=@id";
        using var cmd = Cmd(sql);
        cmd.Parameters.AddWithValue("@id", item.Id);
        BindEquipmentParams(cmd, item, stats);
        cmd.ExecuteNonQuery();
    }

    private static void BindEquipmentParams(SqliteCommand cmd, EquipmentItem item, List<StatDefinition> stats)
    {
        cmd.Parameters.AddWithValue("@n", item.ItemName);
        cmd.Parameters.AddWithValue("@ms", item.MobSource);
        cmd.Parameters.AddWithValue("@z", item.Zone);
        cmd.Parameters.AddWithValue("@sa", item.SecondaryAffects);
        for (int i = 0; i < stats.Count; i++)
        {
            // A stat missing from item.Stats leaves v null. Both null and empty strings are
            // written as NULL, so an empty field clears the column.
            item.Stats.TryGetValue(stats[i].ColumnName, out var v);
            cmd.Parameters.AddWithValue($"@s{i}", string.IsNullOrEmpty(v) ? DBNull.Value : v!);
        }
    }

    public void UpsertEquipmentFromImport(long legendhubId, string itemName, string mobSource,
        string zone, Dictionary<string, string> stats, List<StatDefinition> statDefs)
    {
        // Build UPSERT: INSERT ... ON CONFLICT DO UPDATE SET ...
        var knownCols = statDefs.Select(s => s.ColumnName).ToHashSet();
        // Stat keys that are not in statDefs are dropped, so only defined stat columns appear in
        // the SQL. With stats {str: 5, foo: 1} and only str defined, cols holds str alone.
        var cols = stats.Where(kv => knownCols.Contains(kv.Key)).ToList();
        string extraCols = string.Join(", ", cols.Select(kv => QuoteIdent(kv.Key)));
        string extraParams = string.Join(", ", cols.Select((_, i) => $"@si{i}"));
        // In the str example this yields the column "str", the parameter @si0 and the clause
        // "str"=excluded."str". With no known stats all three are empty, and the conditionals
        // below leave only the fixed columns.
        string updateSet = string.Join(", ", cols.Select(kv => $"{QuoteIdent(kv.Key)}=excluded.{QuoteIdent(kv.Key)}"));

        // ON CONFLICT with no target turns any uniqueness conflict into an update; this includes a
        // row with the same legendhub_id under the partial unique index from migration 001. Name,
        // source, zone and the supplied stats are updated, while secondary_affects and stats
        // absent from this import keep their stored values.
        string sql = $@"INSERT INTO equipment(legendhub_id, item_name, mob_source, zone{(extraCols.Length > 0 ? ", " + extraCols : "")}) 
VALUES(@lid, @n, @ms, @z{(extraParams.Length > 0 ? ", " + extraParams : "")}) 
ON CONFLICT DO UPDATE SET item_name=excluded.item_name, mob_source=excluded.mob_source, zone=excluded.zone{(updateSet.Length > 0 ? ", " + updateSet : "")}";

        using var cmd = Cmd(sql);
        cmd.Parameters.AddWithValue("@lid", legendhubId);
        cmd.Parameters.AddWithValue("@n", itemName);
        cmd.Parameters.AddWithValue("@ms", mobSource);
        cmd.Parameters.AddWithValue("@z", zone);
        for (int i = 0; i < cols.Count; i++)
        {
            var v = cols[i].Value;
            // Empty imported values are stored as NULL, matching BindEquipmentParams.
            cmd.Parameters.AddWithValue($"@si{i}", string.IsNullOrEmpty(v) ? DBNull.Value : v);
        }
        cmd.ExecuteNonQuery();
    }

    public void DeleteEquipment(long id)
    {
        using var cmd = Cmd("DELETE FROM equipment WHERE id=@id");
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    // ── Mobs ──────────────────────────────────────────────────────────────────

    public List<Mob> GetMobs(string? nameFilter = null, string? zoneFilter = null)
    {
        string sql = "SELECT id,name,level,zone,era,aggro,xp,gold,description,hp,mana,movement,items,notes FROM mobs WHERE 1=1";
        var parms = new List<(string, object)>();
        // Same filter scheme as GetEquipmentTable: blank filters are skipped and others become
        // %value% LIKE patterns.
        if (!string.IsNullOrWhiteSpace(nameFilter)) { sql += " AND name LIKE @name"; parms.Add(("@name", $"%{nameFilter}%")); }
        if (!string.IsNullOrWhiteSpace(zoneFilter)) { sql += " AND zone LIKE @zone"; parms.Add(("@zone", $"%{zoneFilter}%")); }
        sql += " ORDER BY name";

        var list = new List<Mob>();
        using var cmd = Cmd(sql);
        foreach (var (k, v) in parms) cmd.Parameters.AddWithValue(k, v);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Nullable numeric columns map to null rather than 0. Aggro is true only for a
            // non-NULL, non-zero value.
            list.Add(new Mob
            {
                Id = r.GetInt64(0),
                Name = r.IsDBNull(1) ? "" : r.GetString(1),
                Level = r.IsDBNull(2) ? null : r.GetInt32(2),
                Zone = r.IsDBNull(3) ? "" : r.GetString(3),
                Era = r.IsDBNull(4) ? "" : r.GetString(4),
                Aggro = !r.IsDBNull(5) && r.GetInt32(5) != 0,
                Xp = r.IsDBNull(6) ? null : r.GetInt64(6),
                Gold = r.IsDBNull(7) ? null : r.GetInt32(7),
                Description = r.IsDBNull(8) ? "" : r.GetString(8),
                Hp = r.IsDBNull(9) ? null : r.GetInt32(9),
                Mana = r.IsDBNull(10) ? null : r.GetInt32(10),
                Movement = r.IsDBNull(11) ? null : r.GetInt32(11),
                Items = r.IsDBNull(12) ? "" : r.GetString(12),
                Notes = r.IsDBNull(13) ? "" : r.GetString(13),
            });
        }
        return list;
    }

    public void SaveMob(Mob mob)
    {
        // Id 0 inserts a new mob. The insert does not set legendhub_id, so it stays NULL and the
        // partial unique index ignores the row.
        if (mob.Id == 0)
        {
            using var cmd = Cmd("INSERT INTO mobs(name,level,zone,era,aggro,xp,gold,description,hp,mana,movement,items,notes) VALUES(@n,@lv,@z,@era,@ag,@xp,@gld,@d,@hp,@ma,@mv,@it,@no)");
            BindMobParams(cmd, mob);
            cmd.ExecuteNonQuery();
        }
        else
        {
            using var cmd = Cmd("UPDATE mobs SET name=@n,level=@lv,zone=@z,era=@era,aggro=@ag,xp=@xp,gold=@gld,description=@d,hp=@hp,mana=@ma,movement=@mv,items=@it,notes=@no WHERE id=@id");
            cmd.Parameters.AddWithValue("@id", mob.Id);
            BindMobParams(cmd, mob);
            cmd.ExecuteNonQuery();
        }
    }

    public void UpsertMobFromImport(long legendhubId, Mob mob)
    {
        // Only the columns an import supplies are written. Level, description, hp, mana and
        // movement are left out of both the insert and the update, so values already stored there
        // survive a re-import.
        using var cmd = Cmd("INSERT INTO mobs(legendhub_id,name,zone,era,aggro,xp,gold,items,notes) VALUES(@lid,@n,@z,@era,@ag,@xp,@gld,@it,@no) ON CONFLICT DO UPDATE SET name=excluded.name, zone=excluded.zone, era=excluded.era, aggro=excluded.aggro, xp=excluded.xp, gold=excluded.gold, items=excluded.items, notes=excluded.notes");
        cmd.Parameters.AddWithValue("@lid", legendhubId);
        cmd.Parameters.AddWithValue("@n", mob.Name);
        cmd.Parameters.AddWithValue("@z", mob.Zone);
        cmd.Parameters.AddWithValue("@era", mob.Era);
        // Booleans are stored as 1 or 0, and a missing Xp or Gold is stored as NULL.
        cmd.Parameters.AddWithValue("@ag", mob.Aggro ? 1 : 0);
        cmd.Parameters.AddWithValue("@xp", mob.Xp.HasValue ? mob.Xp.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@gld", mob.Gold.HasValue ? mob.Gold.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@it", mob.Items);
        cmd.Parameters.AddWithValue("@no", mob.Notes);
        cmd.ExecuteNonQuery();
    }

    private static void BindMobParams(SqliteCommand cmd, Mob mob)
    {
        cmd.Parameters.AddWithValue("@n", mob.Name);
        // Each nullable number binds DBNull when it has no value, so the column holds NULL instead
        // of 0.
        cmd.Parameters.AddWithValue("@lv", mob.Level.HasValue ? mob.Level.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@z", mob.Zone);
        cmd.Parameters.AddWithValue("@era", mob.Era);
        cmd.Parameters.AddWithValue("@ag", mob.Aggro ? 1 : 0);
        cmd.Parameters.AddWithValue("@xp", mob.Xp.HasValue ? mob.Xp.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@gld", mob.Gold.HasValue ? mob.Gold.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@d", mob.Description);
        cmd.Parameters.AddWithValue("@hp", mob.Hp.HasValue ? mob.Hp.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@ma", mob.Mana.HasValue ? mob.Mana.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@mv", mob.Movement.HasValue ? mob.Movement.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@it", mob.Items);
        cmd.Parameters.AddWithValue("@no", mob.Notes);
    }

    public void DeleteMob(long id)
    {
        using var cmd = Cmd("DELETE FROM mobs WHERE id=@id");
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    // ── Quests ────────────────────────────────────────────────────────────────

    public List<Quest> GetQuests(string? nameFilter = null)
    {
        string sql = "SELECT id,name,zone,era,gives_stat,whoises,notes FROM quests WHERE 1=1";
        var parms = new List<(string, object)>();
        if (!string.IsNullOrWhiteSpace(nameFilter)) { sql += " AND name LIKE @name"; parms.Add(("@name", $"%{nameFilter}%")); }
        sql += " ORDER BY name";

        var list = new List<Quest>();
        using var cmd = Cmd(sql);
        foreach (var (k, v) in parms) cmd.Parameters.AddWithValue(k, v);
        using var r = cmd.ExecuteReader();
        // The quest rows are read into list first. Steps are then attached to each quest with a
        // separate GetQuestSteps query per quest.
        while (r.Read())
        {
            list.Add(new Quest
            {
                Id = r.GetInt64(0),
                Name = r.IsDBNull(1) ? "" : r.GetString(1),
                Zone = r.IsDBNull(2) ? "" : r.GetString(2),
                Era = r.IsDBNull(3) ? "" : r.GetString(3),
                GivesStat = !r.IsDBNull(4) && r.GetInt32(4) != 0,
                Whoises = r.IsDBNull(5) ? "" : r.GetString(5),
                Notes = r.IsDBNull(6) ? "" : r.GetString(6),
            });
        }

        // Load steps for each quest
        foreach (var q in list)
            q.Steps = GetQuestSteps(q.Id);

        return list;
    }

    public List<QuestStep> GetQuestSteps(long questId)
    {
        var steps = new List<QuestStep>();
        // Ordered by step_order, which SaveQuest writes as 0, 1, 2 and so on from list position.
        using var cmd = Cmd("SELECT id,quest_id,step_order,instruction FROM quest_steps WHERE quest_id=@qid ORDER BY step_order");
        cmd.Parameters.AddWithValue("@qid", questId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            steps.Add(new QuestStep
            {
                Id = r.GetInt64(0),
                QuestId = r.GetInt64(1),
                StepOrder = r.GetInt32(2),
                Instruction = r.IsDBNull(3) ? "" : r.GetString(3),
            });
        return steps;
    }

    public void UpsertQuestFromImport(long legendhubId, Quest quest)
    {
        // The import upsert leaves quest_steps untouched; steps are written only by SaveQuest.
        using var cmd = Cmd("INSERT INTO quests(legendhub_id,name,zone,era,gives_stat,whoises,notes) VALUES(@lid,@n,@z,@era,@gs,@wh,@no) ON CONFLICT DO UPDATE SET name=excluded.name, zone=excluded.zone, era=excluded.era, gives_stat=excluded.gives_stat, whoises=excluded.whoises, notes=excluded.notes");
        cmd.Parameters.AddWithValue("@lid", legendhubId);
        cmd.Parameters.AddWithValue("@n", quest.Name);
        cmd.Parameters.AddWithValue("@z", quest.Zone);
        cmd.Parameters.AddWithValue("@era", quest.Era);
        cmd.Parameters.AddWithValue("@gs", quest.GivesStat ? 1 : 0);
        cmd.Parameters.AddWithValue("@wh", quest.Whoises);
        cmd.Parameters.AddWithValue("@no", quest.Notes);
        cmd.ExecuteNonQuery();
    }

    public void SaveQuest(Quest quest)
    {
        // The quest insert or update, the removal of old steps and the insertion of new steps
        // commit as one unit.
        using var tx = _conn.BeginTransaction();
        if (quest.Id == 0)
        {
            using var cmd = Cmd("INSERT INTO quests(name,zone,era,gives_stat,whoises,notes) VALUES(@n,@z,@era,@gs,@wh,@no)");
            cmd.Parameters.AddWithValue("@n", quest.Name);
            cmd.Parameters.AddWithValue("@z", quest.Zone);
            cmd.Parameters.AddWithValue("@era", quest.Era);
            cmd.Parameters.AddWithValue("@gs", quest.GivesStat ? 1 : 0);
            cmd.Parameters.AddWithValue("@wh", quest.Whoises);
            cmd.Parameters.AddWithValue("@no", quest.Notes);
            cmd.ExecuteNonQuery();
            using var cmd2 = Cmd("SELECT last_insert_rowid()");
            // last_insert_rowid gives the new quest's id. It is written back into quest.Id so the
            // steps below reference it and a later save takes the update path.
            quest.Id = (long)cmd2.ExecuteScalar()!;
        }
        else
        {
            using var cmd = Cmd("UPDATE quests SET name=@n,zone=@z,era=@era,gives_stat=@gs,whoises=@wh,notes=@no WHERE id=@id");
            cmd.Parameters.AddWithValue("@id", quest.Id);
            cmd.Parameters.AddWithValue("@n", quest.Name);
            cmd.Parameters.AddWithValue("@z", quest.Zone);
            cmd.Parameters.AddWithValue("@era", quest.Era);
            cmd.Parameters.AddWithValue("@gs", quest.GivesStat ? 1 : 0);
            cmd.Parameters.AddWithValue("@wh", quest.Whoises);
            cmd.Parameters.AddWithValue("@no", quest.Notes);
            cmd.ExecuteNonQuery();
            // On update all old steps are deleted and the full list is rewritten, so any step
            // removed from quest.Steps disappears from the table.
            using var del = Cmd("DELETE FROM quest_steps WHERE quest_id=@qid");
            del.Parameters.AddWithValue("@qid", quest.Id);
            del.ExecuteNonQuery();
        }

        for (int i = 0; i < quest.Steps.Count; i++)
        {
            using var sc = Cmd("INSERT INTO quest_steps(quest_id,step_order,instruction) VALUES(@qid,@so,@ins)");
            sc.Parameters.AddWithValue("@qid", quest.Id);
            // step_order comes from list position, not from the step's own StepOrder, so a list of
            // three steps is stored as 0, 1 and 2.
            sc.Parameters.AddWithValue("@so", i);
            sc.Parameters.AddWithValue("@ins", quest.Steps[i].Instruction);
            sc.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public void DeleteQuest(long id)
    {
        using var tx = _conn.BeginTransaction();
        // Steps are removed before the quest row, inside one transaction, so no steps are left
        // pointing at a deleted quest id.
        using var cmd = Cmd("DELETE FROM quest_steps WHERE quest_id=@id");
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
        using var cmd2 = Cmd("DELETE FROM quests WHERE id=@id");
        cmd2.Parameters.AddWithValue("@id", id);
        cmd2.ExecuteNonQuery();
        tx.Commit();
    }

    // ── Migrations ────────────────────────────────────────────────────────────

    private void ApplyBaseMigration()
    {
        // On a fresh file schema_migrations does not exist yet, so MigrationApplied's query fails
        // and returns false. This step then runs and creates that table along with the rest.
        if (MigrationApplied("000_base_schema")) return;
        // CREATE TABLE IF NOT EXISTS lets this run on a file that already has some of these
        // tables.
        ExecNonQuery("""
CREATE TABLE IF NOT EXISTS db_meta (
    key   TEXT PRIMARY KEY,
    value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS schema_migrations (
    id         TEXT PRIMARY KEY,
    applied_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS stat_definitions (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    column_name  TEXT NOT NULL UNIQUE,
    display_name TEXT NOT NULL,
    sort_order   INTEGER NOT NULL DEFAULT 0,
    data_type    TEXT NOT NULL DEFAULT 'INTEGER'
);
CREATE TABLE IF NOT EXISTS equipment (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    item_name         TEXT NOT NULL,
    mob_source        TEXT,
    zone              TEXT,
    secondary_affects TEXT
);
CREATE TABLE IF NOT EXISTS mobs (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT NOT NULL,
    level       INTEGER,
    zone        TEXT,
    description TEXT,
    hp          INTEGER,
    mana        INTEGER,
    movement    INTEGER,
    items       TEXT,
    notes       TEXT
);
CREATE TABLE IF NOT EXISTS quests (
    id    INTEGER PRIMARY KEY AUTOINCREMENT,
    name  TEXT NOT NULL,
    zone  TEXT,
    notes TEXT
);
CREATE TABLE IF NOT EXISTS quest_steps (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    quest_id    INTEGER NOT NULL,
    step_order  INTEGER NOT NULL,
    instruction TEXT NOT NULL
);
""");
        RecordMigration("000_base_schema");
    }

    private void ApplyMigration001LegendHubId()
    {
        if (MigrationApplied("001_legendhub_id")) return;
        // ALTER TABLE ADD COLUMN has no IF NOT EXISTS form, so the schema_migrations check above
        // is what keeps these statements to one run per file.
        ExecNonQuery("ALTER TABLE equipment ADD COLUMN legendhub_id INTEGER");
        // In this partial unique index many rows may have a NULL legendhub_id, but no two rows may
        // share a non-null value. The import upserts depend on it to find the existing row.
        ExecNonQuery("CREATE UNIQUE INDEX IF NOT EXISTS idx_eq_legendhub ON equipment(legendhub_id) WHERE legendhub_id IS NOT NULL");
        RecordMigration("001_legendhub_id");
    }

    private void ApplyMigration002MobExtensions()
    {
        if (MigrationApplied("002_mob_extensions")) return;
        ExecNonQuery("ALTER TABLE mobs ADD COLUMN legendhub_id INTEGER");
        ExecNonQuery("ALTER TABLE mobs ADD COLUMN era TEXT");
        // aggro defaults to 0, so rows that existed before this migration read as not aggressive.
        ExecNonQuery("ALTER TABLE mobs ADD COLUMN aggro INTEGER DEFAULT 0");
        ExecNonQuery("ALTER TABLE mobs ADD COLUMN xp INTEGER");
        ExecNonQuery("ALTER TABLE mobs ADD COLUMN gold INTEGER");
        ExecNonQuery("CREATE UNIQUE INDEX IF NOT EXISTS idx_mob_legendhub ON mobs(legendhub_id) WHERE legendhub_id IS NOT NULL");
        RecordMigration("002_mob_extensions");
    }

    private void ApplyMigration003QuestExtensions()
    {
        if (MigrationApplied("003_quest_extensions")) return;
        ExecNonQuery("ALTER TABLE quests ADD COLUMN legendhub_id INTEGER");
        ExecNonQuery("ALTER TABLE quests ADD COLUMN era TEXT");
        // gives_stat defaults to 0 for the same reason, so older quests read as GivesStat false.
        ExecNonQuery("ALTER TABLE quests ADD COLUMN gives_stat INTEGER DEFAULT 0");
        ExecNonQuery("ALTER TABLE quests ADD COLUMN whoises TEXT");
        ExecNonQuery("CREATE UNIQUE INDEX IF NOT EXISTS idx_quest_legendhub ON quests(legendhub_id) WHERE legendhub_id IS NOT NULL");
        RecordMigration("003_quest_extensions");
    }

    private void ApplyMigration004CharacterBuilds()
    {
        if (MigrationApplied("004_character_builds")) return;
        // Each build is one row whose data column holds the whole build as text, tagged with its
        // mud_type.
        ExecNonQuery(@"CREATE TABLE IF NOT EXISTS character_builds (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    name       TEXT NOT NULL,
    mud_type   TEXT NOT NULL,
    data       TEXT NOT NULL,
    updated_at TEXT
)");
        RecordMigration("004_character_builds");
    }

    private void ApplyStatMigrations(List<StatDefinition> stats)
    {
        foreach (var s in stats)
            AddStatDefinition(s); // idempotent — AddStatDefinition checks migrations table
    }

    private bool MigrationApplied(string id)
    {
        // Any failure, including a missing schema_migrations table, counts as not applied.
        try
        {
            using var cmd = Cmd("SELECT COUNT(*) FROM schema_migrations WHERE id=@id");
            cmd.Parameters.AddWithValue("@id", id);
            // COUNT(*) comes back as a long, so the unboxing cast matches; 0 means the migration
            // has not run.
            return (long)cmd.ExecuteScalar()! > 0;
        }
        catch { return false; }
    }

    private void RecordMigration(string id)
    {
        // INSERT OR IGNORE keeps the first applied_at if the same id is recorded twice. The time
        // is stored as UTC in round-trip ISO 8601 form.
        using var cmd = Cmd("INSERT OR IGNORE INTO schema_migrations(id,applied_at) VALUES(@id,@at)");
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    // ── Helpers ────────────────────────────────────────────────────────────────

    private void EnableWal() => ExecNonQuery("PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;");

    /// <summary>
    /// Runs SQL text with no parameters. It accepts several semicolon-separated statements, as
    /// EnableWal and the base migration pass.
    /// </summary>
    private void ExecNonQuery(string sql)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns a command with no parameters bound; callers own it and dispose it, as each method
    /// here does with using.
    /// </summary>
    private SqliteCommand Cmd(string sql) { var c = _conn.CreateCommand(); c.CommandText = sql; return c; }

    /// <summary>
    /// Wraps a name in double quotes and doubles any quote inside it, so a"b becomes "a""b". A null
    /// name becomes "".
    /// </summary>
    private static string QuoteIdent(string name) => "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";

    // ── Public helpers for the importer and the character builder ─────────────

    /// <summary>Begin a transaction on the underlying connection.</summary>
    public SqliteTransaction BeginTransaction() => _conn.BeginTransaction();

    /// <summary>Create a parameterized command on the underlying connection.</summary>
    public SqliteCommand CreateCommand(string sql) { var c = _conn.CreateCommand(); c.CommandText = sql; return c; }

    /// <summary>Returns (id, item_name) pairs for all equipment matching a stat_slot value.</summary>
    public List<(long Id, string Name)> GetEquipmentSlotItems(string slotValue)
    {
        // This filters on a stat_slot column that none of the migrations here creates; it exists
        // only when a stat with that column name has been added.
        var result = new List<(long, string)>();
        using var cmd = CreateCommand("SELECT id, item_name FROM equipment WHERE stat_slot=@s ORDER BY item_name");
        cmd.Parameters.AddWithValue("@s", slotValue);
        using var r = cmd.ExecuteReader();
        while (r.Read()) result.Add((r.GetInt64(0), r.IsDBNull(1) ? "" : r.GetString(1)));
        return result;
    }

    /// <summary>Returns stats dict for an equipment item by id, using the given cache.</summary>
    public Dictionary<string, string> GetEquipmentStatsByIdCached(
        long id,
        Dictionary<long, Dictionary<string, string>> cache)
    {
        // The cache belongs to the caller. A hit returns the stored dictionary itself, so changes
        // made to it are seen by later lookups.
        if (cache.TryGetValue(id, out var hit)) return hit;
        // An id with no row still caches the empty item's stats, so repeated lookups of that id
        // also skip the query.
        var item = GetEquipmentById(id);
        cache[id] = item.Stats;
        return item.Stats;
    }

    /// <summary>Returns all distinct non-empty stat_slot values present in equipment data.</summary>
    public List<string> GetDistinctSlotValues()
    {
        var result = new List<string>();
        try
        {
            using var cmd = CreateCommand(
                "SELECT DISTINCT stat_slot FROM equipment WHERE stat_slot IS NOT NULL AND stat_slot != '' ORDER BY stat_slot");
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(r.GetString(0));
        }
        catch { /* column doesn't exist in older schemas */ }
        // Any query failure leaves the list empty rather than throwing.
        return result;
    }

    public void Dispose()
    {
        // Clears the global slot, and raises ActiveChanged, only when this instance is the current
        // one.
        if (Current == this) SetCurrent(null);
        // _conn is still null when Open was never called, hence the null-conditional.
        _conn?.Dispose();
    }
}
