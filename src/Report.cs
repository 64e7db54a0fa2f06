/*
 * Builds a plain-text report of every figure the tome works out and writes it over one file under
 * the BepInEx config folder. Write drives it all: for each enemy key it looks the creature up,
 * prints its description and makeup through Anatomy and Table, fills rows for carried weapons from
 * Arsenal, and prints each row's figures plus the part of its detail text not already shown. After
 * the enemies, Timing groups the swings of every craftable and carried weapon, and Creatures lists
 * the whole creature roster with its attacks. The text is built in memory and written last, so an
 * exception while building leaves the previous file as it was, and failures are logged once per
 * session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace TomeOfArms;

/// <summary>
///     Everything the tome works out, written to a file so it can be read back rather than screenshotted: for each enemy,
///     each weapon carried now, all of the arithmetic, and what the record holds. Followed by swing timing and the
///     creature list. Config/TomeOfArms/report.txt.
/// </summary>
internal static class Report
{
    /// <summary>
    /// Set after the first failed write, so later failures in the same session stay silent instead
    /// of logging on every call.
    /// </summary>
    private static bool _complained;

    /// <summary>
    /// Recomputed on each access from the BepInEx config path; the folder itself is created just
    /// before writing.
    /// </summary>
    private static string FilePath => Path.Combine(Paths.ConfigPath, "TomeOfArms", "report.txt");

    /// <summary>
    /// Fixed order and labels for Table, so every modifier table in the report lists the ten damage
    /// types the same way and lines can be compared across creatures.
    /// </summary>
    private static readonly (HitData.DamageType Bit, string Name)[] Types =
    {
        (HitData.DamageType.Blunt, "blunt"), (HitData.DamageType.Slash, "slash"), (HitData.DamageType.Pierce, "pierce"),
        (HitData.DamageType.Chop, "chop"), (HitData.DamageType.Pickaxe, "pickaxe"), (HitData.DamageType.Fire, "fire"),
        (HitData.DamageType.Frost, "frost"), (HitData.DamageType.Lightning, "lightning"), (HitData.DamageType.Poison, "poison"),
        (HitData.DamageType.Spirit, "spirit")
    };

    /// <summary>
    ///     Writes the report for the given enemies, with <paramref name="alsoEnemy" /> added when it is not already listed.
    ///     Nothing is written without a local player or without any enemy.
    /// </summary>
    internal static void Write(List<string> enemies, string alsoEnemy = null)
    {
        Player player = Player.m_localPlayer;
        // A null list becomes an empty one; a list the caller passes is extended in place by
        // alsoEnemy, so the caller sees the addition.
        enemies ??= new List<string>();
        if (!string.IsNullOrEmpty(alsoEnemy) && !enemies.Contains(alsoEnemy))
        {
            enemies.Add(alsoEnemy);
        }

        // Checked after alsoEnemy is added, so a call with only alsoEnemy still writes a report.
        if (player == null || enemies.Count == 0)
        {
            return;
        }

        try
        {
            // Invariant culture keeps the timestamp in the same format whatever the player's
            // locale.
            var sb = new StringBuilder();
            sb.Append("Tome of Arms ").Append(TomeOfArmsMod.ModVersion).Append(" report, written ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("Worked out by the tome for the weapons carried now, at the skill held now, against each enemy\n");
            sb.Append("there is a record for; then what was recorded. Recorded figures are shown at today's skill.\n");
            // Handed to Arsenal.Collect for each enemy in turn and sorted after each fill.
            var rows = new List<WeaponRow>();

            foreach (string key in enemies)
            {
                // A key with no match still gets a heading with the raw key, so a missing creature
                // shows in the report rather than being dropped.
                Foe foe = Bestiary.FindByNameKey(key);
                sb.Append("\n== ").Append(foe != null ? foe.Name : key).Append("  [").Append(key).Append(']');
                if (foe == null)
                {
                    sb.Append("  (not in this world's creature list; nothing can be worked out)\n");
                    continue;
                }

                // Describe's text carries colour tags for the panel; StripTags leaves only the
                // words for the file.
                sb.Append("  ").Append(StripTags(Bestiary.Describe(foe, false))).Append('\n');
                Anatomy(foe, sb);
                Arsenal.Collect(player, foe, rows, WeaponSource.Carried);
                // Case-insensitive by display name, so "axe" sorts before "Bow" whatever order the
                // inventory holds them in.
                rows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

                foreach (WeaponRow row in rows)
                {
                    sb.Append('\n').Append(row.Name);
                    // Unarmed rows have no item quality, so the L level is printed only for real
                    // weapons.
                    if (!row.Unarmed)
                    {
                        sb.Append(" L").Append(row.Quality);
                    }
                    if (row.AmmoName.Length > 0)
                    {
                        sb.Append(" + ").Append(row.AmmoName);
                    }

                    // The skill is rounded for display, e.g. 24.6 prints as 25.
                    sb.Append("  (").Append(row.SkillName).Append(' ').Append(Mathf.RoundToInt(row.SkillLevel));
                    // When a tried level stands in, the player's own level is printed beside it so
                    // figures at a tried level are never taken for real ones.
                    if (row.SkillOverridden)
                    {
                        sb.Append(", TRIED IN PLACE OF ").Append(Mathf.RoundToInt(row.OwnSkillLevel));
                    }

                    sb.Append(")\n");
                    sb.Append("  worked out: base ").Append(Arsenal.Number(row.Base)).Append(", hit ").Append(Arsenal.Number(row.Avg)).Append(" (").Append(Arsenal.Number(row.Min)).Append(" to ").Append(Arsenal.Number(row.Max)).Append(')');
                    // Finisher and combo are left out at zero, while backstab, secondary and the
                    // two DPS figures use a negative value for none and still print when zero.
                    if (row.Finisher > 0f)
                    {
                        sb.Append(", finisher ").Append(Arsenal.Number(row.Finisher));
                    }

                    if (row.Combo > 0f)
                    {
                        // The hit count is the larger of ChainHits and Strikes, e.g. ChainHits 3
                        // and Strikes 5 reads "from 5 hits in 3 swings", and ChainHits 3 with
                        // Strikes 1 reads "from 3 hits in 3 swings".
                        sb.Append(", combo ").Append(Arsenal.Number(row.Combo)).Append(" from ").Append(Mathf.Max(row.ChainHits, row.Strikes)).Append(" hits in ").Append(row.ChainHits).Append(" swings");
                    }

                    if (row.Backstab >= 0f)
                    {
                        sb.Append(", backstab ").Append(Arsenal.Number(row.Backstab));
                    }

                    if (row.Secondary >= 0f)
                    {
                        sb.Append(", secondary ").Append(Arsenal.Number(row.Secondary));
                    }

                    // A negative DPS prints as a dash rather than a number.
                    sb.Append(", DPS ").Append(row.Dps >= 0f ? Arsenal.Number(row.Dps) : "-");
                    sb.Append(", real DPS ").Append(row.RealDps >= 0f ? Arsenal.Number(row.RealDps) : "-").Append('\n');

                    if (row.SwingNote.Length > 0)
                    {
                        sb.Append("  ").Append(row.SwingNote).Append('\n');
                    }

                    if (row.SecondaryNote.Length > 0)
                    {
                        sb.Append("  ").Append(row.SecondaryNote).Append('\n');
                    }

                    if (row.RealNote.Length > 0)
                    {
                        // Multi-line notes are re-indented so every continuation line sits under
                        // the same two-space margin as the first.
                        sb.Append("  ").Append(row.RealNote.Replace("\n", "\n  ")).Append('\n');
                    }

                    if (row.SecondaryRealNote.Length > 0)
                    {
                        sb.Append("  ").Append(row.SecondaryRealNote.Replace("\n", "\n  ")).Append('\n');
                    }

                    // The record, as it reads on the detail page, for the figures the guess above does not already give.
                    string[] lines = StripTags(row.Detail).Split('\n');
                    // Starting at index 2 skips the detail text's first two lines; copying stops
                    // at the first line that repeats the swing note or begins with "Recorded", so
                    // only the lines between are printed, indented four spaces.
                    for (int i = 2; i < lines.Length; i++)
                    {
                        if ((row.SwingNote.Length > 0 && lines[i] == row.SwingNote) || lines[i].StartsWith("Recorded", StringComparison.Ordinal))
                        {
                            break;
                        }

                        sb.Append("    ").Append(lines[i]).Append('\n');
                    }
                }
            }

            // Appended once after all enemies, so timing and the creature list appear a single
            // time at the end however many enemies are listed.
            Timing(player, sb);
            Creatures(sb);
            // File.WriteAllText does not create missing folders, so the folder is made first; an
            // existing one is left alone.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, sb.ToString());
        }
        catch (Exception e)
        {
            // Warned about once only.
            if (!_complained)
            {
                _complained = true;
                // The whole exception, stack trace included, goes to the mod's log.
                TomeOfArmsMod.Log.LogWarning($"Tome of Arms could not write its report: {e}");
            }
        }
    }

    /// <summary>One line per creature: what it is, where, who it fights, and what its own attacks do.</summary>
    private static void Creatures(StringBuilder sb)
    {
        sb.Append("\n== Creatures: name [prefab], home biome; faction; spawn lists with no condition; spawn lists behind a boss kill or event\n");
        sb.Append("   then each attack read from its prefab, at no stars, chop and pickaxe left out\n");
        // Runs over every creature with no enemy filter, so this part is the same whatever enemies
        // were asked for.
        foreach (Foe foe in Bestiary.All())
        {
            // Bosses show "boss" in place of a home biome; the last two lists are the
            // unconditional and the gated spawn biomes, in the order the heading names them.
            sb.Append("  ").Append(foe.Name).Append(" [").Append(foe.Prefab).Append("], ").Append(foe.Boss ? "boss" : Bestiary.BiomeList(foe.Home)).Append("; ").Append(foe.Faction).Append("; ").Append(Bestiary.BiomeList(foe.Ungated)).Append("; ").Append(Bestiary.BiomeList(foe.Gated)).Append('\n');

            // Each attack's name and damage.
            foreach (FoeAttack a in foe.Attacks)
            {
                // One indented line per attack, so each creature's attacks sit beneath its own
                // line.
                sb.Append("      ").Append(a.Name).Append(": ").Append(Bestiary.DamageText(a.Damage)).Append('\n');
            }
        }
    }

    /// <summary>
    ///     Every swing over the weapons that can be made and the weapons carried, grouped by timing key under each level
    ///     of coverage, with each group's swing count and weapon names. Attacks that deal no damage are left out.
    /// </summary>
    private static void Timing(Player player, StringBuilder sb)
    {
        // The three dictionaries share the timing key: groups holds weapon names, coverage the
        // label that buckets the key, and chains the swing count taken from the first attack filed
        // under that key.
        var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var coverage = new Dictionary<string, string>(StringComparer.Ordinal);
        var chains = new Dictionary<string, int>(StringComparer.Ordinal);

        // Craftable weapons come first and carried ones after, so a weapon found both ways is seen
        // twice but its name is added only once per key.
        var candidates = new List<ItemDrop.ItemData>();
        foreach (ItemDrop drop in WeaponCatalog.AllCraftable())
        {
            if (drop != null && drop.m_itemData?.m_shared != null)
            {
                candidates.Add(drop.m_itemData);
            }
        }

        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (item?.m_shared != null && item.IsWeapon())
            {
                candidates.Add(item);
            }
        }

        foreach (ItemDrop.ItemData item in candidates)
        {
            Attack attack = item.m_shared.m_attack;
            // An item is skipped when its primary attack deals no damage, or when it has no damage
            // of its own and no ammo type; a skipped primary drops the secondary too.
            if (attack == null || !Arsenal.DealsDamage(attack) || (!item.GetDamage().HaveDamage() && string.IsNullOrEmpty(item.m_shared.m_ammoType)))
            {
                continue;
            }

            Attack secondary = item.HaveSecondaryAttack() ? item.m_shared.m_secondaryAttack : null;
            // Pass 0 is the primary attack and pass 1 the secondary; each damaging attack is filed
            // under its own key.
            for (int which = 0; which < 2; which++)
            {
                Attack use = which == 0 ? attack : secondary;
                if (use == null || !Arsenal.DealsDamage(use))
                {
                    continue;
                }

                string key = SwingTimes.KeyFor(item, use);
                if (!groups.TryGetValue(key, out List<string> names))
                {
                    names = new List<string>();
                    groups[key] = names;
                    coverage[key] = SwingTimes.Coverage(item, use);
                    // At least 1, so an attack whose chain level is 0 still reads as one swing.
                    chains[key] = Mathf.Max(1, use.m_attackChainLevels);
                }

                // Secondary entries carry a suffix, so one weapon can appear in two groups, or
                // twice in one group, once per attack.
                string name = Bestiary.Localize(item.m_shared.m_name, item.m_shared.m_name) + (which == 1 ? " (secondary)" : "");
                if (!names.Contains(name))
                {
                    names.Add(name);
                }
            }
        }

        var order = new List<string>(groups.Keys);
        order.Sort(StringComparer.Ordinal);
        sb.Append("\n== Swing timing, over every weapon that can be made\n");
        // Groups print by coverage level in this fixed order, then by ordinal key within each
        // level; a key whose coverage is none of these four strings is not printed.
        foreach (string level in new[] { "untimed", "partly timed", "timed in air only", "timed" })
        {
            foreach (string key in order)
            {
                if (coverage[key] != level)
                {
                    continue;
                }

                groups[key].Sort(StringComparer.OrdinalIgnoreCase);
                sb.Append("  ").Append(level.ToUpperInvariant()).Append("  ").Append(key).Append("  (").Append(chains[key]).Append(chains[key] == 1 ? " swing" : " swings").Append("): ").Append(string.Join(", ", groups[key].ToArray())).Append('\n');
            }
        }
    }

    /// <summary>Damage modifiers, one per damage type in a fixed order.</summary>
    private static string Table(HitData.DamageModifiers mods)
    {
        var parts = new StringBuilder();
        foreach ((HitData.DamageType bit, string name) in Types)
        {
            if (parts.Length > 0)
            {
                parts.Append(", ");
            }

            // Each pair prints as the label and the modifier's text, joined with commas and no
            // trailing separator.
            parts.Append(name).Append(' ').Append(mods.GetModifier(bit));
        }

        return parts.ToString();
    }

    /// <summary>
    ///     What a creature is made of: the creature table first, its weak spots, and then the Character and WearNTear
    ///     pieces and destructible components found on its prefab.
    /// </summary>
    private static void Anatomy(Foe foe, StringBuilder sb)
    {
        sb.Append("  prefab ").Append(foe.Prefab).Append('\n');
        // The table the figures above are worked from comes first; what the prefab itself carries
        // follows.
        sb.Append("  creature table (what the tome uses): ").Append(Table(foe.Mods)).Append('\n');
        foreach (WeakSpotInfo spot in foe.WeakSpots)
        {
            sb.Append("  weak spot ").Append(spot.Name).Append(": ").Append(Table(spot.Mods)).Append('\n');
        }

        // Without a scene, or with no prefab by that name, only the tables and weak spots are
        // printed.
        var scene = ZNetScene.instance;
        var prefab = scene != null ? scene.GetPrefab(foe.Prefab) : null;
        if (prefab == null)
        {
            return;
        }

        // Passing true includes inactive children, so components on disabled objects are listed
        // too.
        foreach (Character ch in prefab.GetComponentsInChildren<Character>(true))
        {
            sb.Append("  Character on '").Append(Where(ch.transform, prefab.transform)).Append("', health ").Append(ch.m_health.ToString("0.#", CultureInfo.InvariantCulture)).Append(", stagger factor ").Append(ch.m_staggerDamageFactor.ToString("0.##", CultureInfo.InvariantCulture)).Append('\n');
        }

        foreach (WearNTear wnt in prefab.GetComponentsInChildren<WearNTear>(true))
        {
            sb.Append("  building piece (WearNTear) on '").Append(Where(wnt.transform, prefab.transform)).Append("', health ").Append(wnt.m_health.ToString("0.#", CultureInfo.InvariantCulture)).Append(": ").Append(Table(wnt.m_damages)).Append('\n');
        }

        var pieces = new List<string>();
        // Only the root's own components are listed, not those on children, in the order
        // GetComponents returns them.
        foreach (IDestructible d in prefab.GetComponents<IDestructible>())
        {
            pieces.Add(d.GetType().Name);
        }

        if (pieces.Count > 0)
        {
            sb.Append("  on the root, in the order a blow finds them: ").Append(string.Join(", ", pieces.ToArray())).Append('\n');
        }
    }

    /// <summary>
    /// Builds the path from the prefab root down to a child, e.g. root, Body, Head yields
    /// "Body/Head"; the root itself reads "(root)", and the walk also stops at a null parent, so a
    /// transform outside root gives its full path from the top.
    /// </summary>
    private static string Where(Transform at, Transform root)
    {
        if (at == root)
        {
            return "(root)";
        }

        var parts = new List<string>();
        for (Transform t = at; t != null && t != root; t = t.parent)
        {
            parts.Add(t.name);
        }

        parts.Reverse();
        return string.Join("/", parts.ToArray());
    }

    /// <summary>The colour tags on the descriptions, taken off, leaving the same words the Detail page prints.</summary>
    private static string StripTags(string text)
    {
        // Null and empty both give an empty string.
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        var sb = new StringBuilder(text.Length);
        bool inTag = false;
        // Everything from a '<' through the next '>' is dropped, e.g. "<color=red>12</color> hp"
        // becomes "12 hp"; a '>' outside a tag is kept, and an unclosed '<' drops the rest of the
        // text.
        foreach (char ch in text)
        {
            if (ch == '<')
            {
                inTag = true;
            }
            else if (ch == '>' && inTag)
            {
                inTag = false;
            }
            else if (!inTag)
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }
}
