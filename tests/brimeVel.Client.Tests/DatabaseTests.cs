/*
 * Tests the equipment database, its importer and the build and calculator helpers against real
 * files in the temp folder. Each test makes its own database at a GUID-named path, mostly with the
 * LegendMUD preset stats as columns, and works on it through DatabaseManager. The import tests run
 * LegendHubImporter against StandInLegendHubServer; its maxRows setting forces paging, and its
 * request count shows how many pages were fetched. The calculator test pins a few outputs of
 * LegendMudCalculator at chosen inputs.
 */
using brimeVel.Client.Core.Database;
using brimeVel.StandIns;

namespace brimeVel.Client.Tests;

public class DatabaseTests
{
    /// <summary>
    /// The N format gives 32 hex digits with no dashes, so each call names a fresh file.
    /// </summary>
    private static string NewPath() => Path.Combine(Path.GetTempPath(), $"brimevel-{Guid.NewGuid():N}.muddb");

    /// <summary>
    /// The optional path lets a test reopen the same file later.
    /// </summary>
    private static DatabaseManager NewLegendDb(string? path = null) =>
        DatabaseManager.CreateNew(path ?? NewPath(), "My Legend", "LegendMUD", "notes", MudPresets.GetStats("LegendMUD"));

    [Fact]
    public void NewDatabaseKeepsNameAndStatColumnsOnReopen()
    {
        var path = NewPath();
        // Disposed at once so the file is closed before a second manager opens it.
        NewLegendDb(path).Dispose();

        using var db = new DatabaseManager();
        db.Open(path);
        Assert.Equal(("My Legend", "LegendMUD"), (db.DbName, db.MudType));
        var stats = db.GetStatDefinitions();
        Assert.Equal(MudPresets.GetStats("LegendMUD").Count, stats.Count);
        // Definitions come back in preset order, with stat_slot first and stat_level_req fifth.
        Assert.Equal(("stat_slot", "stat_level_req"), (stats[0].ColumnName, stats[4].ColumnName));
    }

    [Fact]
    public void EquipmentIsSavedFoundEditedAndDeleted()
    {
        using var db = NewLegendDb();
        db.SaveEquipment(new EquipmentItem { ItemName = "iron helm", Zone = "Keep", Stats = { ["stat_slot"] = "Head", ["stat_armor_class"] = "5" } });
        db.SaveEquipment(new EquipmentItem { ItemName = "iron boots", Zone = "Mines" });

        // Name search matches part of a name: "helm" finds only the helm and "iron" finds both
        // items. The zone filter "mine" finds "Mines", so that filter ignores letter case.
        var helmRow = db.GetEquipmentTable("helm").Rows.Cast<System.Data.DataRow>().Single();
        Assert.Single(db.GetEquipmentTable(zoneFilter: "mine").Rows);
        Assert.Equal(2, db.GetEquipmentTable("iron").Rows.Count);

        // The id column holds a long.
        var helm = db.GetEquipmentById((long)helmRow["id"]);
        Assert.Equal(("Head", "5"), (helm.Stats["stat_slot"], helm.Stats["stat_armor_class"]));
        helm.ItemName = "steel helm";
        // An empty stat value is saved as no value and reads back as null.
        helm.Stats["stat_armor_class"] = "";
        db.SaveEquipment(helm);
        var edited = db.GetEquipmentById(helm.Id);
        Assert.Equal("steel helm", edited.ItemName);
        Assert.Null(edited.Stats["stat_armor_class"]);

        db.DeleteEquipment(helm.Id);
        Assert.Empty(db.GetEquipmentTable("helm").Rows);
    }

    [Fact]
    public void StatColumnIsAddedAndDropped()
    {
        using var db = DatabaseManager.CreateNew(NewPath(), "Custom", "Custom", "", []);
        var stat = new StatDefinition { ColumnName = "stat_luck", DisplayName = "Luck", SortOrder = 1 };
        db.AddStatDefinition(stat);
        // Adding the same definition twice leaves only one, which the Single call below relies on.
        db.AddStatDefinition(stat);
        db.SaveEquipment(new EquipmentItem { ItemName = "charm", Stats = { ["stat_luck"] = "7" } });
        // The new stat becomes a column of the equipment table right away.
        Assert.Equal("7", db.GetEquipmentTable().Rows[0]["stat_luck"].ToString());

        // Deleting the definition also drops its column, and the same stat can then be added
        // again.
        db.DeleteStatDefinition(db.GetStatDefinitions().Single());
        Assert.Empty(db.GetStatDefinitions());
        Assert.False(db.GetEquipmentTable().Columns.Contains("stat_luck"));
        db.AddStatDefinition(stat);
        Assert.Single(db.GetStatDefinitions());
    }

    [Fact]
    public void QuestStepsKeepTheirOrder()
    {
        using var db = NewLegendDb();
        var quest = new Quest { Name = "Lamps", Steps = [new() { Instruction = "get oil" }, new() { Instruction = "light lamp" }] };
        db.SaveQuest(quest);
        // Inserting a step at the front and saving again has to renumber rather than duplicate,
        // leaving three steps in the new order.
        quest.Steps.Insert(0, new QuestStep { Instruction = "buy jar" });
        db.SaveQuest(quest);

        var saved = db.GetQuests("lamp").Single();
        Assert.Equal(["buy jar", "get oil", "light lamp"], saved.Steps.Select(s => s.Instruction));
        db.DeleteQuest(saved.Id);
        Assert.Empty(db.GetQuests());
        // Deleting the quest removes its steps too.
        Assert.Empty(db.GetQuestSteps(saved.Id));
    }

    [Fact]
    public async Task ImportFromTheStandInFillsItemsMobsAndQuestsAcrossPages()
    {
        // With two rows per page, each three-row list takes two pages: two rows, then one.
        using var server = new StandInLegendHubServer(maxRows: 2);
        using var db = NewLegendDb();
        var importer = new LegendHubImporter { Endpoint = server.Endpoint };
        var reports = new List<ImportProgress>();
        var progress = new Reports(reports);

        // The second round imports the same data again, and the counts below show that it replaces
        // rather than adds.
        for (int round = 0; round < 2; round++)
        {
            await importer.ImportEquipmentAsync(db, progress, CancellationToken.None);
            await importer.ImportMobsAsync(db, progress, CancellationToken.None);
            await importer.ImportQuestsAsync(db, progress, CancellationToken.None);
        }

        var items = db.GetEquipmentTable().Rows.Cast<System.Data.DataRow>().ToDictionary(r => (string)r["item_name"]);
        Assert.Equal(3, items.Count);
        var sword = items["a gleaming longsword"];
        // Numeric stats come back as long and text stats as string.
        Assert.Equal(("Wield", 2L, 4L, "Orc Chieftain", "Orc Caves"),
            (sword["stat_slot"], sword["stat_strength"], sword["stat_damroll"], sword["mob_source"], sword["zone"]));
        Assert.Equal("Feet", items["worn leather boots"]["stat_slot"]);
        var mobs = db.GetMobs();
        Assert.Equal(3, mobs.Count);
        Assert.True(mobs.Single(m => m.Name == "Orc Chieftain").Aggro);
        var quest = db.GetQuests("Chieftain").Single();
        Assert.True(quest.GivesStat);
        Assert.Equal(3, db.GetQuests().Count);
        // Three lists, two pages each, over two rounds: 3 × 2 × 2 = 12 requests.
        Assert.Equal(12, server.Requests);
        // The first two reports come from the first equipment import: page 1 with 2 imported, then
        // page 2 with 3 in all and Done set, so Imported is a running total.
        Assert.Equal([(1, 2, false), (2, 3, true)], reports.Take(2).Select(r => (r.Page, r.Imported, r.Done)));
    }

    /// <summary>
    /// Adds each report at once on the calling thread. Progress&lt;T&gt;, by contrast, posts
    /// reports through the synchronization context or the thread pool, so this list is complete and
    /// in order when the test reads it.
    /// </summary>
    private sealed class Reports(List<ImportProgress> into) : IProgress<ImportProgress>
    {
        public void Report(ImportProgress value) => into.Add(value);
    }

    [Fact]
    public async Task CancelledImportStopsBeforeWriting()
    {
        using var server = new StandInLegendHubServer();
        using var db = NewLegendDb();
        var importer = new LegendHubImporter { Endpoint = server.Endpoint };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            importer.ImportMobsAsync(db, new Progress<ImportProgress>(), new CancellationToken(true)));
        Assert.Empty(db.GetMobs());
    }

    [Fact]
    public void BuildWithFirstChoicesSurvivesSaveAndLoad()
    {
        using var db = NewLegendDb();
        var builds = new CharacterBuildManager(db);
        // Every first choice is index 0, so the round trip checks that zero values survive a save
        // and load.
        var build = new CharacterBuild { Name = "Tank", LonghouseIndex = 0, AmuletStat = 0, HazelnutStat = 0, Str = 0, Slots = { ["Head"] = 7 } };
        builds.Save(build);

        // Load returns null for an id that is not stored, as the check after Delete shows.
        var loaded = builds.Load(build.Id)!;
        Assert.Equal((0, 0, 0, 0, 7L), (loaded.LonghouseIndex, loaded.AmuletStat, loaded.HazelnutStat, loaded.Str, loaded.Slots["Head"]));
        Assert.Equal("Tank", builds.GetBuildList().Single().Name);
        builds.Delete(build.Id);
        Assert.Null(builds.Load(build.Id));
    }

    [Fact]
    public void CalculatorAppliesItsFormulasAndCaps()
    {
        // The expected values pin the formulas at chosen inputs. 200 is past the spell damage cap,
        // so the cap itself comes back, and AC inputs this high clamp to AcMin.
        Assert.Equal((331, 691), (LegendMudCalculator.CalcHp(20), LegendMudCalculator.CalcHp(90)));
        Assert.Equal(LegendMudCalculator.SpellDamCap, LegendMudCalculator.CalcSpellDam(200));
        Assert.Equal(-1, LegendMudCalculator.CalcSpellDam(51));
        Assert.Equal(12, LegendMudCalculator.CalcSpellCrit(80, 76, 60));
        Assert.Equal(LegendMudCalculator.AcMin, LegendMudCalculator.CalcAc(100, 900, 100, 900));
        // Low Strength earns neither all-round bonus.
        Assert.Equal(83, LegendMudCalculator.CalcAc(10, 40, 40, 0));
        Assert.Equal((1, 25, 25), LegendMudCalculator.CalcHitrollPaths(120, 4, 100));
        Assert.Equal(3, LegendMudCalculator.CalcHprFromStats(85));
    }
}
