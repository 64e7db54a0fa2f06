/*
 * The plugin's entry point: it binds every setting the tome reads and writes, hooks list-affecting
 * settings to a panel refresh and column settings to a column rebuild, registers the tome and
 * tome_forget console commands, and applies the mod's Harmony patches type by type. The bound
 * entries live in internal static fields, so the rest of the mod reads them directly once Awake
 * has run; before that they are null. Each frame Update drives the panel, the damage log and the
 * periodic saves, and each physics step FixedUpdate records swings. OnDestroy undoes it all in
 * order: close, unpause, force the saves, unpatch.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TomeOfArms
{
    /// <summary>
    /// BepInProcess keeps BepInEx from loading this plugin into any process but the named
    /// executable.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInProcess("valheim.exe")]
    public class TomeOfArmsMod : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony instance id, so UnpatchSelf in OnDestroy removes only the patches made
        /// under this id.
        /// </summary>
        public const string ModGuid = "BranoRel.TomeOfArms";
        public const string ModName = "Tome of Arms";
        public const string ModVersion = "0.1.0";

        /// <summary>
        /// Assigned once in Awake and not reassigned after, so code elsewhere can hold these
        /// entries; reading one before Awake finds null.
        /// </summary>
        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<KeyboardShortcut> OpenKey;
        internal static ConfigEntry<bool> PauseWhileOpen;
        internal static ConfigEntry<bool> IncludeFists;
        internal static ConfigEntry<bool> IncludeGrapplingHook;
        internal static ConfigEntry<bool> IncludeButcherKnife;
        internal static ConfigEntry<bool> IncludeOther;
        internal static ConfigEntry<bool> AdvancedTooltips;
        internal static ConfigEntry<bool> AutoWidth;
        internal static ConfigEntry<bool> AutoHeight;
        /// <summary>
        /// Holds a prefab name as plain text; the empty default means no enemy is selected.
        /// </summary>
        internal static ConfigEntry<string> SelectedEnemy;
        internal static ConfigEntry<WeaponSource> WeaponList;
        internal static ConfigEntry<bool> IncludeSalvaged;
        internal static ConfigEntry<string> WeaponKind;
        internal static ConfigEntry<bool> EqualSkill;
        internal static ConfigEntry<int> EqualSkillLevel;
        internal static ConfigEntry<bool> ShowSkilled;
        internal static ConfigEntry<bool> ShowCombo;
        internal static ConfigEntry<bool> ShowSecondary;
        internal static ConfigEntry<bool> ShowBackstab;
        internal static ConfigEntry<bool> ShowKill;
        internal static ConfigEntry<bool> ShowStamina;
        internal static ConfigEntry<bool> ShowPerStamina;
        internal static ConfigEntry<bool> ShowBlock;
        internal static ConfigEntry<bool> ShowParry;
        internal static ConfigEntry<string> EnemyBiome;
        internal static ConfigEntry<string> SortColumn;
        internal static ConfigEntry<bool> SortDescending;
        internal static ConfigEntry<string> PanelSize;
        internal static ConfigEntry<string> PanelPosition;
        internal static ConfigEntry<string> PanelTab;
        internal static ConfigEntry<string> EnemiesWeapon;
        internal static ConfigEntry<string> EnemiesBiome;
        internal static ConfigEntry<string> EnemySortColumn;
        internal static ConfigEntry<bool> EnemySortDescending;
        internal static ConfigEntry<string> ArmorList;
        internal static ConfigEntry<string> ArmorSortColumn;
        internal static ConfigEntry<bool> ArmorSortDescending;

        /// <summary>
        /// Set first thing in Awake, so every later step of Awake, including a failed patch or a
        /// failed rename carry-over, has a logger to report to.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        private Harmony _harmony;
        /// <summary>
        /// Latches after the first failure in FixedUpdate, so a swing watcher that keeps throwing
        /// logs once per plugin instance instead of on every physics step.
        /// </summary>
        private bool _tickComplained;

        // The weapon kinds the tome lists, and whether each is used. A weapon that is none of these is an other,
        // and follows Include Other instead.
        internal static readonly List<WeaponType> WeaponTypes = new List<WeaponType>();

        /// <summary>
        /// One entry per kind registered by BindType, pairing the display name and its skill with
        /// the config toggle that switches the kind on or off.
        /// </summary>
        internal sealed class WeaponType
        {
            internal string Name;
            internal Skills.SkillType Skill;
            internal ConfigEntry<bool> Include;
        }

        /// <summary>
        /// Scans WeaponTypes in registration order and answers with the first entry whose skill
        /// matches; a skill with no entry falls through to Include Other. For example,
        /// Skills.SkillType.Axes returns the Include Axes value, while any skill type not among the
        /// twelve registered returns IncludeOther.Value.
        /// </summary>
        internal static bool Includes(Skills.SkillType skill)
        {
            foreach (WeaponType type in WeaponTypes)
            {
                if (type.Skill == skill) return type.Include.Value;
            }
            return IncludeOther.Value;
        }

        // The skill level Equal Skill works every weapon out at, or below 0 when Equal Skill is off and each
        // weapon is worked out at the skill the character has in it.
        internal static float EqualLevel => EqualSkill.Value ? Mathf.Clamp(EqualSkillLevel.Value, 0, 100) : -1f;

        /// <summary>
        /// Order matters here: Log is set before anything can fail, every setting is bound before
        /// the console commands and patches that may read them exist, and patching comes last.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            ModEnabled = Config.Bind("General", "Mod Enabled", true,
                "Master switch. Off closes the tome and ignores its key. Takes effect immediately.");

            OpenKey = Config.Bind("General", "Open Tome", new KeyboardShortcut(KeyCode.F11),
                "Opens and closes the tome. Escape closes it too. While it is open the mouse is free, as with the " +
                "inventory, and you can still walk around. Ignored while typing in chat, the console or a text box. " +
                "The console command tome does the same.");

            PauseWhileOpen = Config.Bind("General", "Pause While Open", true,
                "Pause the game while the tome is open, the way the ESC menu does. Toggle it from the button in " +
                "the tome's top-right corner. This works by itself when playing solo or hosting alone; on a " +
                "dedicated server it takes the Pause My Server mod, and the button shows whether the pause " +
                "actually took effect.");

            // BindRenamed carries a value already saved under an old name over.
            IncludeFists = BindRenamed("General", "Include Fists", true,
                "List your bare fists along with the weapons you carry. Also in the tome's gear menu.",
                "Show Unarmed", "Show Fists");
            // Carries over a value saved under the single old key, as IncludeFists does with two;
            // neither entry gets its refresh handler here, that is attached further down.
            IncludeGrapplingHook = BindRenamed("General", "Include Grappling Hook", false,
                "List the grappling hook, which is carried like a weapon but is not much of one. Also in the " +
                "tome's gear menu.", "Show Grappling Hook");

            IncludeButcherKnife = Config.Bind("General", "Include Butcher Knife", false,
                "List the butcher knife, which only hurts tame animals. Also in the tome's gear menu.");
            // Each list-affecting setting asks the panel to refresh when it changes, so an open
            // tome follows edits made from the config file or a config manager as well as its own
            // gear menu.
            IncludeButcherKnife.SettingChanged += (_, __) => TomePanel.RefreshSoon();

            AdvancedTooltips = Config.Bind("General", "Advanced Tooltips", false,
                "Off: hovering a weapon shows its damage by type, its attack speed and its DPS. On: it also " +
                "shows how the figures were arrived at, the timing behind them and what your recorded fights " +
                "came to. Also in the tome's gear menu.");
            AdvancedTooltips.SettingChanged += (_, __) => TomePanel.RefreshSoon();

            AutoWidth = Config.Bind("General", "Auto Width", true,
                "The tome is made as wide as its columns need and no wider, and follows them as columns are " +
                "shown and hidden. Dragging the corner to another width turns this off. Also in the gear menu.");
            AutoHeight = Config.Bind("General", "Auto Height", true,
                "The tome is made as tall as its rows, up to the height of the screen, and follows them as " +
                "weapons come and go. Dragging the corner to another height turns this off. Also in the gear menu.");
            AutoWidth.SettingChanged += (_, __) => TomePanel.RefreshSoon();
            AutoHeight.SettingChanged += (_, __) => TomePanel.RefreshSoon();

            // The weapon types. Add a kind here and it gets a setting of its own.
            WeaponTypes.Clear();
            // WeaponTypes is static and outlives this instance, which is why it is cleared first;
            // each call adds one entry, and the order of these calls is the order Includes
            // searches in.
            BindType("Swords", Skills.SkillType.Swords);
            BindType("Knives", Skills.SkillType.Knives);
            BindType("Axes", Skills.SkillType.Axes);
            BindType("Spears", Skills.SkillType.Spears);
            BindType("Polearms", Skills.SkillType.Polearms);
            BindType("Clubs", Skills.SkillType.Clubs);
            BindType("Bows", Skills.SkillType.Bows);
            BindType("Crossbows", Skills.SkillType.Crossbows);
            // Includes answers for the Unarmed skill from this entry, so Include Fist Weapons, not
            // Include Fists, decides whether other Unarmed-skill weapons are listed; Include Fists
            // is a separate setting.
            BindType("Fist Weapons", Skills.SkillType.Unarmed);
            BindType("Pickaxes", Skills.SkillType.Pickaxes);
            BindType("Elemental Staves", Skills.SkillType.ElementalMagic);
            BindType("Blood Magic Staves", Skills.SkillType.BloodMagic);

            IncludeOther = Config.Bind("Weapon Types", "Include Other", true,
                "List weapons that are none of the kinds above. Also in the tome's gear menu.");
            IncludeOther.SettingChanged += (_, __) => TomePanel.RefreshSoon();

            SelectedEnemy = Config.Bind("Panel", "Selected Enemy", "",
                "The enemy the damage is worked out against, by prefab name. Written when you pick one in the " +
                "tome; empty means none.");

            // An enum entry, so the config file only accepts the names of WeaponSource's values;
            // Carried is the default.
            WeaponList = Config.Bind("Panel", "Weapon List", WeaponSource.Carried,
                "Which weapons the tome lists: Carried (your inventory), Created (and those you crafted, in " +
                "chests nearby), Used (and those you have fought with since installing the mod, in chests " +
                "nearby) or All (and every weapon that can be made). Written when you pick one from the " +
                "Weapons button.");
            WeaponList.SettingChanged += (_, __) => TomePanel.RefreshSoon();

            IncludeSalvaged = Config.Bind("Panel", "Include Salvaged", false,
                "Created and Used also list weapons that no longer exist: ones you crafted or fought with " +
                "that are not in your inventory or a chest nearby. A box in the Weapons menu.");
            IncludeSalvaged.SettingChanged += (_, __) => TomePanel.RefreshSoon();

            WeaponKind = Config.Bind("Panel", "Weapon Type", "",
                "One kind of weapon to list by itself, every one that can be made: Swords, Knives, Axes and so " +
                "on, as named in the Weapons menu. Empty lists by Weapon List instead. Written when you pick " +
                "one from the Weapons menu.");
            WeaponKind.SettingChanged += (_, __) => TomePanel.RefreshSoon();

            EqualSkill = Config.Bind("Panel", "Equal Skill", false,
                "Work every weapon on the Weapons tab out at the same skill level instead of your own in each, " +
                "so the table compares the weapons and not your training. Written when you pick Yours or Equal " +
                "in the Skill box.");
            EqualSkill.SettingChanged += (_, __) => TomePanel.RefreshSoon();

            // The range limits what the config accepts, and EqualLevel clamps to 0..100 again
            // before use. With Equal Skill on and this at 50, EqualLevel is 50; with Equal Skill
            // off it is -1 whatever this holds.
            EqualSkillLevel = Config.Bind("Panel", "Equal Skill Level", 50,
                new ConfigDescription(
                    "The skill level Equal Skill puts every weapon at. Change level, in the Skill box, sets it.",
                    new AcceptableValueRange<int>(0, 100)));
            EqualSkillLevel.SettingChanged += (_, __) => TomePanel.RefreshSoon();

            // Column toggles go through BindColumn, so they call ColumnsChanged instead of
            // RefreshSoon, and they all land in the Columns section as "Show <name>".
            ShowSkilled = BindColumn("With Skill");
            ShowCombo = BindColumn("Combo");
            ShowSecondary = BindColumn("Secondary");
            ShowBackstab = BindColumn("Backstab");
            ShowBlock = BindColumn("Block");
            ShowParry = BindColumn("Parry");
            ShowKill = BindColumn("Kill");
            ShowStamina = BindColumn("Stamina");
            ShowPerStamina = BindColumn("Damage Per Stamina");

            EnemyBiome = Config.Bind("Panel", "Enemy Biome", "",
                "The biome the enemy list is narrowed to. Written when you pick one in the list; empty means " +
                "all of them.");

            // Holds a column name as text; the defaults sort the weapon list by Hit with the
            // highest first.
            SortColumn = Config.Bind("Panel", "Sort Column", "Hit",
                "The column the weapon list is sorted by. Written when you click a column header.");
            SortDescending = Config.Bind("Panel", "Sort Descending", true,
                "Whether that column runs highest first. Written when you click a column header.");

            PanelSize = Config.Bind("Panel", "Panel Size", "",
                "Width and height of the tome, written when you drag its bottom-right corner. Empty means the " +
                "default size.");

            // The tome remembers where you left it: an offset from the middle of the screen.
            PanelPosition = Config.Bind("Panel", "Panel Position", "",
                "Where the tome sits, as an offset from the screen center, written when you drag it by its " +
                "top edge. Empty means the middle of the screen.");

            PanelTab = Config.Bind("Panel", "Tab", "Weapons",
                "The tab the tome opens on: Weapons, Armor or Enemies. Written when you click a tab.");

            EnemiesWeapon = Config.Bind("Panel", "Enemies Weapon", "",
                "The weapon the Enemies tab measures every enemy against, by item name. Written when you pick " +
                "one there; empty means whatever is in your hand.");
            EnemiesBiome = Config.Bind("Panel", "Enemies Biome", "",
                "The biome the Enemies tab is narrowed to. Written when you pick one there; empty lists every " +
                "creature.");
            EnemySortColumn = Config.Bind("Panel", "Enemy Sort Column", "Biome",
                "The column the enemy list is sorted by. Written when you click a column header.");
            EnemySortDescending = Config.Bind("Panel", "Enemy Sort Descending", false,
                "Whether that column runs highest first. Written when you click a column header.");

            ArmorList = Config.Bind("Panel", "Armor List", "Carried",
                "What the Armor tab lists: Carried (your inventory), Nearby (and chests near you), All (and " +
                "every piece that can be made), or one kind by itself: Helmets, Chest, Legs, Capes, Shields or " +
                "Accessories. Written when you pick one from the Armor box.");
            ArmorList.SettingChanged += (_, __) => TomePanel.RefreshSoon();
            ArmorSortColumn = Config.Bind("Panel", "Armor Sort Column", "Slot",
                "The column the armor list is sorted by. Written when you click a column header.");
            ArmorSortDescending = Config.Bind("Panel", "Armor Sort Descending", false,
                "Whether that column runs highest first. Written when you click a column header.");
            // Switching the mod off closes the tome and releases any pause it holds; switching it
            // back on does nothing here, the tome waits for its key or the tome command.
            ModEnabled.SettingChanged += (_, __) => { if (!ModEnabled.Value) { TomePanel.Close(); TomePause.Release(); } };
            IncludeFists.SettingChanged += (_, __) => TomePanel.RefreshSoon();
            IncludeGrapplingHook.SettingChanged += (_, __) => TomePanel.RefreshSoon();
            PauseWhileOpen.SettingChanged += (_, __) => TomePanel.RefreshSoon();

            // Refuses rather than toggling when the mod is off or no character is loaded;
            // args.Context is null-checked before every reply, so the command still returns
            // quietly when there is no terminal to answer in.
            new Terminal.ConsoleCommand("tome", "Tome of Arms: open or close the weapon damage panel", args =>
            {
                if (!ModEnabled.Value)
                {
                    args.Context?.AddString("Tome of Arms is switched off.");
                    return;
                }
                if (Player.m_localPlayer == null)
                {
                    args.Context?.AddString("No character loaded.");
                    return;
                }
                TomePanel.Toggle();
            });

            // Has no Mod Enabled check, so the recorded damage can be cleared even while the tome
            // is switched off.
            new Terminal.ConsoleCommand("tome_forget", "Tome of Arms: throw away the recorded damage and start again", args =>
            {
                DamageLog.Forget();
                args.Context?.AddString("Tome of Arms: recorded damage forgotten. Swing times are kept.");
            });

            // Kept in a field so OnDestroy can unpatch; it stays null if Awake throws before
            // reaching here.
            _harmony = new Harmony(ModGuid);

            // Walked by hand rather than PatchAll, so one bad patch cannot take the rest with it.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(TomeOfArmsMod).Assembly))
            {
                // A processor built for a type with no Harmony attributes has nothing to patch;
                // the try makes a throwing type cost only its own patches.
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    // The type's name and full exception are logged and the loop moves on to the
                    // next type.
                    Log.LogError(ModName + " could not apply " + type.Name + ", so that part of it is off: " + ex);
                }
            }

            Log.LogInfo(ModName + " " + ModVersion + " loaded.");
        }

        /// <summary>
        /// Does nothing while the mod is off, not even the periodic saves; anything still pending
        /// is written by OnDestroy with force.
        /// </summary>
        private void Update()
        {
            if (!ModEnabled.Value) return;
            // First, so a control's focus from an earlier frame is not taken for one pressed just now.
            UiKit.ObserveFocus();
            // The panel is updated before the log ticks and before the saves, so whatever the
            // panel does this frame is included in this frame's save check.
            TomePanel.Update();
            DamageLog.Tick();
            SwingTimes.SaveIfDue();
            DamageLog.SaveIfDue();
            UsedWeapons.SaveIfDue();
        }

        /// <summary>
        /// Every column defaults to shown; a change calls ColumnsChanged so the panel rebuilds its
        /// columns instead of only refreshing its rows.
        /// </summary>
        private ConfigEntry<bool> BindColumn(string name)
        {
            var config = Config.Bind("Columns", "Show " + name, true,
                "Show the " + name + " column. Right-click any column header in the tome to change it there.");
            config.SettingChanged += (_, __) => TomePanel.ColumnsChanged();
            return config;
        }

        /// <summary>
        /// The key is "Include " plus the name and the description uses the lower-cased name: "Fist
        /// Weapons" gives the key Include Fist Weapons and the text "List fist weapons in the
        /// tome."
        /// </summary>
        private void BindType(string name, Skills.SkillType skill)
        {
            ConfigEntry<bool> config = Config.Bind("Weapon Types", "Include " + name, true,
                "List " + name.ToLowerInvariant() + " in the tome. Also in the tome's gear menu.");
            config.SettingChanged += (_, __) => TomePanel.RefreshSoon();
            WeaponTypes.Add(new WeaponType { Name = name, Skill = skill, Include = config });
        }

        // Binds a setting that used to have a different name, carrying a value the player already saved under
        // the old one over instead of losing it to the default.
        private ConfigEntry<bool> BindRenamed(string section, string key, bool defaultValue,
            string description, params string[] oldKeys)
        {
            // Bound first, so the new key already holds either its saved value or the default
            // before any old value is considered.
            ConfigEntry<bool> config = Config.Bind(section, key, defaultValue, description);
            try
            {
                // The orphaned entries are not public, so they are reached by name.
                var accessor = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                // If the property is missing or is not a dictionary, the setting is returned as
                // bound, with no carry-over.
                var orphans = accessor?.GetValue(Config) as System.Collections.IDictionary;
                if (orphans == null) return config;

                foreach (string oldKey in oldKeys)
                {
                    // Old keys are looked up only in the same section as the new one.
                    var definition = new ConfigDefinition(section, oldKey);
                    if (!orphans.Contains(definition)) continue;

                    var value = orphans[definition] as string;
                    // Removed whether or not its text parses, so it stops being kept as an orphan
                    // once it has been read.
                    orphans.Remove(definition);

                    bool parsed;
                    // An old value is taken only while the setting still equals its default, so a
                    // value saved under the new name wins. Example: Include Fists is missing and
                    // Show Unarmed = false, so it becomes false; Show Fists is then skipped,
                    // because the value now differs from the default true. Text that does not
                    // parse as a bool is ignored.
                    if (config.Value == defaultValue && bool.TryParse(value, out parsed)) config.Value = parsed;
                }
            }
            catch (Exception ex)
            {
                // Any failure here, reflection included, costs only the carry-over: it is logged
                // and the setting is returned as bound.
                Log.LogWarning("Tome of Arms could not carry over the old setting for " + key + ": " + ex.Message);
            }
            return config;
        }

        // The recording has to happen once per physics step or it misses swings.
        private void FixedUpdate()
        {
            if (!ModEnabled.Value) return;
            try
            {
                // Player.m_localPlayer is passed as it is, so it may be null when no character is
                // loaded; anything the recorder throws is caught below.
                SwingTimes.Tick(Player.m_localPlayer);
            }
            catch (Exception ex)
            {
                // After the first failure, later ones are swallowed without a word, so only the
                // first stack trace ever appears in the log.
                if (_tickComplained) return;
                _tickComplained = true;
                Log.LogWarning(ModName + " could not watch a swing: " + ex);
            }
        }

        /// <summary>
        /// Runs even when the mod is switched off. The tome is closed and any pause released before
        /// the data is written and the patches come off.
        /// </summary>
        private void OnDestroy()
        {
            TomePanel.Close();
            TomePause.Release();
            // Written out now too: a dead mod is not ticked, so the timer would never get there by itself.
            SwingTimes.SaveIfDue(now: true);
            DamageLog.SaveIfDue(now: true);
            UsedWeapons.SaveIfDue(now: true);
            // The null check covers an Awake that failed before the Harmony instance was created.
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Shows the text as a top-left HUD message, and does nothing when there is no MessageHud
        /// instance.
        /// </summary>
        internal static void Message(string text)
        {
            if (MessageHud.instance == null) return;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
        }
    }
}
