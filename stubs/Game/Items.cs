// Stand-in for the game's items: ItemDrop with its ItemData and SharedData, the object database (ObjectDB) with its
// recipes (Recipe), inventories (Inventory) and containers (Container).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Ammo, Helmet, Chest, Legs, Shoulder, Utility, Trinket }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public long m_crafterID;
        public GameObject m_dropPrefab;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public Skills.SkillType m_skillType;
            public string m_ammoType = "";
            public bool m_tamedOnly;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public GameObject m_spawnOnHit;
            public float m_backstabBonus = 1f;
            public float m_armor, m_armorPerLevel;
            public float m_blockPower, m_blockPowerPerLevel;
            public float m_deflectionForce, m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public float m_movementModifier, m_eitrRegenModifier, m_heatResistanceModifier;
            public float m_attackStaminaModifier, m_blockStaminaModifier, m_dodgeStaminaModifier, m_runStaminaModifier;
            public float m_jumpStaminaModifier, m_sneakStaminaModifier, m_swimStaminaModifier, m_homeItemsStaminaModifier;
        }

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon
            || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;

        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null
            && m_shared.m_secondaryAttack.m_attackType != Attack.AttackType.None
            && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        // Each level above the first adds the per-level damage.
        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, m_quality - 1));
            return damage;
        }

        public float GetArmor() => GetArmor(m_quality, m_worldLevel);

        // A world level adds as much armor as a quality level does.
        public float GetArmor(int quality, int worldLevel) =>
            m_shared.m_armor + (Mathf.Max(0, quality - 1) + worldLevel) * m_shared.m_armorPerLevel;

        // Blocking skill raises the block by up to half.
        public float GetBlockPower(int quality, float skillFactor) =>
            (m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel) * (1f + skillFactor * 0.5f);

        public float GetDeflectionForce(int quality) =>
            m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public bool m_enabled = true;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(go => go != null && go.name == name);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // Stackable items join a stack of the same item and quality.
    public void AddItem(ItemDrop.ItemData item)
    {
        // This stub's inventory has no grid and no capacity, and it merges a stackable item into
        // any stack with the same shared data and quality, so the stack can grow past
        // m_maxStackSize and adding never fails. The game's inventory places items in a grid of
        // fixed size, caps each stack at its maximum and can refuse an item when there is no room.
        ItemDrop.ItemData stack = item.m_shared.m_maxStackSize > 1
            ? m_inventory.Find(i => i.m_shared == item.m_shared && i.m_quality == item.m_quality)
            : null;
        if (stack != null) stack.m_stack += item.m_stack;
        else m_inventory.Add(item);
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0) m_inventory.Remove(item);
    }

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) =>
        m_inventory.Find(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == ammoName
            && (matchPrefabName == null || (i.m_dropPrefab != null && i.m_dropPrefab.name == matchPrefabName)));

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}
