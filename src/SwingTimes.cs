/*
 * Times the local player's swings and keeps, for each attack animation and each level of its
 * chain, the shortest time seen through the air, the shortest time seen when connecting, a sample
 * count, and the most blows the swing has landed. A swing is timed in two ways. The first is the
 * gap until the next chained Start, recorded in OnAttackStarted. The second is Tick watching until
 * the next link can begin or the attack ends. Both pass their result to Keep. Strikes and freezes
 * are counted between two starts. Load runs lazily before the first read or write, merging the
 * built-in lines and then the file, and SaveIfDue writes the whole table back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace TomeOfArms
{
    // The weapon itself is timed: every swing by the player's own hand, from "Start", and kept.
    // The times seen are kept beside the rest of the mod's configuration. The file is plain text, one
    // animation per line with one entry per swing of its chain; delete it to time everything again.
    internal static class SwingTimes
    {
        // A gap shorter than this is not taken as a swing.
        private const float Shortest = 0.15f;
        // A gap longer than this is not taken as a swing either.
        private const float Longest = 8f;

        // How long each blow that lands is taken to freeze the attacker for.
        internal const float FreezePerStrike = 0.14f;

        /// <summary>
        /// These describe the previous swing, so the next Start can tell whether it follows on in
        /// the same chain.
        /// </summary>
        private static string _lastKey;
        private static int _lastLevel;
        private static int _lastChain;
        private static float _lastTime;
        /// <summary>
        /// Counts landed-blow freezes since the last Start. It is reset on every Start, and a count
        /// above zero marks the timed swing as connected.
        /// </summary>
        private static int _freezes;
        /// <summary>
        /// This is set before the file is read, so a read that fails is not tried again.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// This is set by every new measurement or strike count. It is cleared when a save is
        /// attempted, whether or not the save succeeds.
        /// </summary>
        private static bool _dirty;
        private static float _nextSave;
        /// <summary>
        /// Written by the StartAttack prefix just before Start runs, then passed on to the damage
        /// log.
        /// </summary>
        internal static bool StartingSecondary;
        /// <summary>
        /// The swing Tick is timing. Each Start replaces it, and any swing still being watched is
        /// dropped without being kept.
        /// </summary>
        private static Watch _watch;
        /// <summary>
        /// Counts blows for the current swing until CommitStrikes keeps the count.
        /// </summary>
        private static Striking _striking;

        private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "TomeOfArms", "swing-times.txt");

        // A good many weapons use exactly the same animations, so the swing's animation is the key.
        internal static string KeyFor(ItemDrop.ItemData weapon, Attack attack) => "anim:" + attack.m_attackAnimation;

        // How much of the swing's chain has actually been timed.
        internal static string Coverage(ItemDrop.ItemData weapon, Attack attack)
        {
            Load();
            // A chain level count of zero or below is treated as a single swing.
            int chain = Mathf.Max(1, attack.m_attackChainLevels);
            Timing timing;
            // An entry kept with a different chain length is not reused, so that swing reads as
            // untimed.
            if (!_times.TryGetValue(KeyFor(weapon, attack), out timing) || timing.Air.Length != chain)
                return "untimed";

            // For example, with a chain of 3, Air of {0.5, 0, 0} and Hit all zero, any is 1. That
            // is less than the chain, so the result is "partly timed".
            int any = 0, hit = 0;
            for (int level = 0; level < chain; level++) {
                if (timing.Air[level] > 0f || timing.Hit[level] > 0f)
                    any++;
                if (timing.Hit[level] > 0f)
                    hit++;
            }
            if (any == 0)
                return "untimed";
            if (any < chain)
                return "partly timed";
            if (hit != chain)
                return "timed in air only";
            return "timed";
        }

        private static Timing Ensure(string key, int chain)
        {
            Timing timing;
            // An entry whose chain length differs from the current one is replaced with empty
            // arrays, and its old times are lost.
            if (!_times.TryGetValue(key, out timing) || timing.Air.Length != chain)
            {
                timing = new Timing { Air = new float[chain], Hit = new float[chain], Samples = new int[chain], Strikes = new int[chain] };
                _times[key] = timing;
            }
            return timing;
        }

        // A bow or crossbow's draw and reload depend on skill, so they are left out of the seconds that
        // are kept, and are added back at the current skill when they are read.
        internal static float SkillSeconds(Attack attack, float skillFactor)
        {
            // At skill factor 0 the full minimum draw is used, and at 1 only a fifth of it. For
            // example, with a minimum of 2 and a factor of 0.5, Lerp(2, 0.4, 0.5) gives 1.2
            // seconds.
            if (attack.m_bowDraw)
                return Mathf.Lerp(attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f, skillFactor);
            // A reload shortens linearly with skill, down to half its length at factor 1.
            if (attack.m_requiresReload)
                return Mathf.Lerp(attack.m_reloadTime, attack.m_reloadTime * 0.5f, skillFactor);
            return 0;
        }

        internal static void OnAttackStarted(Player player, Attack attack, ItemDrop.ItemData weapon, int level,
                                             float drawPercentage, bool secondary)
        {
            Load();

            string key = KeyFor(weapon, attack);
            int chain = Mathf.Max(1, attack.m_attackChainLevels);
            // Clamping keeps the level a valid index into the arrays for this chain.
            level = Mathf.Clamp(level, 0, chain - 1);
            float now = Time.time;
            float skillFactor = Arsenal.SkillFactor(weapon.m_shared.m_skillType, player.GetSkillLevel(weapon.m_shared.m_skillType));

            // The time since the swing before is that swing's length only when this one follows it in the chain.
            bool chained = key == _lastKey && chain == _lastChain
                && (chain == 1 || level == _lastLevel + 1 || (_lastLevel == chain - 1 && level == 0));
            // A bow loosed before it is fully drawn says nothing of how long a full draw takes.
            if (attack.m_bowDraw && drawPercentage < 0.99f)
                chained = false;
            // Wrapping from the last level back to 0 counts as chained. So with a chain of 3, a
            // Start at level 0 right after level 2 times level 2.
            if (chained)
            {
                // For example, a bow Start at 10.0 followed by the next at 11.8 gives 1.8. With
                // 1.2 of skill-dependent draw, 0.6 is kept. The floor of 0.05 stops a result from
                // reaching zero, which would read as "none".
                float gap = now - _lastTime;
                if (gap >= Shortest && gap <= Longest)
                    Keep(key, chain, _lastLevel, Mathf.Max(0.05f, gap - SkillSeconds(attack, skillFactor)), _freezes > 0);
            }

            // This swing now becomes the previous one. Clearing _freezes means later freezes are
            // credited to this swing and not to the one before it.
            _lastKey = key;
            _lastLevel = level;
            _lastChain = chain;
            _lastTime = now;
            _freezes = 0;
            _watch = new Watch { Attack = attack, Key = key, Chain = chain, Level = level, Start = now };

            // End the run counting the last swing's blows, so that the ones this one lands are counted for it.
            CommitStrikes();
            _striking = new Striking { Attack = attack, Key = key, Chain = chain, Level = level, Start = now };
            // The unarmed item is read from the player's unarmed weapon, and is null when there is
            // none. Only swings with some other item are recorded with UsedWeapons.
            ItemDrop.ItemData unarmed = player.m_unarmedWeapon == null ? null : player.m_unarmedWeapon.m_itemData;
            if (weapon != unarmed)
                UsedWeapons.Note(weapon);
            // The damage log receives this swing's timed length, which is 0 if untimed. The flag
            // is true only for the last link of a chain longer than one that is not a projectile
            // attack.
            DamageLog.OnAttackStarted(weapon, LinkSeconds(weapon, attack, level, skillFactor),
                chain > 1 && level == chain - 1 && !(attack.m_attackType == Attack.AttackType.Projectile), secondary);
        }

        // A blow that lands freezes the attacker for a moment.
        internal static void OnFreeze()
        {
            _freezes++;
        }

        // Keeps the shortest time seen, separately for swings that connected and swings through the air.
        private static void Keep(string key, int chain, int level, float seconds, bool connected)
        {
            // Every measurement raises the sample count, even when it is not a new shortest.
            Timing timing = Ensure(key, chain);

            timing.Samples[level]++;
            _dirty = true;
            float[] held = connected ? timing.Hit : timing.Air;
            // A stored 0 means nothing has been seen yet, so the first measurement is always kept.
            if (held[level] > 0 && seconds >= held[level])
                return;

            held[level] = seconds;
            // The panel is refreshed only when a shortest time actually changes.
            TomePanel.RefreshSoon();
        }

        // Watches a swing until the next of its chain can be begun, or until the attack is over.
        internal static void Tick(Player player)
        {
            // A swing with no following Start still gets its blows committed, 4 seconds after it
            // began.
            if (_striking != null && Time.time - _striking.Start > 4f)
                CommitStrikes();

            Watch watch = _watch;
            if (watch == null)
                return;

            // With no player, the watch is dropped and nothing is kept.
            if (player == null)
            {
                _watch = null;
                return;
            }

            float elapsed = Time.time - watch.Start;
            // A watch that runs longer than the longest accepted gap is given up without keeping
            // anything.
            if (elapsed > Longest)
            {
                _watch = null;
                return;
            }

            // The attack ending counts only after the player has been seen attacking, so a watch
            // is not closed before its swing has even begun.
            bool attacking = player.InAttack();
            if (attacking)
                watch.Began = true;
            // The last link cannot hand on to a next one, so it ends only when the attack ends.
            bool settled = watch.Level < watch.Chain - 1
                && watch.Attack.CanStartChainAttack();
            bool ended = watch.Began && !attacking;
            if (!settled && !ended)
                return;

            _watch = null;
            // This keeps the raw elapsed time and applies only the lower bound.
            if (elapsed >= Shortest)
                Keep(watch.Key, watch.Chain, watch.Level, elapsed, _freezes > 0);
        }

        internal static void OnStrike(Attack attack)
        {
            // Blows from any attack other than the one being followed are ignored.
            if (_striking != null && _striking.Attack == attack)
                _striking.Count++;
        }

        // Keeps the most blows a swing has been seen to land.
        private static void CommitStrikes()
        {
            Striking striking = _striking;
            // _striking is cleared first, so each run of blows is committed at most once.
            _striking = null;
            if (striking == null || striking.Count <= 0)
                return;

            Timing timing = Ensure(striking.Key, striking.Chain);
            // Only a higher count than the one stored is kept, so the stored value is the most
            // blows ever seen.
            if (striking.Count <= timing.Strikes[striking.Level])
                return;

            timing.Strikes[striking.Level] = striking.Count;
            _dirty = true;
            TomePanel.RefreshSoon();
        }

        // Strikes per swing; one that has not been seen yet is assumed to strike once.
        internal static int[] StrikesPerSwing(ItemDrop.ItemData weapon, Attack attack)
        {
            Load();

            int chain = Mathf.Max(1, attack.m_attackChainLevels);
            int[] strikes = new int[chain];
            Timing timing;
            _times.TryGetValue(KeyFor(weapon, attack), out timing);
            for (int level = 0; level < chain; level++)
                strikes[level] = timing != null && timing.Strikes.Length == chain && timing.Strikes[level] > 0 ? timing.Strikes[level] : 1;
            return strikes;
        }

        // How long the whole chain takes, or null where a swing of it has never been timed. A swing only
        // timed through the air is counted with the freeze of every blow it lands, and then the cycle is
        // no longer a measured one.
        internal static Cycle CycleOf(ItemDrop.ItemData weapon, Attack attack, float skillFactor)
        {
            Load();
            int chain = Mathf.Max(1, attack.m_attackChainLevels);
            Timing timing;
            if (!_times.TryGetValue(KeyFor(weapon, attack), out timing) || timing.Air.Length != chain)
                return null;

            // Projectile attacks are assumed not to freeze the attacker, so they get no freeze
            // time added.
            bool freezes = !(attack.m_attackType == Attack.AttackType.Projectile);
            float extra = SkillSeconds(attack, skillFactor);
            // Fewest starts at the largest possible value, so the first level's sample count
            // always replaces it.
            Cycle cycle = new Cycle { Air = new float[chain], Measured = true, Fewest = int.MaxValue };
            for (int level = 0; level < chain; level++)
            {
                float air = timing.Air[level];
                float hit = timing.Hit[level];
                // A single level with neither time makes the whole cycle unknown.
                if (air <= 0f && hit <= 0f)
                    return null;
                // A level with no air time keeps 0 in Air. Only Hitting gets a value for it.
                cycle.Air[level] = air > 0f ? air + extra : 0f;
                if (hit > 0f)
                {
                    cycle.Hitting += hit + extra;
                }
                else
                {
                    int strikes = timing.Strikes[level] > 0 ? timing.Strikes[level] : 1;
                    // An estimate for a level timed only through the air. For example, air 0.72
                    // with 2 strikes and no draw gives 0.72 + 0.28 = 1.0. Such an estimate marks
                    // the cycle as not measured.
                    cycle.Hitting += air + extra + (freezes ? FreezePerStrike * strikes : 0f);
                    if (freezes)
                        cycle.Measured = false;
                }
                cycle.Fewest = Mathf.Min(cycle.Fewest, timing.Samples[level]);
            }
            return cycle;
        }

        // How long one swing of the chain takes, or 0 where it has not been timed.
        internal static float LinkSeconds(ItemDrop.ItemData weapon, Attack attack, int level, float skillFactor)
        {
            Load();
            Timing timing;
            if (!_times.TryGetValue(KeyFor(weapon, attack), out timing))
                return 0f;
            if (level < 0 || level >= timing.Air.Length)
                return 0f;
            // The connected time is preferred, and the air time is used only when there is none.
            float seconds = timing.Hit[level] > 0f ? timing.Hit[level] : timing.Air[level];
            // This comparison also rejects NaN.
            if (!(seconds > 0f))
                return 0f;
            return seconds + SkillSeconds(attack, skillFactor);
        }

        // How many swings of the chain have been timed.
        internal static int Timed(ItemDrop.ItemData weapon, Attack attack)
        {
            Load();
            Timing timing;
            if (!_times.TryGetValue(KeyFor(weapon, attack), out timing))
                return 0;
            int count = 0;
            for (int level = 0; level < timing.Air.Length; level++)
                if (timing.Air[level] > 0f || timing.Hit[level] > 0f)
                    count++;
            return count;
        }

        internal static void SaveIfDue(bool now = false)
        {
            if (!_dirty)
                return;
            // Saves happen at most every 15 seconds of real time, even while the game is paused.
            // Passing true writes at once, as long as something has changed.
            if (!now && Time.unscaledTime < _nextSave)
                return;
            // The flag is cleared before writing, and set again when the write fails, so the next
            // due or forced save tries again.
            _nextSave = Time.unscaledTime + 15f;
            _dirty = false;
            try
            {
                CultureInfo invariant = CultureInfo.InvariantCulture;
                StringBuilder text = new StringBuilder();
                text.Append("# Tome of Arms: how long each swing takes, timed from your own attacks.\n");
                text.Append("# key <tab> one entry per swing of the chain, for example 0.72x118h1f0.86:\n");
                text.Append("#   0.72  the shortest that swing has taken through the air, in seconds (0 if it has only been timed while hitting)\n");
                text.Append("#   x118  how many measurements were taken\n");
                text.Append("#   h1    how many times the swing strikes, once that has been seen\n");
                text.Append("#   f0.86 the shortest it has taken when it connected, which is longer: every blow that lands freezes you a moment\n");
                text.Append("# For a bow or crossbow the draw or reload is left out; it depends on skill and is added back when read.\n");
                text.Append("# Delete the file to time everything again.\n");
                List<string> keys = new List<string>(_times.Keys);
                // Ordinal sorting gives the same line order on every save.
                keys.Sort(StringComparer.Ordinal);
                foreach (string key in keys)
                {
                    Timing timing = _times[key];
                    text.Append(key);
                    for (int level = 0; level < timing.Air.Length; level++)
                    {
                        // For example, Air 0.72, Samples 118, Strikes 1 and Hit 0.86 are written
                        // as 0.72x118h1f0.86. The "0.###" format keeps at most three decimals and
                        // drops trailing zeros. The h and f parts are left out while their values
                        // are 0.
                        text.Append('\t').Append(timing.Air[level].ToString("0.###", invariant)).Append('x').Append(timing.Samples[level]);
                        if (timing.Strikes[level] > 0)
                            text.Append('h').Append(timing.Strikes[level]);
                        if (timing.Hit[level] > 0f)
                            text.Append('f').Append(timing.Hit[level].ToString("0.###", invariant));
                    }
                    text.Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, text.ToString());
            }
            catch (Exception error)
            {
                _dirty = true;
                TomeOfArmsMod.Log.LogWarning("Tome of Arms could not save its swing times: " + error.Message);
            }
        }

        private static void Load()
        {
            if (_loaded)
                return;
            _loaded = true;
            // The built-in lines go in first. A saved line already holds its built-in line's
            // figures, so it takes that line's place rather than being merged over it.
            foreach (string line in BuiltIn)
                Merge(line);
            try
            {
                if (!File.Exists(FilePath))
                    return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    _times.Remove(line.Split('\t')[0]);
                    Merge(line);
                }
            }
            catch (Exception error)
            {
                TomeOfArmsMod.Log.LogWarning("Tome of Arms could not read its swing times, so it will time them again: " + error.Message);
            }
        }

        // Reads one line of the file and folds it into what is known, keeping the shorter of two times.
        private static void Merge(string line)
        {
            // Blank lines and lines starting with # are skipped.
            if (string.IsNullOrEmpty(line) || line[0] == '#')
                return;
            string[] parts = line.Split('\t');
            if (parts.Length < 2)
                return;
            // Lines keyed by "item:" are ignored, so only animation keys are read.
            if (parts[0].StartsWith("item:", StringComparison.Ordinal))
                return;

            CultureInfo invariant = CultureInfo.InvariantCulture;
            // Each tab-separated entry after the key is one level of the chain.
            int chain = parts.Length - 1;
            Timing read = new Timing { Air = new float[chain], Hit = new float[chain], Samples = new int[chain], Strikes = new int[chain] };
            for (int index = 1; index < parts.Length; index++)
            {
                string entry = parts[index];
                int level = index - 1;
                // Suffixes are removed from the right, in the order f, then h, then x. For
                // example, "0.28x20h1f0.42" gives Hit 0.42, then Strikes 1, then Samples 20, and
                // leaves "0.28" as the air time. A failed TryParse leaves 0.
                int hitAt = entry.IndexOf('f');
                if (hitAt >= 0)
                {
                    float.TryParse(entry.Substring(hitAt + 1), NumberStyles.Float, invariant, out read.Hit[level]);
                    entry = entry.Substring(0, hitAt);
                }
                int strikesAt = entry.IndexOf('h');
                if (strikesAt >= 0)
                {
                    int.TryParse(entry.Substring(strikesAt + 1), NumberStyles.Integer, invariant, out read.Strikes[level]);
                    entry = entry.Substring(0, strikesAt);
                }
                // An entry without an x suffix counts as one sample.
                int samples = 1;
                int samplesAt = entry.IndexOf('x');
                if (samplesAt >= 0)
                {
                    int.TryParse(entry.Substring(samplesAt + 1), NumberStyles.Integer, invariant, out samples);
                    entry = entry.Substring(0, samplesAt);
                }
                // One bad entry drops the whole line, because the method returns before anything
                // is stored.
                bool valid = float.TryParse(entry, NumberStyles.Float, invariant, out read.Air[level])
                    && read.Air[level] >= 0f && read.Air[level] <= Longest
                    && read.Hit[level] >= 0f && read.Hit[level] <= Longest;
                if (!valid)
                    return;
                // A level with no times has 0 samples, whatever the file says. Any timed level has
                // at least one.
                read.Samples[level] = read.Air[level] > 0f || read.Hit[level] > 0f ? Mathf.Max(1, samples) : 0;
            }

            Timing known;
            // A key that is new, or that has a different chain length, takes the read entry as it
            // is.
            if (!_times.TryGetValue(parts[0], out known) || known.Air.Length != chain)
            {
                _times[parts[0]] = read;
                return;
            }
            for (int level = 0; level < chain; level++)
            {
                known.Air[level] = Shorter(known.Air[level], read.Air[level]);
                known.Hit[level] = Shorter(known.Hit[level], read.Hit[level]);
                known.Strikes[level] = Mathf.Max(known.Strikes[level], read.Strikes[level]);
                known.Samples[level] += read.Samples[level];
            }
        }

        private static float Shorter(float first, float second)
        {
            // A time of 0 or below means "not seen", so the other value wins. Two unknown times
            // stay unknown.
            if (first <= 0f)
                return second;
            if (second <= 0f)
                return first;
            return Mathf.Min(first, second);
        }

        /// <summary>
        /// Keys are compared ordinally, the same ordering used to sort them when the file is saved.
        /// </summary>
        private static readonly Dictionary<string, Timing> _times = new Dictionary<string, Timing>(StringComparer.Ordinal);

        // What is known before anything has been timed.
        private static readonly string[] BuiltIn =
        {
            "anim:atgeir_attack\t0x14h1f0.84\t0x14h1f0.86\t0x12h1f1.28",
            "anim:atgeir_secondary\t0x5h1f1.54",
            "anim:battleaxe_attack\t0x20h1f1.58\t0x20h1f0.92\t0x20h1f0.72",
            "anim:battleaxe_secondary\t0x20h1f0.84",
            "anim:bow_fire\t0.6x20h1",
            "anim:crossbow_fire\t0.3x20h1",
            "anim:dual_knives\t0.36x20h1\t0.36x20h1\t0.58x20h1",
            "anim:dualaxes\t0.28x20h1f0.42\t0.56x20h1f0.7\t0.74x20h2f0.88\t1.16x20h2f1.3",
            "anim:greatsword\t0x14h1f0.96\t0x14h1f0.82\t0x12h1f1.66",
            "anim:greatsword_secondary\t2.04x20h1f2.16",
            "anim:knife_stab\t0.3x20h1f0.44\t0.44x20h1f0.58\t0.58x20h1f0.72",
            "anim:spear_poke\t0x20h1f0.68",
            "anim:spear_throw\t1.06x6h1",
            "anim:swing_axe\t0.82x20h1\t0.66x20h1\t0.82x20h1",
            "anim:swing_longsword\t0.72x20h1f0.84\t0.56x20h1f0.7\t0.76x20h1f0.9",
            "anim:swing_pickaxe\t0x20h1f1.4",
            "anim:swing_sledge\t1.72x20h1",
            "anim:unarmed_attack\t0.62x20h1f0.76\t0x20h1f0.72",
        };

        /// <summary>
        /// Four parallel arrays, indexed by chain level, always created together with the same
        /// length. A 0 in Air or Hit means that case has not been timed.
        /// </summary>
        private sealed class Timing
        {
            internal float[] Air;
            internal float[] Hit;
            internal int[] Samples;
            internal int[] Strikes;
        }

        /// <summary>
        /// A swing that Tick is timing. Began becomes true once the player has been seen attacking.
        /// </summary>
        private sealed class Watch
        {
            internal Attack Attack;
            internal string Key;
            internal int Chain;
            internal int Level;
            internal float Start;
            internal bool Began;
        }

        /// <summary>
        /// The swing whose landed blows are being counted. Start lets Tick commit the count after 4
        /// seconds.
        /// </summary>
        private sealed class Striking
        {
            internal Attack Attack;
            internal string Key;
            internal int Chain;
            internal int Level;
            internal int Count;
            internal float Start;
        }

        /// <summary>
        /// Hitting is the whole chain's time when connecting, and Air is each level's time through
        /// the air. Measured is false once a freeze estimate was used. Fewest is the smallest
        /// sample count of any level.
        /// </summary>
        internal sealed class Cycle
        {
            internal float Hitting;
            internal float[] Air;
            internal bool Measured;
            internal int Fewest;
        }
    }
}
