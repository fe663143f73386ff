/*
 * Drives a WPF window for planning a character: the user enters six base stats, KSM point shifts,
 * quest options, charms and one item per equipment slot, and the window totals them into effective
 * stats, gear stats and, for LegendMUD, derived stats. The change handlers funnel into Recalc,
 * which calls ComputeStats to sum the inputs and then RebuildTotals to redraw TotalsPanel from
 * scratch. Bulk updates set _suppressRecalc first so each changed control skips recalculation,
 * then clear it and recalculate once. Builds move between the controls and a CharacterBuild
 * through CaptureBuild and OnLoadSelected, are stored through CharacterBuildManager, and can be
 * filled from a live session's script variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using brimeVel.Client.Core;
using brimeVel.Client.Core.Database;

namespace brimeVel.Client.UI.Character
{
    public partial class CharacterWindow : ThemedWindow
    {
        /// <summary>
        /// Supplies the MUD type, slot lists, stat definitions and per-item stats that every
        /// rebuild reads.
        /// </summary>
        private readonly DatabaseManager      _db;
        private readonly CharacterBuildManager _builds;
        /// <summary>
        /// Optional; without it OnImportFromVariables shows a message and returns.
        /// </summary>
        private readonly SessionManager?      _session;
        /// <summary>
        /// The build being edited; New and Load replace it, and CaptureBuild copies the controls
        /// into it just before saving.
        /// </summary>
        private CharacterBuild                _current = new();
        /// <summary>
        /// While true, the change handlers skip Recalc, so a batch of control updates gives one
        /// recalculation at the end instead of one per control; every setter resets it to false
        /// afterwards, or the totals would stop updating.
        /// </summary>
        private bool                          _suppressRecalc;
        /// <summary>
        /// Slot combos keyed by row key such as Finger_0; the case-insensitive comparer lets
        /// lowercase SlotLabelMap keys such as finger_0 find them.
        /// </summary>
        private readonly Dictionary<string, ComboBox> _slotCombos = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Passed to GetEquipmentStatsByIdCached on every recalculation; it lives as long as the
        /// window and nothing here clears it.
        /// </summary>
        private readonly Dictionary<long, Dictionary<string, string>> _statsCache = new();
        /// <summary>
        /// One box per primary stat in PriStats order, so index i in _ksmBoxes, PriStats, PriCols
        /// and the quest array all mean the same stat.
        /// </summary>
        private readonly TextBox[] _ksmBoxes    = new TextBox[6];
        /// <summary>
        /// Item 0 of each combo is "(none)", so SelectedIndex - 1 indexes
        /// LegendMudCalculator.Charms.
        /// </summary>
        private readonly ComboBox[] _charmCombos = new ComboBox[4];

        /// <summary>
        /// Short labels for the KSM columns, in the same order as PriCols and the Str to Spi boxes.
        /// </summary>
        private static readonly string[] PriStats =
            { "Str","Min","Dex","Con","Per","Spi" };
        /// <summary>
        /// Database column for each primary stat; gear totals in these columns feed the effective
        /// stat and are kept out of the Gear Stats section.
        /// </summary>
        private static readonly string[] PriCols =
            { "stat_strength","stat_mind","stat_dexterity",
              "stat_constitution","stat_perception","stat_spirit" };

        /// <summary>
        /// Builds the dynamic panels before loading values, since LoadBaseStatBoxes and Recalc read
        /// the KSM, charm and slot controls. The quest combos are filled only for LegendMUD;
        /// ComputeStats applies quests only there. The base boxes are filled under _suppressRecalc,
        /// and a single Recalc runs at the end.
        /// </summary>
        public CharacterWindow(DatabaseManager db, SessionManager? session = null)
        {
            _db       = db;
            _session  = session;
            _builds   = new CharacterBuildManager(db);

            InitializeComponent();
            Title = $"Character Builder — {db.DbName}";

            _current.MudType = db.MudType;
            _current.Name    = "Untitled";

            BuildKsmPanel();
            BuildCharmsPanel();
            BuildEquipmentSlots();

            if (db.MudType == "LegendMUD")
            {
                LegendPanel.Visibility = Visibility.Visible;
                PopulateQuestCombos();
            }

            _suppressRecalc = true;
            BuildNameBox.Text = "Untitled";
            LoadBaseStatBoxes();
            _suppressRecalc = false;
            RefreshBuildList();
            Recalc();
        }

        // ----------------------------------------------------------------
        // Build UI
        // ----------------------------------------------------------------

        private void BuildKsmPanel()
        {
            // Creates six columns, each a label over a minus, box and plus row. idx copies i
            // because a for-loop variable is shared by every iteration, so lambdas capturing i
            // would all see 6 once the loop ends.
            for (int i = 0; i < 6; i++)
            {
                int idx = i;
                var container = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
                container.Children.Add(new TextBlock
                {
                    Text = PriStats[i],
                    FontFamily = Res<FontFamily>("UIFont"), FontSize = 11,
                    Foreground = Res<Brush>("TextMuted"),
                    HorizontalAlignment = HorizontalAlignment.Center
                });

                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var dec = SmallButton("−");
                var inc = SmallButton("+");
                var box = new TextBox
                {
                    Text = "0", Width = 34, Height = 24,
                    TextAlignment = TextAlignment.Center,
                    Background    = Res<Brush>("InputBackground"),
                    Foreground    = Res<Brush>("TextForeground"),
                    BorderBrush   = Res<Brush>("PanelBorder"),
                    FontFamily    = Res<FontFamily>("UIFont"),
                    FontSize      = 12
                };
                _ksmBoxes[i] = box;

                dec.Click += (_, _) => AdjustKsm(idx, -1);
                inc.Click += (_, _) => AdjustKsm(idx,  1);
                // Typed edits refresh the net/used label, which also recalculates; AdjustKsm and
                // the build loaders set the text while suppressed and refresh once themselves.
                box.TextChanged += (_, _) => { if (!_suppressRecalc) UpdateKsmStatus(); };

                row.Children.Add(dec);
                row.Children.Add(box);
                row.Children.Add(inc);
                container.Children.Add(row);
                KsmPanel.Children.Add(container);
            }
        }

        /// <summary>
        /// Fixed 22 by 24 size keeps the six KSM columns narrow.
        /// </summary>
        private static Button SmallButton(string text) => new()
        {
            Content = text, Width = 22, Height = 24,
            Padding = new Thickness(0), FontSize = 13,
        };

        /// <summary>
        /// Non-numeric text parses as 0, so the step starts from zero: "abc" with plus becomes "1",
        /// and "2" with minus becomes "1". The text is set while suppressed so TextChanged skips
        /// its refresh, then UpdateKsmStatus runs exactly once.
        /// </summary>
        private void AdjustKsm(int i, int delta)
        {
            int.TryParse(_ksmBoxes[i].Text, out int v);
            _suppressRecalc = true;
            _ksmBoxes[i].Text = (v + delta).ToString();
            _suppressRecalc = false;
            UpdateKsmStatus();
        }

        /// <summary>
        /// A KSM spread is valid when the shifts cancel out (net 0) and their absolute values total
        /// at most 6: +2 Str, −1 Dex, −1 Con gives net 0, used 4, shown normally; +3 Str alone
        /// gives net +3 and turns the label red. Invalid entries count as 0. It always ends with
        /// Recalc, which callers rely on for their final refresh.
        /// </summary>
        private void UpdateKsmStatus()
        {
            int net  = 0, used = 0;
            foreach (var b in _ksmBoxes)
            {
                int.TryParse(b?.Text, out int v);
                net  += v;
                used += Math.Abs(v);
            }
            bool ok  = net == 0 && used <= 6;
            // The format +0;-#;0 prints positives with a plus sign, negatives with a minus and
            // zero as a plain 0.
            KsmStatusLabel.Text       = $"Net: {net:+0;-#;0}  |  Used: {used}/6";
            KsmStatusLabel.Foreground = ok
                ? Res<Brush>("TextForeground") : Brushes.IndianRed;
            Recalc();
        }

        private void BuildCharmsPanel()
        {
            // "(none)" sits at index 0 ahead of the charm labels in LegendMudCalculator.Charms
            // order; ComputeStats, CaptureBuild and OnLoadSelected all depend on that one-item
            // offset. All four combos share this list as ItemsSource, and the panel is built for
            // every MUD type.
            var options = new List<string> { "(none)" };
            options.AddRange(LegendMudCalculator.Charms.Select(c => c.Label));

            for (int i = 0; i < 4; i++)
            {
                var combo = new ComboBox
                {
                    Width = 220, Height = 26,
                    ItemsSource = options, SelectedIndex = 0,
                    FontFamily = Res<FontFamily>("UIFont"), FontSize = 11,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                combo.SelectionChanged += (_, _) => { if (!_suppressRecalc) Recalc(); };
                _charmCombos[i] = combo;
                CharmsPanel.Children.Add(combo);
            }
        }

        /// <summary>
        /// Longhouse entries follow LegendMudCalculator.Longhouses order after "(none)", so index -
        /// 1 selects the longhouse whose Item2 array holds its six stat bonuses.
        /// </summary>
        private void PopulateQuestCombos()
        {
            LonghouseCombo.Items.Add("(none)");
            foreach (var (name, _) in LegendMudCalculator.Longhouses)
                LonghouseCombo.Items.Add(name);
            LonghouseCombo.SelectedIndex = 0;

            // Stat names follow PriStats order, so Amulet or Hazelnut index - 1 is the stat index
            // that ComputeStats raises by 10.
            var stats = new[] { "(none)", "Strength", "Mind", "Dexterity",
                                 "Constitution", "Perception", "Spirit" };
            AmuletCombo.ItemsSource   = stats;
            HazelnutCombo.ItemsSource = stats;
            AmuletCombo.SelectedIndex = HazelnutCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// LegendMUD gets the fixed LmSlots layout. A slot with Count 2 becomes two rows keyed
        /// key_0 and key_1 and labelled 1 and 2; for example Finger gives Finger_0 "Finger 1" and
        /// Finger_1 "Finger 2", both offering the same item list, queried once. Other MUDs get one
        /// row per distinct slot value in the database, keyed by that value.
        /// </summary>
        private void BuildEquipmentSlots()
        {
            SlotsPanel.Children.Clear();
            _slotCombos.Clear();

            if (_db.MudType == "LegendMUD")
            {
                foreach (var (key, label, count) in LmSlots)
                {
                    var items = _db.GetEquipmentSlotItems(key)
                        .Select(t => new SlotItem { Id = t.Id, Name = t.Name }).ToList();
                    for (int ix = 0; ix < count; ix++)
                    {
                        var rowKey   = count > 1 ? $"{key}_{ix}" : key;
                        var rowLabel = count > 1 ? $"{label} {ix + 1}" : label;
                        AddSlotRow(rowKey, rowLabel, items);
                    }
                }
                return;
            }

            var distinct = _db.GetDistinctSlotValues();
            foreach (var slot in distinct)
            {
                var items = _db.GetEquipmentSlotItems(slot)
                    .Select(t => new SlotItem { Id = t.Id, Name = t.Name }).ToList();
                AddSlotRow(slot, slot, items);
            }
        }

        /// <summary>
        /// Each row is an 80-wide label plus a combo whose first option is a "(none)" item with Id
        /// 0, the value the rest of the window treats as an empty slot. The combo is registered in
        /// _slotCombos under key, the same key saved in CharacterBuild.Slots.
        /// </summary>
        private void AddSlotRow(string key, string label, List<SlotItem> items)
        {
            var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var lbl = new TextBlock
            {
                Text = label, FontFamily = Res<FontFamily>("UIFont"), FontSize = 11,
                Foreground = Res<Brush>("TextMuted"), VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(lbl, 0);
            row.Children.Add(lbl);

            var noneItem = new SlotItem { Id = 0, Name = "(none)" };
            var opts = new List<SlotItem> { noneItem };
            opts.AddRange(items);

            // SelectedValue starts at 0L so it is a long like SlotItem.Id; ComputeStats,
            // CaptureBuild and the reset paths all test or set long values.
            var combo = new ComboBox
            {
                ItemsSource = opts, DisplayMemberPath = "Name",
                SelectedValuePath = "Id", SelectedValue = 0L, Height = 24,
                FontFamily = Res<FontFamily>("UIFont"), FontSize = 11, Tag = key
            };
            Grid.SetColumn(combo, 1);
            combo.SelectionChanged += (_, _) => { if (!_suppressRecalc) Recalc(); };

            _slotCombos[key] = combo;
            row.Children.Add(combo);

            SlotsPanel.Children.Add(row);
        }

        // ----------------------------------------------------------------
        // Recalculate + render totals
        // ----------------------------------------------------------------

        private void Recalc()
        {
            // Handlers wired in markup can fire during InitializeComponent, before TotalsPanel is
            // assigned; the guard turns those early calls into no-ops.
            if (TotalsPanel == null) return;
            var (eff, gear) = ComputeStats();
            RebuildTotals(eff, gear);
        }

        /// Returns (effective primary stats[6], gear + charm stat totals dict).
        private (int[] eff, Dictionary<string, int> gear) ComputeStats()
        {
            // Unparseable or missing base stat text counts as 0.
            var priBoxes = new[] { StrBox, MinBox, DexBox, ConBox, PerBox, SpiBox };
            var bases = new int[6];
            for (int i = 0; i < 6; i++) int.TryParse(priBoxes[i]?.Text, out bases[i]);

            // Quest bonuses (LegendMUD 198 mode only)
            var quest = new int[6];
            // Quest bonuses apply only in 198 mode on LegendMUD: +3 to every stat, the chosen
            // longhouse's six bonuses, and +10 each from Amulet and Hazelnut. Amulet Dexterity
            // (index 3) gives am 2 and +10 Dex; choosing Dexterity for both gives +20.
            if (Mode198Radio?.IsChecked == true && _db.MudType == "LegendMUD")
            {
                for (int i = 0; i < 6; i++) quest[i] += 3;
                int lh = (LonghouseCombo?.SelectedIndex ?? 0) - 1;
                if (lh >= 0) for (int i = 0; i < 6; i++)
                    quest[i] += LegendMudCalculator.Longhouses[lh].Item2[i];
                int am = (AmuletCombo?.SelectedIndex ?? 0) - 1;
                if (am >= 0) quest[am] += 10;
                int hz = (HazelnutCombo?.SelectedIndex ?? 0) - 1;
                if (hz >= 0) quest[hz] += 10;
            }

            // KSM
            var ksm = new int[6];
            // KSM shifts are used as typed, without the net/used check that UpdateKsmStatus shows.
            for (int i = 0; i < 6; i++) int.TryParse(_ksmBoxes[i]?.Text, out ksm[i]);

            // Gear + charm stat totals keyed by column name
            var gear      = new Dictionary<string, int>();
            // Only columns in the stat definitions are summed from gear; values that aren't
            // integers or are 0 are skipped, and rows holding Id 0 or a non-long value add
            // nothing.
            var statDefs  = _db.GetStatDefinitions();

            foreach (var (key, combo) in _slotCombos)
            {
                if (combo.SelectedValue is not long id || id == 0) continue;
                var stats = _db.GetEquipmentStatsByIdCached(id, _statsCache);
                foreach (var def in statDefs)
                {
                    if (!stats.TryGetValue(def.ColumnName, out string? raw) || raw == null) continue;
                    if (!int.TryParse(raw, out int v) || v == 0) continue;
                    gear[def.ColumnName] = gear.GetValueOrDefault(def.ColumnName) + v;
                }
            }

            // Charms
            for (int i = 0; i < 4; i++)
            {
                // Charm stats go into the gear totals by column name without being checked against
                // the stat definitions.
                int sel = (_charmCombos[i]?.SelectedIndex ?? 0) - 1;
                if (sel < 0) continue;
                foreach (var (col, val) in LegendMudCalculator.Charms[sel].Stats)
                    gear[col] = gear.GetValueOrDefault(col) + val;
            }

            // Effective primary stats = base + quest + KSM + primary-col gear
            var eff = new int[6];
            // Effective stat is base plus quest plus KSM plus gear in that stat's column: base 33,
            // quest 3, KSM −1 and +2 Str gear give 37.
            for (int i = 0; i < 6; i++)
                eff[i] = bases[i] + quest[i] + ksm[i] + gear.GetValueOrDefault(PriCols[i]);

            return (eff, gear);
        }

        private void RebuildTotals(int[] eff, Dictionary<string, int> gear)
        {
            // The panel is cleared and every row rebuilt on each call.
            TotalsPanel.Children.Clear();
            var statDefs  = _db.GetStatDefinitions();
            var fgBrush   = Res<Brush>("TextForeground");
            var mutedBrush = Res<Brush>("TextMuted");
            var uiFont    = Res<FontFamily>("UIFont");

            if (_db.MudType == "LegendMUD")
            {
                // ---- Primary stats with effective total + cap ---------
                SectionHeader("Effective Primary Stats", uiFont, mutedBrush);
                StatHeader(new[] { "Stat", "Base+Q+KSM", "Gear", "Total" }, uiFont, mutedBrush);

                for (int i = 0; i < 6; i++)
                {
                    int gearVal  = gear.GetValueOrDefault(PriCols[i]);
                    // A stat's cap is the gear total of its "_cap" column when such a column is
                    // defined, and 0 means no cap. An effective 62 against a cap of 60 shows "62 /
                    // 60" in red.
                    int capVal   = CapValue(PriCols[i] + "_cap", gear, statDefs);
                    bool capped  = capVal > 0 && eff[i] > capVal;
                    StatRow(new[]
                    {
                        LegendMudCalculator.PrimaryStats[i],
                        // Base, quest and KSM together are the total less gear.
                        (eff[i] - gearVal).ToString(), Sgn(gearVal),
                        eff[i] + (capVal > 0 ? $" / {capVal}" : "")
                    }, capped ? Brushes.IndianRed : fgBrush, uiFont);
                }

                // ---- Gear-only secondary stats -----------------------
                var gearStats = statDefs
                    .Where(s => !PriCols.Contains(s.ColumnName)
                             && gear.GetValueOrDefault(s.ColumnName) != 0)
                    .ToList();
                // Non-primary stats appear only when their gear total is nonzero; this includes
                // defined "_cap" columns, which are plain stat definitions here.
                if (gearStats.Count > 0)
                {
                    SectionHeader("Gear Stats", uiFont, mutedBrush);
                    StatHeader(new[] { "Stat", "", "Gear", "Total" }, uiFont, mutedBrush);
                    foreach (var def in gearStats)
                    {
                        int gearVal = gear[def.ColumnName];
                        int capVal  = CapValue(def.ColumnName + "_cap", gear, statDefs);
                        StatRow(new[] { def.DisplayName, "", Sgn(gearVal),
                                        gearVal + (capVal > 0 ? $" / {capVal}" : "") },
                                capVal > 0 && gearVal > capVal
                                    ? Brushes.IndianRed : fgBrush, uiFont);
                    }
                }

                // ---- Derived stats (formulas from LegendMudCalculator) --
                SectionHeader("Derived Stats  (from stats | from gear | total)", uiFont, mutedBrush);
                BuildDerived(eff, gear, uiFont, fgBrush);
            }
            else
            {
                // Other MUDs show only nonzero gear totals, or a hint when no selection adds any.
                var gearStats = statDefs
                    .Where(s => gear.GetValueOrDefault(s.ColumnName) != 0)
                    .ToList();
                if (gearStats.Count == 0)
                {
                    TotalsPanel.Children.Add(new TextBlock
                    {
                        Text = "Select equipment to see stat totals.",
                        Foreground = mutedBrush, FontFamily = uiFont,
                        FontSize = 12, Margin = new Thickness(0, 8, 0, 0)
                    });
                    return;
                }
                StatHeader(new[] { "Stat", "Total" }, uiFont, mutedBrush);
                foreach (var def in gearStats)
                    StatRow(new[] { def.DisplayName, Sgn(gear[def.ColumnName]) }, fgBrush, uiFont);
            }
        }

        // ----------------------------------------------------------------
        // Derived stats — each line shows the component from effective
        // primary stats, the gear component and the total.
        // ----------------------------------------------------------------
        private void BuildDerived(int[] eff, Dictionary<string, int> gear,
                                  FontFamily font, Brush fg)
        {
            // Each stat is split into a part from the effective primary stats, worked out by
            // LegendMudCalculator formulas, and a part from gear totals. Gear hitroll, damroll and
            // mana reduction are limited to their item caps before adding, so a gear value below
            // its cap passes through unchanged.
            int str = eff[0], mind = eff[1], dex = eff[2],
                con = eff[3], per = eff[4], spi = eff[5];

            int hpC  = LegendMudCalculator.CalcHp(con);
            int hpG  = gear.GetValueOrDefault("stat_hp");
            int mnC  = LegendMudCalculator.CalcMana(mind);
            int mnG  = gear.GetValueOrDefault("stat_mana");
            int mvC  = LegendMudCalculator.CalcMove(con, dex);
            int mvG  = gear.GetValueOrDefault("stat_move");

            var (hrDEX, hrSTR, hrCON) = LegendMudCalculator.CalcHitrollPaths(str, dex, con);
            var (drSTR, drDEX, drCON) = LegendMudCalculator.CalcDamrollPaths(str, dex, con);
            int hrGear = Math.Min(gear.GetValueOrDefault("stat_hitroll"), LegendMudCalculator.ItemHitrollCap);
            int drGear = Math.Min(gear.GetValueOrDefault("stat_damroll"), LegendMudCalculator.ItemDamrollCap);
            // Hitroll and damroll from stats take the best of their three stat paths, while the
            // row label still lists all three; paths of dex 5, str 3 and con 1 give 5.
            int hrC    = Math.Max(hrDEX, Math.Max(hrSTR, hrCON));
            int drC    = Math.Max(drSTR, Math.Max(drDEX, drCON));

            int acC  = LegendMudCalculator.CalcAc(str, dex, con, per);
            int acG  = gear.GetValueOrDefault("stat_armor_class");
            // The AC total is floored at AcMin, and the spell damage and spell crit totals are
            // capped at their maximums; their component columns stay unclamped, so they need not
            // add up to the total.
            int acT  = Math.Max(acC + acG, LegendMudCalculator.AcMin);

            int sdC  = LegendMudCalculator.CalcSpellDam(mind);
            int sdG  = gear.GetValueOrDefault("stat_spell_damroll");
            int sdT  = Math.Min(sdC + sdG, LegendMudCalculator.SpellDamCap);

            int scC  = LegendMudCalculator.CalcSpellCrit(mind, per, spi);
            int scG  = gear.GetValueOrDefault("stat_spell_critical");
            int scT  = Math.Min(scC + scG, LegendMudCalculator.SpellCritCap);

            int hprC = LegendMudCalculator.CalcHprFromStats(con);
            int hprG = gear.GetValueOrDefault("stat_hit_point_regen");
            // Regen, mitigation, parry and mana reduction come only from gear, so their from-stats
            // column shows a dash.
            int mpr  = gear.GetValueOrDefault("stat_mana_regen");
            int mvr  = gear.GetValueOrDefault("stat_move_regen");
            int mit  = gear.GetValueOrDefault("stat_mitigation");
            int par  = gear.GetValueOrDefault("stat_parry_bonus");
            int mrd  = Math.Min(gear.GetValueOrDefault("stat_mana_reduction"), LegendMudCalculator.ManaReductionCap);

            StatHeader(new[] { "Stat", "From Stats", "From Gear", "Total" },
                       this.Res<FontFamily>("UIFont"), this.Res<Brush>("TextMuted"));

            StatRow(new[] { "HP",        hpC.ToString(), Sgn(hpG), (hpC + hpG).ToString() }, fg, font);
            StatRow(new[] { "Mana",      mnC.ToString(), Sgn(mnG), (mnC + mnG).ToString() }, fg, font);
            StatRow(new[] { "Move",      mvC.ToString(), Sgn(mvG), (mvC + mvG).ToString() }, fg, font);
            StatRow(new[] { $"Hitroll  (dex:{hrDEX} str:{hrSTR} con:{hrCON})",
                            Sgn(hrC), Sgn(hrGear), Sgn(hrC + hrGear) }, fg, font);
            StatRow(new[] { $"Damroll  (str:{drSTR} dex:{drDEX} con:{drCON})",
                            Sgn(drC), Sgn(drGear), Sgn(drC + drGear) }, fg, font);
            StatRow(new[] { "AC", acC.ToString(), Sgn(acG), acT.ToString() }, fg, font);
            // Gold marks a total that has reached its cap.
            StatRow(new[] { $"Spell Dam (cap {LegendMudCalculator.SpellDamCap})",
                            sdC.ToString(), Sgn(sdG), sdT.ToString() },
                    sdT >= LegendMudCalculator.SpellDamCap ? Brushes.Gold : fg, font);
            StatRow(new[] { $"Spell Crit (cap {LegendMudCalculator.SpellCritCap})",
                            scC.ToString(), Sgn(scG), scT.ToString() },
                    scT >= LegendMudCalculator.SpellCritCap ? Brushes.Gold : fg, font);
            StatRow(new[] { "HP Regen",   hprC.ToString(), Sgn(hprG), (hprC + hprG).ToString() }, fg, font);
            StatRow(new[] { "Mana Regen", "—",             Sgn(mpr),  mpr.ToString() }, fg, font);
            StatRow(new[] { "Move Regen", "—",             Sgn(mvr),  mvr.ToString() }, fg, font);
            StatRow(new[] { "Mitigation", "—",             Sgn(mit),  mit.ToString() }, fg, font);
            StatRow(new[] { "Parry",      "—",             Sgn(par),  par.ToString() }, fg, font);
            StatRow(new[] { $"Mana Red. (cap {LegendMudCalculator.ManaReductionCap})",
                            "—", Sgn(mrd), mrd.ToString() },
                    mrd >= LegendMudCalculator.ManaReductionCap ? Brushes.Gold : fg, font);
        }

        /// <summary>
        /// Appends a bold caption with 12 units of space above it to separate sections in
        /// TotalsPanel.
        /// </summary>
        private void SectionHeader(string text, FontFamily f, Brush b)
        {
            TotalsPanel.Children.Add(new TextBlock
            {
                Text = text, FontFamily = f, FontSize = 11,
                FontWeight = FontWeights.SemiBold, Foreground = b,
                Margin = new Thickness(0, 12, 0, 4)
            });
        }

        private void StatHeader(string[] cols, FontFamily f, Brush b)
            => TotalsPanel.Children.Add(MakeRow(cols, b, f, header: true));

        private void StatRow(string[] cols, Brush fg, FontFamily f)
            => TotalsPanel.Children.Add(MakeRow(cols, fg, f, header: false));

        /// <summary>
        /// Lays out one Grid per row with fixed column widths of 240, 110, 80 and 80, and 80 for
        /// any extra column, so rows with the same column count line up. The first column is
        /// left-aligned and the rest right-aligned, with an 8-unit gap after every cell except the
        /// last.
        /// </summary>
        private static Grid MakeRow(string[] cols, Brush fg, FontFamily f, bool header)
        {
            var g = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            double[] w = { 240, 110, 80, 80 };
            for (int i = 0; i < cols.Length; i++)
                g.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = new GridLength(i < w.Length ? w[i] : 80) });

            for (int i = 0; i < cols.Length; i++)
            {
                var tb = new TextBlock
                {
                    Text = cols[i], Foreground = fg, FontFamily = f,
                    FontSize = 12,
                    FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = i == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, i < cols.Length - 1 ? 8 : 0, 0)
                };
                tb.SetValue(Grid.ColumnProperty, i);
                g.Children.Add(tb);
            }
            return g;
        }

        /// <summary>
        /// Returns 0, meaning uncapped, when no definition has the cap column, even if charms put a
        /// value under that name.
        /// </summary>
        private static int CapValue(string capCol, Dictionary<string, int> gear,
                                    List<StatDefinition> defs)
        {
            if (!defs.Any(d => d.ColumnName == capCol)) return 0;
            return gear.GetValueOrDefault(capCol);
        }

        /// <summary>
        /// Zero and positives get a plus sign: 0 gives "+0", 5 gives "+5", and −3 gives "-3".
        /// </summary>
        private static string Sgn(int v) => v >= 0 ? $"+{v}" : v.ToString();

        /// <summary>
        /// FindResource throws when the key can't be found, so every key used here must be defined
        /// in the window's resources.
        /// </summary>
        private T Res<T>(string key) => (T)FindResource(key);

        // ----------------------------------------------------------------
        // Build management
        // ----------------------------------------------------------------

        private void LoadBaseStatBoxes()
        {
            // Copies the six base stats from _current into their boxes and refreshes the total
            // label; the guard skips this before the boxes exist. Callers set _suppressRecalc
            // around it so these text changes don't each trigger a recalculation.
            if (StrBox == null) return;
            StrBox.Text = _current.Str.ToString();
            MinBox.Text = _current.Min.ToString();
            DexBox.Text = _current.Dex.ToString();
            ConBox.Text = _current.Con.ToString();
            PerBox.Text = _current.Per.ToString();
            SpiBox.Text = _current.Spi.ToString();
            UpdateStatTotal();
        }

        /// <summary>
        /// Sums the parseable base boxes and compares the sum with the mode's target of 198 or 244:
        /// six boxes of 33 total 198, green in 198 mode and red in 244 mode.
        /// </summary>
        private void UpdateStatTotal()
        {
            if (StatTotalLabel == null) return;
            var priBoxes = new[] { StrBox, MinBox, DexBox, ConBox, PerBox, SpiBox };
            int total = 0;
            foreach (var b in priBoxes)
                if (int.TryParse(b?.Text, out int v)) total += v;
            int expected = Mode244Radio?.IsChecked == true ? 244 : 198;
            StatTotalLabel.Text       = total.ToString();
            StatTotalLabel.Foreground = total == expected
                ? Brushes.MediumSeaGreen : Brushes.IndianRed;
        }

        /// <summary>
        /// QuestsPanel is enabled only in 198 mode, matching ComputeStats, which adds quest bonuses
        /// only in that mode. The stat total label updates even while recalculation is suppressed.
        /// </summary>
        private void OnModeChanged(object sender, RoutedEventArgs e)
        {
            if (QuestsPanel != null)
                QuestsPanel.IsEnabled = Mode198Radio?.IsChecked == true;
            UpdateStatTotal();
            if (!_suppressRecalc) Recalc();
        }

        private void OnBaseStatChanged(object sender, TextChangedEventArgs e)
        {
            UpdateStatTotal();
            if (!_suppressRecalc) Recalc();
        }

        private void OnQuestChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_suppressRecalc) Recalc();
        }

        /// <summary>
        /// A blank name saves as "Untitled". CaptureBuild must run before Save so the stored build
        /// matches the controls, and the list is refreshed so a new or renamed build shows up.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            _current.Name    = string.IsNullOrWhiteSpace(BuildNameBox.Text)
                ? "Untitled" : BuildNameBox.Text.Trim();
            _current.MudType = _db.MudType;
            CaptureBuild();
            _builds.Save(_current);
            RefreshBuildList();
        }

        /// <summary>
        /// Resets every control to a fresh build with 33 in each base stat, a total of 198, in 198
        /// mode with no quests. All updates run under _suppressRecalc, and the closing
        /// UpdateKsmStatus refreshes the KSM label and recalculates once.
        /// </summary>
        private void OnNewBuild(object sender, RoutedEventArgs e)
        {
            _current = new CharacterBuild { MudType = _db.MudType };
            _suppressRecalc = true;
            BuildNameBox.Text = "Untitled";
            _current.Str = _current.Min = _current.Dex =
            _current.Con = _current.Per = _current.Spi = 33;
            LoadBaseStatBoxes();
            foreach (var (_, combo) in _slotCombos) combo.SelectedValue = 0L;
            for (int i = 0; i < 4; i++) _charmCombos[i].SelectedIndex = 0;
            for (int i = 0; i < 6; i++) _ksmBoxes[i].Text = "0";
            // The quests and the mode start over as a new CharacterBuild has them.
            if (Mode198Radio   != null) Mode198Radio.IsChecked       = true;
            if (LonghouseCombo != null) LonghouseCombo.SelectedIndex = 0;
            if (AmuletCombo    != null) AmuletCombo.SelectedIndex    = 0;
            if (HazelnutCombo  != null) HazelnutCombo.SelectedIndex  = 0;
            _suppressRecalc = false;
            UpdateKsmStatus();
        }

        /// <summary>
        /// Pushes a loaded build into the controls. Stored indices use -1 for none, so adding 1
        /// picks the matching combo item, with "(none)" at 0. Any mode other than 244 is shown as
        /// 198.
        /// </summary>
        private void OnLoadSelected(object sender, SelectionChangedEventArgs e)
        {
            if (LoadCombo.SelectedItem is not BuildEntry entry) return;
            var loaded = _builds.Load(entry.Id);
            // Clearing the selection re-enters this handler, which returns at the type check.
            if (loaded == null) { LoadCombo.SelectedItem = null; return; }

            _current             = loaded;
            _suppressRecalc      = true;
            BuildNameBox.Text    = _current.Name;

            LoadBaseStatBoxes();
            if (Mode198Radio != null) Mode198Radio.IsChecked = _current.Mode != 244;
            if (Mode244Radio != null) Mode244Radio.IsChecked = _current.Mode == 244;

            var ksmValues = new[] { _current.KsmStr, _current.KsmMin, _current.KsmDex,
                                    _current.KsmCon, _current.KsmPer, _current.KsmSpi };
            for (int i = 0; i < 6; i++) _ksmBoxes[i].Text = ksmValues[i].ToString();

            if (LonghouseCombo != null) LonghouseCombo.SelectedIndex = _current.LonghouseIndex + 1;
            if (AmuletCombo   != null) AmuletCombo.SelectedIndex   = _current.AmuletStat + 1;
            if (HazelnutCombo != null) HazelnutCombo.SelectedIndex = _current.HazelnutStat + 1;

            for (int i = 0; i < 4; i++)
            {
                string? rune = _current.Charms[i];
                // Charms are stored by Id and looked up again; an Id no longer in
                // LegendMudCalculator.Charms falls back to "(none)".
                int idx = rune == null ? -1 : Array.FindIndex(LegendMudCalculator.Charms, c => c.Id == rune);
                _charmCombos[i].SelectedIndex = idx >= 0 ? idx + 1 : 0;
            }

            // Rows absent from the saved build reset to the none item.
            foreach (var (key, combo) in _slotCombos)
                combo.SelectedValue = _current.Slots.TryGetValue(key, out long id) ? id : 0L;

            _suppressRecalc   = false;
            // Clearing the selection lets the same build be picked again; the re-entrant call
            // returns at the type check.
            LoadCombo.SelectedItem = null;
            // Refreshes the KSM label, which the suppressed box handlers skipped, then recalculates.
            UpdateKsmStatus();
        }

        /// <summary>
        /// An Id of 0 marks a build that was never saved or has already been deleted, so there is
        /// nothing to delete. After deletion the form keeps its values and the Id goes back to 0.
        /// </summary>
        private void OnDeleteBuild(object sender, RoutedEventArgs e)
        {
            if (_current.Id == 0) return;
            if (MessageBox.Show($"Delete \"{_current.Name}\"?", "Confirm",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            _builds.Delete(_current.Id);
            _current.Id = 0;
            RefreshBuildList();
        }

        /// <summary>
        /// Setting every combo to 0L under suppression avoids one recalculation per slot.
        /// </summary>
        private void OnClearSlots(object sender, RoutedEventArgs e)
        {
            _suppressRecalc = true;
            foreach (var (_, combo) in _slotCombos) combo.SelectedValue = 0L;
            _suppressRecalc = false;
            Recalc();
        }

        // ----------------------------------------------------------------
        // Import stats and equipment from session variables
        // ----------------------------------------------------------------

        private void OnImportFromVariables(object sender, RoutedEventArgs e)
        {
            // Reads cb_* variables from the session's interpreter; with no session or interpreter
            // it shows a message and changes nothing.
            var vars = _session?.Interpreter?.Variables;
            if (vars == null)
            {
                MessageBox.Show("No active session — connect to a MUD first.",
                    "Import", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Suppression covers all box and combo changes during the import, and a single Recalc
            // follows.
            _suppressRecalc = true;
            int statsSet = 0, slotsSet = 0;
            var unmatched = new List<string>();
            var filledSlots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // --- Base stats: cb_* variables -------------------------------
            var priGlobals = new[] { "cb_str", "cb_min", "cb_dex", "cb_con", "cb_per", "cb_spi" };
            // Nonblank cb_str to cb_spi values are trimmed and written to the base boxes as they
            // are, without a number check; blank or missing ones leave the box alone.
            var priBoxes   = new[] { StrBox, MinBox, DexBox, ConBox, PerBox, SpiBox };
            for (int i = 0; i < 6; i++)
            {
                string? raw = vars.Get(priGlobals[i]);
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    priBoxes[i].Text = raw.Trim();
                    statsSet++;
                }
            }

            // --- Equipment: cb_equip_slot[i] / cb_equip_name[i] -----------
            int count = int.TryParse(vars.Get("cb_equip_count"), out int n) ? n : 0;
            // Items are numbered from 1 to cb_equip_count; a missing or non-numeric count imports
            // no items, and entries without a name are skipped.
            for (int i = 1; i <= count; i++)
            {
                string? equipName = vars.Get($"cb_equip_name[{i}]")?.Trim();
                string? equipSlot = vars.Get($"cb_equip_slot[{i}]")?.Trim();
                if (string.IsNullOrWhiteSpace(equipName)) continue;

                // Records whether the item found a row, first through SlotLabelMap and then by
                // trying every unfilled row in _slotCombos order; the fallback also covers
                // location labels the map lacks and row keys that don't match it.
                bool placed = false;

                // Try equipment-location match via the known mapping
                if (equipSlot != null && SlotLabelMap.TryGetValue(equipSlot, out var equipKeys))
                {
                    // A known worn-location label tries its mapped rows in order, skipping rows
                    // already filled during this import, so two rings go to finger_0 and then
                    // finger_1.
                    foreach (var ek in equipKeys)
                    {
                        if (filledSlots.Contains(ek)) continue;
                        if (TryPlaceItem(ek, equipName, filledSlots))
                        { slotsSet++; placed = true; break; }
                    }
                }

                // Fall back: search all slot combos for the item name
                if (!placed)
                    foreach (var (key, _) in _slotCombos)
                        if (!filledSlots.Contains(key) && TryPlaceItem(key, equipName, filledSlots))
                        { slotsSet++; placed = true; break; }

                // Items that could be placed neither by location nor by the search across all rows
                // are listed for manual entry, with "?" when no slot was given.
                if (!placed)
                    unmatched.Add($"  {equipSlot ?? "?"}: \"{equipName}\"");
            }

            _suppressRecalc = false;
            Recalc();

            string msg = $"Imported {statsSet} stat(s) and {slotsSet} slot(s) from variables.";
            if (unmatched.Count > 0)
                msg += $"\n\nNo database match for {unmatched.Count} item(s) — set these manually:\n" +
                       string.Join("\n", unmatched);
            MessageBox.Show(msg, "Import Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Picks the first item in list order whose name contains itemName, ignoring case, and
        /// skips the none entry; "ring" matches "a gold ring". On success the row is selected and
        /// marked filled so later items pass over it.
        /// </summary>
        private bool TryPlaceItem(string key, string itemName, HashSet<string> filledSlots)
        {
            if (!_slotCombos.TryGetValue(key, out var combo)) return false;
            if (combo.ItemsSource is not IEnumerable<SlotItem> items) return false;
            var match = items.FirstOrDefault(si => si.Id != 0 &&
                si.Name.Contains(itemName, StringComparison.OrdinalIgnoreCase));
            if (match == null) return false;
            combo.SelectedValue = match.Id;
            filledSlots.Add(key);
            return true;
        }

        // ----------------------------------------------------------------
        // Build persistence helpers
        // ----------------------------------------------------------------

        private void CaptureBuild()
        {
            // Copies the controls into _current. An unparseable base stat is saved as 33 and an
            // unparseable KSM value as 0. Quest and charm choices are stored with the one-item
            // "(none)" offset removed, so none becomes -1 or null.
            _current.Str = int.TryParse(StrBox?.Text, out int str) ? str : 33;
            _current.Min = int.TryParse(MinBox?.Text, out int min) ? min : 33;
            _current.Dex = int.TryParse(DexBox?.Text, out int dex) ? dex : 33;
            _current.Con = int.TryParse(ConBox?.Text, out int con) ? con : 33;
            _current.Per = int.TryParse(PerBox?.Text, out int per) ? per : 33;
            _current.Spi = int.TryParse(SpiBox?.Text, out int spi) ? spi : 33;

            _current.Mode         = Mode244Radio?.IsChecked == true ? 244 : 198;
            _current.LonghouseIndex = (LonghouseCombo?.SelectedIndex ?? 0) - 1;
            _current.AmuletStat   = (AmuletCombo?.SelectedIndex   ?? 0) - 1;
            _current.HazelnutStat = (HazelnutCombo?.SelectedIndex ?? 0) - 1;

            _current.KsmStr = Ksm(0); _current.KsmMin = Ksm(1);
            _current.KsmDex = Ksm(2); _current.KsmCon = Ksm(3);
            _current.KsmPer = Ksm(4); _current.KsmSpi = Ksm(5);

            for (int i = 0; i < 4; i++)
            {
                int sel = (_charmCombos[i]?.SelectedIndex ?? 0) - 1;
                _current.Charms[i] = sel >= 0 ? LegendMudCalculator.Charms[sel].Id : null;
            }

            // Slots are rebuilt from scratch and keep only rows holding a real item, so emptied
            // rows drop out of the saved build.
            _current.Slots.Clear();
            foreach (var (key, combo) in _slotCombos)
                if (combo.SelectedValue is long id && id != 0)
                    _current.Slots[key] = id;
        }

        private int Ksm(int i) => int.TryParse(_ksmBoxes[i]?.Text, out int v) ? v : 0;

        /// <summary>
        /// Reloads the saved builds and clears the selection; OnLoadSelected then sees no
        /// BuildEntry and returns, so nothing is loaded.
        /// </summary>
        private void RefreshBuildList()
        {
            LoadCombo.ItemsSource    = _builds.GetBuildList();
            LoadCombo.DisplayMemberPath = "Name";
            LoadCombo.SelectedItem   = null;
        }

        /// <summary>
        /// An option in a slot combo. Id 0 is kept for the "(none)" entry, and Name is both what
        /// the combo displays and what the import search matches.
        /// </summary>
        private sealed class SlotItem
        {
            public long   Id   { get; init; }
            public string Name { get; init; } = "";
        }

        // LegendMUD equipment slots: DB key, display label, number of rows.
        private static readonly (string Key, string Label, int Count)[] LmSlots =
        {
            ("Light",    "Light",        1),
            ("Finger",   "Finger",       2),
            ("Neck",     "Neck",         2),
            ("Body",     "Body",         1),
            ("Head",     "Head",         1),
            ("Face",     "Face",         1),
            ("Legs",     "Legs",         1),
            ("Feet",     "Feet",         1),
            ("Hands",    "Hands",        1),
            ("Shoulder", "Shoulder",     1),
            ("Shield",   "Shield",       1),
            ("About",    "About Body",   1),
            ("Waist",    "Waist",        1),
            ("Wrist",    "Wrist",        2),
            ("Wield",    "Wielded",      1),
            ("Hold",     "Held",         2),
            ("Ear",      "Ear",          2),
            ("Arms",     "Shield (Arm)", 1),
            ("Float",    "Float",        1),
            ("Amulet",   "Amulet",       1),
        };

        // Maps worn-location labels to equipment slot keys.
        private static readonly Dictionary<string, string[]> SlotLabelMap =
            new(StringComparer.OrdinalIgnoreCase)
        {
            ["worn on finger"]    = new[] { "finger_0", "finger_1" },
            ["worn around neck"]  = new[] { "neck_0",   "neck_1"   },
            ["worn on body"]      = new[] { "body"      },
            ["worn on head"]      = new[] { "head"      },
            ["worn on face"]      = new[] { "face"      },
            ["worn on legs"]      = new[] { "legs"      },
            ["worn on feet"]      = new[] { "feet"      },
            ["worn on hands"]     = new[] { "hands"     },
            ["worn on shoulder"]  = new[] { "shoulder"  },
            ["worn on shield"]    = new[] { "shield"    },
            ["worn about body"]   = new[] { "about"     },
            ["worn about waist"]  = new[] { "waist"     },
            ["worn around wrist"] = new[] { "wrist_0",  "wrist_1"  },
            ["wielded"]           = new[] { "wield"     },
            ["held"]              = new[] { "hold_0",   "hold_1"   },
            ["worn on ear"]       = new[] { "ear_0",    "ear_1"    },
            ["worn on arm"]       = new[] { "arms"      },
            ["floating"]          = new[] { "float"     },
            ["amulet"]            = new[] { "amulet"    },
            ["light"]             = new[] { "light"     },
        };
    }
}
