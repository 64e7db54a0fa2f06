/*
 * Turns the player's weapons into display rows holding worked-out damage, combo, DPS, block, cost
 * and kill figures against an optional foe, along with text for tooltips. Collect gathers
 * candidates in a fixed order: carried, then stored, then used before, then made, known and other
 * recipes, then fists. Offer filters and deduplicates each candidate, and Build works out its
 * figures. Build sends every damage figure through Resolve, which follows the game's own hit
 * steps, then passes timings to Pace and PaceSecondary and recorded fights to Recorded and
 * RecordLines. Collect stores the weapon-type filter and the equal skill level in static fields
 * that Offer and Build read, so those values only hold for the Collect call in progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TomeOfArms;

internal static class Arsenal
{
    // The skill a weapon type filter narrows the list to; null lists every kind.
    static Skills.SkillType? _only;

    // A skill level every row is worked out at instead of the player's own;
    // negative when each row uses the player's level.
    static float _equalSkill = -1f;

    /// <summary>
    /// Stands in for the foe's modifiers when none is chosen. Chop and pickaxe are set to Ignore so
    /// tree and rock damage drops out of landed totals, while every other type keeps the field's
    /// default value.
    /// </summary>
    static readonly HitData.DamageModifiers Neutral = new HitData.DamageModifiers
    {
        m_chop = HitData.DamageModifier.Ignore,
        m_pickaxe = HitData.DamageModifier.Ignore
    };

    // Every weapon the chosen source offers, one row per kind and level
    internal static void Collect(Player player, Foe foe, List<WeaponRow> into,
                                 WeaponSource source = WeaponSource.Carried,
                                 string onlyKind = null, float equalSkill = -1f)
    {
        // The list is cleared and the statics are reset before the null checks. A missing player
        // or inventory therefore still leaves an empty list, and no filter carries over from an
        // earlier call.
        into.Clear();
        _equalSkill = equalSkill;
        _only = null;
        if (!string.IsNullOrEmpty(onlyKind))
        {
            // A kind name that matches a weapon type narrows the rows to its skill and widens the
            // source to All, so every origin is searched. A name that matches nothing leaves _only
            // null and the source as given.
            foreach (TomeOfArmsMod.WeaponType t in TomeOfArmsMod.WeaponTypes)
            {
                if (t.Name == onlyKind) { _only = t.Skill; source = WeaponSource.All; break; }
            }
        }
        if (player == null) return;
        Inventory inv = player.GetInventory();
        if (inv == null) return;

        // seen is keyed by name, level and world level, and merges identical copies into one row.
        // names holds every weapon name already listed at any level, so the fresh copies made
        // later for used, made or recipe weapons never duplicate one the player already has.
        Dictionary<string, WeaponRow> seen = new Dictionary<string, WeaponRow>(StringComparer.Ordinal);
        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

        // 1. What the character is carrying.
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
            Offer(player, foe, item, WeaponOrigin.Carried, into, seen, names);

        // 2. What is stored nearby: the player's own, or what it has fought with.
        bool salvaged = TomeOfArmsMod.IncludeSalvaged.Value;
        // wielded maps weapon names to the level last used, and is only fetched for the Used
        // source. The stored loop and the salvage step below only read it under that same
        // condition.
        Dictionary<string, int> wielded = source == WeaponSource.Used ? UsedWeapons.All() : null;
        if (source != WeaponSource.Carried)
        {
            foreach (StoredWeapon s in WeaponCatalog.Stored(player))
            {
                // For Used, a stored weapon is kept when its name has been fought with, whatever
                // its level. For the other sources, only stored items flagged Mine are kept.
                bool wanted = source == WeaponSource.Used
                    ? wielded.ContainsKey(s.Item.m_shared.m_name)
                    : s.Mine;
                if (wanted)
                    Offer(player, foe, s.Item, WeaponOrigin.Stored, into, seen, names);
            }
        }

        // 2b. Weapons fought with before that are nowhere nearby, made fresh
        //    at the level last used.
        if (source == WeaponSource.Used && salvaged)
        {
            foreach (KeyValuePair<string, int> kv in wielded)
            {
                // Skipped when a weapon of that name is already listed, carried or stored, at any
                // level.
                if (names.Contains(kv.Key)) continue;
                ItemDrop drop = WeaponCatalog.Find(kv.Key);
                if (drop == null) continue;
                ItemDrop.ItemData item = WeaponCatalog.Fresh(drop);
                // The recorded level is kept between 1 and the weapon's cap. A level 5 record for
                // a weapon capped at 4 becomes 4, and a record of 0 becomes 1.
                item.m_quality = Mathf.Clamp(kv.Value, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
                Offer(player, foe, item, WeaponOrigin.Used, into, seen, names);
            }
        }

        // 3. What has been made before, what could be made, and the rest.
        if ((source == WeaponSource.Created && salvaged) || source == WeaponSource.All)
            Imagine(player, foe, WeaponCatalog.EverMade(), WeaponOrigin.Made, into, seen, names);
        // Made is searched before Known, and Known before Other. Each step skips names already
        // listed, so a weapon shows once, with the earliest origin that has it.
        if (source == WeaponSource.All)
        {
            Imagine(player, foe, WeaponCatalog.KnownRecipes(player), WeaponOrigin.Known, into, seen, names);
            Imagine(player, foe, WeaponCatalog.AllCraftable(), WeaponOrigin.Other, into, seen, names);
        }

        // The character's own fists, counted toward Unarmed.
        if ((_only == null || _only.Value == Skills.SkillType.Unarmed)
            && TomeOfArmsMod.IncludeFists.Value
            && player.m_unarmedWeapon != null && player.m_unarmedWeapon.m_itemData != null)
        {
            // Fists bypass Offer, so they are neither deduplicated nor subject to the per-skill
            // include switch. They are added last, and only count as equipped when the unarmed
            // item is the current weapon.
            WeaponRow fists = Build(player, player.m_unarmedWeapon.m_itemData, foe);
            if (fists != null)
            {
                fists.Unarmed = true;
                fists.Name = "Fists";
                fists.Icon = SkillIcon(player, Skills.SkillType.Unarmed);
                fists.Equipped = player.GetCurrentWeapon() == player.m_unarmedWeapon.m_itemData;
                into.Add(fists);
            }
        }
    }

    static void Imagine(Player player, Foe foe, List<ItemDrop> drops,
        WeaponOrigin origin, List<WeaponRow> into,
        Dictionary<string, WeaponRow> seen, HashSet<string> names)
    {
        foreach (ItemDrop drop in drops)
        {
            // Incomplete prefabs are passed over rather than stopping the whole list.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
            if (names.Contains(drop.m_itemData.m_shared.m_name)) continue;
            // Each recipe weapon is made fresh and worked out at the quality WeaponCatalog.Fresh
            // gives it, unless a level override applies to its name.
            Offer(player, foe, WeaponCatalog.Fresh(drop), origin, into, seen, names);
        }
    }

    static void Offer(Player player, Foe foe, ItemDrop.ItemData item, WeaponOrigin origin,
                      List<WeaponRow> into, Dictionary<string, WeaponRow> seen, HashSet<string> names)
    {
        // Non-weapons are dropped first. When a kind filter is set, weapons of another skill are
        // also dropped before any include switch is looked at.
        if (item == null || item.m_shared == null || !item.IsWeapon()) return;
        if (_only != null && item.m_shared.m_skillType != _only.Value) return;

        // The grappling hook and tamed-only weapons have switches of their own.
        if (IsGrapplingHook(item))
        {
            if (!TomeOfArmsMod.IncludeGrapplingHook.Value) return;
        }
        else if (item.m_shared.m_tamedOnly)
        {
            if (!TomeOfArmsMod.IncludeButcherKnife.Value) return;
        }
        else if (_only == null && !TomeOfArmsMod.Includes(item.m_shared.m_skillType)) return;
        // Equipped is only checked for carried items, so stored and fresh copies never mark a row
        // as equipped.
        bool equipped = origin == WeaponOrigin.Carried && player.IsItemEquiped(item);

        // Example: two carried copies of one sword at level 3 in world level 0 share a key. The
        // second copy only raises Count to 2 and may mark the row equipped, while a level 2 copy
        // gets a row of its own.
        string key = item.m_shared.m_name + "|" + LevelFor(item) + "|" + item.m_worldLevel;

        WeaponRow existing;
        if (seen.TryGetValue(key, out existing))
        {
            existing.Count++;
            existing.Equipped |= equipped;
            return;
        }

        // Build returns null for a weapon with no damaging primary attack. Such a weapon is
        // neither counted nor added to names, so a later source can still offer the same name.
        WeaponRow row = Build(player, item, foe);
        if (row == null) return;
        row.Equipped = equipped;
        row.Origin = origin;
        seen[key] = row;
        names.Add(item.m_shared.m_name);
        into.Add(row);
    }

    // The level to work out at: the one asked of this weapon when Level
    // has been used on it, else the one it carries, clamped to its cap
    static int LevelFor(ItemDrop.ItemData item)
    {
        // The override is only honoured for upgradable weapons, so a weapon with a cap of 1 always
        // uses its own quality. Example: a cap of 4 and an override of 6 gives 4. The carried
        // quality itself is returned unclamped.
        int max = Mathf.Max(1, item.m_shared.m_maxQuality);
        int wanted;
        return max > 1 && LevelOverride.TryGet(item.m_shared.m_name, out wanted)
            ? Mathf.Clamp(wanted, 1, max)
            : item.m_quality;
    }

    // The skill's icon, from the player's own skill list
    static Sprite SkillIcon(Player player, Skills.SkillType skill)
    {
        Skills skills = player.GetSkills();
        if (skills == null || skills.m_skills == null) return null;
        // Linear search that returns null when the player's skill list has no entry for that
        // skill.
        foreach (Skills.SkillDef def in skills.m_skills)
            if (def != null && def.m_skill == skill) return def.m_icon;
        return null;
    }

    // The grappling hook: an attack that spawns a grappling point on hit,
    // or an item named as one.
    static bool IsGrapplingHook(ItemDrop.ItemData item)
    {
        // Checked in this order: what either attack spawns on hit, then the item's name, then its
        // drop prefab's name.
        if (Grapples(item.m_shared.m_attack) || Grapples(item.m_shared.m_secondaryAttack)) return true;
        if (NamesGrapple(item.m_shared.m_name)) return true;
        return item.m_dropPrefab != null && NamesGrapple(item.m_dropPrefab.name);
    }

    static bool NamesGrapple(string name)
    {
        // A case-insensitive substring match, so any name containing that fragment counts.
        return !string.IsNullOrEmpty(name) && name.IndexOf("grappl", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static bool Grapples(Attack attack)
    {
        if (attack == null) return false;
        // An object the attack spawns directly is checked first. For projectile attacks, the spawn
        // of the Projectile component on the projectile prefab is checked.
        if (HasGrapplingPoint(attack.m_spawnOnHit)) return true;
        if (attack.m_attackProjectile == null) return false;
        Projectile projectile = attack.m_attackProjectile.GetComponent<Projectile>();
        return projectile != null && HasGrapplingPoint(projectile.m_spawnOnHit);
    }

    static bool HasGrapplingPoint(GameObject go)
    {
        // Passing true includes inactive children in the search.
        return go != null && go.GetComponentInChildren<GrapplingPoint>(true) != null;
    }

    // What can be worked out about a weapon without standing there
    static WeaponRow Build(Player player, ItemDrop.ItemData item, Foe foe)
    {
        // original keeps the weapon as it was given, so row.Item refers to it even when the figures
        // below are worked out on a re-levelled object.
        ItemDrop.ItemData original = item;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        Attack attack = shared.m_attack;
        // Only the primary attack decides whether a row exists at all.
        if (attack == null || !DealsDamage(attack)) return null;

        // Work it out at the level asked of it, not the one it carries
        int carried = item.m_quality;
        int level = LevelFor(item);
        if (level != carried)
        {
            // The level change is made on what Clone returns, which leaves the carried item's own
            // quality untouched.
            item = item.Clone();
            item.m_quality = level;
        }

        // Projectile weapons add the chosen ammo's damage to their own. A weapon with no fitting
        // ammo is worked out on its own damage, and when the combined damage is all zero there is
        // no row.
        ItemDrop.ItemData ammo = FindAmmo(player, item);
        HitData.DamageTypes raw = DamageOf(item, attack, ammo);
        if (!raw.HaveDamage()) return null;

        WeaponRow row = new WeaponRow();
        row.Name = Bestiary.Localize(shared.m_name, shared.m_name);
        row.AmmoName = ammo != null ? Bestiary.Localize(ammo.m_shared.m_name, ammo.m_shared.m_name) : "";
        row.Icon = shared.m_icons != null && shared.m_icons.Length > 0
            ? shared.m_icons[Mathf.Clamp(item.m_variant, 0, shared.m_icons.Length - 1)] : null;
        row.NameKey = shared.m_name;
        row.Item = original;
        row.Quality = item.m_quality;
        row.OwnQuality = carried;
        row.MaxQuality = Mathf.Max(1, shared.m_maxQuality);
        row.LevelOverridden = level != carried;
        row.Skill = shared.m_skillType;
        row.SkillName = SkillName(shared.m_skillType);
        row.OwnSkillLevel = player.GetSkillLevel(shared.m_skillType);
        // Example: an attack firing 3 projectiles in 2 bursts counts as 6 per attack.
        // Non-projectile attacks count as 1.
        row.Projectiles = attack.m_attackType == Attack.AttackType.Projectile
            ? Mathf.Max(1, attack.m_projectiles) * Mathf.Max(1, attack.m_projectileBursts) : 1;

        float overridden;
        // A per-skill override beats the equal level passed to Collect, which in turn beats the
        // player's own level. Skills of type None never take the equal level.
        row.SkillOverridden = SkillOverride.TryGet(row.Skill, out overridden);
        row.SkillEqual = !row.SkillOverridden && _equalSkill >= 0f && row.Skill != Skills.SkillType.None;
        row.SkillLevel = row.SkillOverridden ? overridden : row.SkillEqual ? _equalSkill : row.OwnSkillLevel;
        // Example: skill 50 gives a factor of 0.5, for which SkillRoll yields a roll of 0.55 to
        // 0.85 with a mid of 0.7.
        float factor = SkillFactor(row.Skill, row.SkillLevel);
        SkillRoll(factor, out float lo, out float hi);
        float mid = (lo + hi) * 0.5f;
        // attackFactor folds in the attack's own multiplier and any health-based bonus, so every figure
        // below reflects the player's health at the time of the call.
        float attackFactor = AttackFactor(player, attack);

        // Base is the weapon's unscaled damage without chop and pickaxe. Min and Max resolve the
        // lowest and highest skill rolls against the foe.
        row.Base = Combat(raw);
        row.Min = Total(Resolve(player, raw, attackFactor * lo, row.Skill, foe, out _, out _));
        row.Max = Total(Resolve(player, raw, attackFactor * hi, row.Skill, foe, out _, out _));
        // One resolution at the average supplies both the landed figure
        // and the damage as swung, before the foe's resistances.
        HitData.DamageTypes landed = Resolve(player, raw, attackFactor * mid, row.Skill, foe, out HitData.DamageModifier verdict, out HitData.DamageTypes swung);
        row.Avg = Total(landed);
        // Skilled uses the swung damage, which is after the skill roll and status effects but
        // before the foe's resistances.
        row.Skilled = Combat(swung);
        // Fire, poison and spirit land over time; the direct share is what
        // is left of the average once they are taken off.
        float overTime = landed.m_fire + landed.m_poison + landed.m_spirit;
        // Example: an average of 100 of which 20 is fire gives a direct share of 0.8. A zero
        // average counts as fully direct.
        row.DirectShare = row.Avg > 0f ? Mathf.Clamp01((row.Avg - overTime) / row.Avg) : 1f;
        // A hit that lands nothing is reported as Immune, whatever modifier the resolution gave.
        row.Verdict = row.Avg <= 0f ? HitData.DamageModifier.Immune : verdict;

        // Projectiles never carry a combo, whatever the data says
        bool notProjectile = attack.m_attackType != Attack.AttackType.Projectile;
        // Projectile attacks leave strikes null and add nothing to Strikes. Every later use of
        // strikes in this method sits behind the same notProjectile test.
        int[] strikes = notProjectile ? SwingTimes.StrikesPerSwing(item, attack) : null;
        if (notProjectile) { for (int i = 0; i < strikes.Length; i++) row.Strikes += strikes[i]; }
        if (attack.m_attackChainLevels > 1 && notProjectile)
        {
            // The finisher is the average hit times the last hit's factor.
            // Every other hit is the average one, so the combo's total is the
            // average times the strikes before the last swing, plus the
            // finisher for each strike of the last swing.
            float lastHitFactor = attack.m_attackType == Attack.AttackType.Area
                ? Mathf.Max(1f, attack.m_lastChainDamageMultiplier)
                : 2f;
            row.ChainHits = attack.m_attackChainLevels;
            row.LastHitFactor = lastHitFactor;
            // The finisher goes through Resolve with the roll scaled by the factor, so armour and
            // difficulty act on it as on a real hit instead of multiplying Avg. Area attacks use
            // their own last-hit multiplier, at least 1, and every other combo uses 2.
            row.Finisher = Total(Resolve(player, raw, attackFactor * mid * lastHitFactor, row.Skill, foe, out _, out _));
            int lastSwingStrikes = strikes[strikes.Length - 1];
            // Example: strikes {1,1,2}, an Avg of 30 and a finisher of 60 give Strikes 4 and a
            // Combo of 30 × 2 + 60 × 2 = 180. ComboAvg is then 180 / max(3, 4) = 45.
            row.Combo = row.Avg * (row.Strikes - lastSwingStrikes) + row.Finisher * lastSwingStrikes;
            row.ComboAvg = row.Combo / Mathf.Max(1, Mathf.Max(row.ChainHits, row.Strikes));
        }

        // What one swing is worth: a combo's total, or every projectile and
        // strike of an ordinary attack, spread over the chain's levels.
        int levels = Mathf.Max(1, attack.m_attackChainLevels);
        // Dividing by the levels gives one swing's share. Example: the combo above over 3 levels
        // gives 60, and a single-level attack with 1 strike and 1 projectile gives Avg.
        row.PerAttack = (row.ChainHits > 1 ? row.Combo : row.Avg * row.Projectiles * Mathf.Max(levels, row.Strikes)) / levels;

        Attack alt = shared.m_secondaryAttack;
        // The secondary uses the primary's mid skill roll and skill, but its own attack factor and
        // damage. PaceSecondary then times it.
        if (item.HaveSecondaryAttack() && alt != null && DealsDamage(alt))
        {
            HitData.DamageTypes altRaw = DamageOf(item, alt, ammo);
            if (altRaw.HaveDamage())
            {
                row.SecondaryFactor = alt.m_damageMultiplier;
                row.Secondary = Total(Resolve(player, altRaw, AttackFactor(player, alt) * mid, row.Skill, foe, out _, out _));
                PaceSecondary(row, item, alt, factor);
            }
        }
        if (shared.m_backstabBonus > 1f)
        {
            row.BackstabBonus = shared.m_backstabBonus;
            // Backstab is only filled when the bonus exceeds 1, and is a plain multiple of the
            // landed average.
            row.Backstab = row.Avg * shared.m_backstabBonus;
        }
        // Block power uses the player's Blocking skill, not the weapon's skill or any override.
        float block = item.GetBlockPower(item.m_quality, player.GetSkillFactor(Skills.SkillType.Blocking));
        if (block > 0f)
        {
            row.Block = block;
            row.BlockForce = item.GetDeflectionForce(item.m_quality);
            if (shared.m_timedBlockBonus > 1f)
            {
                // The parry figure is the block times the weapon's timed block bonus, then passed
                // through the player's status effects.
                float timed = block * shared.m_timedBlockBonus;
                player.GetSEMan().ModifyTimedBlockBonus(ref timed);
                row.Parry = timed;
                row.ParryBonus = shared.m_timedBlockBonus;
            }
        }

        // Damage per point of what the swing costs: stamina where it takes
        // any, else eitr.
        row.Stamina = StaminaCost(player, attack, factor);
        row.Eitr = EitrCost(attack, factor);
        // Eitr is only the divisor when the swing takes no stamina. Example: an Avg of 30 from one
        // projectile at 12 stamina gives 2.5 damage per stamina.
        float resource = row.Stamina > 0f ? row.Stamina : row.Eitr;
        if (resource > 0f)
            row.PerCost = row.Avg * row.Projectiles / resource;

        // Rounded up, counting every projectile as a hit. Example: 500 effective health against an
        // Avg of 30 from one projectile needs 17 hits.
        if (foe != null && row.Avg > 0f)
            row.HitsToKill = Mathf.Ceil(foe.EffectiveHealth / (row.Avg * row.Projectiles));

        // The same blow into each part, when the creature has reported them
        if (foe != null)
        {
            foreach (WeakSpotInfo spot in foe.WeakSpots)
            {
                // Each weak spot's modifiers stand in for the foe's own, at the same average roll.
                float rolled = Total(Resolve(player, raw, attackFactor * mid, row.Skill, foe, out _, out _, spot.Mods));
                row.WeakSpotLines.Add(foe.WeakSpots.Count > 1
                    ? "Weak spot (" + spot.Name + "): avg " + Number(rolled)
                    : "Weak spot: avg " + Number(rolled));
            }
        }

        // How fast it is wielded, and what that is worth
        Pace(row, item, attack, factor);

        // What the player has actually scored with it
        Recorded(row, item, foe);

        // The breakdown is worked out on demand.
        row.DetailSource = () => Explain(row, item, raw, swung, landed, foe, lo, hi);

        // The tooltip shows the breakdown behind the Advanced option and
        // otherwise a short summary.
        row.TipSource = () => TomeOfArmsMod.AdvancedTooltips.Value
            ? Explain(row, item, raw, swung, landed, foe, lo, hi)
            : Brief(row, raw, swung, landed, foe);
        // The two lambdas capture item, which may be the re-levelled object, along with this
        // call's resolved damages. The text is rebuilt from them each time it is asked for, and
        // TipSource reads AdvancedTooltips at that moment.
        return row;
    }

    // The average blow of a weapon, ready to be landed on a foe
    internal static Blow Prepare(Player player, ItemDrop.ItemData item)
    {
        // Follows Build's steps for level, ammo and damage, and returns null wherever Build would
        // give no row. It reads only the per-skill override or the player's own level, never the
        // equal level left by Collect.
        if (player == null || item == null || item.m_shared == null) return null;
        Attack attack = item.m_shared.m_attack;
        if (attack == null || !DealsDamage(attack)) return null;

        int level = LevelFor(item);
        if (level != item.m_quality)
        {
            item = item.Clone();
            item.m_quality = level;
        }

        HitData.DamageTypes raw = DamageOf(item, attack, FindAmmo(player, item));
        if (!raw.HaveDamage()) return null;

        Skills.SkillType skill = item.m_shared.m_skillType;
        float overridden;
        float skillLevel = SkillOverride.TryGet(skill, out overridden) ? overridden : player.GetSkillLevel(skill);
        float lo, hi;
        SkillRoll(SkillFactor(skill, skillLevel), out lo, out hi);

        Blow blow = new Blow();
        blow.Raw = raw;
        // The factor is the attack multiplier times the middle of the skill roll, the same average
        // Build uses for Avg.
        blow.Factor = AttackFactor(player, attack) * (lo + hi) * 0.5f;
        blow.Skill = skill;
        return blow;
    }

    internal static float Land(Player player, Blow blow, Foe foe, out HitData.DamageModifier verdict)
    {
        // Status effects, health-free difficulty and world level are taken as they stand when Land
        // is called, not when the blow was prepared.
        HitData.DamageTypes landed = Resolve(player, blow.Raw, blow.Factor, blow.Skill, foe, out verdict, out _);
        float amount = Total(landed);
        // Zero landed damage is reported as Immune, matching Build's Verdict.
        if (amount <= 0f) verdict = HitData.DamageModifier.Immune;
        return amount;
    }

    /// <summary>
    /// Holds everything Land needs to resolve the same average blow again against any foe.
    /// </summary>
    internal sealed class Blow
    {
        internal HitData.DamageTypes Raw;
        internal float Factor;
        internal Skills.SkillType Skill;
    }

    /// <summary>
    /// One damage type across three stages: weapon damage, damage as swung and damage landed,
    /// together with the foe's modifier for it.
    /// </summary>
    struct TypeLine
    {
        internal string Name;
        internal int Index;
        internal float Raw;
        internal float Swung;
        internal float Landed;
        internal HitData.DamageModifier Mod;
    }

    static void Pace(WeaponRow row, ItemDrop.ItemData item, Attack attack, float skillFactor)
    {
        int levels = Mathf.Max(1, attack.m_attackChainLevels);
        bool notProjectile = attack.m_attackType != Attack.AttackType.Projectile;
        SwingTimes.Cycle cycle = SwingTimes.CycleOf(item, attack, skillFactor);
        // A cycle with no hitting time counts as not timed.
        if (cycle != null && cycle.Hitting > 0f)
        {
            float shot = row.Avg * row.Projectiles * Mathf.Max(levels, row.Strikes);
            // Dps spreads a full combo over the cycle's hitting time, while RegularDps counts
            // every strike at the average with no finisher. Example: a Combo of 180 over 3 levels
            // and 2.4 s gives 75 DPS and an AttackRate of 3 / 2.4 = 1.25 per second.
            row.Dps = row.PerAttack * levels / cycle.Hitting;
            row.RegularDps = shot / cycle.Hitting;
            row.AttackRate = levels / cycle.Hitting;
            CultureInfo inv = CultureInfo.InvariantCulture;
            string hitting = cycle.Hitting.ToString("0.00", inv);
            if (notProjectile)
            {
                List<string> airs = new List<string>(cycle.Air.Length);
                foreach (float air in cycle.Air)
                    if (air > 0f) airs.Add(air.ToString("0.00", inv));
                // Airborne times are only shown when every one of them is positive.
                string airNote = airs.Count == cycle.Air.Length ? " (air " + string.Join(" + ", airs.ToArray()) + ")" : "";
                // Cycles that were not measured are marked as approximate.
                row.SwingNote = (levels > 1 ? "Combo" : "Swing") + " " + (cycle.Measured ? "" : "about ") + hitting + " s" + airNote;
            }
            else row.SwingNote = "A shot every " + hitting + " s";
            // A cycle backed by fewer than five timings is flagged.
            if (cycle.Fewest < 5) row.SwingNote += ", few timings yet";
        }
        else
        {
            // With no cycle, the note tells the player how to get one timed. For a combo with some
            // swings timed, it counts them instead.
            int reps = SwingTimes.Timed(item, attack);
            row.SwingNote = levels > 1
                ? (reps > 0 ? string.Format("{0} of {1} swings timed", reps, levels) : "Not timed yet: swing a full combo")
                : (attack.m_bowDraw ? "Not timed yet: loose two full draws" : "Not timed yet: use it once");
        }
    }

    static void PaceSecondary(WeaponRow row, ItemDrop.ItemData item, Attack secondary, float skillFactor)
    {
        bool launched = secondary.m_attackType == Attack.AttackType.Projectile;
        int levels = Mathf.Max(1, secondary.m_attackChainLevels);
        // hitsPerCycle counts the hits, weighting a combo's last-swing strikes by the
        // finisher factor. Example: 2 projectiles in 1 burst over 1 level gives 2, and melee
        // strikes {1,1,1} with a factor of 2 give 3 + 1 = 4.
        float hitsPerCycle = launched
            ? Mathf.Max(1, secondary.m_projectiles) * Mathf.Max(1, secondary.m_projectileBursts) * levels
            : 0;
        if (!launched)
        {
            int[] strikes = SwingTimes.StrikesPerSwing(item, secondary);
            foreach (int swingStrikes in strikes) hitsPerCycle += swingStrikes;
            if (levels > 1)
            {
                float lastHitFactor = secondary.m_attackType == Attack.AttackType.Area
                    ? Mathf.Max(1f, secondary.m_lastChainDamageMultiplier) : 2f;
                hitsPerCycle += strikes[strikes.Length - 1] * (lastHitFactor - 1f);
            }
        }
        SwingTimes.Cycle cycle = SwingTimes.CycleOf(item, secondary, skillFactor);
        if (cycle == null || cycle.Hitting <= 0f)
        {
            row.SecondaryNote = "Secondary not timed yet: use it once";
            return;
        }
        // Secondary is one average hit, so its DPS is that hit times the weighted count, divided
        // by the hitting time.
        row.SecondaryDps = row.Secondary * hitsPerCycle / cycle.Hitting;
        string hitting = cycle.Hitting.ToString("0.00", CultureInfo.InvariantCulture);
        // The hit count is only shown when above one, with a margin for rounding.
        row.SecondaryNote = "Secondary " + (!launched && !cycle.Measured ? "about " : "") + hitting + " s"
            + (hitsPerCycle > 1.01f ? ", " + Number(hitsPerCycle) + " hits" : "")
            + ", DPS " + Number(row.SecondaryDps);
        if (cycle.Fewest < 5) row.SecondaryNote += ", few timings yet";
    }

    // What the player has landed with this weapon, against the chosen foe or
    // against all enemies, next to what was worked out for it.
    static void Recorded(WeaponRow row, ItemDrop.ItemData item, Foe foe)
    {
        // Without a foe, the tally covers all enemies and row.Tally is not set. Explain's per-type
        // recorded figures need row.Tally.
        string foeKey = foe != null ? foe.NameKey : null;
        string against = foe != null ? foe.Name : "all enemies";
        // Recorded damage is multiplied by now throughout, which DamageLog.RollAt gives for the
        // row's skill and the level in use.
        float now = DamageLog.RollAt(row.Skill, row.SkillLevel);
        Tally tally = DamageLog.Find(DamageLog.WeaponKey(item), foeKey);
        if (tally != null)
        {
            if (foe != null) row.Tally = tally;
            row.RealNote = RecordLines(tally, "Recorded vs " + against, now, foe != null,
                row.Avg, row.Min, row.Max, row.Finisher, row.Backstab, row.DirectShare, out row.RealDps);
        }
        // A negative Secondary means no damaging secondary was worked out, so nothing is looked up
        // for it.
        if (row.Secondary < 0f) return;
        Tally secondary = DamageLog.Find(DamageLog.SecondaryKey(item), foeKey);
        if (secondary == null) return;
        // The secondary has no min, max or finisher to compare. Its backstab is only compared when
        // the primary has one.
        row.SecondaryRealNote = RecordLines(secondary, "Secondary recorded vs " + against, now, foe != null,
            row.Secondary, -1f, -1f, 0f, row.Backstab >= 0f ? row.Secondary * row.BackstabBonus : -1f,
            row.DirectShare, out row.SecondaryRealDps);
        if (row.SecondaryRealDps >= 0f)
            row.SecondaryRealNote = row.SecondaryRealNote + "\nSecondary real DPS: " + Number(row.SecondaryRealDps);
    }

    static string RecordLines(Tally tally, string head, float now, bool compare, float avg, float min, float max,
                              float finisher, float backstab, float direct, out float realDps)
    {
        realDps = -1f;
        List<string> lines = new List<string>(6);
        if (tally.Hits > 0)
        {
            // Real DPS is only given once at least 2 paced seconds and 3 hits are recorded; until
            // then it stays at -1.
            if (tally.PacedSeconds >= 2f && tally.Hits >= 3)
                realDps = tally.Dps * now;
            string summary = string.Format("{0}: {1} hits", head, tally.Hits);
            if (tally.PacedSeconds > 0f)
                summary = summary + ", " + Number(tally.PacedDamage * now) + " damage in " + Number(tally.PacedSeconds) + " s";
            lines.Add(summary);

            if (tally.PlainHits > 0)
            {
                // Each average divides by its own hit count. The calc figures take only the direct
                // share, because damage over time is reported on a line of its own.
                string plain = string.Format("Plain: {0} avg {1}", tally.PlainHits, Number(tally.PlainDamage / tally.PlainHits * now))
                    + " (" + Number(tally.PlainMin * now) + "–" + Number(tally.PlainMax * now) + ")";
                if (compare)
                {
                    plain = plain + ", calc " + Number(avg * direct);
                    if (min >= 0f)
                        plain = plain + " (" + Number(min * direct) + "–" + Number(max * direct) + ")";
                }
                lines.Add(plain);
            }
            if (tally.FinisherHits > 0)
            {
                string last = string.Format("Finisher: {0} avg {1}", tally.FinisherHits, Number(tally.FinisherDamage / tally.FinisherHits * now));
                if (compare && finisher > 0f)
                    last = last + ", calc " + Number(finisher * direct);
                lines.Add(last);
            }
            if (tally.StaggeredHits > 0)
                lines.Add(string.Format("Staggered: {0} avg {1}", tally.StaggeredHits, Number(tally.StaggeredDamage / tally.StaggeredHits * now)));
            if (tally.BackstabHits > 0)
            {
                string stab = string.Format("Backstab: {0} avg {1}", tally.BackstabHits, Number(tally.BackstabDamage / tally.BackstabHits * now));
                if (compare && backstab >= 0f)
                    stab = stab + ", calc " + Number(backstab * direct);
                lines.Add(stab);
            }

            // Recorded damage that falls in none of the four hit kinds counts as over time.
            float struck = tally.PlainDamage + tally.FinisherDamage + tally.StaggeredDamage + tally.BackstabDamage;
            float overTime = (tally.Damage - struck) * now;
            // When not comparing, or when the weapon is fully direct, the over-time line only
            // appears above half a point.
            if (compare && direct < 0.999f)
            {
                // Staggered hits are expected at twice the average, and backstabs at no less than
                // the average, each times the share that is not direct. Example: 10 plain hits at
                // an Avg of 50 with a direct share of 0.8 expect 100.
                float expected = (tally.PlainHits * avg + tally.FinisherHits * finisher + tally.StaggeredHits * avg * 2f
                    + tally.BackstabHits * Mathf.Max(backstab, avg)) * (1f - direct);
                lines.Add("Over time: " + Number(Mathf.Max(0f, overTime)) + ", calc " + Number(expected));
            }
            else if (overTime > 0.5f)
            {
                lines.Add("Over time: " + Number(overTime));
            }

            if (tally.Misses > 0)
            {
                string missed = string.Format("Missed: {0} swing{1}, {2} s", tally.Misses, tally.Misses == 1 ? "" : "s", Number(tally.MissSeconds));
                // DPS without misses is only shown when at least 5 seconds of hitting remain after
                // the missed swings are taken off.
                float hitting = tally.PacedSeconds - tally.MissSeconds;
                if (hitting >= 5f)
                    missed = missed + "; " + Number(tally.PacedDamage * now / hitting) + " DPS without them";
                lines.Add(missed);
            }
        }
        // Unseen hits are listed even when no hits were seen. The header is only prefixed when
        // this is the sole line.
        if (tally.Unseen > 0)
            lines.Add(string.Format("{0}{1} hits unseen (another player's game ran the creature)", lines.Count > 0 ? "" : head + ": ", tally.Unseen));
        return string.Join("\n", lines.ToArray());
    }

    internal static bool DealsDamage(Attack attack)
    {
        // Attacks of type None, or with no animation, are treated as dealing no damage.
        return attack.m_attackType != Attack.AttackType.None && !string.IsNullOrEmpty(attack.m_attackAnimation);
    }

    static HitData.DamageTypes DamageOf(ItemDrop.ItemData item, Attack attack, ItemDrop.ItemData ammo)
    {
        HitData.DamageTypes damage = item.GetDamage();
        // Ammo damage only adds to projectile attacks, so a melee attack on a weapon that has an
        // ammo type keeps its own damage.
        if (ammo != null && attack.m_attackType == Attack.AttackType.Projectile)
            damage.Add(ammo.GetDamage(), 1);
        return damage;
    }

    // The ammo the weapon would fire: the one loaded if it is carried and
    // fits, else the first fitting one in the inventory
    static ItemDrop.ItemData FindAmmo(Player player, ItemDrop.ItemData weapon)
    {
        string type = weapon.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(type)) return null;
        Inventory inv = player.GetInventory();
        ItemDrop.ItemData ammo = player.GetAmmoItem();
        // The loaded ammo is kept only while it is still in the inventory and matches the weapon's
        // ammo type. Otherwise the inventory is searched for ammo of that type.
        if (ammo != null && (!inv.ContainsItem(ammo) || ammo.m_shared.m_ammoType != type))
            ammo = null;
        return ammo ?? inv.GetAmmoItem(type, null);
    }

    internal static float SkillFactor(Skills.SkillType skill, float level)
    {
        // Example: level 50 gives 0.5 and level 150 gives 1. A weapon with no skill always gives
        // 0.
        return skill != Skills.SkillType.None ? Mathf.Clamp01(level / 100f) : 0f;
    }

    internal static void SkillRoll(float skillFactor, out float lo, out float hi)
    {
        // The roll is centred between 0.4 and 1 by the skill factor, spans 0.15 either side and is
        // kept within 0 to 1. Example: factor 0 gives 0.25 to 0.55, 0.5 gives 0.55 to 0.85, and 1
        // gives 0.85 to 1.
        float centre = Mathf.Lerp(0.4f, 1f, skillFactor);
        lo = Mathf.Clamp01(centre - 0.15f);
        hi = Mathf.Clamp01(centre + 0.15f);
    }

    static float AttackFactor(Player player, Attack attack)
    {
        float factor = attack.m_damageMultiplier;
        // Example: 100 max health at 60 health with 0.01 per missing point multiplies the factor
        // by 1.4.
        if (attack.m_damageMultiplierPerMissingHP > 0f)
            factor *= 1f + (player.GetMaxHealth() - player.GetHealth()) * attack.m_damageMultiplierPerMissingHP;
        if (attack.m_damageMultiplierByTotalHealthMissing > 0f)
            factor *= 1f + (1f - player.GetHealthPercentage()) * attack.m_damageMultiplierByTotalHealthMissing;
        return factor;
    }

    // A blow as the game puts it through: scaled, modified by status effects,
    // resisted by the foe or the weak spot, then armoured and scaled by the
    // world's difficulty
    static HitData.DamageTypes Resolve(Player player, HitData.DamageTypes raw, float factor, Skills.SkillType skill, Foe foe,
                                       out HitData.DamageModifier verdict, out HitData.DamageTypes swung,
                                       HitData.DamageModifiers? weakSpot = null)
    {
        HitData hit = new HitData();
        hit.m_damage = raw;
        hit.m_skill = skill;
        // The steps follow a real hit: scale, then status effects, then resistance, then armour
        // and difficulty. swung is taken between status effects and resistance.
        hit.m_damage.Modify(factor);
        player.GetSEMan().ModifyAttack(skill, ref hit);
        swung = hit.m_damage;
        // A weak spot's modifiers replace the foe's own; with neither, Neutral is used.
        hit.ApplyResistance(weakSpot.HasValue ? weakSpot.Value : foe != null ? foe.Mods : Neutral, out verdict);
        // Armour and difficulty are only applied when a foe is chosen and a game is running. With
        // no foe, landed damage is the swung damage after only the Neutral modifiers.
        if (foe != null && Game.instance != null)
        {
            // Armour from the world level is only applied above level 0.
            if (Game.m_worldLevel > 0)
                hit.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
            hit.ApplyModifier(Game.instance.GetDifficultyDamageScaleEnemy(player.transform.position));
            hit.ApplyModifier(Game.m_playerDamageRate);
        }
        return hit.m_damage;
    }

    static float Total(HitData.DamageTypes d)
    {
        return d.GetTotalDamage();
    }

    static float Combat(HitData.DamageTypes d)
    {
        // Tree and rock damage is left out of the combat figure.
        return d.GetTotalDamage() - d.m_chop - d.m_pickaxe;
    }

    static float StaminaCost(Player player, Attack attack, float skillFactor)
    {
        // gear is added to 1 as a fraction, and skill takes off up to a third of the cost.
        // Example: 20 stamina with a 0.1 gear modifier is 22, which at a skill factor of 0.5
        // becomes 22 − 22 × 0.165 ≈ 18.4 if status effects leave it unchanged.
        float gear = player.GetEquipmentAttackStaminaModifier();
        float total = 0f;
        if (attack.m_attackStamina > 0f)
        {
            float cost = attack.m_attackStamina * (1f + gear);
            player.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost, true);
            total += cost - cost * 0.33f * skillFactor;
        }
        if (attack.m_bowDraw && attack.m_drawStaminaDrain > 0f)
        {
            // For drawn bows the drain is per second of draw, and the draw time shrinks with skill
            // to a fifth of its minimum at full skill. Skill and gear are applied here in the
            // opposite order to the attack cost.
            float drain = attack.m_drawStaminaDrain;
            drain -= drain * 0.33f * skillFactor;
            drain += drain * gear;
            player.GetSEMan().ModifyAttackStaminaUsage(drain, ref drain, true);
            total += drain * Mathf.Lerp(attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f, skillFactor);
        }
        // Reload drain counts per second of reload, and the reload time is halved at full skill.
        // Neither skill nor gear scales the drain itself.
        if (attack.m_requiresReload && attack.m_reloadStaminaDrain > 0f)
            total += attack.m_reloadStaminaDrain * Mathf.Lerp(attack.m_reloadTime, attack.m_reloadTime * 0.5f, skillFactor);
        return Mathf.Max(0f, total);
    }

    static float EitrCost(Attack attack, float skillFactor)
    {
        float total = 0f;
        if (attack.m_attackEitr > 0f)
            total += attack.m_attackEitr - attack.m_attackEitr * 0.33f * skillFactor;
        if (attack.m_bowDraw && attack.m_drawEitrDrain > 0f)
        {
            float drain = attack.m_drawEitrDrain - attack.m_drawEitrDrain * 0.33f * skillFactor;
            total += drain * Mathf.Lerp(attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f, skillFactor);
        }
        // Eitr drained on reload is added once, not scaled by the reload time as stamina is.
        if (attack.m_requiresReload && attack.m_reloadEitrDrain > 0f)
            total += attack.m_reloadEitrDrain;
        return Mathf.Max(0f, total);
    }

    internal static string SkillName(Skills.SkillType skill)
    {
        if (skill == Skills.SkillType.None) return "";
        // The localisation key is $skill_ plus the lowercased enum name, with the enum name given
        // as the other argument.
        return Bestiary.Localize("$skill_" + skill.ToString().ToLower(), skill.ToString());
    }

    internal static string Number(float value)
    {
        // Values of 99.95 and above are rounded to whole numbers, so 99.96 shows 100, while 12.34
        // shows 12.3 and 5 shows 5.
        if (value >= 99.95f) return Mathf.RoundToInt(value).ToString();
        return value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    // One line per damage type the weapon deals, in display order, then pure damage
    static List<TypeLine> Lines(HitData.DamageTypes raw, HitData.DamageTypes swung, HitData.DamageTypes landed, HitData.DamageModifiers mods)
    {
        List<TypeLine> lines = new List<TypeLine>(4);
        // The indices follow ModOf's mapping: blunt, slash and pierce first, then fire through
        // spirit, with chop and pickaxe last. Types the weapon does not deal are left out.
        foreach (int index in new int[] { 0, 1, 2, 5, 6, 7, 8, 9, 3, 4 })
        {
            float amount = DamageLog.TypeAt(raw, index);
            if (amount <= 0f) continue;
            TypeLine line = new TypeLine();
            line.Name = DamageLog.TypeNames[index];
            line.Index = index;
            line.Raw = amount;
            line.Swung = DamageLog.TypeAt(swung, index);
            line.Landed = DamageLog.TypeAt(landed, index);
            line.Mod = ModOf(mods, index);
            lines.Add(line);
        }
        // Pure damage has no modifier field, so its line keeps index -1 and the default modifier.
        if (raw.m_damage > 0f)
        {
            TypeLine pure = new TypeLine();
            pure.Name = "Pure";
            pure.Index = -1;
            pure.Raw = raw.m_damage;
            pure.Swung = swung.m_damage;
            pure.Landed = landed.m_damage;
            lines.Add(pure);
        }
        return lines;
    }

    static HitData.DamageModifier ModOf(HitData.DamageModifiers m, int index)
    {
        switch (index)
        {
            case 0: return m.m_blunt;
            case 1: return m.m_slash;
            case 2: return m.m_pierce;
            case 3: return m.m_chop;
            case 4: return m.m_pickaxe;
            case 5: return m.m_fire;
            case 6: return m.m_frost;
            case 7: return m.m_lightning;
            case 8: return m.m_poison;
            case 9: return m.m_spirit;
            default: return HitData.DamageModifier.Normal;
        }
    }

    /// <summary>
    /// Words for the breakdown that name each modifier's multiplier. Normal and any other value
    /// give an empty word.
    /// </summary>
    static string ModWord(HitData.DamageModifier mod)
    {
        switch (mod)
        {
            case HitData.DamageModifier.SlightlyResistant: return "<color=#a8a8a8>resisted ×0.75</color>";
            case HitData.DamageModifier.Resistant: return "<color=#a8a8a8>resisted ×0.5</color>";
            case HitData.DamageModifier.VeryResistant: return "<color=#a8a8a8>resisted ×0.25</color>";
            case HitData.DamageModifier.SlightlyWeak: return "<color=#ffe24a>weak ×1.25</color>";
            case HitData.DamageModifier.Weak: return "<color=#ffe24a>weak ×1.5</color>";
            case HitData.DamageModifier.VeryWeak: return "<color=#ffe24a>weak ×2</color>";
            case HitData.DamageModifier.Immune: return "<color=#808080>immune</color>";
            case HitData.DamageModifier.Ignore: return "<color=#808080>ignored</color>";
            default: return "";
        }
    }

    /// <summary>
    /// Weak modifiers are yellow, resistant ones grey, and immune and ignored ones a darker grey.
    /// An empty string means no colour tags are written.
    /// </summary>
    static string ModColor(HitData.DamageModifier mod)
    {
        switch (mod)
        {
            case HitData.DamageModifier.Weak:
            case HitData.DamageModifier.VeryWeak:
            case HitData.DamageModifier.SlightlyWeak:
                return "<color=#ffe24a>";
            case HitData.DamageModifier.Resistant:
            case HitData.DamageModifier.VeryResistant:
            case HitData.DamageModifier.SlightlyResistant:
                return "<color=#a8a8a8>";
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore:
                return "<color=#808080>";
            default:
                return "";
        }
    }

    // The short tooltip: name, level, skill, landed damage per type, speed and DPS
    static string Brief(WeaponRow row, HitData.DamageTypes raw, HitData.DamageTypes swung, HitData.DamageTypes landed, Foe foe)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder sb = new StringBuilder();
        sb.Append("<b>").Append(row.Name).Append("</b>");
        // The level only appears for upgradable weapons, and turns red when overridden.
        if (row.MaxQuality > 1)
        {
            sb.Append(" (level ");
            if (row.LevelOverridden) sb.Append("<color=#ff7366>").Append(row.Quality).Append("</color>");
            else sb.Append(row.Quality);
            sb.Append(')');
        }
        if (row.AmmoName.Length > 0) sb.Append(" + ").Append(row.AmmoName);
        if (row.SkillName.Length > 0)
        {
            sb.Append('\n').Append(row.SkillName).Append(' ');
            if (row.SkillPretend) sb.Append("<color=#ff7366>").Append(Mathf.RoundToInt(row.SkillLevel)).Append("</color>");
            else sb.Append(Mathf.RoundToInt(row.SkillLevel));
        }
        // Each damage type is shown as landed, coloured by the foe's modifier for it.
        foreach (TypeLine line in Lines(raw, swung, landed, foe != null ? foe.Mods : Neutral))
        {
            string colour = ModColor(line.Mod);
            sb.Append('\n');
            if (colour.Length > 0) sb.Append(colour);
            sb.Append(line.Name).Append(' ').Append(Number(line.Landed));
            if (colour.Length > 0) sb.Append("</color>");
        }
        // Only Pace sets AttackRate, and only when a timing exists; this check expects a negative
        // value otherwise.
        if (row.AttackRate >= 0f)
        {
            sb.Append('\n').Append("Attack Speed: ").Append(row.AttackRate.ToString("0.00", inv)).Append("/s");
            // Combos show the plain-strike DPS and the full-combo DPS separately.
            if (row.ChainHits > 1)
            {
                sb.Append('\n').Append("Regular DPS: ").Append(Number(row.RegularDps));
                sb.Append('\n').Append("Combo DPS: ").Append(Number(row.Dps));
            }
            else
            {
                sb.Append('\n').Append("DPS: ").Append(Number(row.Dps));
            }
        }
        else
        {
            sb.Append('\n').Append("Attack Speed: not timed yet");
        }
        if (row.SecondaryDps >= 0f) sb.Append('\n').Append("Secondary DPS: ").Append(Number(row.SecondaryDps));
        if (row.BlockForce > 0f) sb.Append('\n').Append("Block Force: ").Append(Number(row.BlockForce));
        return sb.ToString();
    }

    // The full breakdown: rolls, each damage type as worked out and as
    // recorded, weak spots, notes on the weapon, timings and the records
    static string Explain(WeaponRow row, ItemDrop.ItemData item, HitData.DamageTypes raw, HitData.DamageTypes swung,
                          HitData.DamageTypes landed, Foe foe, float lo, float hi)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("<b>").Append(row.Name).Append("</b>");
        if (row.MaxQuality > 1)
        {
            if (row.LevelOverridden)
                sb.Append(", level <color=#ff7366>").Append(row.Quality).Append("</color> (its own ").Append(row.OwnQuality).Append(')');
            else
                sb.Append(", level ").Append(row.Quality);
        }
        if (row.AmmoName.Length > 0) sb.Append(" + ").Append(row.AmmoName);
        if (foe != null) sb.Append(" vs <b>").Append(foe.Name).Append("</b>");
        sb.Append('\n');
        if (row.SkillName.Length > 0)
        {
            sb.Append(row.SkillName).Append(' ');
            if (row.SkillPretend)
                sb.Append("<color=#ff7366>").Append(Mathf.RoundToInt(row.SkillLevel)).Append("</color> (yours ")
                  .Append(Mathf.RoundToInt(row.OwnSkillLevel)).Append(')');
            else
                sb.Append(Mathf.RoundToInt(row.SkillLevel));
            sb.Append(": ");
        }
        // Example: a roll of 0.55 to 0.85 prints 55–85%.
        sb.Append("hits roll ").Append(Mathf.RoundToInt(lo * 100f)).Append("–").Append(Mathf.RoundToInt(hi * 100f)).Append("% of weapon damage");

        Tally tally = row.Tally;
        float now = DamageLog.RollAt(row.Skill, row.SkillLevel);
        int most = 0;
        if (tally != null)
        {
            // most is the largest number of plain hits recorded for any one type. It is the
            // divisor for every recorded per-type figure below.
            foreach (int hits in tally.PlainTypeHits) most = Mathf.Max(most, hits);
        }

        bool overTime = false;
        foreach (TypeLine line in Lines(raw, swung, landed, foe != null ? foe.Mods : Neutral))
        {
            sb.Append('\n').Append(line.Name).Append(' ').Append(Number(line.Raw)).Append(", avg ").Append(Number(line.Landed));
            string word = ModWord(line.Mod);
            if (word.Length > 0) sb.Append(' ').Append(word);
            // Fire, poison and spirit land over time and get no recorded figure; neither do
            // ignored or immune types, nor pure damage.
            bool lingers = line.Index == 5 || line.Index == 8 || line.Index == 9;
            if (lingers && line.Landed > 0f) overTime = true;
            bool nothing = line.Mod == HitData.DamageModifier.Ignore || line.Mod == HitData.DamageModifier.Immune;
            if (most > 0 && line.Index >= 0 && !lingers && !nothing)
            {
                sb.Append(", ").Append("<color=#9fd08a>").Append("recorded ").Append(Number(tally.PlainByType[line.Index] / most * now));
                // When a type was recorded on fewer hits than most, that count is shown beside the
                // figure.
                if (tally.PlainTypeHits[line.Index] < most)
                    sb.Append(" (on ").Append(tally.PlainTypeHits[line.Index]).Append(" of ").Append(most).Append(" hits)");
                sb.Append("</color>");
            }
        }
        foreach (string spot in row.WeakSpotLines)
            sb.Append('\n').Append("<color=#ffe24a>").Append(spot).Append("</color>");

        List<string> notes = new List<string>(5);
        if (row.Projectiles > 1) notes.Add(string.Format("fires {0} at once", row.Projectiles));
        switch (row.Origin)
        {
            case WeaponOrigin.Stored: notes.Add("in a chest nearby"); break;
            case WeaponOrigin.Made: notes.Add("made before, gone or not nearby"); break;
            case WeaponOrigin.Used: notes.Add("fought with before, gone or not nearby"); break;
            case WeaponOrigin.Known: notes.Add("never made, recipe known"); break;
            case WeaponOrigin.Other: notes.Add("recipe not learned"); break;
        }
        if (row.ChainHits > 1)
        {
            // Where some swings strike more than once, both the hits and the swings are given.
            notes.Add((row.Strikes > row.ChainHits
                ? string.Format("{0} hits in {1} swings (last swing ×{2})", row.Strikes, row.ChainHits, Number(row.LastHitFactor))
                : string.Format("{0}-hit combo (last ×{1})", row.ChainHits, Number(row.LastHitFactor)))
                + ", " + Number(row.Combo) + " in all");
        }
        if (row.Secondary >= 0f) notes.Add("secondary ×" + Number(row.SecondaryFactor));
        if (row.Backstab >= 0f) notes.Add("backstab ×" + Number(row.BackstabBonus));
        if (row.BlockForce > 0f) notes.Add("block force " + Number(row.BlockForce));
        if (row.Parry >= 0f) notes.Add("parry ×" + Number(row.ParryBonus));
        if (row.Stamina > 0f && row.Eitr > 0f) notes.Add("also " + Number(row.Eitr) + " eitr");
        if (overTime) notes.Add("fire, poison and spirit land over time");
        if (row.Count > 1) notes.Add(string.Format("carrying {0}", row.Count));
        // The notes are joined into one line, with its first letter capitalised.
        if (notes.Count > 0)
            sb.Append('\n').Append("<color=#c7bfb3>").Append(Capitalize(string.Join(", ", notes.ToArray()))).Append("</color>");

        if (row.SwingNote.Length > 0) sb.Append('\n').Append("<color=#c7bfb3>").Append(row.SwingNote).Append("</color>");
        if (row.SecondaryNote.Length > 0) sb.Append('\n').Append("<color=#c7bfb3>").Append(row.SecondaryNote).Append("</color>");
        if (row.RealNote.Length > 0) sb.Append('\n').Append("<color=#9fd08a>").Append(row.RealNote).Append("</color>");
        if (row.SecondaryRealNote.Length > 0) sb.Append('\n').Append("<color=#9fd08a>").Append(row.SecondaryRealNote).Append("</color>");
        return sb.ToString();
    }

    static string Capitalize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Only the first character is changed, using the invariant culture.
        return char.ToUpperInvariant(text[0]) + text.Substring(1);
    }
}
