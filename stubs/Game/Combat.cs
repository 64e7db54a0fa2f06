// Stand-in for the game's combat: hits (HitData), attacks (Attack), characters (Character, Humanoid, Player), skills
// (Skills), status effects (StatusEffect, SEMan), projectiles (Projectile), areas (Aoe) and the parts creatures are
// made of (BaseAI, WeakSpot, Growup, GrapplingPoint, WearNTear, IDestructible).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    public enum HitType { Undefined, PlayerHit, EnemyHit, Burning, Poisoned }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
        public DamageModPair(DamageType type, DamageModifier modifier) { m_type = type; m_modifier = modifier; }
    }

    /// <summary>The ten kinds in bit order: blunt, slash, pierce, chop, pickaxe, fire, frost, lightning, poison, spirit.</summary>
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifiers Clone() => this;

        public DamageModifier GetModifier(DamageType type) => At(ref this, type);

        // A resistance replaces anything weaker; a weakness only shows where nothing else is set.
        public void Apply(List<DamageModPair> pairs)
        {
            if (pairs == null) return;
            foreach (DamageModPair pair in pairs)
            {
                ref DamageModifier now = ref At(ref this, pair.m_type);
                if (now == DamageModifier.Normal || Rank(pair.m_modifier) > Rank(now)) now = pair.m_modifier;
            }
        }

        private static int Rank(DamageModifier m) => m switch
        {
            DamageModifier.VeryWeak => 0, DamageModifier.Weak => 1, DamageModifier.SlightlyWeak => 2, DamageModifier.Normal => 3,
            DamageModifier.SlightlyResistant => 4, DamageModifier.Resistant => 5, DamageModifier.VeryResistant => 6,
            DamageModifier.Immune => 7, _ => 8,
        };

        internal static ref DamageModifier At(ref DamageModifiers m, DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return ref m.m_blunt;
                case DamageType.Slash: return ref m.m_slash;
                case DamageType.Pierce: return ref m.m_pierce;
                case DamageType.Chop: return ref m.m_chop;
                case DamageType.Pickaxe: return ref m.m_pickaxe;
                case DamageType.Fire: return ref m.m_fire;
                case DamageType.Frost: return ref m.m_frost;
                case DamageType.Lightning: return ref m.m_lightning;
                case DamageType.Poison: return ref m.m_poison;
                default: return ref m.m_spirit;
            }
        }

        internal static float Factor(DamageModifier m) => m switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.SlightlyResistant => 0.75f,
            DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Immune or DamageModifier.Ignore => 0f, _ => 1f,
        };
    }

    /// <summary>m_damage is pure damage, which no resistance or armor touches.</summary>
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;

        internal static ref float At(ref DamageTypes d, int bit)
        {
            switch (bit)
            {
                case 0: return ref d.m_blunt;
                case 1: return ref d.m_slash;
                case 2: return ref d.m_pierce;
                case 3: return ref d.m_chop;
                case 4: return ref d.m_pickaxe;
                case 5: return ref d.m_fire;
                case 6: return ref d.m_frost;
                case 7: return ref d.m_lightning;
                case 8: return ref d.m_poison;
                default: return ref d.m_spirit;
            }
        }

        // Chop and pickaxe hit trees and rocks; no block or armor stands in their way.
        private static bool Blockable(int bit) => bit != 3 && bit != 4;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            for (int i = 0; i < 10; i++) At(ref this, i) *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            for (int i = 0; i < 10; i++) At(ref this, i) += At(ref other, i) * multiplier;
        }

        public float GetTotalDamage()
        {
            float total = m_damage;
            for (int i = 0; i < 10; i++) total += At(ref this, i);
            return total;
        }

        public bool HaveDamage() => GetTotalDamage() > 0f;

        public float GetTotalBlockableDamage() => GetTotalDamage() - m_damage - m_chop - m_pickaxe;

        internal void ScaleBlockable(float factor)
        {
            for (int i = 0; i < 10; i++) if (Blockable(i)) At(ref this, i) *= factor;
        }

        // Armor takes a share of the blockable damage: damage d against armor a leaves d * d / (d + a).
        public void ApplyArmor(float armor)
        {
            float total = GetTotalBlockableDamage();
            // The game works this share out differently. It leaves d - a while the armor is below
            // half the damage, and d * d / (4 * a) beyond that. For 100 damage against 20 armor
            // this stub leaves about 83.3 (100 * 100 / 120), where the game leaves 80.
            if (total > 0f && armor > 0f) ScaleBlockable(total / (total + armor));
        }
    }

    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;
    public float m_backstabBonus = 1f;

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();
    public void ApplyArmor(float armor) => m_damage.ApplyArmor(armor);
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    // What a block stops comes off the blockable damage, each kind in proportion.
    public void BlockDamage(float damage)
    {
        float total = GetTotalBlockableDamage();
        if (total > 0f) m_damage.ScaleBlockable(Mathf.Clamp01((total - damage) / total));
    }

    /// <summary>Each kind is multiplied by its modifier; the verdict is Immune when nothing is left, else Weak where any
    /// kind was weak, else Resistant where any was resisted, else Normal.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        bool weak = false, resisted = false, any = false;
        for (int i = 0; i < 10; i++)
        {
            ref float value = ref DamageTypes.At(ref m_damage, i);
            if (value <= 0f) continue;
            DamageModifier mod = modifiers.GetModifier((DamageType)(1 << i));
            value *= DamageModifiers.Factor(mod);
            any = true;
            weak |= mod == DamageModifier.Weak || mod == DamageModifier.VeryWeak || mod == DamageModifier.SlightlyWeak;
            resisted |= mod == DamageModifier.Resistant || mod == DamageModifier.VeryResistant
                || mod == DamageModifier.SlightlyResistant || mod == DamageModifier.Immune;
        }
        significantModifier = any && GetTotalDamage() <= 0f ? DamageModifier.Immune
            : weak ? DamageModifier.Weak : resisted ? DamageModifier.Resistant : DamageModifier.Normal;
    }

    public bool HaveAttacker() => !m_attacker.IsNone();

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker() =>
        HaveAttacker() ? Character.GetAllCharacters().Find(c => c != null && c.GetZDOID() == m_attacker) : null;
}

/// <summary>One swing or shot. The weapon's shared data holds the pattern; each swing runs on its own copy.</summary>
[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public int m_attackChainLevels = 1;
    public float m_attackStamina, m_attackEitr;
    public float m_damageMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 2f;
    public float m_damageMultiplierPerMissingHP, m_damageMultiplierByTotalHealthMissing;
    public bool m_bowDraw;
    public float m_drawDurationMin, m_drawStaminaDrain, m_drawEitrDrain;
    public bool m_requiresReload;
    public float m_reloadTime, m_reloadStaminaDrain, m_reloadEitrDrain;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public GameObject m_attackProjectile, m_spawnOnHit, m_spawnOnTrigger;
    public float m_attackRange = 2.5f;
    // Seconds into the swing: when it strikes, when the next link of the chain may begin, and when it is over.
    public float m_hitTime = 0.3f, m_chainTime = 0.45f, m_attackLength = 0.8f;

    private Humanoid m_character;
    private Character m_target;
    private ItemDrop.ItemData m_weapon, m_ammo;
    private float m_time, m_draw = 1f;
    private bool m_triggered;
    private int m_currentAttackCainLevel;

    public Attack Clone() => (Attack)MemberwiseClone();

    private bool Ranged => m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile;

    /// <summary>Begins the swing: pays its cost and finds its place in the chain. A new swing of the same animation
    /// started within half a second of the last is the next link.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Character target, ItemDrop.ItemData weapon, Attack previousAttack,
                      float timeSinceLastAttack, float attackDrawPercentage)
    {
        if (character == null || weapon == null || m_attackType == AttackType.None) return false;
        float skill = character.GetSkillFactor(weapon.m_shared.m_skillType);
        float eitr = m_attackEitr - m_attackEitr * 0.33f * skill;
        if (eitr > 0f && !character.HaveEitr(eitr)) return false;
        string ammoType = weapon.m_shared.m_ammoType;
        if (Ranged && !string.IsNullOrEmpty(ammoType))
        {
            Inventory inventory = character.GetInventory();
            m_ammo = character.GetAmmoItem();
            if (m_ammo == null || m_ammo.m_shared.m_ammoType != ammoType || !inventory.ContainsItem(m_ammo))
                m_ammo = inventory.GetAmmoItem(ammoType);
            if (m_ammo == null) return false;
            inventory.RemoveOneItem(m_ammo);
        }
        float stamina = m_attackStamina * (1f + character.GetEquipmentAttackStaminaModifier());
        character.GetSEMan().ModifyAttackStaminaUsage(stamina, ref stamina);
        // Stamina is not checked before the cost is taken, so an attack starts even with no
        // stamina left; Player.UseStamina only floors it at 0. The game refuses an attack when the
        // wielder lacks the stamina for it.
        character.UseStamina(stamina - stamina * 0.33f * skill);
        character.UseEitr(eitr);

        bool chained = previousAttack != null && m_attackChainLevels > 1 && timeSinceLastAttack < 0.5f
            && previousAttack.m_attackAnimation == m_attackAnimation;
        m_currentAttackCainLevel = chained ? (previousAttack.m_currentAttackCainLevel + 1) % m_attackChainLevels : 0;
        m_character = character;
        m_target = target;
        m_weapon = weapon;
        m_draw = m_bowDraw ? Mathf.Clamp01(attackDrawPercentage) : 1f;
        m_time = 0f;
        m_triggered = false;
        return true;
    }

    /// <summary>Moves the swing on; false once it is over.</summary>
    internal bool Update(float dt)
    {
        m_time += dt;
        // The strike lands at the fixed m_hitTime, counted in steps of Humanoid.FixedUpdate. In
        // the game the strike lands when the attack animation fires its trigger event.
        if (!m_triggered && m_time >= m_hitTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        return m_time < m_attackLength;
    }

    public bool CanStartChainAttack() => m_attackChainLevels > 1 && m_triggered && m_time >= m_chainTime;

    /// <summary>The moment the swing strikes: a melee swing hits its target in reach (an area swing everyone in reach)
    /// and freezes the attacker for a moment when it lands; a ranged one lets its projectiles go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_character == null) return;
        HitData hit = MakeHit();
        if (Ranged)
        {
            if (m_attackProjectile == null) return;
            for (int i = Mathf.Max(1, m_projectiles) * Mathf.Max(1, m_projectileBursts); i > 0; i--)
            {
                GameObject shot = UnityEngine.Object.Instantiate(m_attackProjectile);
                shot.transform.position = m_character.transform.position + Vector3.up;
                shot.GetComponent<Projectile>().Setup(m_character, hit.Clone(), m_target);
            }
            return;
        }
        // A non-area swing can hit only the given target, tested by plain distance. The game's
        // melee swing sweeps its reach and hits any characters and destructible objects it meets
        // there.
        int landed = 0;
        foreach (Character other in Character.GetAllCharacters().ToArray())
        {
            if (other == null || other == m_character || other.IsDead()) continue;
            if (m_attackType != AttackType.Area && other != m_target) continue;
            if (Vector3.Distance(other.transform.position, m_character.transform.position) > m_attackRange) continue;
            if (m_weapon.m_shared.m_tamedOnly && !other.IsTamed()) continue;
            other.Damage(hit.Clone());
            landed++;
        }
        if (landed > 0) m_character.FreezeFrame(0.15f);
    }

    // The weapon's damage (and its ammo's), times the attack's factors and the wielder's skill roll.
    private HitData MakeHit()
    {
        HitData hit = new HitData();
        Skills.SkillType skill = m_weapon.m_shared.m_skillType;
        hit.m_damage = m_weapon.GetDamage();
        if (m_ammo != null) hit.m_damage.Add(m_ammo.GetDamage());
        float factor = m_damageMultiplier * m_draw;
        if (m_attackChainLevels > 1 && m_currentAttackCainLevel == m_attackChainLevels - 1) factor *= m_lastChainDamageMultiplier;
        if (m_damageMultiplierPerMissingHP > 0f)
            factor *= 1f + (m_character.GetMaxHealth() - m_character.GetHealth()) * m_damageMultiplierPerMissingHP;
        if (m_damageMultiplierByTotalHealthMissing > 0f)
            factor *= 1f + (1f - m_character.GetHealthPercentage()) * m_damageMultiplierByTotalHealthMissing;
        Skills skills = m_character.GetSkills();
        hit.m_damage.Modify(factor * (skills != null ? skills.GetRandomSkillFactor(skill) : 1f));
        hit.m_skill = skill;
        hit.m_skillLevel = m_character.GetSkillLevel(skill);
        m_character.GetSEMan().ModifyAttack(skill, ref hit);
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        return hit;
    }
}

public interface IDestructible
{
}

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy, AshlandsMonsters,
    }

    public string m_name = "";
    public Faction m_faction;
    public bool m_boss, m_tamed;
    public float m_health = 10f;
    public float m_staggerDamageFactor = 0.5f;
    public HitData.DamageModifiers m_damageModifiers;
    public WeakSpot[] m_weakSpots = new WeakSpot[0];

    private static readonly List<Character> s_characters = new List<Character>();
    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected float m_freezeTimer;
    private float m_maxHealth, m_currentHealth, m_staggerDamage, m_lastHitTime, m_staggerUntil = -1f;
    private float m_backstabTime = -99999f;
    private bool m_dead;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_maxHealth = m_health;
        if (!IsPlayer() && Game.m_worldLevel > 0 && Game.instance != null)
            m_maxHealth *= Game.m_worldLevel * Game.instance.m_worldLevelEnemyHPMultiplier;
        m_currentHealth = m_maxHealth;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate()
    {
        if (!m_dead) m_seman.Update(Time.fixedDeltaTime);
    }

    internal static void ClearAll() => s_characters.Clear();

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public bool IsStaggering() => Time.time < m_staggerUntil;
    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_maxHealth;
    public float GetHealthPercentage() => m_maxHealth > 0f ? m_currentHealth / m_maxHealth : 0f;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;

    public virtual Skills GetSkills() => null;
    public float GetSkillLevel(Skills.SkillType skill) => GetSkills() != null ? GetSkills().GetSkillLevel(skill) : 0f;
    public float GetSkillFactor(Skills.SkillType skill) => GetSkills() != null ? GetSkills().GetSkillFactor(skill) : 0f;

    public virtual bool HaveEitr(float amount) => true;
    public virtual void UseEitr(float amount) { }
    public virtual void UseStamina(float amount) { }

    public HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman.ModifyDamageMods(ref mods);
        return mods;
    }

    /// <summary>A landed blow holds the attacker still for a moment.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float duration) => m_freezeTimer = duration;

    /// <summary>The owner of the character resolves the hit; every character in this world is owned here, and a hit
    /// on one owned elsewhere would be sent there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // A hit on a character that is not owned here, or that has no valid view, is dropped in
        // this stub. The game sends such a hit by RPC to the owner.
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) RPC_Damage(0L, hit);
    }

    /// <summary>A creature that has not noticed its attacker takes a backstab; a staggered one takes double. Fire and
    /// spirit then burn and poison poisons, over the next seconds, instead of landing at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || m_nview == null || !m_nview.IsValid()) return;
        if (m_baseAI != null && !m_baseAI.IsAlerted())
        {
            m_baseAI.SetAlerted(true);
            if (hit.m_backstabBonus > 1f)
            {
                m_backstabTime = Time.time;
                hit.ApplyModifier(hit.m_backstabBonus);
            }
        }
        if (IsStaggering()) hit.ApplyModifier(2f);
        m_seman.AddLingering(hit, "$se_burning", HitData.HitType.Burning, new HitData.DamageTypes { m_fire = hit.m_damage.m_fire, m_spirit = hit.m_damage.m_spirit });
        m_seman.AddLingering(hit, "$se_poisoned", HitData.HitType.Poisoned, new HitData.DamageTypes { m_poison = hit.m_damage.m_poison });
        hit.m_damage.m_fire = hit.m_damage.m_spirit = hit.m_damage.m_poison = 0f;
        ApplyDamage(hit, true, true);

        // Physical damage builds up toward a stagger of two seconds; five quiet seconds let it go.
        if (Time.time - m_lastHitTime > 5f) m_staggerDamage = 0f;
        m_lastHitTime = Time.time;
        m_staggerDamage += (hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce) * m_staggerDamageFactor;
        if (!m_dead && m_staggerDamage >= m_maxHealth * 0.4f)
        {
            m_staggerDamage = 0f;
            m_staggerUntil = Time.time + 2f;
        }
    }

    /// <summary>The character's resistances, then (for a creature) the world level's armor and, for a player's hit, the
    /// difficulty and the player damage rate; what is left comes off the health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (m_dead) return;
        hit.ApplyResistance(GetDamageModifiers(), out _);
        Character attacker = hit.GetAttacker();
        // A player's own armor, from worn gear or from the m_armor of effects, is never taken off
        // the hit here. In the game a player's body armor reduces each hit.
        if (!IsPlayer() && Game.instance != null)
        {
            if (Game.m_worldLevel > 0) hit.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
            if (attacker != null && attacker.IsPlayer())
            {
                hit.ApplyModifier(Game.instance.GetDifficultyDamageScaleEnemy(transform.position));
                hit.ApplyModifier(Game.m_playerDamageRate);
            }
        }
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        m_currentHealth -= total;
        if (m_currentHealth > 0f) return;
        m_currentHealth = 0f;
        m_dead = true;
        // Death here only destroys the object. In the game a death also plays effects and leaves
        // drops.
        Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;

    protected readonly Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData m_rightItem, m_leftItem, m_ammoItem;
    private readonly List<StatusEffect> m_gearEffects = new List<StatusEffect>();
    protected Attack m_currentAttack, m_previousAttack;
    private float m_lastAttackEnd = -99999f, m_drawStart = -1f;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public bool InAttack() => m_currentAttack != null;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped && m_inventory.ContainsItem(item);

    // The hand item when it is a weapon, else the bare fists.
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public float GetEquipmentAttackStaminaModifier()
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) sum += item.m_shared.m_attackStaminaModifier;
        return sum;
    }

    /// <summary>Puts the item on: weapons and shields in the hands (a bow or two-handed weapon takes both), ammo in the
    /// quiver, armor in its slot. What it pushes out comes off.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                UnequipItem(m_rightItem);
                if (TwoHands(m_leftItem)) UnequipItem(m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem);
                if (TwoHands(m_rightItem)) UnequipItem(m_rightItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem);
                UnequipItem(m_leftItem);
                if (type == ItemDrop.ItemData.ItemType.Bow) m_leftItem = item; else m_rightItem = item;
                break;
            default:
                foreach (ItemDrop.ItemData worn in m_inventory.GetEquippedItems())
                    if (worn.m_shared.m_itemType == type) UnequipItem(worn);
                break;
        }
        item.m_equipped = true;
        UpdateEquipmentStatusEffects();
        return true;
    }

    private static bool TwoHands(ItemDrop.ItemData item) => item != null
        && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        UpdateEquipmentStatusEffects();
    }

    // What the worn gear brings, and the bonus of every set worn whole.
    private void UpdateEquipmentStatusEffects()
    {
        foreach (StatusEffect effect in m_gearEffects) m_seman.RemoveStatusEffect(effect);
        m_gearEffects.Clear();
        List<ItemDrop.ItemData> worn = m_inventory.GetEquippedItems();
        foreach (ItemDrop.ItemData item in worn)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (shared.m_equipStatusEffect != null) m_gearEffects.Add(shared.m_equipStatusEffect);
            if (shared.m_setStatusEffect != null && shared.m_setSize > 1 && !m_gearEffects.Contains(shared.m_setStatusEffect)
                && worn.FindAll(i => i.m_shared.m_setName == shared.m_setName).Count >= shared.m_setSize)
                m_gearEffects.Add(shared.m_setStatusEffect);
        }
        foreach (StatusEffect effect in m_gearEffects) m_seman.AddStatusEffect(effect);
    }

    /// <summary>Swings the weapon in hand, primary or secondary, at the target. Refused while a swing is under way,
    /// unless that swing is ready to hand on to the next of its chain.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || (m_currentAttack != null && !m_currentAttack.CanStartChainAttack())) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack pattern = !secondaryAttack ? weapon.m_shared.m_attack
            : weapon.HaveSecondaryAttack() ? weapon.m_shared.m_secondaryAttack : null;
        if (pattern == null) return false;
        Attack attack = pattern.Clone();
        float since = m_currentAttack != null ? 0f : Time.time - m_lastAttackEnd;
        if (!attack.Start(this, target, weapon, m_previousAttack, since, GetAttackDrawPercentage())) return false;
        m_currentAttack = m_previousAttack = attack;
        m_drawStart = -1f;
        return true;
    }

    /// <summary>Begins drawing the bow in hand; the draw is full after its draw time, shorter with skill.</summary>
    public void StartDraw() => m_drawStart = Time.time;

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon != null ? weapon.m_shared.m_attack : null;
        if (attack == null || !attack.m_bowDraw || m_drawStart < 0f) return 0f;
        float duration = Mathf.Lerp(attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f, GetSkillFactor(weapon.m_shared.m_skillType));
        return duration > 0f ? Mathf.Clamp01((Time.time - m_drawStart) / duration) : 1f;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        if (m_drawStart >= 0f)
        {
            Attack draw = GetCurrentWeapon()?.m_shared.m_attack;
            UseStamina(draw != null ? draw.m_drawStaminaDrain * dt : 0f);
            UseEitr(draw != null ? draw.m_drawEitrDrain * dt : 0f);
        }
        if (m_currentAttack == null) return;
        if (m_freezeTimer > 0f)
        {
            m_freezeTimer -= dt;
            return;
        }
        if (m_currentAttack.Update(dt)) return;
        m_currentAttack = null;
        m_lastAttackEnd = Time.time;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_maxStamina = 100f, m_staminaRegen = 25f, m_maxEitr = 100f, m_eitrRegen = 10f;
    /// <summary>
    /// Every player gets this same fixed id unless it is set. In the game each player has an id of
    /// its own.
    /// </summary>
    public long m_playerID = 7001;
    internal readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly Skills m_skills = new Skills();
    private float m_stamina, m_eitr;

    protected override void Awake()
    {
        base.Awake();
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * Time.fixedDeltaTime);
        m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * Time.fixedDeltaTime);
    }

    public override Skills GetSkills() => m_skills;
    public long GetPlayerID() => m_playerID;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public override bool HaveEitr(float amount) => m_eitr >= amount;
    public override void UseEitr(float amount) => m_eitr = Mathf.Max(0f, m_eitr - amount);
    public override void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, Crossbows }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    /// <summary>
    /// Rolls come from one generator with a fixed seed, so every run repeats the same sequence. The
    /// game draws these rolls from the engine's shared random source.
    /// </summary>
    internal static System.Random s_random = new System.Random(1);

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;

    public float GetSkillFactor(SkillType skill) => skill == SkillType.None ? 0f : Mathf.Clamp01(GetSkillLevel(skill) / 100f);

    public void SetSkillLevel(SkillType skill, float level) => m_levels[skill] = Mathf.Clamp(level, 0f, 100f);

    /// <summary>A hit rolls within 0.15 either side of a centre that skill moves from 0.4 to 1, kept within 0 to 1.</summary>
    public float GetRandomSkillFactor(SkillType skill)
    {
        float centre = Mathf.Lerp(0.4f, 1f, GetSkillFactor(skill));
        return Mathf.Lerp(Mathf.Clamp01(centre - 0.15f), Mathf.Clamp01(centre + 0.15f), (float)s_random.NextDouble());
    }
}

/// <summary>An effect on a character: worn (armor, resistances, attack and block bonuses) or lingering (damage in
/// ticks, dealt on the character by the one who caused it).</summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_armor;
    public Skills.SkillType m_skill;
    public float m_damageBonus;
    public float m_attackStaminaModifier;
    public float m_parryBonus;
    public HitData.HitType m_tickType;
    public HitData.DamageTypes m_tickDamage;
    public int m_ticks;
    public float m_tickInterval = 1f;
    public ZDOID m_attacker = ZDOID.None;
    private float m_tickTimer;

    public int NameHash() => StringComparer.Ordinal.GetHashCode(m_name);
    public void SetLevel(int itemLevel, float skillLevel) { }

    public string GetTooltipString()
    {
        StringBuilder sb = new StringBuilder(m_tooltip);
        if (m_armor != 0f) sb.Append("\n$se_armor: +").Append(m_armor);
        foreach (HitData.DamageModPair pair in m_mods) sb.Append('\n').Append(pair.m_type).Append(": ").Append(pair.m_modifier);
        if (m_damageBonus != 0f)
            sb.Append("\n$skill_").Append(m_skill.ToString().ToLowerInvariant()).Append(": +").Append(Mathf.RoundToInt(m_damageBonus * 100f)).Append('%');
        return sb.ToString();
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hit)
    {
        if (m_damageBonus != 0f && skill == m_skill) hit.m_damage.Modify(1f + m_damageBonus);
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_attackStaminaModifier;
    public void ModifyTimedBlockBonus(ref float bonus) => bonus *= 1f + m_parryBonus;
    public void ModifyDamageMods(ref HitData.DamageModifiers mods) => mods.Apply(m_mods);
    public void ModifyArmorMods(ref float armor) => armor += m_armor;

    public bool IsDone() => m_tickType != HitData.HitType.Undefined && m_ticks <= 0;

    internal void UpdateStatusEffect(float dt, Character character)
    {
        if (m_tickType == HitData.HitType.Undefined || (m_tickTimer += dt) < m_tickInterval) return;
        m_tickTimer -= m_tickInterval;
        m_ticks--;
        character.ApplyDamage(new HitData { m_damage = m_tickDamage, m_hitType = m_tickType, m_attacker = m_attacker }, true, false);
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void AddStatusEffect(StatusEffect effect)
    {
        RemoveStatusEffect(effect);
        m_statusEffects.Add(effect);
    }

    public void RemoveStatusEffect(StatusEffect effect) => m_statusEffects.RemoveAll(e => e.NameHash() == effect.NameHash());

    /// <summary>Burning or poison from a hit: its damage in five ticks, a second apart, replacing any before.</summary>
    internal void AddLingering(HitData hit, string name, HitData.HitType type, HitData.DamageTypes damage)
    {
        if (!damage.HaveDamage()) return;
        StatusEffect effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.name = name.TrimStart('$');
        effect.m_name = name;
        effect.m_tickType = type;
        effect.m_ticks = 5;
        damage.Modify(1f / effect.m_ticks);
        effect.m_tickDamage = damage;
        effect.m_attacker = hit.m_attacker;
        AddStatusEffect(effect);
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hit)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyAttack(skill, ref hit);
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }

    public void ModifyTimedBlockBonus(ref float bonus)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyTimedBlockBonus(ref bonus);
    }

    public void ModifyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyDamageMods(ref mods);
    }

    internal void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt, m_character);
            if (effect.IsDone()) m_statusEffects.Remove(effect);
        }
    }
}

/// <summary>Flies at its target and hits it with the hit it was given (or its own damage), spawning what it spawns
/// where it lands.</summary>
public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public GameObject m_spawnOnHit;
    public bool m_onlySpawnedProjectilesDealDamage, m_projectilesInheritHitData;
    public float m_speed = 40f, m_ttl = 4f;

    internal static readonly List<Projectile> s_flying = new List<Projectile>();
    private Character m_target;
    private HitData m_hit;

    public void Setup(Character owner, HitData hit, Character target)
    {
        m_target = target;
        m_hit = hit ?? new HitData { m_damage = m_damage };
        if (owner != null && !m_hit.HaveAttacker()) m_hit.SetAttacker(owner);
        s_flying.Add(this);
    }

    private void FixedUpdate()
    {
        if (m_hit == null) return;
        float step = m_speed * Time.fixedDeltaTime;
        m_ttl -= Time.fixedDeltaTime;
        // The projectile flies straight at its target and always reaches it while the target
        // lives. With no live target it stays in place until its time to live runs out. The game's
        // projectile flies by its own velocity and gravity and hits whatever it collides with.
        if (m_target == null || m_target.IsDead())
        {
            if (m_ttl <= 0f) Destroy(gameObject);
            return;
        }
        Vector3 to = m_target.transform.position - transform.position;
        if (to.magnitude > step)
        {
            transform.position += to.normalized * step;
            return;
        }
        if (!m_onlySpawnedProjectilesDealDamage) m_target.Damage(m_hit);
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit).transform.position = transform.position;
        m_hit = null;
        s_flying.Remove(this);
        Destroy(gameObject);
    }

    private void OnDestroy() => s_flying.Remove(this);
}

public class Aoe : MonoBehaviour
{
    public bool m_useAttackSettings = true;
    public HitData.DamageTypes m_damage;
}

public class BaseAI : MonoBehaviour
{
    public bool m_alerted;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
}

public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}

/// <summary>A young creature that grows into its grown form after its growing time.</summary>
public class Growup : MonoBehaviour
{
    public GameObject m_grownPrefab;
    public float m_growTime = 3000f;
    private float m_born;

    private void Start() => m_born = Time.time;

    private void Update()
    {
        if (m_grownPrefab == null || Time.time - m_born < m_growTime) return;
        GameObject grown = Instantiate(m_grownPrefab);
        grown.name = m_grownPrefab.name;
        grown.transform.position = transform.position;
        Destroy(gameObject);
    }
}

public class GrapplingPoint : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
}
