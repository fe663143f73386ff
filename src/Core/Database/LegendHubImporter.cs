/*
 * Downloads item, mob and quest records page by page from a remote GraphQL endpoint and writes
 * them into the local database through DatabaseManager upsert calls. Each import method posts one
 * query per page, parses the JSON reply, and stores that page's records inside a single
 * transaction. It then reports progress and repeats until the reply's moreResults flag is false.
 * For items, the static helpers split the dropping mob's name into mob and zone, and they turn the
 * item's fields into a column-keyed stat dictionary using FieldToColumn.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace brimeVel.Client.Core.Database;

/// <summary>
/// Imports equipment and mob data from Legend Hub's GraphQL API.
/// https://legendhub.org/api/graphql
/// </summary>
public class LegendHubImporter
{
    /// <summary>
    /// Default endpoint, used when Endpoint is not overridden by the environment variable.
    /// </summary>
    private const string GQL_URL = "https://legendhub.org/api/graphql";
    /// <summary>
    /// Rows requested per page; it is concatenated into all three query strings when they are
    /// built, so changing it affects every import.
    /// </summary>
    private const int PAGE_SIZE = 100;

    /// <summary>
    /// Where the queries are posted: GQL_URL unless the BRIMEVEL_LEGENDHUB_URL environment
    /// variable names another address (a stand-in on this machine, say).
    /// </summary>
    public string Endpoint { get; set; } = Environment.GetEnvironmentVariable("BRIMEVEL_LEGENDHUB_URL") is { Length: > 0 } url ? url : GQL_URL;

    /// <summary>
    /// One client shared by every instance and every page request, rather than a new client per
    /// call.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>Map Legend Hub GraphQL field names → equip_slot_defs.column_name</summary>
    private static readonly Dictionary<string, string> FieldToColumn = new()
    {
        // identity / misc
        ["slot"]              = "stat_slot",
        ["isLight"]           = "stat_light",
        ["isHeroic"]          = "stat_heroic",
        ["alignRestriction"]  = "stat_alignment",
        ["level"]             = "stat_level_req",
        ["weight"]            = "stat_weight",
        ["rent"]              = "stat_rent",
        ["value"]             = "stat_sell_price",
        ["uniqueWear"]        = "stat_unique",
        ["isLimited"]         = "stat_limited",
        ["bonded"]            = "stat_bonded",
        ["soulbound"]         = "stat_soulbound",
        ["casts"]             = "stat_casts",
        ["netStat"]           = "stat_net_stat",
        // stats
        ["strength"]          = "stat_strength",
        ["mind"]              = "stat_mind",
        ["dexterity"]         = "stat_dexterity",
        ["constitution"]      = "stat_constitution",
        ["perception"]        = "stat_perception",
        ["spirit"]            = "stat_spirit",
        // vitals
        ["ac"]                = "stat_armor_class",
        ["hp"]                = "stat_hp",
        ["ma"]                = "stat_mana",
        ["mv"]                = "stat_move",
        ["hpr"]               = "stat_hit_point_regen",
        ["mar"]               = "stat_mana_regen",
        ["mvr"]               = "stat_move_regen",
        // combat
        ["hit"]               = "stat_hitroll",
        ["dam"]               = "stat_damroll",
        ["meleecritperc"]     = "stat_melee_crit_chance",
        ["meleecrit"]         = "stat_melee_crit_bonus",
        ["meleedamcap"]       = "stat_damage_cap",
        ["spellcrit"]         = "stat_spell_critical",
        // spells / mitigation
        ["spelldam"]          = "stat_spell_damroll",
        ["manaReduction"]     = "stat_mana_reduction",
        ["concentration"]     = "stat_concentration",
        ["mitigation"]        = "stat_mitigation",
        ["parry"]             = "stat_parry_bonus",
        ["damageshield"]      = "stat_damage_shield",
        // ranged / accuracy
        ["rangedAccuracy"]    = "stat_ranged_accuracy",
        ["accuracy"]          = "stat_bonus_accuracy",
        ["ammo"]              = "stat_ammo_limit",
        ["twoHanded"]         = "stat_two_handed",
        // equipment-specific
        ["quality"]           = "stat_quality",
        ["speedFactor"]       = "stat_weapon_speed",
        ["maxDam"]            = "stat_max_dam",
        ["avgDam"]            = "stat_avg_dam",
        ["minDam"]            = "stat_min_dam",
        ["holdable"]          = "stat_holdable",
        ["weaponType"]        = "stat_weapon_type",
        ["weaponStat"]        = "stat_weapon_stat",
        // class stat caps
        ["strengthCap"]       = "stat_strength_cap",
        ["mindCap"]           = "stat_mind_cap",
        ["dexterityCap"]      = "stat_dexterity_cap",
        ["constitutionCap"]   = "stat_constitution_cap",
        ["perceptionCap"]     = "stat_perception_cap",
        ["spiritCap"]         = "stat_spirit_cap",
    };

    /// <summary>
    /// $PAGE is plain text swapped for the page number before each post, not a GraphQL variable;
    /// the empty searchString requests all items. The selected fields are the FieldToColumn keys
    /// plus id, name and getMob, whose name feeds ParseMob and ParseZone.
    /// </summary>
    private static readonly string GQL_QUERY =
        "{ getItems(searchString: \"\", rows: " + PAGE_SIZE + ", page: $PAGE) { " +
        "  moreResults " +
        "  items { " +
        "    id name slot strength mind dexterity constitution perception spirit " +
        "    ac hit dam hp hpr ma mar mv mvr spelldam spellcrit manaReduction " +
        "    mitigation accuracy ammo twoHanded quality maxDam avgDam minDam " +
        "    parry holdable rent value weight speedFactor alignRestriction " +
        "    bonded casts level netStat concentration rangedAccuracy " +
        "    weaponType weaponStat isLight isHeroic soulbound uniqueWear " +
        "    strengthCap mindCap dexterityCap constitutionCap perceptionCap spiritCap " +
        "    isLimited meleecritperc meleecrit meleedamcap damageshield " +
        "    getMob { name } " +
        "  } " +
        "} }";

    /// <summary>
    /// Same paging scheme as the item query; getItems { name } lists what the mob drops, later
    /// joined into Mob.Items.
    /// </summary>
    private static readonly string MOB_QUERY =
        "{ getMobs(searchString: \"\", rows: " + PAGE_SIZE + ", page: $PAGE) { " +
        "  moreResults " +
        "  mobs { " +
        "id name xp gold areaName eraName notes aggro getItems { name } " +
        "} " +
        "} }";

    /// <summary>
    /// Same paging scheme; title, content and stat become Quest.Name, Quest.Notes and
    /// Quest.GivesStat when imported.
    /// </summary>
    private static readonly string QUEST_QUERY =
        "{ getQuests(searchString: \"\", rows: " + PAGE_SIZE + ", page: $PAGE) { " +
        "  moreResults " +
        "  quests { " +
        "id title areaName eraName content whoises stat " +
        "} " +
        "} }";

    // ── Equipment import ──────────────────────────────────────────────────────

    public async Task ImportEquipmentAsync(
        DatabaseManager db,
        IProgress<ImportProgress> progress,
        CancellationToken ct)
    {
        // Fetched once and passed to every upsert, so definitions added during the import are not
        // seen until the next run.
        var defs  = db.GetStatDefinitions();
        // Pages are numbered from 1.
        var page  = 1;
        var total = 0;

        // Ends only when a reply says moreResults is false; an exception leaves the pages
        // committed so far in the database.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The anonymous object serializes to {"query": "..."}, the usual GraphQL request body.
            var body = new { query = GQL_QUERY.Replace("$PAGE", page.ToString()) };
            using var res = await Http.PostAsJsonAsync(Endpoint, body, ct);
            // A non-2xx status throws here, before anything from this page is written.
            res.EnsureSuccessStatusCode();

            using var doc    = await JsonDocument.ParseAsync(await res.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
            // GetProperty throws KeyNotFoundException if the reply has no data.getItems, for
            // example when the server answers with only an errors object.
            var       data   = doc.RootElement.GetProperty("data").GetProperty("getItems");
            bool      more   = data.GetProperty("moreResults").GetBoolean();
            var       items  = data.GetProperty("items");

            // One transaction per page, so a page is committed as a whole and earlier pages stay
            // committed if a later one fails.
            using var tx = db.BeginTransaction();

            foreach (var item in items.EnumerateArray())
            {
                // Checked per item as well, so cancellation stops mid-page without reaching
                // Commit.
                ct.ThrowIfCancellationRequested();

                long   id      = item.GetProperty("id").GetInt64();
                string name    = item.GetProperty("name").GetString() ?? "";
                string mobName = ParseMob(item);
                string zone    = ParseZone(item);
                var    stats   = BuildStats(item);

                db.UpsertEquipmentFromImport(id, name, mobName, zone, stats, defs);
                // Counts items processed across all pages, not only new rows.
                total++;
            }

            tx.Commit();
            // Reported only after the commit; the third argument is true on the last page, and
            // total is cumulative.
            progress.Report(new ImportProgress(page, total, !more, null));

            if (!more) break;
            page++;
        }
    }

    // ── Mob import ────────────────────────────────────────────────────────────

    public async Task ImportMobsAsync(
        DatabaseManager db,
        IProgress<ImportProgress> progress,
        CancellationToken ct)
    {
        var page  = 1;
        var total = 0;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Same paging loop as ImportEquipmentAsync, with the mob query.
            var q    = MOB_QUERY.Replace("$PAGE", page.ToString());
            var body = new { query = q };
            using var res = await Http.PostAsJsonAsync(Endpoint, body, ct);
            res.EnsureSuccessStatusCode();

            using var doc    = await JsonDocument.ParseAsync(await res.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
            var       data   = doc.RootElement.GetProperty("data").GetProperty("getMobs");
            bool      more   = data.GetProperty("moreResults").GetBoolean();
            var       mobs   = data.GetProperty("mobs");

            using var tx = db.BeginTransaction();

            foreach (var m in mobs.EnumerateArray())
            {
                ct.ThrowIfCancellationRequested();
                long id = m.GetProperty("id").GetInt64();

                // Optional fields fall back to "" for text and null for Xp and Gold when they are
                // missing or not the expected JSON kind; Aggro is true only for a literal JSON
                // true.
                var mob = new Mob
                {
                    Name   = m.GetProperty("name").GetString()?.Trim() ?? "",
                    Zone   = m.TryGetProperty("areaName", out var az)   && az.ValueKind != JsonValueKind.Null ? az.GetString() ?? "" : "",
                    Era    = m.TryGetProperty("eraName",  out var era)  && era.ValueKind != JsonValueKind.Null ? era.GetString() ?? "" : "",
                    Xp     = m.TryGetProperty("xp",     out var xp)   && xp.ValueKind   == JsonValueKind.Number ? xp.GetInt64() : null,
                    Gold   = m.TryGetProperty("gold",   out var gold) && gold.ValueKind == JsonValueKind.Number ? gold.GetInt32() : null,
                    Aggro  = m.TryGetProperty("aggro",  out var ag)   && ag.ValueKind  == JsonValueKind.True,
                    Notes  = m.TryGetProperty("notes",  out var notes) && notes.ValueKind != JsonValueKind.Null ? notes.GetString() ?? "" : "",
                    Items  = m.TryGetProperty("getItems", out var its) && its.ValueKind == JsonValueKind.Array
                        ? string.Join("\n", System.Linq.Enumerable.Where(
                            System.Linq.Enumerable.Select(its.EnumerateArray(), i =>
                                i.TryGetProperty("name", out var n) ? n.GetString() ?? "" : ""),
                            s => s.Length > 0))
                        : ""
                };

                // The remote id is passed along with the mob, so importing again updates by that
                // id.
                db.UpsertMobFromImport(id, mob);
                total++;
            }

            tx.Commit();
            progress.Report(new ImportProgress(page, total, !more, null));

            if (!more) break;
            page++;
        }
    }

    // ── Quest import ──────────────────────────────────────────────────────────

    public async Task ImportQuestsAsync(
        DatabaseManager db,
        IProgress<ImportProgress> progress,
        CancellationToken ct)
    {
        var page  = 1;
        var total = 0;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Same paging loop again, with the quest query.
            var query = QUEST_QUERY.Replace("$PAGE", page.ToString());
            var body  = new { query };
            using var res = await Http.PostAsJsonAsync(Endpoint, body, ct);
            res.EnsureSuccessStatusCode();

            using var doc   = await JsonDocument.ParseAsync(await res.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
            var       data  = doc.RootElement.GetProperty("data").GetProperty("getQuests");
            bool      more  = data.GetProperty("moreResults").GetBoolean();
            var       quests = data.GetProperty("quests");

            using var tx = db.BeginTransaction();

            foreach (var q in quests.EnumerateArray())
            {
                ct.ThrowIfCancellationRequested();
                long id = q.GetProperty("id").GetInt64();

                // Quest fields use the same missing-or-null-to-empty rule as mobs; GivesStat is
                // true only for a literal JSON true.
                var quest = new Quest
                {
                    Name     = q.GetProperty("title").GetString()?.Trim() ?? "",
                    Zone     = q.TryGetProperty("areaName", out var zone) && zone.ValueKind != JsonValueKind.Null
                               ? zone.GetString() ?? "" : "",
                    Era      = q.TryGetProperty("eraName",  out var era)  && era.ValueKind  != JsonValueKind.Null
                               ? era.GetString()  ?? "" : "",
                    GivesStat = q.TryGetProperty("stat",    out var stat) && stat.ValueKind  == JsonValueKind.True,
                    Whoises  = q.TryGetProperty("whoises",  out var who)  && who.ValueKind  != JsonValueKind.Null
                               ? who.GetString()  ?? "" : "",
                    Notes    = q.TryGetProperty("content",  out var cont) && cont.ValueKind != JsonValueKind.Null
                               ? cont.GetString() ?? "" : ""
                };

                db.UpsertQuestFromImport(id, quest);
                total++;
            }

            tx.Commit();
            progress.Report(new ImportProgress(page, total, !more, null));

            if (!more) break;
            page++;
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string ParseMob(JsonElement item)
    {
        // Items with no dropping mob, or a null getMob, get an empty mob name.
        if (!item.TryGetProperty("getMob", out var mob) || mob.ValueKind == JsonValueKind.Null)
            return "";
        // Field is "name" but formatted as "Name (Zone)" — strip the zone
        if (!mob.TryGetProperty("name", out var nameProp)) return "";
        // Example: "Orc Chief (Dark Cave)" has '(' at index 10, so raw[..9] is "Orc Chief"; the
        // slice skips the character just before '('. If there is no '(' or it is the first
        // character, the whole string is returned.
        var raw = nameProp.GetString() ?? "";
        var idx = raw.IndexOf('(');
        // The slice ends one character before '(' and Trim removes remaining spaces.
        return idx > 0 ? raw[..(idx - 1)].Trim() : raw;
    }

    private static string ParseZone(JsonElement item)
    {
        // Mirrors ParseMob, returning the parenthesised part instead of the part before it.
        if (!item.TryGetProperty("getMob", out var mob) || mob.ValueKind == JsonValueKind.Null)
            return "";
        if (!mob.TryGetProperty("name", out var nameProp)) return "";
        var raw = nameProp.GetString() ?? "";
        // Uses the first '(' and the first ')'; with "Orc Chief (Dark Cave)" start is 10 and end
        // is 20, giving "Dark Cave".
        var start = raw.IndexOf('(');
        var end   = raw.IndexOf(')');
        // Returns "" when either bracket is missing or ')' comes before '('.
        return (start >= 0 && end > start) ? raw[(start + 1)..end].Trim() : "";
    }

    /// <summary>
    /// Builds column name to text pairs for one item. A field absent from the JSON adds no key,
    /// while a JSON null adds the key with a null value, so callers can tell the two apart.
    /// </summary>
    private static Dictionary<string, string?> BuildStats(JsonElement item)
    {
        var stats = new Dictionary<string, string?>();

        // Walks the mapping, not the JSON, so extra fields in the reply are ignored.
        foreach (var (field, col) in FieldToColumn)
        {
            if (!item.TryGetProperty(field, out var val)) continue;

            // Booleans become "1" or "0"; strings go through NullIfWhiteSpace; numbers and other
            // kinds use their raw JSON text, e.g. 12 gives "12" and 1.5 gives "1.5".
            string? text = val.ValueKind switch
            {
                JsonValueKind.Null    => null,
                JsonValueKind.True    => "1",
                JsonValueKind.False   => "0",
                JsonValueKind.String  => val.GetString().NullIfWhiteSpace(),
                _                     => val.ToString().NullIfWhiteSpace(),
            };

            // Convert known numeric slot codes to alias names
            if (field == "slot" && val.ValueKind == JsonValueKind.Number)
                text = MudPresets.GetSlotName(val.GetInt32());

            // The key is the database column name, not the GraphQL field name.
            stats[col] = text;
        }

        return stats;
    }
}
