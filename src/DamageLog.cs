/*
 * Turns the local player's attacks into per-weapon, per-enemy tallies held in memory and written
 * to a tab-separated text file. OnAttackStarted opens a swing. For each hit resolved here,
 * BeginHit notes the attacker, the target's state and the skill roll. Landed then credits the
 * damage through Credit, and EndHit remembers a lingering hit so its later burning or poison ticks
 * can be credited too. CloseSwing runs when a new swing starts, or from Tick after the lull, and
 * charges the swing's length and damage (or a miss) to the tallies. Load reads the file once on
 * first use, SaveIfDue rewrites it at most every fifteen seconds unless forced, and Forget wipes
 * both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace TomeOfArms
{
    /// <summary>
    /// What each of your weapons has actually done, measured rather than read off its base damage.
    ///
    /// A hit is counted only where this instance dealt it, at the instant the game resolves it to
    /// damage, and it is credited to the weapon that was swung for its skill. Each weapon is kept
    /// per enemy, with the hits it landed, the damage behind them, and the seconds the swings that
    /// landed them took.
    ///
    /// A swing is only a swing if something got hit. A swing that hit nothing shortly after the
    /// same weapon hit an enemy is counted as a miss against that enemy; any other swing that hit
    /// nothing is thrown away.
    ///
    /// "Damage per second" is not recorded by name. It is recorded as the two things it is made of:
    /// the damage behind some hits, and the seconds those hits were paced over.
    /// </summary>
    internal static class DamageLog
    {
        // The first line of the file; a file without it is from an earlier format.
        private const string FormatMark = "# format 2";

        // A secondary attack is recorded under its own name: the weapon's key with this after it.
        private const string SecondaryMark = "|2nd";

        /// <summary>
        /// Seconds a swing may stay open. Tick closes a swing older than this, and CloseSwing swaps
        /// the measured length for the fallback once it is exceeded: a swing opened at 10.0 and
        /// closed by Tick at 13.1 measures 3.1, so its animation time is used instead.
        /// </summary>
        private const float Lull = 3f;

        /// <summary>
        /// Set by the first Load, or by Forget, so the file is read at most once per session.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Set by every Get and cleared when a save begins; SaveIfDue writes nothing while it is
        /// false.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Unscaled time before which an unforced save is skipped.
        /// </summary>
        private static float _nextSave;

        // One swing in flight, always about to close unless another comes.
        private sealed class Swing
        {
            internal string Weapon;     // the key the swing is recorded under
            internal string Held;       // the weapon's own key, for matching what the enemy answered
            /// <summary>
            /// Time.time when the swing opened; CloseSwing measures the swing's length from it.
            /// </summary>
            internal float Start;
            /// <summary>
            /// The animation length passed in at the start, used only when the measured length
            /// exceeds Lull.
            /// </summary>
            internal float Fallback;
            internal bool Finisher;
            /// <summary>
            /// Damage this swing has dealt so far, per enemy key. CloseSwing moves it into
            /// PacedDamage together with the swing's seconds.
            /// </summary>
            internal readonly Dictionary<string, float> Damage = new Dictionary<string, float>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Keyed "weapon key, tab, enemy key". The weapon part carries the quality and, for a
        /// secondary attack, SecondaryMark, so every quality and attack type of a weapon keeps its
        /// own line.
        /// </summary>
        private static readonly Dictionary<string, Tally> _tallies = new Dictionary<string, Tally>(StringComparer.Ordinal);

        // The ten kinds a reading is broken into, in the order it is stored in and the order the
        // study table shows them.
        internal const int TypeCount = 10;
        /// <summary>
        /// Index i names the kind that TypeAt returns for i and that PlainByType[i] and
        /// PlainTypeHits[i] hold.
        /// </summary>
        internal static readonly string[] TypeNames =
        {
            "Blunt", "Slash", "Pierce", "Chop", "Pickaxe", "Fire", "Frost", "Lightning", "Poison", "Spirit",
        };

        /// <summary>
        /// Null when no swing is open. Credit adds to it only while its key matches the weapon
        /// being credited.
        /// </summary>
        private static Swing _swing;

        // What the last hit struck, with which weapon, and when. A swing that hit nothing is matched
        // to it by weapon, not by time alone.
        private static string _lastEnemy;
        private static string _lastEnemyWeapon;
        /// <summary>
        /// Starts far in the past so the six-second miss window in CloseSwing cannot match before
        /// any hit has landed.
        /// </summary>
        private static float _lastEnemyTime = -1000f;

        // The last swing to start. Held twice in a fixed time shouldn't be two swings.
        private static float _lastStart = -1000f;

        // Which weapon belongs to a skill, kept current. A hit is credited to the weapon last swung
        // for the skill it uses.
        private static readonly Dictionary<Skills.SkillType, string> _weaponBySkill = new Dictionary<Skills.SkillType, string>();

        // A hit that lingers (burning, poisoned, spirit) is dealt in ticks after the swing has
        // closed, so those ticks are recorded against the weapon that dealt them, read back out at
        // the roll of the hit that started them.
        private sealed class Dot
        {
            /// <summary>
            /// The key the lingering hit was credited under, as WeaponFor returned it.
            /// </summary>
            internal string Weapon;
            /// <summary>
            /// Time.time of the hit that started the lingering damage; Landed ignores ticks more
            /// than 60 seconds after it.
            /// </summary>
            internal float Time;
            internal float Roll = 1f;
        }
        /// <summary>
        /// Keyed by the target's Unity instance ID, one entry per creature. A newer lingering hit
        /// on the same creature replaces the older one's weapon, time and roll.
        /// </summary>
        private static readonly Dictionary<int, Dot> _dots = new Dictionary<int, Dot>();

        private static string FilePath
        {
            // Lives in a TomeOfArms folder under the BepInEx config path; SaveIfDue creates the
            // folder if it is missing.
            get { return Path.Combine(Paths.ConfigPath, "TomeOfArms", "damage-log.txt"); }
        }

        // ====================================================================
        // Recording
        // ====================================================================

        internal static string WeaponKey(ItemDrop.ItemData item)
        {
            // Quality keyed in, so each quality accumulates its own record rather than being three
            // measurements of an unlike item.
            return item.m_shared.m_name + "|" + item.m_quality.ToString();
        }

        // The weapon a key belongs to: the secondary key is the same name with a mark after it.
        private static string WeaponOf(string key)
        {
            // Strips the secondary mark, so "Axe|2|2nd" and "Axe|2" both give "Axe|2".
            return key.EndsWith(SecondaryMark, StringComparison.Ordinal)
                ? key.Substring(0, key.Length - SecondaryMark.Length)
                : key;
        }

        internal static string SecondaryKey(ItemDrop.ItemData item)
        {
            // The primary key with SecondaryMark appended, e.g. "Axe|2" becomes "Axe|2|2nd".
            return WeaponKey(item) + SecondaryMark;
        }

        // A damage reading broken into its ten kinds, in the one order everything shares: the
        // measurement, its index, the file, and the study table.
        internal static float TypeAt(HitData.DamageTypes d, int index)
        {
            // Any index outside 0 to 9 reads as zero.
            switch (index)
            {
                case 0: return d.m_blunt;
                case 1: return d.m_slash;
                case 2: return d.m_pierce;
                case 3: return d.m_chop;
                case 4: return d.m_pickaxe;
                case 5: return d.m_fire;
                case 6: return d.m_frost;
                case 7: return d.m_lightning;
                case 8: return d.m_poison;
                case 9: return d.m_spirit;
                default: return 0f;
            }
        }

        /// <summary>
        /// A null or blank name gives an empty key, and Credit and SentUnseen record nothing for an
        /// empty key.
        /// </summary>
        private static string EnemyKey(Character creature)
        {
            // m_name on the prefab, so every instance of a creature is the same enemy: three draugr
            // are one thing to be known against, not three.
            return (creature.m_name ?? "").Trim();
        }

        // Finds a tally. An empty enemy means the weapon summed over every enemy it has been
        // measured against.
        internal static Tally Find(string weaponKey, string enemyKey)
        {
            // Find and Get call Load themselves, so a lookup made before any hit still sees the
            // saved record.
            Load();
            if (!string.IsNullOrEmpty(enemyKey))
            {
                Tally t;
                // Returns the stored tally itself, so a caller that changes it changes the record.
                return _tallies.TryGetValue(weaponKey + "\t" + enemyKey, out t) ? t : null;
            }

            Tally sum = null;
            // The trailing tab keeps "Axe|2" from matching "Axe|20" or the secondary "Axe|2|2nd",
            // so the sum covers only the primary attack at that quality.
            string prefix = weaponKey + "\t";
            foreach (KeyValuePair<string, Tally> kv in _tallies)
            {
                if (kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // The sum is a new Tally built up with Add and never stored, and Find returns
                    // null when the weapon has no lines at all.
                    if (sum == null) sum = new Tally();
                    sum.Add(kv.Value);
                }
            }
            return sum;
        }

        /// <summary>
        /// Creates the tally on first use. Every caller is about to change it, so the log is always
        /// marked dirty here.
        /// </summary>
        private static Tally Get(string weaponKey, string enemyKey)
        {
            Load();
            string key = weaponKey + "\t" + enemyKey;
            Tally t;
            if (!_tallies.TryGetValue(key, out t))
            {
                t = new Tally();
                _tallies[key] = t;
            }
            _dirty = true;
            return t;
        }

        internal static void Forget()
        {
            _tallies.Clear();
            _swing = null;
            _dots.Clear();
            // Marked loaded so a later Load does not reread an old file that failed to delete.
            _loaded = true;
            // Nothing is written until a new hit makes the empty table dirty again.
            _dirty = false;

            try
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
            catch (Exception e)
            {
                TomeOfArmsMod.Log.LogWarning("Tome of Arms could not delete its damage log: " + e.Message);
            }
            TomePanel.RefreshSoon();
        }

        internal static void OnAttackStarted(ItemDrop.ItemData weapon, float timedSeconds, bool finisher, bool secondary)
        {
            // Swing timing runs on Time.time, while save pacing uses unscaled time.
            float now = Time.time;
            string key = WeaponKey(weapon);

            // A secondary attack is logged under its own key, but Held keeps the primary key so
            // CloseSwing can match a miss against a hit by either attack of the same weapon.
            string logged = secondary ? SecondaryKey(weapon) : key;

            // Every frame the button is held reaches here. A swing already in flight with the same
            // weapon is simply still going.
            bool continuing = _swing != null
                && _swing.Weapon == logged
                && (now - _lastStart) < 0.1f;
            // Refreshed on every call, so a held button keeps one swing open as long as calls
            // arrive less than 0.1 s apart. Calls at 5.00 and 5.05 with the same key continue one
            // swing; a call at 5.30 closes it and opens another.
            _lastStart = now;
            if (continuing) return;

            // The previous swing is charged before the new one replaces it, with its length
            // measured up to this instant.
            CloseSwing(now);
            // Later hits using this skill are credited to this key, including the secondary key,
            // until a swing with another weapon of the same skill replaces it.
            _weaponBySkill[weapon.m_shared.m_skillType] = logged;
            _swing = new Swing
            {
                Weapon = logged,
                Held = key,
                Start = now,
                Fallback = timedSeconds,
                Finisher = finisher,
            };
        }

        internal static void Tick()
        {
            // Closes a swing left open past the lull, so a last swing is charged even when no
            // further swing follows.
            if (_swing != null && Time.time - _swing.Start > Lull)
                CloseSwing(Time.time);
        }

        private static void CloseSwing(float now)
        {
            Swing sw = _swing;
            // Cleared first, so a hit credited after this point counts as unwatched and goes
            // straight to PacedDamage.
            _swing = null;
            if (sw == null) return;

            // The measured length wins. The animation time is only the fallback, for a swing left
            // open longer than the lull.
            float measured = now - sw.Start;
            // Example: a swing closed 0.8 s after it started records 0.8; one closed by Tick at
            // 3.2 s records its Fallback.
            float swingSeconds = measured <= Lull ? measured : sw.Fallback;

            if (sw.Damage.Count == 0)
            {
                // A miss counts only if the same weapon hit an enemy shortly before, and it is
                // charged against that enemy.
                string heldNow = sw.Held ?? sw.Weapon;
                // _lastEnemyWeapon has the secondary mark stripped, so it compares to the held
                // primary key. Example: last hit at 20.0; a swing starting at 24.5 that hits
                // nothing is a miss against that enemy, while one starting at 26.5 is discarded.
                if (_lastEnemyWeapon == heldNow
                    && (sw.Start - _lastEnemyTime) <= 6f)
                {
                    Tally t = Get(sw.Weapon, _lastEnemy);
                    t.Misses++;
                    if (swingSeconds > 0f)
                    {
                        // A miss's seconds also count toward PacedSeconds with no damage, so
                        // missed swings pull the measured damage per second down.
                        t.PacedSeconds += swingSeconds;
                        t.MissSeconds += swingSeconds;
                    }
                }
                // A swing that hit nothing outside the window leaves no trace.
                return;
            }

            // Each enemy the swing hit is charged the swing, with its length and the damage the
            // swing dealt to it.
            foreach (KeyValuePair<string, float> hit in sw.Damage)
            {
                // Every enemy the swing reached is charged the full swing length. A 1.2 s swing
                // that hit two enemies adds 1.2 s to both tallies, each with only its own damage.
                Tally t = Get(sw.Weapon, hit.Key);

                t.Swings++;

                if (swingSeconds > 0f)
                {
                    t.PacedSeconds += swingSeconds;
                    // With zero measured seconds the swing's damage never reaches PacedDamage,
                    // though Damage already holds it from Credit.
                    t.PacedDamage += hit.Value;
                }
            }
        }

        // The average multiplier a skill's level puts on a hit: the middle of the skill roll at
        // that level, or 1 when there is none.
        internal static float RollAt(Skills.SkillType skill, float level)
        {
            float lo, hi;
            Arsenal.SkillRoll(Arsenal.SkillFactor(skill, level), out lo, out hi);
            // The midpoint of the range; a range of 0.8 to 1.0 gives 0.9.
            float roll = (lo + hi) * 0.5f;
            // A midpoint at or below 0.01 becomes 1, so Landed never divides by a value near zero.
            return roll > 0.01f ? roll : 1f;
        }

        private static string WeaponFor(Skills.SkillType skill)
        {
            string key;
            // A skill that has never been swung falls back to the currently held weapon's primary
            // key.
            if (_weaponBySkill.TryGetValue(skill, out key)) return key;

            Player me = Player.m_localPlayer;
            ItemDrop.ItemData w = me != null ? me.GetCurrentWeapon() : null;
            // An empty key means no weapon; Landed and SentUnseen then record nothing.
            return w != null ? WeaponKey(w) : "";
        }

        // ====================================================================
        // Where a hit is dealt and what it did
        // ====================================================================

        // True if the local player dealt the hit.
        internal static bool IsMine(HitData hit)
        {
            Player me = Player.m_localPlayer;
            // A hit is the player's only when its attacker ID equals the local player's network
            // object ID.
            return me != null && hit != null && hit.HaveAttacker() && hit.m_attacker == me.GetZDOID();
        }

        // Notes which weapon the next landing hit is to be credited against, and the state of the
        // target as the hit arrives.
        internal static void BeginHit(Character creature, HitData hit, float backstabTime)
        {
            // Set even for another attacker's hit, so Landed recognises the hit under way and
            // returns early instead of treating it as a lingering tick.
            _hitTarget = creature;
            _hitMine = IsMine(hit);
            if (!_hitMine) return;

            _hitWeapon = WeaponFor(hit.m_skill);
            // Staggering is read before the hit resolves, since the hit itself may change it.
            _hitStaggered = creature.IsStaggering();
            // Kept so Landed can tell a backstab by whether the target's backstab time changed
            // while the hit resolved.
            _hitBackstabTime = backstabTime;
            _hitRoll = RollAt(hit.m_skill, hit.m_skillLevel);
            // Fire, poison or spirit in the hit marks it as one whose later ticks should be
            // credited back to this weapon.
            _hitLingers = hit.m_damage.m_fire > 0f || hit.m_damage.m_poison > 0f || hit.m_damage.m_spirit > 0f;
        }

        internal static void EndHit()
        {
            if (_hitMine && _hitLingers && _hitTarget != null && !string.IsNullOrEmpty(_hitWeapon))
            {
                // Keyed by instance; without this the table only ever grows.
                if (_dots.Count > 256) _dots.Clear();
                int id = _hitTarget.GetInstanceID();
                _dots[id] = new Dot { Weapon = _hitWeapon, Time = Time.time, Roll = _hitRoll };
            }
            // The weapon, roll and backstab time are left as they are; the next BeginHit
            // overwrites them, and they are read only while _hitMine is true.
            _hitTarget = null;
            _hitMine = false;
            _hitLingers = false;
            _hitStaggered = false;
        }

        // Left by BeginHit for Landed to read back, and cleared by EndHit. ApplyDamage runs inside
        // RPC_Damage, so one of each is exactly enough.
        private static Character _hitTarget;
        private static bool _hitMine;
        private static bool _hitLingers;
        private static bool _hitStaggered;
        private static float _hitBackstabTime;
        /// <summary>
        /// Starts at 1 so a division by it before any hit of the player's cannot divide by zero.
        /// </summary>
        private static float _hitRoll = 1f;
        private static string _hitWeapon;

        // The hit actually landed and took health. A direct hit is credited with the skill roll
        // taken out; a lingering tick is credited at the roll of the hit that started it.
        internal static void Landed(Character creature, HitData hit, float healthLost, float backstabTime)
        {
            if (creature != null && _hitTarget == creature)
            {
                if (!_hitMine || string.IsNullOrEmpty(_hitWeapon)) return;

                // The hit's own total damage is preferred to the health removed, so a killing blow
                // of 40 on a target with 10 health left is credited 40. The health removed is used
                // only without a hit, or when its total is zero or less.
                float lost = hit != null ? hit.m_damage.GetTotalDamage() : healthLost;
                if (lost <= 0f) lost = healthLost;

                // Divided by the roll: 45 damage struck at a roll of 0.9 is recorded as 50.
                Credit(_hitWeapon, creature, lost / _hitRoll, true, backstabTime != _hitBackstabTime,
                    hit != null ? hit.m_damage : null, _hitRoll);
                return;
            }

            // Past here the hit is not the one BeginHit noted, and only burning or poison ticks
            // are credited.
            if (creature == null || hit == null) return;
            if (hit.m_hitType != HitData.HitType.Burning && hit.m_hitType != HitData.HitType.Poisoned) return;

            Dot dot;
            int id = creature.GetInstanceID();
            // A tick needs a lingering hit on this same creature within the last 60 seconds.
            if (!_dots.TryGetValue(id, out dot) || (Time.time - dot.Time) > 60f) return;

            // A tick is not direct: it adds to Damage and the paced damage but counts no hit and
            // updates no lowest or highest.
            Credit(dot.Weapon, creature, healthLost / dot.Roll, false, false);
        }

        private static void Credit(string weapon, Character creature, float amount, bool direct, bool backstab, HitData.DamageTypes? types = null, float roll = 1f)
        {
            string enemyKey = EnemyKey(creature);
            if (enemyKey.Length == 0) return;

            Tally t = Get(weapon, enemyKey);
            // A hit counts toward the open swing only when the swing is recorded under the same
            // key.
            bool watched = _swing != null && _swing.Weapon == weapon;

            t.Damage += amount;

            if (direct)
            {
                t.Hits++;
                // Min and Max include every direct hit, whatever its category.
                t.Min = Mathf.Min(t.Min, amount);
                t.Max = Mathf.Max(t.Max, amount);

                // A backstab, a hit on a staggered target, and a finisher are kept apart from the
                // plain hits.
                if (backstab)
                {
                    t.BackstabHits++;
                    t.BackstabDamage += amount;
                }
                else if (_hitStaggered)
                {
                    t.StaggeredHits++;
                    t.StaggeredDamage += amount;
                }
                else if (watched && _swing.Finisher)
                {
                    t.FinisherHits++;
                    t.FinisherDamage += amount;
                }
                else
                {
                    t.PlainHits++;
                    t.PlainDamage += amount;
                    t.PlainMin = Mathf.Min(t.PlainMin, amount);
                    t.PlainMax = Mathf.Max(t.PlainMax, amount);
                    // Only plain hits are broken down by kind.
                    if (types.HasValue)
                    {
                        for (int i = 0; i < TypeCount; i++)
                        {
                            float v = TypeAt(types.Value, i);
                            if (v <= 0f) continue;

                            // At the standard roll, so the kinds mean the same thing PlainDamage
                            // does: what this weapon does, not what this swing happened to roll.
                            t.PlainByType[i] += v / roll;
                            t.PlainTypeHits[i]++;
                        }
                    }
                }

                // Only direct hits update the last enemy, so a lingering tick never opens a miss
                // window.
                _lastEnemy = enemyKey;
                _lastEnemyWeapon = WeaponOf(weapon);
                _lastEnemyTime = Time.time;
            }

            if (watched)
            {
                float existing;
                _swing.Damage.TryGetValue(enemyKey, out existing);
                // Held in the swing until CloseSwing pairs it with the swing's length.
                _swing.Damage[enemyKey] = existing + amount;
            }
            else
            {
                // With no matching swing open, such as a tick after the swing closed, the damage
                // is added with no seconds to pace it over.
                t.PacedDamage += amount;
            }

            TomePanel.RefreshSoon();
        }

        // A hit sent by the local player at a creature whose owner is another machine, so this
        // machine does not see it resolved. It is counted as unseen.
        internal static void SentUnseen(Character creature, HitData hit)
        {
            // Records only a count: no damage is known for a hit resolved on another machine.
            string weapon = WeaponFor(hit.m_skill);
            string enemyKey = EnemyKey(creature);
            if (weapon.Length == 0 || enemyKey.Length == 0) return;

            Get(weapon, enemyKey).Unseen++;
        }

        // ====================================================================
        // File
        // ====================================================================

        internal static void SaveIfDue(bool now = false)
        {
            if (!_dirty) return;
            // Unscaled time keeps saves due while the game's time scale is zero.
            if (!now && Time.unscaledTime < _nextSave) return;
            _nextSave = Time.unscaledTime + 15f;
            // Cleared before writing, so a change made while the text is built marks the log dirty
            // again; a failed write marks it dirty too.
            _dirty = false;

            try
            {
                var sb = new StringBuilder();
                // Load rejects a file whose first line is not exactly this mark.
                sb.Append(FormatMark).Append('\n');
                sb.Append("# Tome of Arms: what your weapons have really done, recorded as you fight.\n");
                sb.Append("# Damage is stored with the skill taken out: each hit divided by the middle of the skill roll it was struck at.\n");
                sb.Append("# A weapon's secondary attack has a line of its own, with |2nd after the level.\n");
                sb.Append("# weapon|level <tab> enemy <tab> hits <tab> damage <tab> lowest <tab> highest <tab> dps damage <tab> dps seconds <tab> unseen hits\n");
                sb.Append("#   <tab> plain hits <tab> plain damage <tab> plain lowest <tab> plain highest <tab> finisher hits <tab> finisher damage\n");
                sb.Append("#   <tab> staggered hits <tab> staggered damage <tab> backstab hits <tab> backstab damage <tab> swings that hit\n");
                sb.Append("#   <tab> swings that missed <tab> seconds those misses took (already counted in dps seconds)\n");
                sb.Append("#   <tab> plain damage by type, ten figures: blunt slash pierce chop pickaxe fire frost lightning poison spirit\n");
                sb.Append("#   <tab> plain hits that carried each of those ten types\n");
                sb.Append("# Delete the file, or run tome_forget in the console, to start again.\n");

                var keys = new List<string>(_tallies.Keys);
                // Sorted ordinally so the file keeps a stable line order between saves.
                keys.Sort(StringComparer.Ordinal);
                foreach (string key in keys)
                {
                    Tally t = _tallies[key];
                    // A tally with no hits, no unseen hits and no paced seconds is left out, so it
                    // is gone after the next load.
                    if (t.Hits == 0 && t.Unseen == 0 && t.PacedSeconds <= 0f) continue;

                    // The key already holds the tab between weapon and enemy, so the weapon is
                    // column 0, the enemy column 1 and hits column 2, as Load reads them.
                    sb.Append(key).Append('\t').Append(t.Hits);
                    F(sb, t.Damage);
                    // An empty lowest is written as 0 rather than the huge starting value; Load
                    // restores that value when hits is zero.
                    F(sb, t.Hits > 0 ? t.Min : 0f);
                    F(sb, t.Max);
                    F(sb, t.PacedDamage);
                    F(sb, t.PacedSeconds);
                    sb.Append('\t').Append(t.Unseen);
                    sb.Append('\t').Append(t.PlainHits);
                    F(sb, t.PlainDamage);
                    F(sb, t.PlainHits > 0 ? t.PlainMin : 0f);
                    F(sb, t.PlainMax);
                    sb.Append('\t').Append(t.FinisherHits);
                    F(sb, t.FinisherDamage);
                    sb.Append('\t').Append(t.StaggeredHits);
                    F(sb, t.StaggeredDamage);
                    sb.Append('\t').Append(t.BackstabHits);
                    F(sb, t.BackstabDamage);
                    sb.Append('\t').Append(t.Swings).Append('\t').Append(t.Misses);
                    F(sb, t.MissSeconds);
                    // Columns 22 to 31 hold the damage by kind, and columns 32 to 41 the hit
                    // counts by kind.
                    for (int i = 0; i < TypeCount; i++) F(sb, t.PlainByType[i]);
                    for (int i = 0; i < TypeCount; i++) sb.Append('\t').Append(t.PlainTypeHits[i]);
                    sb.Append('\n');
                }

                // The folder may not exist on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch (Exception e)
            {
                _dirty = true;
                TomeOfArmsMod.Log.LogWarning("Tome of Arms could not save its damage log: " + e.Message);
            }

            // The report is derived from the log and written beside it.
            Report.Write(EnemiesRecorded(), null);
        }

        // Every weapon and enemy that has a line in the log, for the report.
        internal static List<string> WeaponsRecorded()
        {
            Load();
            var weapons = new List<string>();
            foreach (string key in _tallies.Keys)
            {
                // A key with no tab or an empty weapon part is skipped.
                int tab = key.IndexOf('\t');
                if (tab <= 0) continue;
                // Secondary lines fold into their weapon. The list follows dictionary order and is
                // not sorted.
                string w = WeaponOf(key.Substring(0, tab));
                if (!weapons.Contains(w)) weapons.Add(w);
            }
            return weapons;
        }

        internal static List<string> EnemiesRecorded()
        {
            Load();
            var enemies = new List<string>();
            foreach (string key in _tallies.Keys)
            {
                int tab = key.IndexOf('\t');
                // The enemy is everything after the first tab.
                if (tab < 0) continue;
                string e = key.Substring(tab + 1);
                if (!enemies.Contains(e)) enemies.Add(e);
            }
            enemies.Sort(StringComparer.Ordinal);
            return enemies;
        }

        private static void F(StringBuilder sb, float value)
        {
            // At most two decimals in the invariant culture, with no trailing zeros: 12.5 is
            // written "12.5" and 3 as "3".
            sb.Append('\t').Append(value.ToString("0.##", CultureInfo.InvariantCulture));
        }

        private static void Load()
        {
            if (_loaded) return;
            // Set before reading, so a file that fails to read is not retried on every lookup.
            _loaded = true;

            try
            {
                if (!File.Exists(FilePath)) return;
                string[] lines = File.ReadAllLines(FilePath);
                // An empty or older file leaves the table empty, and the next save overwrites it
                // in the current format.
                if (lines.Length == 0 || lines[0] != FormatMark)
                {
                    TomeOfArmsMod.Log.LogInfo("Tome of Arms: the damage record is from an earlier format and starts again.");
                    return;
                }

                foreach (string line in lines)
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] p = line.Split('\t');
                    // Lines with fewer than nine columns are skipped. A line with at least nine
                    // but short of all columns reads its missing ones as zero.
                    if (p.Length < 9) continue;

                    var t = new Tally
                    {
                        Hits = I(p, 2),
                        Damage = N(p, 3),
                        Min = N(p, 4),
                        Max = N(p, 5),
                        PacedDamage = N(p, 6),
                        PacedSeconds = N(p, 7),
                        Unseen = I(p, 8),
                        PlainHits = I(p, 9),
                        PlainDamage = N(p, 10),
                        PlainMin = N(p, 11),
                        PlainMax = N(p, 12),
                        FinisherHits = I(p, 13),
                        FinisherDamage = N(p, 14),
                        StaggeredHits = I(p, 15),
                        StaggeredDamage = N(p, 16),
                        BackstabHits = I(p, 17),
                        BackstabDamage = N(p, 18),
                        Swings = I(p, 19),
                        Misses = I(p, 20),
                        MissSeconds = N(p, 21),
                    };
                    for (int k = 0; k < TypeCount; k++)
                    {
                        t.PlainByType[k] = N(p, 22 + k);
                        t.PlainTypeHits[k] = I(p, 32 + k);
                    }
                    // Restores the starting lowest that the save wrote as 0, so the next hit's
                    // Mathf.Min sets a real lowest.
                    if (t.Hits == 0) t.Min = float.MaxValue;
                    if (t.PlainHits == 0) t.PlainMin = float.MaxValue;
                    // Rebuilds the same "weapon, tab, enemy" key that Get makes.
                    _tallies[p[0] + "\t" + p[1]] = t;
                }
            }
            catch (Exception e)
            {
                TomeOfArmsMod.Log.LogWarning("Tome of Arms could not read its damage log, so it starts a new one: " + e.Message);
            }
        }

        // Column i of a record, parsed. A column that is missing or unreadable reads as zero.
        private static int I(string[] p, int i)
        {
            int v;
            // Parses in the invariant culture to match how SaveIfDue writes.
            return i < p.Length && int.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        private static float N(string[] p, int i)
        {
            float v;
            // A missing or unreadable figure counts as zero, the same as a figure never recorded.
            return i < p.Length && float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }
    }
}
