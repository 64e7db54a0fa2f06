/*
 * Keeps a table of weapon names, each mapped to the highest quality level seen, and fills it
 * lazily on first use. Filling merges a tab-separated text file with the keys that
 * DamageLog.WeaponsRecorded returns. Note only raises levels and marks the table dirty, SaveIfDue
 * writes it back throttled by unscaled time, and All hands out the live table. ArmorRow is a plain
 * holder of values for one armor table row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace TomeOfArms
{
    // The weapons the player has attacked with, each at the highest level it has been
    // noted at. The list is remembered between sessions.
    internal static class UsedWeapons
    {
        /// <summary>
        /// The ordinal comparer matches names exactly, so names that differ only in case are
        /// separate entries.
        /// </summary>
        private static readonly Dictionary<string, int> _levels =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Set once per session, so file and damage records are merged into the table only on the
        /// first call that needs it.
        /// </summary>
        private static bool _loaded;
        private static bool _dirty;
        /// <summary>
        /// Unscaled time keeps the throttle running while the game's time scale is changed or zero.
        /// </summary>
        private static float _nextSave;

        private static string FilePath =>
            Path.Combine(Paths.ConfigPath, "TomeOfArms", "weapons-used.txt");

        // A weapon's level here only ever goes up, and is never below 1.
        internal static void Note(ItemDrop.ItemData weapon)
        {
            if (weapon == null || weapon.m_shared == null)
            {
                return;
            }
            // The item's m_quality is the level stored.
            Note(weapon.m_shared.m_name, weapon.m_quality);
        }

        private static void Note(string name, int level)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            // Loading must come first, because Load overwrites entries with file values and would
            // otherwise undo a higher level noted before it ran.
            Load();
            // With 3 known, noting 2 returns here and noting 4 stores 4; a new name noted at 0 is
            // stored as 1.
            if (_levels.TryGetValue(name, out var known) && known >= level)
            {
                return;
            }
            _levels[name] = Mathf.Max(1, level);
            _dirty = true;
        }

        internal static Dictionary<string, int> All()
        {
            Load();
            // This is the live dictionary, so changes made through it are what a later save
            // writes.
            return _levels;
        }

        // Writes the list to bepinex\config\TomeOfArms\weapons-used.txt, at most once every
        // fifteen seconds, except when asked to right now.
        internal static void SaveIfDue(bool now = false)
        {
            if (!_dirty)
            {
                return;
            }
            if (!now && Time.unscaledTime < _nextSave)
            {
                return;
            }
            // The timer and flag are reset before writing; a failed write marks the table dirty
            // again, so the next due or forced save tries again.
            _nextSave = Time.unscaledTime + 15f;
            _dirty = false;
            try
            {
                var text = new System.Text.StringBuilder();
                text.Append("# Tome of Arms: every weapon you have attacked with since the mod was installed.\n");
                text.Append("# weapon <tab> the highest level you have used it at\n");
                var names = new List<string>(_levels.Keys);
                // Sorting keeps the file's order the same from save to save.
                names.Sort(StringComparer.Ordinal);
                foreach (var name in names)
                {
                    text.Append(name)
                        .Append('\t')
                        .Append(_levels[name].ToString(CultureInfo.InvariantCulture))
                        .Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, text.ToString());
            }
            catch (Exception ex)
            {
                _dirty = true;
                TomeOfArmsMod.Log.LogWarning(
                    "Tome of Arms could not save its list of weapons used: " + ex.Message);
            }
        }

        private static void Load()
        {
            if (_loaded)
            {
                return;
            }
            // Set before reading, so a read that throws is not retried; the table then starts from
            // the damage records alone.
            _loaded = true;
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        if (line.Length == 0 || line[0] == '#')
                        {
                            continue;
                        }
                        // Fields after the second are ignored, and a later line for the same name
                        // replaces an earlier one.
                        var parts = line.Split('\t');
                        var level = 1;
                        if (parts.Length > 1)
                        {
                            // If parsing fails, TryParse leaves level at 0, which the Max below
                            // turns into 1.
                            int.TryParse(
                                parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out level);
                        }
                        if (parts[0].Length > 0)
                        {
                            _levels[parts[0]] = Mathf.Max(1, level);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TomeOfArmsMod.Log.LogWarning(
                    "Tome of Arms could not read its list of weapons used, so it starts a new one: "
                    + ex.Message);
            }
            // Weapons in the damage records that this list lacks, or holds at a lower level,
            // are added.
            foreach (var key in DamageLog.WeaponsRecorded())
            {
                // Keys read as name, bar, level; for "Axe|3" the name is "Axe" and the level is 3,
                // and only the last bar splits, so a name containing bars stays whole.
                var bar = key.LastIndexOf('|');
                // Skips keys with no bar or with an empty name before it.
                if (bar <= 0)
                {
                    continue;
                }
                var level = 1;
                int.TryParse(
                    key.Substring(bar + 1), NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out level);
                var name = key.Substring(0, bar);
                if (!_levels.TryGetValue(name, out var known) || known < level)
                {
                    _levels[name] = Mathf.Max(1, level);
                    // Marking dirty makes the merged records reach the file at the next due save.
                    _dirty = true;
                }
            }
        }
    }

    // One row of the armor table.
    internal sealed class ArmorRow
    {
        internal string Name;
        internal string NameKey;
        internal string SlotName;
        internal Sprite Icon;
        internal ItemDrop.ItemData Item;
        internal ArmorSlot Slot;
        internal int Quality;
        internal int MaxQuality;
        internal float Armor;
        internal float MaxArmor;
        internal float Weight;
        internal float Move;
        internal float Block;
        internal float Parry;
        internal float ParryBonus;
        internal float BlockForce;
        internal bool Worn;
        internal WeaponOrigin Origin;
        internal int Compare;
        /// <summary>
        /// Starts at 1, not 0, and the text fields below start as empty strings rather than null.
        /// </summary>
        internal int Count = 1;
        internal string Resists = "";
        internal string Weak = "";
        internal string Effect = "";
        // -1 when it is not known.
        internal float Taken = -1f;
        internal string Tip = "";
    }
}
