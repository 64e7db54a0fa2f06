// Stand-in for the game's world: the game session (Game, with its pause, difficulty and player profile), the biomes
// (Heightmap), the spawn tables (SpawnSystem, SpawnSystemList), prefab names (Utils), and the small invented world
// the example host and the tests play in (StandIn.World).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Type = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;
using AttackType = Attack.AttackType;

/// <summary>
/// Game keeps the pause in statics: Pause does nothing while CanPause is false (another player
/// connected, or PauseRefused set), and Update lifts a pause that can no longer hold, so setting
/// OtherPlayers to 1 during a pause unpauses on the next frame. StandIn.World.Load must run after
/// EngineHost.Reset. It resets these statics and builds the world: the _Game object, item and
/// creature prefabs under an inactive _Prefabs holder, the HUD, the camera, the player and the
/// chest. Items go into ObjectDB with a recipe unless unlisted, and creatures go into ZNetScene.
/// The host helpers read the instances that Load set up: Give, Equip and Chest copy a prefab's item
/// data; Attack runs frames, at most 500, until the swing and its projectiles finish; Console
/// returns only the lines the command added.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_playerDamageRate = 1f, m_enemyDamageRate = 1f;
    public float m_worldLevelEnemyBaseAC = 10f, m_worldLevelEnemyHPMultiplier = 1.5f;
    internal static bool s_paused, s_pauseRefused;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;

    // A pause that can no longer hold (a player joined) is let go.
    private void Update()
    {
        if (s_paused && !CanPause()) Unpause();
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // Each further player near a spot makes its creatures tougher and their blows harder.
    public float GetDifficultyDamageScaleEnemy(Vector3 point) => 1f / (1f + 0.3f * ExtraPlayersNear(point));
    public float GetDifficultyDamageScalePlayer(Vector3 point) => 1f + 0.4f * ExtraPlayersNear(point);

    private static int ExtraPlayersNear(Vector3 point) => Mathf.Max(0, Character.GetAllCharacters()
        .FindAll(c => c != null && c.IsPlayer() && Vector3.Distance(c.transform.position, point) < 200f).Count - 1);

    /// <summary>Only a game with no one else connected, and not refused by its server, may pause.</summary>
    public static bool CanPause() => !s_pauseRefused && (ZNet.instance == null || ZNet.instance.GetPeerConnections() == 0);

    public static void Pause()
    {
        if (!CanPause()) return;
        s_paused = true;
        Time.timeScale = 0f;
    }

    public static void Unpause()
    {
        s_paused = false;
        Time.timeScale = 1f;
    }

    public static bool IsPaused() => s_paused;
}

public class PlayerProfile
{
    public PlayerStats[] m_playerStats = { new PlayerStats() };
}

public class PlayerStats
{
    /// <summary>How many of each item (by its name key) the player has made.</summary>
    public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
}

public class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32, AshLands = 64, DeepNorth = 128, Ocean = 256 }
}

/// <summary>The tables of what spawns in which biome.</summary>
public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public bool m_enabled = true;
        public string m_requiredGlobalKey = "";
        public string m_requiredPersistentEvent = "";
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
}

public class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public static class Utils
{
    /// <summary>An object's name without the mark its copy was given.</summary>
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

namespace StandIn
{
    /// <summary>The small invented world: its items, creatures, HUD, console, one player at the origin and one chest
    /// beside it. Load builds it after EngineHost.Reset; the rest plays in it.</summary>
    public static class World
    {
        private static GameObject s_prefabs;
        private static Container s_chest;

        public static Player Player => global::Player.m_localPlayer;

        public static int OtherPlayers
        {
            get => ZNet.instance != null ? ZNet.instance.m_peers : 0;
            set { if (ZNet.instance != null) ZNet.instance.m_peers = value; }
        }

        public static bool PauseRefused { get => Game.s_pauseRefused; set => Game.s_pauseRefused = value; }

        public static void Load()
        {
            Character.ClearAll();
            Projectile.s_flying.Clear();
            Skills.s_random = new System.Random(1);
            Game.m_worldLevel = 0;
            Game.m_playerDamageRate = Game.m_enemyDamageRate = 1f;
            Game.s_paused = Game.s_pauseRefused = false;
            Time.timeScale = 1f;
            Localization.instance = new Localization();
            foreach (KeyValuePair<string, string> word in Words) Localization.instance.AddWord(word.Key, word.Value);
            foreach (SkillType skill in Enum.GetValues(typeof(SkillType)))
                Localization.instance.AddWord("skill_" + skill.ToString().ToLowerInvariant(), Regex.Replace(skill.ToString(), "(?<=[a-z])(?=[A-Z])", " "));

            GameObject game = new GameObject("_Game");
            game.AddComponent<ZNet>();
            game.AddComponent<Game>();
            game.AddComponent<ZNetScene>();
            game.AddComponent<ObjectDB>();
            SpawnSystem spawns = game.AddComponent<SpawnSystem>();
            s_prefabs = new GameObject("_Prefabs");
            s_prefabs.SetActive(false);
            ItemDrop fists = BuildItems();
            BuildCreatures(spawns);
            BuildHud();
            new GameObject("GameCamera").AddComponent<GameCamera>();

            GameObject body = new GameObject("Player");
            body.SetActive(false);
            body.AddComponent<ZNetView>();
            Player player = body.AddComponent<Player>();
            body.AddComponent<PlayerController>();
            player.m_name = "$player_you";
            player.m_faction = Character.Faction.Players;
            player.m_health = 100f;
            player.m_unarmedWeapon = fists;
            foreach (SkillType skill in Enum.GetValues(typeof(SkillType)))
                if (skill != SkillType.None) player.GetSkills().m_skills.Add(new Skills.SkillDef { m_skill = skill });
            foreach (string known in new[] { "SwordBronze", "ClubOak", "KnifeFang", "SpearFlint", "BowYew", "ArrowFlint", "HelmetHide", "ArmorHideChest", "ArmorHideLegs", "CapeWool", "ShieldOak" })
                player.m_knownRecipes.Add(Key(known));
            body.SetActive(true);
            global::Player.m_localPlayer = player;

            GameObject chest = new GameObject("Chest");
            chest.transform.position = new Vector3(2f, 0f, 0f);
            s_chest = chest.AddComponent<Container>();
        }

        // ---------- What the world holds ----------

        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            ["item_playerunarmed"] = "Fists", ["item_swordbronze"] = "Bronze Sword", ["item_axeiron"] = "Iron Axe",
            ["item_cluboak"] = "Oak Club", ["item_spearflint"] = "Flint Spear", ["item_knifefang"] = "Adder Fang",
            ["item_bowyew"] = "Yew Bow", ["item_arrowflint"] = "Flint Arrow", ["item_staffember"] = "Ember Staff",
            ["item_grapplinghook"] = "Grappling Hook", ["item_knifebutcher"] = "Butcher Knife",
            ["item_helmethide"] = "Hide Cap", ["item_armorhidechest"] = "Hide Tunic", ["item_armorhidelegs"] = "Hide Leggings",
            ["item_armorironchest"] = "Iron Cuirass", ["item_capewool"] = "Wool Cloak", ["item_shieldoak"] = "Oak Buckler",
            ["item_belthunter"] = "Hunter's Belt", ["item_gnarlkin_cudgel"] = "Cudgel", ["item_gnarlkin_spear"] = "Thrown Spear",
            ["item_barkhound_bite"] = "Bite", ["item_bogshade_claw"] = "Claw", ["item_stonewarden_slam"] = "Ground Slam",
            ["enemy_mossback"] = "Mossback", ["enemy_mossbackcalf"] = "Mossback Calf", ["enemy_barkhound"] = "Barkhound",
            ["enemy_gnarlkinraider"] = "Gnarlkin Raider", ["enemy_bogshade"] = "Bogshade", ["enemy_stonewarden"] = "Stonewarden",
            ["se_burning"] = "Burning", ["se_poisoned"] = "Poisoned", ["se_hideset"] = "Hide Set", ["se_hunter"] = "Hunter's Focus",
            ["se_hideset_tooltip"] = "Three hide pieces worn together turn arrows aside.",
            ["se_hunter_tooltip"] = "A steadier aim.", ["se_armor"] = "Armor",
            ["player_you"] = "You", ["piece_chest"] = "Chest", ["ammo_arrows"] = "Arrows", ["text_prompt"] = "Name it",
            ["menu_ok"] = "OK",
        };

        private static string Key(string prefab) => "$item_" + prefab.ToLowerInvariant();

        private static GameObject Prefab(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(s_prefabs.transform, false);
            return go;
        }

        private static ItemDrop Item(string prefab, Type type, SkillType skill, int maxQuality, float weight,
                                     Action<ItemDrop.ItemData.SharedData> set, bool listed = true)
        {
            GameObject go = Prefab(prefab);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = Key(prefab);
            shared.m_itemType = type;
            shared.m_skillType = skill;
            shared.m_maxQuality = maxQuality;
            shared.m_weight = weight;
            set(shared);
            drop.m_itemData.m_dropPrefab = go;
            if (!listed) return drop;
            ObjectDB.instance.m_items.Add(go);
            ObjectDB.instance.m_recipes.Add(new Recipe { m_item = drop });
            return drop;
        }

        private static Attack Swing(string animation, AttackType type, int chain, float stamina, float hit, float chainAt,
                                    float length, GameObject projectile = null) => new Attack
        {
            m_attackAnimation = animation, m_attackType = type, m_attackChainLevels = chain, m_attackStamina = stamina,
            m_hitTime = hit, m_chainTime = chainAt, m_attackLength = length, m_attackProjectile = projectile,
        };

        private static GameObject Shot(string name, float speed, GameObject spawnOnHit = null)
        {
            GameObject go = Prefab(name);
            Projectile projectile = go.AddComponent<Projectile>();
            projectile.m_speed = speed;
            projectile.m_spawnOnHit = spawnOnHit;
            return go;
        }

        // "Pierce:Resistant,Fire:Weak"
        private static List<HitData.DamageModPair> Pairs(string text)
        {
            List<HitData.DamageModPair> pairs = new List<HitData.DamageModPair>();
            foreach (string part in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split(':');
                pairs.Add(new HitData.DamageModPair(Enum.Parse<HitData.DamageType>(kv[0]), Enum.Parse<HitData.DamageModifier>(kv[1])));
            }
            return pairs;
        }

        // A creature's table: chop and pickaxe pass it by.
        private static HitData.DamageModifiers Mods(string text)
        {
            HitData.DamageModifiers mods = new HitData.DamageModifiers { m_chop = HitData.DamageModifier.Ignore, m_pickaxe = HitData.DamageModifier.Ignore };
            mods.Apply(Pairs(text));
            return mods;
        }

        private static StatusEffect Effect(string name, Action<StatusEffect> set)
        {
            StatusEffect effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = name;
            effect.m_name = "$" + name;
            effect.m_tooltip = "$" + name + "_tooltip";
            set(effect);
            return effect;
        }

        private static ItemDrop BuildItems()
        {
            ItemDrop fists = Item("PlayerUnarmed", Type.OneHandedWeapon, SkillType.Unarmed, 1, 0f, s =>
            {
                s.m_damages = new HitData.DamageTypes { m_blunt = 8f };
                s.m_attack = Swing("fist_jab", AttackType.Horizontal, 2, 5f, 0.2f, 0.3f, 0.5f);
            }, false);
            Item("SwordBronze", Type.OneHandedWeapon, SkillType.Swords, 4, 1.2f, s =>
            {
                s.m_damages = new HitData.DamageTypes { m_slash = 32f };
                s.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 6f };
                s.m_attack = Swing("sword_slash", AttackType.Horizontal, 3, 10f, 0.3f, 0.45f, 0.75f);
                s.m_backstabBonus = 3f;
                s.m_blockPower = 14f; s.m_blockPowerPerLevel = 3f; s.m_deflectionForce = 20f; s.m_timedBlockBonus = 1.5f;
            });
            Item("AxeIron", Type.OneHandedWeapon, SkillType.Axes, 4, 2f, s =>
            {
                s.m_damages = new HitData.DamageTypes { m_slash = 28f, m_chop = 25f };
                s.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 5f, m_chop = 5f };
                s.m_attack = Swing("axe_hack", AttackType.Horizontal, 3, 12f, 0.35f, 0.5f, 0.85f);
                s.m_backstabBonus = 3f;
                s.m_blockPower = 10f; s.m_deflectionForce = 15f; s.m_timedBlockBonus = 1.5f;
            });
            Item("ClubOak", Type.OneHandedWeapon, SkillType.Clubs, 4, 2.5f, s =>
            {
                s.m_damages = new HitData.DamageTypes { m_blunt = 30f };
                s.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 6f };
                s.m_attack = Swing("club_smash", AttackType.Vertical, 2, 12f, 0.4f, 0.55f, 0.9f);
                s.m_backstabBonus = 3f;
                s.m_blockPower = 10f; s.m_deflectionForce = 25f; s.m_timedBlockBonus = 1.5f;
            });
            GameObject thrownSpear = Shot("SpearFlint_projectile", 25f);
            Item("SpearFlint", Type.OneHandedWeapon, SkillType.Spears, 4, 1.5f, s =>
            {
                s.m_damages = new HitData.DamageTypes { m_pierce = 26f };
                s.m_damagesPerLevel = new HitData.DamageTypes { m_pierce = 5f };
                s.m_attack = Swing("spear_stab", AttackType.Vertical, 1, 9f, 0.25f, 0.25f, 0.6f);
                s.m_secondaryAttack = Swing("spear_hurl", AttackType.Projectile, 1, 15f, 0.35f, 0.35f, 0.9f, thrownSpear);
                s.m_secondaryAttack.m_damageMultiplier = 1.5f;
                s.m_backstabBonus = 3f;
                s.m_blockPower = 8f; s.m_deflectionForce = 10f; s.m_timedBlockBonus = 1.5f;
            });
            Item("KnifeFang", Type.OneHandedWeapon, SkillType.Knives, 3, 0.5f, s =>
            {
                s.m_damages = new HitData.DamageTypes { m_slash = 12f, m_poison = 10f };
                s.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 3f, m_poison = 2f };
                s.m_attack = Swing("knife_jab", AttackType.Horizontal, 3, 6f, 0.15f, 0.25f, 0.45f);
                s.m_backstabBonus = 6f;
            });
            Item("BowYew", Type.Bow, SkillType.Bows, 4, 1f, s =>
            {
                s.m_damages = new HitData.DamageTypes { m_pierce = 24f };
                s.m_damagesPerLevel = new HitData.DamageTypes { m_pierce = 6f };
                s.m_ammoType = "$ammo_arrows";
                s.m_attack = Swing("bow_loose", AttackType.Projectile, 1, 0f, 0.05f, 0.05f, 0.4f, Shot("Arrow_projectile", 60f));
                s.m_attack.m_bowDraw = true;
                s.m_attack.m_drawDurationMin = 1.2f;
                s.m_attack.m_drawStaminaDrain = 8f;
            });
            ItemDrop arrows = Item("ArrowFlint", Type.Ammo, SkillType.None, 1, 0.1f, s =>
            {
                s.m_damages = new HitData.DamageTypes { m_pierce = 14f };
                s.m_ammoType = "$ammo_arrows";
                s.m_maxStackSize = 100;
            });
            arrows.m_itemData.m_stack = 50;
            Item("StaffEmber", Type.TwoHandedWeapon, SkillType.ElementalMagic, 3, 2f, s =>
            {
                s.m_damages = new HitData.DamageTypes { m_fire = 36f, m_blunt = 4f };
                s.m_damagesPerLevel = new HitData.DamageTypes { m_fire = 5f };
                s.m_attack = Swing("staff_cast", AttackType.Projectile, 1, 0f, 0.4f, 0.4f, 1f, Shot("EmberBolt_projectile", 30f));
                s.m_attack.m_attackEitr = 20f;
            });
            GameObject point = Prefab("GrapplingHook_point");
            point.AddComponent<GrapplingPoint>();
            Item("GrapplingHook", Type.OneHandedWeapon, SkillType.None, 1, 1f, s =>
            {
                s.m_damages = new HitData.DamageTypes { m_pierce = 2f };
                s.m_attack = Swing("hook_throw", AttackType.Projectile, 1, 8f, 0.3f, 0.3f, 0.8f, Shot("GrapplingHook_projectile", 30f, point));
            });
            Item("KnifeButcher", Type.OneHandedWeapon, SkillType.Knives, 1, 0.3f, s =>
            {
                s.m_damages = new HitData.DamageTypes { m_slash = 10f };
                s.m_attack = Swing("knife_cleave", AttackType.Horizontal, 1, 5f, 0.25f, 0.25f, 0.6f);
                s.m_tamedOnly = true;
            });

            StatusEffect hideSet = Effect("se_hideset", e => { e.m_mods = Pairs("Pierce:Resistant"); e.m_armor = 2f; });
            foreach ((string prefab, Type slot, float armor, float weight) in new[]
                     { ("HelmetHide", Type.Helmet, 4f, 1f), ("ArmorHideChest", Type.Chest, 6f, 6f), ("ArmorHideLegs", Type.Legs, 5f, 5f) })
                Item(prefab, slot, SkillType.None, 4, weight, s =>
                {
                    s.m_armor = armor; s.m_armorPerLevel = 2f;
                    s.m_setName = "hide"; s.m_setSize = 3; s.m_setStatusEffect = hideSet;
                });
            Item("ArmorIronChest", Type.Chest, SkillType.None, 4, 14f, s =>
            {
                s.m_armor = 16f; s.m_armorPerLevel = 3f; s.m_movementModifier = -0.05f;
                s.m_damageModifiers = Pairs("Slash:Resistant,Blunt:SlightlyWeak");
            });
            Item("CapeWool", Type.Shoulder, SkillType.None, 3, 2f, s =>
            {
                s.m_armor = 1f; s.m_armorPerLevel = 1f;
                s.m_damageModifiers = Pairs("Frost:Resistant");
            });
            Item("ShieldOak", Type.Shield, SkillType.Blocking, 4, 4f, s =>
            {
                s.m_blockPower = 16f; s.m_blockPowerPerLevel = 4f; s.m_deflectionForce = 25f; s.m_deflectionForcePerLevel = 5f;
                s.m_timedBlockBonus = 2f; s.m_movementModifier = -0.05f;
                s.m_damageModifiers = Pairs("Fire:SlightlyWeak");
            });
            Item("BeltHunter", Type.Utility, SkillType.None, 1, 1f, s =>
            {
                s.m_attackStaminaModifier = -0.1f;
                s.m_equipStatusEffect = Effect("se_hunter", e => { e.m_skill = SkillType.Bows; e.m_damageBonus = 0.1f; });
            });
            return fists;
        }

        // A creature's weapon: not the player's to make.
        private static GameObject Claw(string prefab, HitData.DamageTypes damage, Attack attack)
        {
            return Item(prefab, Type.OneHandedWeapon, SkillType.None, 1, 1f, s => { s.m_damages = damage; s.m_attack = attack; }, false).gameObject;
        }

        private static T Creature<T>(string prefab, Character.Faction faction, float health, string mods) where T : Character
        {
            GameObject go = Prefab(prefab);
            go.AddComponent<ZNetView>();
            go.AddComponent<BaseAI>();
            T creature = go.AddComponent<T>();
            creature.m_name = "$enemy_" + prefab.ToLowerInvariant();
            creature.m_faction = faction;
            creature.m_health = health;
            creature.m_damageModifiers = Mods(mods);
            ZNetScene.instance.m_prefabs.Add(go);
            return creature;
        }

        private static void BuildCreatures(SpawnSystem spawns)
        {
            Character mossback = Creature<Character>("Mossback", Character.Faction.AnimalsVeg, 60f, "Pierce:SlightlyWeak");
            Character calf = Creature<Character>("MossbackCalf", Character.Faction.AnimalsVeg, 20f, "Pierce:SlightlyWeak");
            calf.gameObject.AddComponent<Growup>().m_grownPrefab = mossback.gameObject;

            Humanoid hound = Creature<Humanoid>("Barkhound", Character.Faction.ForestMonsters, 90f, "Slash:Resistant,Frost:Resistant,Fire:Weak");
            hound.m_defaultItems = new[] { Claw("Barkhound_bite", new HitData.DamageTypes { m_slash = 14f, m_pierce = 6f },
                Swing("hound_bite", AttackType.Horizontal, 1, 0f, 0.3f, 0.3f, 0.8f)) };
            // The pack's leader: the same creature by name and hide, only tougher.
            Humanoid leader = Creature<Humanoid>("BarkhoundLeader", Character.Faction.ForestMonsters, 110f, "Slash:Resistant,Frost:Resistant,Fire:Weak");
            leader.m_name = hound.m_name;
            leader.m_defaultItems = hound.m_defaultItems;

            Humanoid raider = Creature<Humanoid>("GnarlkinRaider", Character.Faction.ForestMonsters, 120f, "Pierce:Resistant,Blunt:Weak,Poison:Resistant");
            raider.m_defaultItems = new[] { Claw("Gnarlkin_cudgel", new HitData.DamageTypes { m_blunt = 18f },
                Swing("gnarl_bash", AttackType.Horizontal, 1, 0f, 0.4f, 0.4f, 1f)) };
            raider.m_randomWeapon = new[] { Claw("Gnarlkin_spear", new HitData.DamageTypes { m_pierce = 22f },
                Swing("gnarl_throw", AttackType.Projectile, 1, 0f, 0.4f, 0.4f, 1f, Shot("Gnarlkin_spear_projectile", 25f))) };

            Humanoid shade = Creature<Humanoid>("Bogshade", Character.Faction.Undead, 150f,
                "Blunt:Weak,Slash:Resistant,Pierce:VeryResistant,Poison:Immune,Spirit:VeryWeak,Fire:SlightlyWeak");
            shade.m_defaultItems = new[] { Claw("Bogshade_claw", new HitData.DamageTypes { m_slash = 16f, m_poison = 12f },
                Swing("shade_rake", AttackType.Horizontal, 1, 0f, 0.3f, 0.3f, 0.9f)) };
            GameObject skull = new GameObject("Skull");
            skull.transform.SetParent(shade.transform, false);
            WeakSpot spot = skull.AddComponent<WeakSpot>();
            spot.m_damageModifiers = Mods("Blunt:VeryWeak,Pierce:Weak,Poison:Immune,Spirit:VeryWeak");
            shade.m_weakSpots = new[] { spot };

            Humanoid warden = Creature<Humanoid>("Stonewarden", Character.Faction.Boss, 1200f,
                "Pierce:Resistant,Slash:SlightlyResistant,Blunt:Weak,Poison:Immune,Frost:Resistant");
            warden.m_boss = true;
            warden.m_staggerDamageFactor = 0.2f;
            warden.m_defaultItems = new[] { Claw("Stonewarden_slam", new HitData.DamageTypes { m_blunt = 60f, m_pierce = 20f },
                Swing("warden_slam", AttackType.Area, 1, 0f, 0.8f, 0.8f, 1.6f)) };

            SpawnSystemList list = new SpawnSystemList();
            list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = mossback.gameObject, m_biome = Heightmap.Biome.Meadows });
            list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = hound.gameObject, m_biome = Heightmap.Biome.BlackForest });
            list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = raider.gameObject, m_biome = Heightmap.Biome.BlackForest });
            list.m_spawners.Add(new SpawnSystem.SpawnData
                { m_prefab = raider.gameObject, m_biome = Heightmap.Biome.Meadows, m_requiredGlobalKey = "defeated_stonewarden" });
            list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = shade.gameObject, m_biome = Heightmap.Biome.Swamp });
            spawns.m_spawnLists.Add(list);
        }

        // The HUD canvas: the text prompt (a panel with its border, topic and button, hidden), the messages, the menu,
        // the console and the chat.
        private static void BuildHud()
        {
            GameObject hud = new GameObject("Hud", typeof(RectTransform), typeof(Canvas));
            hud.AddComponent<MessageHud>();
            GameObject prompt = Ui("TextInput", hud.transform);
            RectTransform screen = prompt.GetComponent<RectTransform>();
            screen.anchorMin = Vector2.zero;
            screen.anchorMax = Vector2.one;
            screen.sizeDelta = Vector2.zero;
            GameObject panel = Ui("panel", prompt.transform, typeof(Image), typeof(VerticalLayoutGroup));
            panel.GetComponent<RectTransform>().sizeDelta = new Vector2(560f, 220f);
            Ui("Border", panel.transform, typeof(Image));
            Ui("Topic", panel.transform, typeof(TextMeshProUGUI), typeof(Localize)).GetComponent<TMP_Text>().text = "$text_prompt";
            GameObject ok = Ui("OK", panel.transform, typeof(Image), typeof(Button));
            Ui("Text", ok.transform, typeof(TextMeshProUGUI), typeof(Localize)).GetComponent<TMP_Text>().text = "$menu_ok";
            panel.SetActive(false);
            prompt.AddComponent<TextInput>().m_panel = panel;
            Ui("Menu", hud.transform).AddComponent<Menu>();
            Ui("Console", hud.transform).AddComponent<global::Console>();
            Ui("Chat", hud.transform).AddComponent<Chat>();
        }

        private static GameObject Ui(string name, Transform parent, params System.Type[] components)
        {
            System.Type[] all = new System.Type[components.Length + 1];
            all[0] = typeof(RectTransform);
            components.CopyTo(all, 1);
            GameObject go = new GameObject(name, all);
            go.transform.SetParent(parent, false);
            return go;
        }

        // ---------- What the host does in it ----------

        private static ItemDrop.ItemData Make(string prefab, int quality)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab) ?? throw new ArgumentException("no item " + prefab);
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_quality = Mathf.Max(1, quality);
            item.m_dropPrefab = go;
            return item;
        }

        public static void Give(string prefab, int quality = 1) => Player.GetInventory().AddItem(Make(prefab, quality));

        public static void Equip(string prefab)
        {
            Predicate<ItemDrop.ItemData> match = i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab;
            if (Player.GetInventory().GetAllItems().Find(match) == null) Give(prefab);
            Player.EquipItem(Player.GetInventory().GetAllItems().Find(match));
        }

        public static void Chest(string prefab, int quality = 1)
        {
            ItemDrop.ItemData item = Make(prefab, quality);
            item.m_crafterID = Player.GetPlayerID();
            s_chest.GetInventory().AddItem(item);
            Dictionary<string, float> made = Game.instance.GetPlayerProfile().m_playerStats[0].m_itemCraftStats;
            made.TryGetValue(item.m_shared.m_name, out float count);
            made[item.m_shared.m_name] = count + 1f;
        }

        public static Character Spawn(string prefab)
        {
            GameObject source = ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException("no creature " + prefab);
            GameObject go = UnityEngine.Object.Instantiate(source);
            go.transform.position = (Player != null ? Player.transform.position : Vector3.zero) + new Vector3(0f, 0f, 1.5f);
            // Spawned in front of the player, it has seen them: no backstab on it until it loses them.
            go.GetComponent<BaseAI>().SetAlerted(true);
            return go.GetComponent<Character>();
        }

        public static void Skill(string skill, float level) =>
            Player.GetSkills().SetSkillLevel((SkillType)Enum.Parse(typeof(SkillType), skill, true), level);

        /// <summary>The player swings what it holds at the first living creature of that prefab (spawned if there is
        /// none), drawing a bow fully first, and frames run until the swing and its projectiles are done.</summary>
        public static void Attack(string prefab, bool secondary)
        {
            Player player = Player ?? throw new InvalidOperationException("no player");
            Character target = Character.GetAllCharacters().Find(c => c != null && !c.IsDead() && !c.IsPlayer()
                && string.Equals(Utils.GetPrefabName(c.gameObject), prefab, StringComparison.OrdinalIgnoreCase)) ?? Spawn(prefab);
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (!secondary && weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_bowDraw)
            {
                player.StartDraw();
                for (int i = 0; i < 500 && player.GetAttackDrawPercentage() < 1f; i++) EngineHost.Frame();
            }
            if (!player.StartAttack(target, secondary)) return;
            for (int i = 0; i < 500 && (player.InAttack() || Projectile.s_flying.Count > 0); i++) EngineHost.Frame();
        }

        public static List<string> Console(string line)
        {
            global::Console console = global::Console.instance;
            int from = console.m_lines.Count;
            console.TryRunCommand(line);
            return console.m_lines.GetRange(from, console.m_lines.Count - from);
        }

        public static void Logout() => ZNet.instance.Shutdown();

        /// <summary>The HUD messages shown since the last call.</summary>
        public static List<string> TakeMessages()
        {
            List<string> messages = new List<string>(MessageHud.instance.m_messages);
            MessageHud.instance.m_messages.Clear();
            return messages;
        }
    }
}
