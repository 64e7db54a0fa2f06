/*
 * Builds, on first demand, a cached bestiary from the creature prefabs of the current scene,
 * merging prefabs that share a name key and damage modifiers into one row, and keeps lookups from
 * prefab name and from name key to those rows. Build reads each prefab, folds duplicates, gives
 * clashing display names a suffix, then reads the spawn system to fill each row's spawn biomes and
 * home, and a young form takes the home of what it grows into. All lookups and Nearby run Build
 * lazily, and Reset clears the shared static caches so the next call rebuilds. The rest formats a
 * row's damage modifiers for display and, on each call with nothing cached, reads a humanoid foe's
 * weapons to estimate every attack's damage by type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TomeOfArms
{
    /// <summary>
    /// The enemies from this world's prefabs, read the first time they are asked for.
    ///
    /// Two prefabs with the same name and the same damage modifiers are one foe. The row keeps the form
    /// from the earliest biome, or the tougher one, and every prefab of it points at that row.
    ///
    /// The spawn tables say which biome a foe lives in. A creature that grows into another lives where
    /// the grown one does.
    /// </summary>
    internal static class Bestiary
    {
        /// <summary>
        /// One row per kept form, in the order prefabs were read until Build sorts it by display
        /// name at the end.
        /// </summary>
        private static readonly List<Foe> _all = new List<Foe>();
        /// <summary>
        /// Every accepted prefab name, matched without regard to case, points at its kept row,
        /// including prefabs whose own form was merged into another.
        /// </summary>
        private static readonly Dictionary<string, Foe> _byPrefab = new Dictionary<string, Foe>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Name key to row, compared case-sensitively; where rows share a key, this holds the one
        /// with the most health.
        /// </summary>
        private static readonly Dictionary<string, Foe> _byNameKey = new Dictionary<string, Foe>(StringComparer.Ordinal);
        /// <summary>
        /// Set only once Build finds a scene, and it stays set even if the read throws partway.
        /// </summary>
        private static bool _built;

        internal const string AllBiomes = "";
        /// <summary>
        /// The filter choice InBiome answers with bosses only.
        /// </summary>
        internal const string Bosses = "Bosses";

        // In the order the game unlocks them, which is the order people walk them.
        internal static readonly KeyValuePair<Heightmap.Biome, string>[] BiomeNames =
        {
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Meadows, "Meadows"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.BlackForest, "Black Forest"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Swamp, "Swamp"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Ocean, "Ocean"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Mountain, "Mountain"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Plains, "Plains"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Mistlands, "Mistlands"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.AshLands, "Ashlands"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.DeepNorth, "Deep North"),
        };

        // The damage types a foe's modifiers are read for, chop and pickaxe last.
        internal static readonly KeyValuePair<HitData.DamageType, string>[] Described =
        {
            new KeyValuePair<HitData.DamageType, string>(HitData.DamageType.Blunt,     "blunt"),
            new KeyValuePair<HitData.DamageType, string>(HitData.DamageType.Slash,     "slash"),
            new KeyValuePair<HitData.DamageType, string>(HitData.DamageType.Pierce,    "pierce"),
            new KeyValuePair<HitData.DamageType, string>(HitData.DamageType.Fire,      "fire"),
            new KeyValuePair<HitData.DamageType, string>(HitData.DamageType.Frost,     "frost"),
            new KeyValuePair<HitData.DamageType, string>(HitData.DamageType.Lightning, "lightning"),
            new KeyValuePair<HitData.DamageType, string>(HitData.DamageType.Poison,    "poison"),
            new KeyValuePair<HitData.DamageType, string>(HitData.DamageType.Spirit,    "spirit"),
            new KeyValuePair<HitData.DamageType, string>(HitData.DamageType.Chop,      "chop"),
            new KeyValuePair<HitData.DamageType, string>(HitData.DamageType.Pickaxe,   "pickaxe"),
        };

        /// <summary>
        /// Empties all three caches and clears the built flag so the next All, Find, FindByNameKey
        /// or Nearby call runs Build again; the once-only attack warning flag is left as it is.
        /// </summary>
        internal static void Reset()
        {
            _all.Clear();
            _byPrefab.Clear();
            _byNameKey.Clear();
            _built = false;
        }

        /// <summary>
        /// Returns the shared cached list itself, so a change made by a caller is seen by every
        /// later caller; if no scene existed yet the list is empty and Build is tried again on the
        /// next call.
        /// </summary>
        internal static List<Foe> All()
        {
            if (!_built)
            {
                Build();
            }

            return _all;
        }

        /// <summary>
        /// Looks a prefab name up without regard to case, and a prefab merged into another form
        /// returns the kept form's row; null or empty returns null without building.
        /// </summary>
        internal static Foe Find(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return null;
            }

            if (!_built)
            {
                Build();
            }

            return _byPrefab.TryGetValue(prefab, out Foe foe) ? foe : null;
        }

        /// <summary>
        /// The blueprint for a creature by its name key, or null.
        /// </summary>
        internal static Foe FindByNameKey(string nameKey)
        {
            if (string.IsNullOrEmpty(nameKey))
            {
                return null;
            }

            if (!_built)
            {
                Build();
            }

            // Where several rows share this key, the one returned is the one with the most health,
            // as chosen near the end of Build.
            return _byNameKey.TryGetValue(nameKey, out Foe foe) ? foe : null;
        }

        /// <summary>
        /// Whatever is standing near the player right now, each once, nearest first.
        /// A crowd of one kind is a row of one kind, not a screen of it.
        /// </summary>
        internal static List<Foe> Nearby(Player player, float range)
        {
            List<Foe> found = new List<Foe>();
            if (player == null)
            {
                return found;
            }

            if (!_built)
            {
                Build();
            }

            // By the blueprint, not the creature: two of the same kind are one row.
            Dictionary<Foe, float> distances = new Dictionary<Foe, float>();
            Vector3 here = player.transform.position;

            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character character = all[i];
                if (character == null || character.IsPlayer() || character.IsDead())
                {
                    continue;
                }

                // A live creature is matched first by its prefab name, then by its trimmed name
                // key, so an instance whose prefab name is not in the map can still find the row
                // of its kind; one matching neither is skipped.
                if (!_byPrefab.TryGetValue(Utils.GetPrefabName(character.gameObject) ?? "", out Foe foe))
                {
                    string nameKey = (character.m_name ?? "").Trim();
                    if (nameKey.Length == 0 || !_byNameKey.TryGetValue(nameKey, out foe))
                    {
                        continue;
                    }
                }

                float d = Vector3.Distance(here, character.transform.position);
                // A creature exactly at the range still counts, since only a greater distance is
                // skipped.
                if (d > range)
                {
                    continue;
                }

                // Only the nearest distance per row is kept: two of one kind at 8 and 3 give one
                // row at 3.
                if (!distances.TryGetValue(foe, out float best) || d < best)
                {
                    distances[foe] = d;
                }
            }

            foreach (KeyValuePair<Foe, float> pair in distances)
            {
                found.Add(pair.Key);
            }

            // Sorted ascending by that nearest distance, so the closest kind comes first.
            found.Sort((a, b) => distances[a].CompareTo(distances[b]));
            return found;
        }

        /// <summary>
        /// Clears the caches first so a rebuild never mixes old and new rows. With no scene it
        /// returns with the built flag still false, so the next lookup tries again.
        /// </summary>
        private static void Build()
        {
            _all.Clear();
            _byPrefab.Clear();
            _byNameKey.Clear();

            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }

            // Set before reading, so a read that throws leaves whatever rows were gathered and is
            // not retried until Reset.
            _built = true;

            try
            {
                // Two prefabs are the same foe when they are called the same thing and have the same
                // resistances.
                Dictionary<string, Foe> forms = new Dictionary<string, Foe>(StringComparer.Ordinal);

                List<GameObject> prefabs = scene.m_prefabs;
                for (int i = 0; i < prefabs.Count; i++)
                {
                    GameObject go = prefabs[i];
                    if (go == null)
                    {
                        continue;
                    }

                    Character character = go.GetComponent<Character>();
                    // Only prefabs carrying a Character other than the player are considered.
                    if (character == null || character is Player)
                    {
                        continue;
                    }

                    // A training dummy has no AI of its own but still gets a page.
                    bool dummy = character.m_faction == Character.Faction.TrainingDummy;

                    // Without an AI it does not fight.
                    if (!dummy && go.GetComponent<BaseAI>() == null)
                    {
                        continue;
                    }

                    string nameKey = (character.m_name ?? "").Trim();
                    if (nameKey.Length == 0)
                    {
                        continue;
                    }

                    // Players and what players spawn are not foes.
                    if (character.m_faction == Character.Faction.Players ||
                        character.m_faction == Character.Faction.PlayerSpawned)
                    {
                        continue;
                    }

                    // A name the language file does not know is left out.
                    if (!Named(nameKey))
                    {
                        continue;
                    }

                    Growup grows = go.GetComponent<Growup>();
                    // The candidate starts with biomes guessed from its faction plus the extra
                    // from AlsoFoundIn; ReadBiomes later replaces that guess for any foe a spawn
                    // table names.
                    Foe candidate = new Foe
                    {
                        Prefab     = go.name ?? "",
                        NameKey    = nameKey,
                        Name       = StripTags(Localize(nameKey, go.name)),
                        GrowsInto  = grows != null && grows.m_grownPrefab != null ? grows.m_grownPrefab.name : null,
                        Health     = character.m_health,
                        Boss       = character.m_boss || character.m_faction == Character.Faction.Boss,
                        Dummy      = dummy,
                        Biomes     = BiomeFromFaction(character.m_faction) | AlsoFoundIn(nameKey),
                        Faction    = character.m_faction,
                        Mods       = character.m_damageModifiers,
                    };

                    // Weak spots are read before the merge below, because a winning form that has
                    // none takes over the losing form's.
                    ReadWeakSpots(character, candidate);

                    // Every prefab is stored, and points at whichever form of its foe is kept.
                    _byPrefab[candidate.Prefab] = candidate;

                    // The merge key is the trimmed name key plus the ten modifier values, so one
                    // name with different resistances stays as separate rows.
                    string key = nameKey + "|" + Signature(candidate.Mods);
                    if (forms.TryGetValue(key, out Foe kept))
                    {
                        // When Prefers picks the candidate, it takes the kept row's place in
                        // the list instead of being appended, and Repoint moves every prefab that
                        // pointed at the old form over to it.
                        if (Prefers(candidate, kept))
                        {
                            if (candidate.WeakSpots.Count == 0)
                            {
                                candidate.WeakSpots.AddRange(kept.WeakSpots);
                            }

                            int index = _all.IndexOf(kept);
                            if (index >= 0)
                            {
                                _all[index] = candidate;
                            }

                            forms[key] = candidate;
                            Repoint(kept, candidate);
                        }
                        else
                        {
                            // Otherwise this prefab is redirected to the form already kept,
                            // replacing the assignment made above.
                            _byPrefab[candidate.Prefab] = kept;
                        }
                    }
                    else
                    {
                        forms[key] = candidate;
                        _all.Add(candidate);
                    }
                }

                // Two rows that read the same are told apart by their prefab.
                Dictionary<string, int> withName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (Foe foe in _all)
                {
                    // Display names are counted without regard to case; any name held by two or
                    // more rows has the prefab appended in brackets to each of them, while a
                    // unique name is left as it is.
                    withName[foe.Name] = withName.TryGetValue(foe.Name, out int n) ? n + 1 : 1;
                }

                foreach (Foe foe in _all)
                {
                    if (withName[foe.Name] > 1)
                    {
                        foe.Name += " (" + foe.Prefab + ")";
                    }
                }

                // Name key to blueprint: where two rows share a name key, the one with more health.
                foreach (Foe foe in _all)
                {
                    // Only strictly greater health replaces, so on a tie the row earlier in the
                    // list keeps the key.
                    if (!_byNameKey.TryGetValue(foe.NameKey, out Foe kept) || foe.Health > kept.Health)
                    {
                        _byNameKey[foe.NameKey] = foe;
                    }
                }

                // Must run after the prefab map is complete, since it finds foes only through that
                // map, and before HomeOf, which reads the Ungated and Gated masks it fills.
                ReadBiomes();

                // Where each one lives.
                foreach (Foe foe in _all)
                {
                    foe.Home = HomeOf(foe);
                }

                // A young creature lives where the one it grows into does.
                foreach (Foe foe in _all)
                {
                    // Runs after every home is set, and a young form whose grown prefab has no
                    // home keeps its own.
                    if (!string.IsNullOrEmpty(foe.GrowsInto) &&
                        _byPrefab.TryGetValue(foe.GrowsInto, out Foe grown) &&
                        grown != foe &&
                        grown.Home != Heightmap.Biome.None)
                    {
                        foe.Home = grown.Home;
                    }
                }

                // The final order is by display name, ignoring case, after the bracketed prefab
                // names are added.
                _all.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

                TomeOfArmsMod.Log.LogInfo($"Tome of Arms read {_all.Count} creature(s) from this world's prefabs.");
            }
            catch (Exception e)
            {
                // Any failure ends the read, leaving the rows gathered so far in place.
                TomeOfArmsMod.Log.LogWarning($"Tome of Arms could not read the creature list, so no enemy can be picked: {e}");
            }
        }

        // A weak spot that answers the same as the foe, or as a spot already kept, adds nothing.
        private static void ReadWeakSpots(Character character, Foe foe)
        {
            if (character.m_weakSpots == null)
            {
                return;
            }

            // The set starts with the foe's own signature, so a spot identical to the body is
            // never added, and each later spot is tested against every spot already kept.
            var kept = new HashSet<string> { Signature(foe.Mods) };
            foreach (var spot in character.m_weakSpots)
            {
                if (spot == null)
                {
                    continue;
                }

                string sig = Signature(spot.m_damageModifiers);
                if (!kept.Add(sig))
                {
                    continue;
                }

                // Each kept spot records the spot object's name and its modifiers.
                foe.WeakSpots.Add(new WeakSpotInfo
                {
                    Name  = spot.gameObject.name ?? "",
                    Mods  = spot.m_damageModifiers,
                });
            }
        }

        /// <summary>
        /// Prefers the form whose faction biome comes earlier in BiomeNames, then on equal rank the
        /// one with strictly more health. For example a ForestMonsters form at rank 1 beats a
        /// PlainsMonsters form at rank 5, and a faction with no biome ranks 99 and loses to any
        /// that has one.
        /// </summary>
        private static bool Prefers(Foe candidate, Foe kept)
        {
            int candidateRank = BiomeRank(BiomeFromFaction(candidate.Faction));
            int keptRank = BiomeRank(BiomeFromFaction(kept.Faction));
            if (candidateRank != keptRank)
            {
                return candidateRank < keptRank;
            }

            return candidate.Health > kept.Health;
        }

        /// <summary>
        /// Returns the index in BiomeNames, or 99 for any biome not listed, None included, so
        /// unplaced forms rank after every listed biome; the match is exact, so a mask of several
        /// biomes also gets 99.
        /// </summary>
        private static int BiomeRank(Heightmap.Biome biome)
        {
            for (int i = 0; i < BiomeNames.Length; i++)
            {
                if (BiomeNames[i].Key == biome)
                {
                    return i;
                }
            }

            return 99;
        }

        /// <summary>
        /// With no localization loaded every key passes; otherwise a key counts as named only if
        /// its translation is non-empty, differs from the key and does not start with a bracket.
        /// </summary>
        private static bool Named(string key)
        {
            if (Localization.instance == null)
            {
                return true;
            }

            string text = Localization.instance.Localize(key);
            return !string.IsNullOrEmpty(text) && text != key && !text.StartsWith("[", StringComparison.Ordinal);
        }

        /// <summary>
        /// Drops every character from a '&lt;' up to the next '&gt;', so a name wrapped in a colour
        /// or bold tag pair comes out as the bare name. A '&lt;' with no closing '&gt;' drops the
        /// rest of the text, and a '&gt;' outside a tag is kept.
        /// </summary>
        private static string StripTags(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0)
            {
                return text;
            }

            StringBuilder sb = new StringBuilder(text.Length);
            bool inTag = false;
            foreach (char c in text)
            {
                if (c == '<')
                {
                    inTag = true;
                }
                else if (c == '>' && inTag)
                {
                    inTag = false;
                }
                else if (!inTag)
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        // Every prefab that pointed at the form no longer kept points at the new one.
        private static void Repoint(Foe from, Foe to)
        {
            List<string> prefabs = new List<string>();
            foreach (KeyValuePair<string, Foe> pair in _byPrefab)
            {
                if (pair.Value == from)
                {
                    prefabs.Add(pair.Key);
                }
            }

            foreach (string prefab in prefabs)
            {
                _byPrefab[prefab] = to;
            }
        }

        /// <summary>
        /// Joins the ten modifier values as integers in a fixed order, so two sets give the same
        /// string only when every type matches; the string serves as the merge key in Build and the
        /// duplicate test in ReadWeakSpots.
        /// </summary>
        private static string Signature(HitData.DamageModifiers m)
        {
            return $"{(int)m.m_blunt},{(int)m.m_slash},{(int)m.m_pierce},{(int)m.m_chop},{(int)m.m_pickaxe}," +
                   $"{(int)m.m_fire},{(int)m.m_frost},{(int)m.m_lightning},{(int)m.m_poison},{(int)m.m_spirit}";
        }

        /// <summary>
        /// Returns the translation when it passes the same test as Named. Otherwise a key with no
        /// leading dollar sign is returned as it stands, and a dollar key falls back to the
        /// fallback, or, when that is null, to the key with its dollar signs trimmed; an
        /// untranslated dollar key with a prefab name as fallback gives that prefab name.
        /// </summary>
        internal static string Localize(string key, string fallback)
        {
            if (string.IsNullOrEmpty(key))
            {
                return fallback ?? "";
            }

            if (Localization.instance != null)
            {
                string text = Localization.instance.Localize(key);
                if (!string.IsNullOrEmpty(text) && text != key && !text.StartsWith("[", StringComparison.Ordinal))
                {
                    return text;
                }
            }

            if (!key.StartsWith("$", StringComparison.Ordinal))
            {
                return key;
            }

            return fallback ?? key.TrimStart('$');
        }

        /// <summary>
        /// A null or empty choice passes every foe, and Bosses passes bosses only. A biome name
        /// passes non-bosses whose single Home equals it, not every biome in Biomes, and a choice
        /// matching no name passes everything.
        /// </summary>
        internal static bool InBiome(Foe foe, string choice)
        {
            if (string.IsNullOrEmpty(choice))
            {
                return true;
            }

            if (choice == Bosses)
            {
                return foe.Boss;
            }

            foreach (var b in BiomeNames)
            {
                if (b.Value == choice)
                {
                    return !foe.Boss && foe.Home == b.Key;
                }
            }

            return true;
        }

        /// <summary>
        /// Boss outranks training dummy, which outranks home biome; a foe with no listed home gets
        /// an empty string.
        /// </summary>
        internal static string TierName(Foe foe)
        {
            if (foe.Boss)
            {
                return "boss";
            }

            if (foe.Dummy)
            {
                return "training";
            }

            foreach (var b in BiomeNames)
            {
                if (foe.Home == b.Key)
                {
                    return b.Value;
                }
            }

            return "";
        }

        /// <summary>
        /// A first guess of biome from faction, used for ranking in Prefers, for the starting
        /// Biomes and as the fallback home; a faction not listed gives None.
        /// </summary>
        private static Heightmap.Biome BiomeFromFaction(Character.Faction faction)
        {
            switch (faction)
            {
                case Character.Faction.AnimalsVeg:
                    return Heightmap.Biome.Meadows;
                case Character.Faction.ForestMonsters:
                    return Heightmap.Biome.BlackForest;
                case Character.Faction.Undead:
                    return Heightmap.Biome.Swamp;
                case Character.Faction.SeaMonsters:
                    return Heightmap.Biome.Ocean;
                case Character.Faction.MountainMonsters:
                    return Heightmap.Biome.Mountain;
                case Character.Faction.PlainsMonsters:
                    return Heightmap.Biome.Plains;
                case Character.Faction.MistlandsMonsters:
                    return Heightmap.Biome.Mistlands;
                case Character.Faction.Dverger:
                    return Heightmap.Biome.Mistlands;
                case Character.Faction.Demon:
                    return Heightmap.Biome.AshLands;
                case Character.Faction.AshlandsMonsters:
                    return Heightmap.Biome.AshLands;
                default:
                    return Heightmap.Biome.None;
            }
        }

        /// <summary>
        /// Three exact, case-sensitive name keys get Black Forest as an extra biome, and HomeOf
        /// makes it their home ahead of any spawn data.
        /// </summary>
        private static Heightmap.Biome AlsoFoundIn(string nameKey)
        {
            if (nameKey == "$enemy_skeleton" || nameKey == "$enemy_skeletonpoison" || nameKey == "$enemy_ghost")
            {
                return Heightmap.Biome.BlackForest;
            }

            return Heightmap.Biome.None;
        }

        /// <summary>
        /// Precedence runs: the two fixed prefabs, then the AlsoFoundIn extra, then spawn-table
        /// bands, then the faction guess.
        /// </summary>
        private static Heightmap.Biome HomeOf(Foe foe)
        {
            // Two are said flat rather than by band.
            if (foe.Prefab == "Surtling")
            {
                return Heightmap.Biome.Swamp;
            }

            if (foe.Prefab == "BlobTar")
            {
                return Heightmap.Biome.Plains;
            }

            Heightmap.Biome alsoFoundIn = AlsoFoundIn(foe.NameKey);
            if (alsoFoundIn != Heightmap.Biome.None)
            {
                return alsoFoundIn;
            }

            Heightmap.Biome factionBiome = BiomeFromFaction(foe.Faction);

            // Spawns that need no key or event say more than those that do.
            Heightmap.Biome bands = foe.Ungated != Heightmap.Biome.None ? foe.Ungated : foe.Gated;
            // Gated bands are used only when no ungated spawn exists, and the two masks are never
            // merged.
            if (bands == Heightmap.Biome.None)
            {
                return factionBiome;
            }

            // One-biome factions keep their own biome when the spawn tables name it.
            if (OneBiomeFaction(foe.Faction) && (bands & factionBiome) != 0)
            {
                // For example a PlainsMonsters foe spawning in Meadows and Plains keeps Plains
                // instead of taking the earlier Meadows.
                return factionBiome;
            }

            // Otherwise the earliest biome it spawns in.
            foreach (var b in BiomeNames)
            {
                // Any other faction takes the earliest listed biome it spawns in: bands of Swamp
                // and Black Forest give Black Forest.
                if ((bands & b.Key) != 0)
                {
                    return b.Key;
                }
            }

            return factionBiome;
        }

        /// <summary>
        /// Factions whose foes keep their faction biome as home whenever the spawn bands include
        /// it; AnimalsVeg, ForestMonsters and Undead are not among them.
        /// </summary>
        private static bool OneBiomeFaction(Character.Faction faction)
        {
            switch (faction)
            {
                case Character.Faction.Demon:
                case Character.Faction.MountainMonsters:
                case Character.Faction.SeaMonsters:
                case Character.Faction.PlainsMonsters:
                case Character.Faction.MistlandsMonsters:
                case Character.Faction.Dverger:
                case Character.Faction.AshlandsMonsters:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Names every listed biome set in the mask, in BiomeNames order and comma-separated, so
        /// Swamp plus Meadows reads Meadows, Swamp; an empty mask gives none.
        /// </summary>
        internal static string BiomeList(Heightmap.Biome mask)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var b in BiomeNames)
            {
                if ((mask & b.Key) == 0)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(b.Value);
            }

            return sb.Length > 0 ? sb.ToString() : "none";
        }

        /// <summary>
        /// Uses the first SpawnSystem found in the scene; with none, every foe keeps its faction
        /// guess and empty band masks.
        /// </summary>
        private static void ReadBiomes()
        {
            SpawnSystem system = UnityEngine.Object.FindAnyObjectByType<SpawnSystem>();
            if (system == null || system.m_spawnLists == null)
            {
                return;
            }

            // Only the biomes the page names.
            Heightmap.Biome anywhere = Heightmap.Biome.None;
            foreach (var b in BiomeNames)
            {
                anywhere |= b.Key;
            }

            var seen = new HashSet<Foe>();

            foreach (SpawnSystemList list in system.m_spawnLists)
            {
                if (list == null || list.m_spawners == null)
                {
                    continue;
                }

                foreach (SpawnSystem.SpawnData spawn in list.m_spawners)
                {
                    if (spawn == null || spawn.m_prefab == null)
                    {
                        continue;
                    }

                    // Spawns are matched through the prefab map, so spawn data for a prefab that
                    // was merged away lands on the form that was kept.
                    if (!_byPrefab.TryGetValue(spawn.m_prefab.name ?? "", out Foe foe))
                    {
                        continue;
                    }

                    // Biome bits outside BiomeNames are masked off, and a spawn left with none, or
                    // one that is disabled, is ignored.
                    Heightmap.Biome result = spawn.m_biome & anywhere;
                    if (result == Heightmap.Biome.None || !spawn.m_enabled)
                    {
                        continue;
                    }

                    // A spawn needing neither a global key nor a persistent event counts as
                    // ungated, which HomeOf prefers.
                    if (string.IsNullOrEmpty(spawn.m_requiredGlobalKey) &&
                        string.IsNullOrEmpty(spawn.m_requiredPersistentEvent))
                    {
                        foe.Ungated |= result;
                    }
                    else
                    {
                        foe.Gated |= result;
                    }

                    if (seen.Add(foe))
                    {
                        // The first spawn found replaces the faction's guess.
                        foe.Biomes = result | AlsoFoundIn(foe.NameKey);
                    }
                    else
                    {
                        // Later spawns add their biomes, so Biomes ends as the union of every
                        // enabled spawn entry plus the AlsoFoundIn extra.
                        foe.Biomes |= result;
                    }
                }
            }
        }

        /// <summary>
        /// One line for a foe: its health, then what it is weak to, what it resists and what it is
        /// immune to.
        /// </summary>
        internal static string Describe(Foe foe, bool twoLines = false)
        {
            if (foe == null)
            {
                return "";
            }

            var weak = new StringBuilder();
            var resists = new StringBuilder();
            var immune = new StringBuilder();

            foreach (var pair in Described)
            {
                // Chop and pickaxe are only named where the foe is weak to them.
                bool chopOrPickaxe = pair.Key == HitData.DamageType.Chop || pair.Key == HitData.DamageType.Pickaxe;

                // A Normal modifier or any other value not listed adds nothing; plain Weak and
                // Resistant are shown without a factor, the rest with one.
                switch (foe.Mods.GetModifier(pair.Key))
                {
                    case HitData.DamageModifier.SlightlyWeak:
                        Append(weak, pair.Value + " ×1.25");
                        break;
                    case HitData.DamageModifier.Weak:
                        Append(weak, pair.Value);
                        break;
                    case HitData.DamageModifier.VeryWeak:
                        Append(weak, pair.Value + " ×2");
                        break;
                    case HitData.DamageModifier.SlightlyResistant:
                        // Chop and pickaxe resistance or immunity is left off the lists.
                        if (!chopOrPickaxe)
                        {
                            Append(resists, pair.Value + " ×0.75");
                        }
                        break;
                    case HitData.DamageModifier.Resistant:
                        if (!chopOrPickaxe)
                        {
                            Append(resists, pair.Value);
                        }
                        break;
                    case HitData.DamageModifier.VeryResistant:
                        if (!chopOrPickaxe)
                        {
                            Append(resists, pair.Value + " ×0.25");
                        }
                        break;
                    case HitData.DamageModifier.Immune:
                    case HitData.DamageModifier.Ignore:
                        if (!chopOrPickaxe)
                        {
                            Append(immune, pair.Value);
                        }
                        break;
                }
            }

            StringBuilder line = new StringBuilder();
            // Health shown is EffectiveHealth formatted by Arsenal.Number, not the Health field
            // read from the prefab.
            line.Append(Arsenal.Number(foe.EffectiveHealth)).Append(" HP");

            if (weak.Length > 0)
            {
                line.Append("  ·  <color=#ffe24a>weak: ").Append(weak).Append("</color>");
            }

            // One row is too narrow once both lists are long.
            bool split = twoLines && (resists.Length > 0 || immune.Length > 0);
            // With twoLines the line breaks after health and weaknesses only when there is
            // something for the second line; weak to fire and resisting pierce gives the weak
            // part, a newline, then the resists part.
            if (split)
            {
                line.Append('\n');
            }

            if (resists.Length > 0)
            {
                line.Append(split ? "" : "  ·  ")
                    .Append("<color=#a8a8a8>resists: ").Append(resists).Append("</color>");
            }

            if (immune.Length > 0)
            {
                // The separator is left off only when immune opens the second line, that is when
                // splitting with no resistances.
                line.Append(split && resists.Length == 0 ? "" : "  ·  ")
                    .Append("<color=#808080>immune: ").Append(immune).Append("</color>");
            }

            // The note appears only when all three lists are empty, and a foe weak only to chop
            // counts as having a weakness.
            if (weak.Length == 0 && resists.Length == 0 && immune.Length == 0)
            {
                line.Append("  ·  no weaknesses or resistances");
            }

            return line.ToString();
        }

        /// <summary>
        /// Puts a comma and space before every item but the first.
        /// </summary>
        private static void Append(StringBuilder sb, string text)
        {
            if (sb.Length > 0)
            {
                sb.Append(", ");
            }

            sb.Append(text);
        }

        /// <summary>
        /// Each modifier, named and capitalised, in four lists: weak, resists, very resistant and
        /// immune.
        /// </summary>
        internal static void Resistances(Foe foe, out string weak, out string resists,
            out string veryResists, out string immune)
        {
            StringBuilder sweak = new StringBuilder();
            StringBuilder sresists = new StringBuilder();
            StringBuilder sveryResists = new StringBuilder();
            StringBuilder simmune = new StringBuilder();

            foreach (var pair in Described)
            {
                bool chopOrPickaxe = pair.Key == HitData.DamageType.Chop || pair.Key == HitData.DamageType.Pickaxe;
                // Capitalises the first letter of the lower-case name, so blunt becomes Blunt.
                string name = char.ToUpperInvariant(pair.Value[0]) + pair.Value.Substring(1);

                switch (foe.Mods.GetModifier(pair.Key))
                {
                    case HitData.DamageModifier.SlightlyWeak:
                        Append(sweak, name + " ×1.25");
                        break;
                    case HitData.DamageModifier.Weak:
                        Append(sweak, name);
                        break;
                    case HitData.DamageModifier.VeryWeak:
                        Append(sweak, name + " ×2");
                        break;
                    case HitData.DamageModifier.SlightlyResistant:
                        if (!chopOrPickaxe) Append(sresists, name + " ×0.75");
                        break;
                    case HitData.DamageModifier.Resistant:
                        if (!chopOrPickaxe) Append(sresists, name);
                        break;
                    case HitData.DamageModifier.VeryResistant:
                        // Unlike Describe, very resistant types go to their own list and carry no
                        // factor text.
                        if (!chopOrPickaxe) Append(sveryResists, name);
                        break;
                    case HitData.DamageModifier.Immune:
                    case HitData.DamageModifier.Ignore:
                        if (!chopOrPickaxe) Append(simmune, name);
                        break;
                }
            }

            weak = sweak.ToString();
            resists = sresists.ToString();
            veryResists = sveryResists.ToString();
            immune = simmune.ToString();
        }

        /// <summary>
        /// The biome a foe is listed under. A boss with no home from the spawn tables is placed by its
        /// prefab name; everything else returns its home.
        /// </summary>
        internal static Heightmap.Biome ListedBiome(Foe foe)
        {
            // Non-bosses and bosses with a home get it unchanged; only a boss with no home is
            // matched against BossHomes.
            if (!foe.Boss || foe.Home != Heightmap.Biome.None)
            {
                return foe.Home;
            }

            foreach (var home in BossHomes)
            {
                // The first entry whose text appears anywhere in the prefab name, ignoring case,
                // wins, so table order decides when a name contains two entries.
                if (foe.Prefab.IndexOf(home.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return home.Value;
                }
            }

            return Heightmap.Biome.None;
        }

        /// <summary>
        /// Gives the display name and its index in BiomeNames; a biome not listed, None included,
        /// gives an empty name and rank 99, the same value BiomeRank uses.
        /// </summary>
        internal static string BiomeName(Heightmap.Biome biome, out int rank)
        {
            for (int i = 0; i < BiomeNames.Length; i++)
            {
                if (BiomeNames[i].Key == biome)
                {
                    rank = i;
                    return BiomeNames[i].Value;
                }
            }

            rank = 99;
            return "";
        }

        /// <summary>
        /// Text found in boss prefab names, with the biome each boss is listed under when the spawn
        /// tables give it none.
        /// </summary>
        private static readonly KeyValuePair<string, Heightmap.Biome>[] BossHomes =
        {
            new KeyValuePair<string, Heightmap.Biome>("Eikthyr",      Heightmap.Biome.Meadows),
            new KeyValuePair<string, Heightmap.Biome>("gd_king",      Heightmap.Biome.BlackForest),
            new KeyValuePair<string, Heightmap.Biome>("Elder",        Heightmap.Biome.BlackForest),
            new KeyValuePair<string, Heightmap.Biome>("Bonemass",     Heightmap.Biome.Swamp),
            new KeyValuePair<string, Heightmap.Biome>("Dragon",       Heightmap.Biome.Mountain),
            new KeyValuePair<string, Heightmap.Biome>("Moder",        Heightmap.Biome.Mountain),
            new KeyValuePair<string, Heightmap.Biome>("GoblinKing",   Heightmap.Biome.Plains),
            new KeyValuePair<string, Heightmap.Biome>("Yagluth",      Heightmap.Biome.Plains),
            new KeyValuePair<string, Heightmap.Biome>("SeekerQueen",  Heightmap.Biome.Mistlands),
            new KeyValuePair<string, Heightmap.Biome>("Fader",        Heightmap.Biome.AshLands),
            new KeyValuePair<string, Heightmap.Biome>("FrozenKing",   Heightmap.Biome.DeepNorth),
        };

        // ------------------------------------------------------------------
        // How It Attacks
        // ------------------------------------------------------------------

        private static bool _attacksComplained;

        /// <summary>
        /// Every attack the creature makes, by the weapon it swings or fires, strongest first.
        /// The same attack is kept once.
        /// </summary>
        internal static List<FoeAttack> ReadAttacks(Foe foe)
        {
            List<FoeAttack> attacks = new List<FoeAttack>();

            try
            {
                ZNetScene scene = ZNetScene.instance;
                // Attacks are read from the prefab on each call; a foe whose prefab is missing or
                // has no Humanoid gets an empty list.
                GameObject prefab = scene != null ? scene.GetPrefab(foe.Prefab) : null;
                Humanoid humanoid = prefab != null ? prefab.GetComponent<Humanoid>() : null;
                if (humanoid == null)
                {
                    return attacks;
                }

                // One set is shared by all four item sources, so a weapon listed both in default
                // items and in a random set is kept once.
                var seen = new HashSet<string>(StringComparer.Ordinal);

                AddAttacks(foe, humanoid.m_defaultItems, attacks, seen);
                AddAttacks(foe, humanoid.m_randomWeapon, attacks, seen);

                if (humanoid.m_randomSets != null)
                {
                    foreach (Humanoid.ItemSet set in humanoid.m_randomSets)
                    {
                        if (set != null)
                        {
                            AddAttacks(foe, set.m_items, attacks, seen);
                        }
                    }
                }

                if (humanoid.m_randomItems != null)
                {
                    foreach (Humanoid.RandomItem it in humanoid.m_randomItems)
                    {
                        if (it != null)
                        {
                            AddAttack(foe, it.m_prefab, attacks, seen);
                        }
                    }
                }

                // Strongest first by total damage, a total that leaves out chop and pickaxe.
                attacks.Sort((a, b) => b.Total.CompareTo(a.Total));
            }
            catch (Exception e)
            {
                // The bestiary still lists the foe; only the attacks are lost. Logged once.
                if (!_attacksComplained)
                {
                    // The flag is static and Reset leaves it set, so after the first warning later
                    // failures for any foe are silent.
                    _attacksComplained = true;
                    TomeOfArmsMod.Log.LogWarning($"Tome of Arms could not read the attacks of {foe.Prefab}: {e}");
                }
            }

            return attacks;
        }

        /// <summary>
        /// A null array adds nothing; null entries inside it are dropped by AddAttack.
        /// </summary>
        private static void AddAttacks(Foe foe, GameObject[] items, List<FoeAttack> into, HashSet<string> seen)
        {
            if (items == null)
            {
                return;
            }

            foreach (GameObject go in items)
            {
                AddAttack(foe, go, into, seen);
            }
        }

        /// <summary>
        /// Only items with shared item data and an attack that names an animation count as attacks.
        /// </summary>
        private static void AddAttack(Foe foe, GameObject item, List<FoeAttack> into, HashSet<string> seen)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared =
                drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            if (shared == null)
            {
                return;
            }

            Attack attack = shared.m_attack;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
            {
                return;
            }

            // The weapon's damage, times the attack's multiplier.
            HitData.DamageTypes direct = shared.m_damages;
            direct.Modify(attack.m_damageMultiplier);

            HitData.DamageTypes damage = default;

            // Whether the hit itself deals the weapon's damage, or only what it spawns does.
            bool directCounts = true;

            // A projectile attack is judged by its projectile object: a Projectile that spawns
            // something on hit, or else an Aoe. A Projectile that spawns nothing adds nothing
            // here, so only the direct damage below counts for it.
            if (attack.m_attackType == Attack.AttackType.Projectile &&
                attack.m_attackProjectile != null)
            {
                Projectile projectile = attack.m_attackProjectile.GetComponent<Projectile>();
                Aoe aoe = attack.m_attackProjectile.GetComponent<Aoe>();

                if (projectile != null)
                {
                    if (projectile.m_spawnOnHit != null)
                    {
                        // When only spawned projectiles deal damage, the weapon's own hit is
                        // dropped and only the spawned damage remains.
                        if (projectile.m_onlySpawnedProjectilesDealDamage)
                        {
                            directCounts = false;
                        }

                        // The spawned thing is handed the direct damage when the projectile passes
                        // its hit data on.
                        Most(ref damage, Spawned(projectile.m_spawnOnHit,
                            projectile.m_projectilesInheritHitData, direct));
                    }
                }
                else if (aoe != null)
                {
                    // An area deals its own damage, or the weapon's where it takes the attack's settings.
                    directCounts = false;

                    Most(ref damage, aoe.m_useAttackSettings ? direct : aoe.m_damage);
                }
            }
            else
            {
                // Whatever the weapon spawns where it hits.
                Most(ref damage, Spawned(shared.m_spawnOnHit, false, direct));
            }

            // Whatever the attack spawns when it triggers.
            Most(ref damage, Spawned(attack.m_spawnOnTrigger, false, direct));

            if (directCounts)
            {
                // Sources are combined by Most, a per-type maximum rather than a sum: direct blunt
                // 20 with a spawned fire 30 and blunt 10 gives blunt 20 and fire 30.
                Most(ref damage, direct);
            }

            // Chop and pickaxe are not what a foe hurts a player with.
            damage.m_chop = 0f;
            damage.m_pickaxe = 0f;

            float total = damage.GetTotalDamage();
            // An attack whose only damage was chop or pickaxe, or none at all, is not listed.
            if (total <= 0f)
            {
                return;
            }

            string name = AttackName(foe, shared.m_name, item.name);
            string sig = Signature(damage);
            // Two entries are one attack only when both the shown name and the damage signature
            // match; the same name with different damage stays a separate row.
            if (!seen.Add(name + "|" + sig))
            {
                return;
            }

            into.Add(new FoeAttack { Name = name, Damage = damage, Total = total });
        }

        /// <summary>
        /// What a spawned thing does: an Aoe's or a projectile's own damage, or the hit's where it is
        /// handed the hit.
        /// </summary>
        private static HitData.DamageTypes Spawned(GameObject spawned, bool handedTheHit,
            HitData.DamageTypes direct)
        {
            if (spawned == null)
            {
                return default;
            }

            // Children are searched including inactive ones, and an Aoe is used ahead of a
            // Projectile when both are present.
            Aoe aoe = spawned.GetComponentInChildren<Aoe>(true);
            if (aoe != null)
            {
                // The direct damage is used only when the Aoe takes the attack's settings and was
                // handed the hit; otherwise its own damage.
                return handedTheHit && aoe.m_useAttackSettings ? direct : aoe.m_damage;
            }

            Projectile projectile = spawned.GetComponentInChildren<Projectile>(true);
            if (projectile != null)
            {
                return handedTheHit ? direct : projectile.m_damage;
            }

            return default;
        }

        /// <summary>
        /// Sets each of the eleven damage fields to the larger of the two, so repeated calls build
        /// a per-type ceiling.
        /// </summary>
        private static void Most(ref HitData.DamageTypes into, HitData.DamageTypes other)
        {
            into.m_damage = Mathf.Max(into.m_damage, other.m_damage);
            into.m_blunt = Mathf.Max(into.m_blunt, other.m_blunt);
            into.m_slash = Mathf.Max(into.m_slash, other.m_slash);
            into.m_pierce = Mathf.Max(into.m_pierce, other.m_pierce);
            into.m_chop = Mathf.Max(into.m_chop, other.m_chop);
            into.m_pickaxe = Mathf.Max(into.m_pickaxe, other.m_pickaxe);
            into.m_fire = Mathf.Max(into.m_fire, other.m_fire);
            into.m_frost = Mathf.Max(into.m_frost, other.m_frost);
            into.m_lightning = Mathf.Max(into.m_lightning, other.m_lightning);
            into.m_poison = Mathf.Max(into.m_poison, other.m_poison);
            into.m_spirit = Mathf.Max(into.m_spirit, other.m_spirit);
        }

        /// <summary>
        /// Rounds each type to tenths, so 12.34 and 12.3 both give 123 while 12.36 gives 124, then
        /// appends m_damage the same way; the ten types come from DamageLog.TypeAt at indices zero
        /// to nine.
        /// </summary>
        private static string Signature(HitData.DamageTypes d)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < DamageLog.TypeCount; i++)
            {
                sb.Append(Mathf.RoundToInt(DamageLog.TypeAt(d, i) * 10f)).Append(',');
            }

            return sb.Append(Mathf.RoundToInt(d.m_damage * 10f)).ToString();
        }

        /// <summary>
        /// Uses the item's translated name, else the item prefab name, then turns underscores into
        /// spaces and drops a leading foe prefab name. For a foe prefab Draugr with an untranslated
        /// item name and item prefab Draugr_axe, the result is Axe.
        /// </summary>
        private static string AttackName(Foe foe, string itemName, string prefabName)
        {
            string name = (itemName ?? "").Trim();
            if (name.StartsWith("$", StringComparison.Ordinal))
            {
                string loc = Localization.instance != null ? Localization.instance.Localize(name) : name;
                name = !string.IsNullOrEmpty(loc) && loc != name && !loc.StartsWith("[", StringComparison.Ordinal)
                    ? loc : "";
            }

            if (name.Length == 0)
            {
                name = prefabName ?? "";
            }

            name = name.Replace('_', ' ').Trim();

            // A name that starts with the foe's prefab drops it.
            if (name.StartsWith(foe.Prefab, StringComparison.OrdinalIgnoreCase) &&
                name.Length > foe.Prefab.Length)
            {
                name = name.Substring(foe.Prefab.Length).Trim();
            }

            if (name.Length == 0)
            {
                // A name that ends up empty is shown as Attack.
                return "Attack";
            }

            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>
        /// An attack's damage by type, greatest first, with m_damage as True. Chop and pickaxe are
        /// left out.
        /// </summary>
        internal static string DamageText(HitData.DamageTypes d)
        {
            List<KeyValuePair<string, float>> parts = new List<KeyValuePair<string, float>>();

            for (int i = 0; i < DamageLog.TypeCount; i++)
            {
                // Chop and pickaxe.
                if (i == 3 || i == 4)
                {
                    continue;
                }

                float v = DamageLog.TypeAt(d, i);
                if (v > 0f)
                {
                    parts.Add(new KeyValuePair<string, float>(DamageLog.TypeNames[i], v));
                }
            }

            // m_damage is given the label True and sorted by size among the typed parts.
            if (d.m_damage > 0f)
            {
                parts.Add(new KeyValuePair<string, float>("True", d.m_damage));
            }

            // Largest first, so 40 of one type comes before 10 of another; List.Sort is not
            // stable, so equal amounts may come in either order.
            parts.Sort((a, b) => b.Value.CompareTo(a.Value));

            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, float> p in parts)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(p.Key).Append(' ').Append(Arsenal.Number(p.Value));
            }

            return sb.ToString();
        }

        /// <summary>
        /// The most a foe can hit for, per type, across all its attacks.
        /// </summary>
        internal static HitData.DamageTypes MostOf(List<FoeAttack> attacks)
        {
            // The result can mix types taken from different attacks, so it may exceed any single
            // attack; an empty list gives all zeros.
            HitData.DamageTypes total = default;
            foreach (FoeAttack a in attacks)
            {
                Most(ref total, a.Damage);
            }

            return total;
        }
    }
}
