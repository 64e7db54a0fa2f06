/*
 * Lists the armor pieces the player carries and, depending on the view, those in loaded containers
 * and those that enabled recipes make, with one row per piece, quality and world level. Collect
 * first dresses the player in memory through Dressed and then Guard with no swap. That gives the
 * worn armor, the resistances and the foe's hardest landed hit, which are published in static
 * fields. Offer then builds each new row through Build, which reruns Guard with the piece swapped
 * into its slot, lands every foe attack through Land and Hardest, and compares the result with the
 * worn outfit. Guard fills the shared _wearing list that SetCount reads, so Explain must run right
 * after the Guard call made for its own row. The craftable and stored lists are cached in statics,
 * and Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TomeOfArms
{
    /// <summary>Armor tried on without picking anything up. It dresses the character in memory and reports
    /// what would change. The character never wears a thing.</summary>
    internal static class Wardrobe
    {
        /// <summary>
        /// View names. Collect matches the shown view against Nearby, All and the kind names,
        /// ignoring case. Any other value, Carried included, lists only carried pieces, of every
        /// slot.
        /// </summary>
        internal const string Carried = "Carried";
        internal const string Nearby = "Nearby";
        internal const string All = "All";

        /// <summary>
        /// Filters for the kind views. Offer keeps an item only when its slot is in Slots, so
        /// Accessories takes both Accessory and Trinket pieces.
        /// </summary>
        internal static readonly Kind[] Kinds =
        {
            new Kind { Name = "Helmets", Slots = new[] { ArmorSlot.Helmet } },
            new Kind { Name = "Chest", Slots = new[] { ArmorSlot.Chest } },
            new Kind { Name = "Legs", Slots = new[] { ArmorSlot.Legs } },
            new Kind { Name = "Capes", Slots = new[] { ArmorSlot.Cape } },
            new Kind { Name = "Shields", Slots = new[] { ArmorSlot.Shield } },
            new Kind { Name = "Accessories", Slots = new[] { ArmorSlot.Accessory, ArmorSlot.Trinket } }
        };

        /// <summary>
        /// Build indexes this with (int)slot, so the order must follow ArmorSlot's numeric order.
        /// </summary>
        private static readonly string[] SlotNames = { "Helmet", "Chest", "Legs", "Cape", "Shield", "Accessory", "Trinket" };

        /// <summary>
        /// Maps the game's item type to an armor slot: Shoulder becomes Cape and Utility becomes
        /// Accessory. It returns false for a null item, null shared data or any other type, such as
        /// weapons, and then leaves slot as Helmet, which callers must ignore.
        /// </summary>
        internal static bool SlotOf(ItemDrop.ItemData item, out ArmorSlot slot)
        {
            // An out parameter must be assigned on every path, including the false ones.
            slot = ArmorSlot.Helmet;
            if (item == null || item.m_shared == null)
            {
                return false;
            }
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: slot = ArmorSlot.Helmet; return true;
                case ItemDrop.ItemData.ItemType.Chest: slot = ArmorSlot.Chest; return true;
                case ItemDrop.ItemData.ItemType.Legs: slot = ArmorSlot.Legs; return true;
                case ItemDrop.ItemData.ItemType.Shoulder: slot = ArmorSlot.Cape; return true;
                case ItemDrop.ItemData.ItemType.Shield: slot = ArmorSlot.Shield; return true;
                case ItemDrop.ItemData.ItemType.Utility: slot = ArmorSlot.Accessory; return true;
                case ItemDrop.ItemData.ItemType.Trinket: slot = ArmorSlot.Trinket; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Only these four slots add their own armor and resistances in Guard and show armor in
        /// Build. Shields, accessories and trinkets count only through their effects.
        /// </summary>
        private static bool IsBody(ArmorSlot slot)
        {
            return slot == ArmorSlot.Helmet || slot == ArmorSlot.Chest
                || slot == ArmorSlot.Legs || slot == ArmorSlot.Cape;
        }

        /// <summary>
        /// Returns null when no kind matches, including a null name. Collect reads null as no slot
        /// filter.
        /// </summary>
        internal static Kind FindKind(string name)
        {
            foreach (Kind kind in Kinds)
            {
                if (string.Equals(kind.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return kind;
                }
            }
            return null;
        }

        /// <summary>
        /// Makes the next Craftable and Stored calls rescan. A count of -1 never equals a real
        /// recipe count, and a stamp of -1000 seconds is always more than three seconds ago.
        /// </summary>
        internal static void Reset()
        {
            _craftable.Clear();
            _recipesSeen = -1;
            _stored.Clear();
            _storedAt = -1000f;
        }

        // ---------- What there is ----------

        // One of each armor piece an enabled recipe makes, by name. Read again when the recipe count changes.
        private static readonly List<ItemDrop> _craftable = new List<ItemDrop>();
        /// <summary>
        /// The cache is keyed by the recipe count alone, and -1 forces the first read.
        /// </summary>
        private static int _recipesSeen = -1;

        private static List<ItemDrop> Craftable()
        {
            ObjectDB db = ObjectDB.instance;
            // With no ObjectDB, the last list is returned, which is empty before any read.
            if (db == null || db.m_recipes == null || db.m_recipes.Count == _recipesSeen)
            {
                return _craftable;
            }
            _recipesSeen = db.m_recipes.Count;
            _craftable.Clear();
            // Pieces are deduplicated by shared name, so the first enabled recipe for a name wins.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null)
                {
                    continue;
                }
                ItemDrop.ItemData data = recipe.m_item.m_itemData;
                if (!SlotOf(data, out _) || string.IsNullOrEmpty(data.m_shared.m_name) || !seen.Add(data.m_shared.m_name))
                {
                    continue;
                }
                // Holds the prefab's ItemDrop, not item data; Collect turns it into an item
                // through WeaponCatalog.Fresh.
                _craftable.Add(recipe.m_item);
            }
            return _craftable;
        }

        /// <summary>
        /// Cache of armor pieces found in containers, with the unscaled time it was filled.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> _stored = new List<ItemDrop.ItemData>();
        private static float _storedAt = -1000f;
        private const float StoredSeconds = 3f;

        // Every armor piece in any loaded container, read again at most every few seconds.
        private static List<ItemDrop.ItemData> Stored()
        {
            // Within three seconds of the last scan, the same list is returned. Unscaled time
            // keeps advancing while the game's time scale is zero.
            if (Time.unscaledTime - _storedAt < StoredSeconds)
            {
                return _stored;
            }
            _storedAt = Time.unscaledTime;
            _stored.Clear();
            // Scans every loaded Container in the scene, unsorted, so Nearby means loaded rather
            // than within any set distance.
            Container[] containers = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
            foreach (Container container in containers)
            {
                Inventory inv = container != null ? container.GetInventory() : null;
                if (inv == null)
                {
                    continue;
                }
                foreach (ItemDrop.ItemData data in inv.GetAllItems())
                {
                    if (SlotOf(data, out _))
                    {
                        _stored.Add(data);
                    }
                }
            }
            return _stored;
        }

        // ---------- What is worn ----------

        private sealed class Outfit
        {
            /// <summary>
            /// Pieces currently equipped, taken from the inventory with null items and items
            /// without shared data left out.
            /// </summary>
            internal readonly List<ItemDrop.ItemData> Equipped = new List<ItemDrop.ItemData>();
            /// <summary>Status effects on the character that the worn gear does not bring itself.</summary>
            internal readonly List<StatusEffect> Others = new List<StatusEffect>();
            /// <summary>
            /// The shield if one is equipped, otherwise the current weapon when it has block power,
            /// otherwise null.
            /// </summary>
            internal ItemDrop.ItemData Blocker;
            /// <summary>
            /// Difficulty at the player's position times the global enemy damage rate. It stays 1
            /// when no Game instance exists.
            /// </summary>
            internal float Scale = 1f;
            /// <summary>
            /// Blocking skill factor, passed to GetBlockPower.
            /// </summary>
            internal float BlockSkill;
        }

        /// <summary>
        /// Builds one snapshot of the player per Collect call; every row is then measured against
        /// it.
        /// </summary>
        private static Outfit Dressed(Player player)
        {
            Outfit outfit = new Outfit();
            outfit.BlockSkill = player.GetSkillFactor(Skills.SkillType.Blocking);
            Inventory inv = player.GetInventory();
            if (inv != null)
            {
                foreach (ItemDrop.ItemData item in inv.GetEquippedItems())
                {
                    if (item != null && item.m_shared != null)
                    {
                        outfit.Equipped.Add(item);
                    }
                }
            }
            // The effects the worn gear brings, so they are not counted twice.
            HashSet<int> native = new HashSet<int>();
            foreach (ItemDrop.ItemData item in outfit.Equipped)
            {
                if (item.m_shared.m_equipStatusEffect != null)
                {
                    native.Add(item.m_shared.m_equipStatusEffect.NameHash());
                }
                if (item.m_shared.m_setStatusEffect != null)
                {
                    native.Add(item.m_shared.m_setStatusEffect.NameHash());
                }
            }
            SEMan seman = player.GetSEMan();
            if (seman != null)
            {
                foreach (StatusEffect effect in seman.GetStatusEffects())
                {
                    if (effect != null && !native.Contains(effect.NameHash()))
                    {
                        outfit.Others.Add(effect);
                    }
                }
            }
            // Block power comes from the shield, and only from a shield that is on.
            foreach (ItemDrop.ItemData item in outfit.Equipped)
            {
                ArmorSlot slot;
                if (SlotOf(item, out slot) && slot == ArmorSlot.Shield)
                {
                    outfit.Blocker = item;
                }
            }
            // Without a shield, the current weapon blocks when it has block power.
            if (outfit.Blocker == null)
            {
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                if (weapon != null && weapon.m_shared != null && weapon.m_shared.m_blockPower > 0f)
                {
                    outfit.Blocker = weapon;
                }
            }
            if (Game.instance != null)
            {
                // Worked example: with a scale of 1.5, an attack totalling 40 enters Land as 60,
                // before block, resistances and armor.
                outfit.Scale = Game.instance.GetDifficultyDamageScalePlayer(player.transform.position) * Game.m_enemyDamageRate;
            }
            return outfit;
        }

        /// <summary>
        /// Scratch list shared by Guard, SetCount and Explain, and overwritten by every Guard call.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> _wearing = new List<ItemDrop.ItemData>();
        private static readonly HashSet<string> _sets = new HashSet<string>(StringComparer.Ordinal);

        // What the body would then take, by running the game's own rules over a small stand-in: the character's
        // standing resistances, the gear on in its place, what that adds and what the sets add together.
        private static void Guard(Player player, Outfit outfit, ItemDrop.ItemData swap, ArmorSlot swapSlot, out HitData.DamageModifiers mods, out float armor)
        {
            // Builds the worn list: equipped pieces minus any piece in swapSlot, plus swap. With a
            // null swap, as in Collect or for a worn row, swapSlot is ignored.
            _wearing.Clear();
            foreach (ItemDrop.ItemData item in outfit.Equipped)
            {
                ArmorSlot slot;
                if (swap != null && SlotOf(item, out slot) && slot == swapSlot)
                {
                    continue;
                }
                _wearing.Add(item);
            }
            if (swap != null)
            {
                _wearing.Add(swap);
            }
            // Cloned so the player's own modifiers are never changed.
            mods = player.m_damageModifiers.Clone();
            armor = 0f;
            foreach (ItemDrop.ItemData item in _wearing)
            {
                ArmorSlot slot;
                // Order of effects: body pieces' resistances and armor first, then the other
                // effects, then each piece's equip effect, then completed set bonuses. Each later
                // effect sees the values left by the earlier ones.
                if (!SlotOf(item, out slot) || !IsBody(slot))
                {
                    continue;
                }
                if (item.m_shared.m_damageModifiers != null)
                {
                    mods.Apply(item.m_shared.m_damageModifiers);
                }
                armor += item.GetArmor();
            }
            foreach (StatusEffect effect in outfit.Others)
            {
                Apply(effect, ref mods, ref armor);
            }
            _sets.Clear();
            foreach (ItemDrop.ItemData item in _wearing)
            {
                ItemDrop.ItemData.SharedData shared = item.m_shared;
                if (shared.m_equipStatusEffect != null)
                {
                    Apply(shared.m_equipStatusEffect, ref mods, ref armor);
                }
                // A set bonus needs an effect, a set name and a size above one.
                if (shared.m_setStatusEffect == null || string.IsNullOrEmpty(shared.m_setName) || shared.m_setSize <= 1)
                {
                    continue;
                }
                // Each set is applied once. Example: with a set of three, the helmet and chest
                // worn and the set's legs swapped in, SetCount returns 3 and the bonus applies.
                // Without the legs it returns 2 and the bonus is skipped.
                if (!_sets.Add(shared.m_setName) || SetCount(shared.m_setName) < shared.m_setSize)
                {
                    continue;
                }
                Apply(shared.m_setStatusEffect, ref mods, ref armor);
            }
        }

        /// <summary>
        /// Counts pieces in _wearing with this set name, so it depends on the last Guard call.
        /// </summary>
        private static int SetCount(string setName)
        {
            int count = 0;
            foreach (ItemDrop.ItemData item in _wearing)
            {
                if (item.m_shared.m_setName == setName)
                {
                    count++;
                }
            }
            return count;
        }

        private static void Apply(StatusEffect effect, ref HitData.DamageModifiers mods, ref float armor)
        {
            // An effect that throws keeps whatever it changed before the throw, and the caller
            // carries on.
            try
            {
                effect.ModifyDamageMods(ref mods);
                effect.ModifyArmorMods(ref armor);
            }
            catch (Exception) { }
        }

        // What `attack` lands for: scaled, blocked when there is a blocker, then resisted and armored.
        private static float Land(HitData.DamageTypes attack, float scale, HitData.DamageModifiers mods, float armor, ItemDrop.ItemData blocker, float blockPower)
        {
            // Works on a fresh HitData with a cloned damage set, so the foe's attack data is left
            // as it was.
            HitData hit = new HitData();
            hit.m_damage = attack.Clone();
            // Multiplies every damage type by the outfit scale.
            hit.ApplyModifier(scale);
            // A block first takes the blocker's own resistances, then removes what its block power stops.
            if (blocker != null && blockPower > 0f)
            {
                // The blocker's own resistances act only on a blocked hit, not as part of the
                // body's resistances.
                List<HitData.DamageModPair> mine = blocker.m_shared.m_damageModifiers;
                if (mine != null && mine.Count > 0)
                {
                    HitData.DamageModifiers gear = new HitData.DamageModifiers();
                    gear.Apply(mine);
                    hit.ApplyResistance(gear, out _);
                }
                // The amount stopped is the blockable total minus what would remain if the block
                // power acted as armor on a copy of the hit. BlockDamage then takes that amount
                // off.
                HitData.DamageTypes held = hit.m_damage.Clone();
                held.ApplyArmor(blockPower);
                hit.BlockDamage(hit.GetTotalBlockableDamage() - held.GetTotalBlockableDamage());
            }
            // Body resistances and armor come after the block, so they only see what got past it.
            hit.ApplyResistance(mods, out _);
            hit.ApplyArmor(armor);
            return hit.GetTotalDamage();
        }

        /// <summary>What the foe's single hardest attack lands for, and which one that is, blocked with
        /// <paramref name="blocker"/> when one is given.</summary>
        private static float Hardest(Foe foe, float scale, HitData.DamageModifiers mods, float armor, ItemDrop.ItemData blocker, float blockPower, out FoeAttack which)
        {
            // Returns -1 with no foe or no attacks, and which stays null; callers treat a negative
            // result as no answer. On a tie the first attack is kept because the comparison is
            // strict.
            which = null;
            float hardest = -1f;
            if (foe == null)
            {
                return hardest;
            }
            foreach (FoeAttack attack in foe.Attacks)
            {
                float take = Land(attack.Damage, scale, mods, armor, blocker, blockPower);
                if (take > hardest)
                {
                    hardest = take;
                    which = attack;
                }
            }
            return hardest;
        }

        /// <summary>
        /// Zero for no item. Otherwise the power at the item's own quality and the given skill
        /// factor.
        /// </summary>
        private static float BlockPower(ItemDrop.ItemData item, float blockSkill)
        {
            return item == null ? 0f : item.GetBlockPower(item.m_quality, blockSkill);
        }

        // The dressed character's armor, and what the foe's hardest hit does to it.
        internal static float WornArmor;
        internal static float WornTaken = -1f;
        // Which attack that is, and what it does before resistances and armor.
        internal static string HardestName = "";
        /// <summary>
        /// The hardest attack's total times the outfit scale, before block, resistances and armor.
        /// </summary>
        internal static float HardestRaw;

        /// <summary>Fills <paramref name="into"/> with every armor piece carried and, by what is shown, those in
        /// containers nearby and those that can be crafted, with their numbers and what the foe would do.</summary>
        internal static void Collect(Player player, Foe foe, List<ArmorRow> into, string shown)
        {
            // Cleared first, so with no player or inventory, callers see an empty list and the
            // defaults.
            into.Clear();
            WornArmor = 0f;
            WornTaken = -1f;
            HardestName = "";
            HardestRaw = 0f;
            if (player == null)
            {
                return;
            }
            Inventory inv = player.GetInventory();
            if (inv == null)
            {
                return;
            }
            Kind kind = FindKind(shown);
            // A kind name or All gives carried, stored and craftable pieces; Nearby gives carried
            // and stored pieces. Only a kind name filters by slot.
            bool listCraftable = kind != null || string.Equals(shown, All, StringComparison.OrdinalIgnoreCase);
            bool listStored = listCraftable || string.Equals(shown, Nearby, StringComparison.OrdinalIgnoreCase);
            Outfit outfit = Dressed(player);
            HitData.DamageModifiers mods;
            float armor;
            // No swap, so the Helmet slot argument has no effect and the result is the outfit as
            // worn.
            Guard(player, outfit, null, ArmorSlot.Helmet, out mods, out armor);
            WornArmor = armor;
            // The hardest the dressed character takes, and the same with the worn blocker blocking.
            float wornBlocked = -1f;
            if (foe != null)
            {
                FoeAttack wornWhich;
                WornTaken = Hardest(foe, outfit.Scale, mods, armor, null, 0f, out wornWhich);
                if (wornWhich != null)
                {
                    HardestName = wornWhich.Name;
                    HardestRaw = wornWhich.Total * outfit.Scale;
                }
                if (outfit.Blocker != null)
                {
                    // The same worn outfit, but blocking with the worn blocker at its own block
                    // power.
                    wornBlocked = Hardest(foe, outfit.Scale, mods, armor, outfit.Blocker, BlockPower(outfit.Blocker, outfit.BlockSkill), out _);
                }
            }
            // One row per piece, quality and world level.
            Dictionary<string, ArmorRow> seen = new Dictionary<string, ArmorRow>(StringComparer.Ordinal);
            // Names already listed, so a craftable piece is not offered again.
            HashSet<string> named = new HashSet<string>(StringComparer.Ordinal);
            // Carried pieces go first, so they claim rows and names before stored and craftable
            // copies. A stored copy with the same key is counted into the carried row.
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                Offer(player, foe, outfit, wornBlocked, item, WeaponOrigin.Carried, kind, into, seen, named);
            }
            if (listStored)
            {
                foreach (ItemDrop.ItemData item in Stored())
                {
                    Offer(player, foe, outfit, wornBlocked, item, WeaponOrigin.Stored, kind, into, seen, named);
                }
            }
            // Craftable pieces, when a kind or everything is shown.
            if (listCraftable)
            {
                foreach (ItemDrop made in Craftable())
                {
                    // A recipe is skipped when any row already has that name, at any quality.
                    if (made == null || made.m_itemData == null || made.m_itemData.m_shared == null || named.Contains(made.m_itemData.m_shared.m_name))
                    {
                        continue;
                    }
                    // Craftable pieces are offered as the item data WeaponCatalog.Fresh returns
                    // for the prefab, with the Other origin.
                    Offer(player, foe, outfit, wornBlocked, WeaponCatalog.Fresh(made), WeaponOrigin.Other, kind, into, seen, named);
                }
            }
        }

        // Offers one item: left out when it is not of the kind shown, counted into its row when that row is
        // there, and built the first time.
        private static void Offer(Player player, Foe foe, Outfit outfit, float wornBlocked, ItemDrop.ItemData item,
            WeaponOrigin origin, Kind kind, List<ArmorRow> into, Dictionary<string, ArmorRow> seen, HashSet<string> names)
        {
            ArmorSlot slot;
            // Items that map to no armor slot are never listed.
            if (!SlotOf(item, out slot))
            {
                return;
            }
            if (kind != null && Array.IndexOf(kind.Slots, slot) < 0)
            {
                return;
            }
            // Only a carried piece can be worn; stored and craftable copies never are.
            bool worn = origin == WeaponOrigin.Carried && player.IsItemEquiped(item);
            // Copies of a piece at the same quality and world level share a row; a worn copy stands for it.
            string key = item.m_shared.m_name + "|" + item.m_quality.ToString() + "|" + item.m_worldLevel.ToString();
            ArmorRow existing;
            if (seen.TryGetValue(key, out existing))
            {
                // A worn copy found later stands for the row: the row is built again from it, as
                // worn, since its figures and tip were worked out for a copy swapped in.
                existing.Count++;
                if (worn && !existing.Worn)
                {
                    ArmorRow wornRow = Build(player, foe, outfit, wornBlocked, item, slot, true, origin);
                    wornRow.Count = existing.Count;
                    into[into.IndexOf(existing)] = wornRow;
                    seen[key] = wornRow;
                }
                return;
            }
            ArmorRow row = Build(player, foe, outfit, wornBlocked, item, slot, worn, origin);
            seen[key] = row;
            names.Add(item.m_shared.m_name);
            into.Add(row);
        }

        private static ArmorRow Build(Player player, Foe foe, Outfit outfit, float wornBlocked, ItemDrop.ItemData item,
            ArmorSlot slot, bool worn, WeaponOrigin origin)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            // At least 1, so a zero max quality still reads as level 1 of 1.
            int maxQuality = Mathf.Max(1, shared.m_maxQuality);
            // The icon variant is clamped into the icon array, and the icon is null when there are
            // no icons.
            ArmorRow row = new ArmorRow
            {
                Name = Bestiary.Localize(shared.m_name, shared.m_name),
                NameKey = shared.m_name,
                Icon = shared.m_icons != null && shared.m_icons.Length > 0
                    ? shared.m_icons[Mathf.Clamp(item.m_variant, 0, shared.m_icons.Length - 1)] : null,
                Item = item,
                Slot = slot,
                SlotName = SlotNames[(int)slot],
                Quality = item.m_quality,
                MaxQuality = maxQuality,
                Weight = shared.m_weight,
                Move = shared.m_movementModifier,
                Worn = worn,
                Origin = origin
            };
            // MaxArmor is the armor at max quality and the same world level.
            if (IsBody(slot))
            {
                row.Armor = item.GetArmor();
                row.MaxArmor = item.GetArmor(maxQuality, item.m_worldLevel);
            }
            if (slot == ArmorSlot.Shield)
            {
                // Block power uses the blocking skill of the dressed player, not of any other
                // blocker.
                row.Block = BlockPower(item, outfit.BlockSkill);
                row.BlockForce = item.GetDeflectionForce(item.m_quality);
                // A timed block multiplies the block power, and status effects may change that bonus.
                if (row.Block > 0f && shared.m_timedBlockBonus > 1f)
                {
                    // Example: block 50 with a timed bonus of 2 gives 100, which the player's
                    // status effects may then change.
                    float parry = row.Block * shared.m_timedBlockBonus;
                    player.GetSEMan().ModifyTimedBlockBonus(ref parry);
                    row.Parry = parry;
                    row.ParryBonus = shared.m_timedBlockBonus;
                }
            }
            Resistances(shared, out row.Resists, out row.Weak);
            row.Effect = EffectNames(shared);
            HitData.DamageModifiers mods;
            float armor;
            // A worn piece is measured as already on. Any other piece replaces whatever sits in
            // its slot.
            Guard(player, outfit, worn ? null : item, slot, out mods, out armor);
            if (foe != null)
            {
                // Only a shield row lands attacks as blocked, at its own block power.
                bool blocking = slot == ArmorSlot.Shield;
                row.Taken = Hardest(foe, outfit.Scale, mods, armor, blocking ? item : null,
                    blocking ? row.Block : 0f, out _);
                // A shield is compared with the worn blocker blocking, anything else with the dressed character.
                float wornTaken = blocking && wornBlocked >= 0f ? wornBlocked : WornTaken;
                if (row.Taken >= 0f && wornTaken >= 0f && !worn)
                {
                    // -1 means the piece lets through less damage, 1 more, and 0 within 0.05.
                    // Example: 29.9 against 30 gives -1, 30.02 gives 0. Compare is left unset for
                    // worn pieces and when there is no foe.
                    row.Compare = row.Taken < wornTaken - 0.05f ? -1 : row.Taken > wornTaken + 0.05f ? 1 : 0;
                }
            }
            row.Tip = Explain(player, foe, outfit, row, mods, armor);
            return row;
        }

        // The damage types a piece resists or is weak to, with the multiplier where it is not the plain one.
        private static void Resistances(ItemDrop.ItemData.SharedData shared, out string resists, out string weak)
        {
            // Only the piece's own modifiers and its equip effect count here; set bonuses do not,
            // and the armor result is discarded.
            HitData.DamageModifiers all = new HitData.DamageModifiers();
            if (shared.m_damageModifiers != null)
            {
                all.Apply(shared.m_damageModifiers);
            }
            float armor = 0f;
            if (shared.m_equipStatusEffect != null)
            {
                Apply(shared.m_equipStatusEffect, ref all, ref armor);
            }
            StringBuilder res = new StringBuilder();
            StringBuilder wk = new StringBuilder();
            // Damage types come in the order of Bestiary.Described.
            foreach (KeyValuePair<HitData.DamageType, string> type in Bestiary.Described)
            {
                // Chop and pickaxe are left out.
                if (type.Key == HitData.DamageType.Chop || type.Key == HitData.DamageType.Pickaxe)
                {
                    continue;
                }
                // Capitalizes the first letter, so each description must be at least one character
                // long.
                string name = char.ToUpperInvariant(type.Value[0]) + type.Value.Substring(1);
                switch (all.GetModifier(type.Key))
                {
                    // Plain Resistant and Weak appear without a multiplier; Immune and Ignore both
                    // show as times zero, and any other modifier is not listed.
                    case HitData.DamageModifier.SlightlyResistant: Add(res, name + " ×0.75"); break;
                    case HitData.DamageModifier.Resistant: Add(res, name); break;
                    case HitData.DamageModifier.VeryResistant: Add(res, name + " ×0.25"); break;
                    case HitData.DamageModifier.Immune:
                    case HitData.DamageModifier.Ignore: Add(res, name + " ×0"); break;
                    case HitData.DamageModifier.SlightlyWeak: Add(wk, name + " ×1.25"); break;
                    case HitData.DamageModifier.Weak: Add(wk, name); break;
                    case HitData.DamageModifier.VeryWeak: Add(wk, name + " ×2"); break;
                }
            }
            resists = res.ToString();
            weak = wk.ToString();
        }

        /// <summary>
        /// Joins parts with a comma and a space.
        /// </summary>
        private static void Add(StringBuilder sb, string part)
        {
            if (sb.Length > 0)
            {
                sb.Append(", ");
            }
            sb.Append(part);
        }

        /// <summary>
        /// Falls back to the Unity object name when the localized text is empty.
        /// </summary>
        private static string EffectName(StatusEffect effect)
        {
            // m_name is a translation key.
            string name = Bestiary.Localize(effect.m_name, effect.name);
            return string.IsNullOrEmpty(name) ? effect.name : name;
        }

        // The effect a piece carries by being worn, the one its set adds, and its eitr regen.
        private static string EffectNames(ItemDrop.ItemData.SharedData shared)
        {
            StringBuilder sb = new StringBuilder();
            if (shared.m_equipStatusEffect != null)
            {
                sb.Append(EffectName(shared.m_equipStatusEffect));
            }
            if (shared.m_setStatusEffect != null && shared.m_setSize > 1)
            {
                if (sb.Length > 0)
                {
                    sb.Append("  ·  ");
                }
                sb.Append("Set of ").Append(shared.m_setSize).Append(": ").Append(EffectName(shared.m_setStatusEffect));
            }
            if (shared.m_eitrRegenModifier != 0f)
            {
                if (sb.Length > 0)
                {
                    sb.Append("  ·  ");
                }
                sb.Append("Eitr regen ").Append(Percent(shared.m_eitrRegenModifier));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Empty for zero. The sign is added only for positive values, because negative values
        /// carry their own. Examples: 0.05 gives "+5%", -0.125 gives "-12.5%". One decimal at most,
        /// in invariant culture.
        /// </summary>
        internal static string Percent(float fraction)
        {
            if (fraction == 0f)
            {
                return "";
            }
            float value = fraction * 100f;
            string text = value.ToString("0.#", CultureInfo.InvariantCulture);
            return (value > 0f ? "+" : "") + text + "%";
        }

        // What a status effect's tooltip says at this level, localized.
        private static string EffectText(StatusEffect effect, int quality, float skill)
        {
            try
            {
                // SetLevel is called on the effect object itself before its tooltip is read, so
                // the tooltip matches the row's quality.
                effect.SetLevel(quality, skill);
                string text = effect.GetTooltipString();
                if (string.IsNullOrEmpty(text))
                {
                    return "";
                }
                if (Localization.instance != null)
                {
                    text = Localization.instance.Localize(text);
                }
                // Any exception gives an empty string, so the tip simply leaves the text out.
                return text.Trim('\n', ' ');
            }
            catch (Exception)
            {
                return "";
            }
        }

        // ---------- Tips ----------

        private const string Soft = "<color=#c7bfb3>";

        /// <summary>
        /// Builds the row's rich-text tip. mods and armor are the values Guard produced for this
        /// row, and _wearing must still hold that call's list.
        /// </summary>
        private static string Explain(Player player, Foe foe, Outfit outfit, ArmorRow row, HitData.DamageModifiers mods, float armor)
        {
            ItemDrop.ItemData.SharedData shared = row.Item.m_shared;
            StringBuilder sb = new StringBuilder();
            sb.Append("<b>").Append(row.Name).Append("</b>");
            sb.Append('\n').Append(Soft).Append(row.SlotName);
            // The level appears only for pieces that can be upgraded.
            if (row.MaxQuality > 1)
            {
                sb.Append(", level ").Append(row.Quality).Append(" of ").Append(row.MaxQuality);
            }
            // Worn takes precedence over origin, and an unworn carried piece adds nothing here.
            if (row.Worn)
            {
                sb.Append(", worn");
            }
            else if (row.Origin == WeaponOrigin.Stored)
            {
                sb.Append(", in a chest nearby");
            }
            else if (row.Origin == WeaponOrigin.Other)
            {
                sb.Append(", not made");
            }
            sb.Append("</color>");
            if (row.Armor > 0f)
            {
                sb.Append("\nArmor: ").Append(Arsenal.Number(row.Armor));
                // The max-level armor hint appears only below max level.
                if (row.MaxQuality > 1 && row.Quality < row.MaxQuality)
                {
                    sb.Append(Soft).Append("  (").Append(Arsenal.Number(row.MaxArmor)).Append(" at level ").Append(row.MaxQuality).Append(")</color>");
                }
            }
            if (row.Block > 0f)
            {
                sb.Append("\nBlock: ").Append(Arsenal.Number(row.Block));
                if (row.Parry > 0f)
                {
                    sb.Append("    Parry: ").Append(Arsenal.Number(row.Parry));
                }
                if (row.BlockForce > 0f)
                {
                    sb.Append("    Block Force: ").Append(Arsenal.Number(row.BlockForce));
                }
            }
            if (row.Resists.Length > 0)
            {
                sb.Append("\nResists: ").Append(row.Resists);
            }
            if (row.Weak.Length > 0)
            {
                sb.Append("\nWeak to: ").Append(row.Weak);
            }
            Modifier(sb, "Movement speed", shared.m_movementModifier);
            Modifier(sb, "Eitr regen", shared.m_eitrRegenModifier);
            Modifier(sb, "Heat resistance", shared.m_heatResistanceModifier);
            Modifier(sb, "Attack stamina", shared.m_attackStaminaModifier);
            Modifier(sb, "Block stamina", shared.m_blockStaminaModifier);
            Modifier(sb, "Dodge stamina", shared.m_dodgeStaminaModifier);
            Modifier(sb, "Run stamina", shared.m_runStaminaModifier);
            Modifier(sb, "Jump stamina", shared.m_jumpStaminaModifier);
            Modifier(sb, "Sneak stamina", shared.m_sneakStaminaModifier);
            Modifier(sb, "Swim stamina", shared.m_swimStaminaModifier);
            Modifier(sb, "Building stamina", shared.m_homeItemsStaminaModifier);
            // The item's skill level, used only to set effect tooltip levels.
            float skill = player.GetSkillLevel(shared.m_skillType);
            if (shared.m_equipStatusEffect != null)
            {
                sb.Append("\n<color=#ffb852>").Append(EffectName(shared.m_equipStatusEffect)).Append("</color>");
                string effect = EffectText(shared.m_equipStatusEffect, row.Quality, skill);
                if (effect.Length > 0)
                {
                    sb.Append('\n').Append(effect);
                }
            }
            if (shared.m_setStatusEffect != null && shared.m_setSize > 1)
            {
                // Counted over this row's worn list, which includes the piece when it is not worn.
                // Min keeps extra pieces from showing as more than the set size.
                int worn = SetCount(shared.m_setName);
                sb.Append("\n<color=#ffb852>Set of ").Append(shared.m_setSize).Append(": ").Append(EffectName(shared.m_setStatusEffect)).Append("</color>")
                  .Append(Soft).Append("  (").Append(Mathf.Min(worn, shared.m_setSize)).Append(" of ").Append(shared.m_setSize).Append(" with this on)</color>");
                string effect = EffectText(shared.m_setStatusEffect, row.Quality, skill);
                if (effect.Length > 0)
                {
                    sb.Append('\n').Append(effect);
                }
            }
            if (foe != null && foe.Attacks.Count > 0)
            {
                bool blocking = row.Slot == ArmorSlot.Shield;
                sb.Append("\n\n").Append(foe.Name);
                if (blocking)
                {
                    sb.Append(", blocked with this:");
                }
                else if (row.Worn)
                {
                    sb.Append(", as you are dressed (").Append(Arsenal.Number(armor)).Append(" armor):");
                }
                else
                {
                    sb.Append(", with this on (").Append(Arsenal.Number(armor)).Append(" armor):");
                }
                // At most six attacks are listed. Example: with nine attacks, six lines are
                // followed by "and 3 more".
                int shown = 0;
                foreach (FoeAttack attack in foe.Attacks)
                {
                    if (shown++ >= 6)
                    {
                        sb.Append('\n').Append(Soft).Append("and ").Append(foe.Attacks.Count - 6).Append(" more</color>");
                        break;
                    }
                    // Each line shows the scaled raw total, then what lands after block,
                    // resistances and armor.
                    float take = Land(attack.Damage, outfit.Scale, mods, armor,
                        blocking ? row.Item : null, blocking ? row.Block : 0f);
                    sb.Append('\n').Append(attack.Name).Append(": ").Append(Arsenal.Number(attack.Total * outfit.Scale)).Append(" → ").Append(Arsenal.Number(take));
                }
                // What the foe's hardest hit does when parried.
                if (blocking && row.Parry > 0f)
                {
                    // A parry is computed like a block, with the parry value as block power. Max
                    // keeps the shown figure from going below zero.
                    float parried = Hardest(foe, outfit.Scale, mods, armor, row.Item, row.Parry, out _);
                    sb.Append('\n').Append(Soft).Append("Parried, its hardest hit does ").Append(Arsenal.Number(Mathf.Max(0f, parried))).Append(".</color>");
                }
                sb.Append('\n').Append(Soft).Append("At no stars. A star adds half again before armor.</color>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Zero modifiers are skipped; Percent supplies the sign.
        /// </summary>
        private static void Modifier(StringBuilder sb, string name, float fraction)
        {
            if (fraction == 0f)
            {
                return;
            }
            sb.Append('\n').Append(name).Append(": ").Append(Percent(fraction));
        }

        /// <summary>
        /// A named tab and the armor slots it lists.
        /// </summary>
        internal sealed class Kind
        {
            internal string Name;
            internal ArmorSlot[] Slots;
        }
    }
}
