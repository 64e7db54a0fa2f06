/*
 * Builds cached weapon lists from the game's object database, the player's profile and nearby
 * containers. Ensure fills the craftable list and a name index from enabled weapon recipes, and
 * the recipe-based queries call it first so they share that index. Find keeps its own index over
 * every registered item. Stored rescans containers at most once every few seconds, and Fresh makes
 * a new single item from a prefab.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TomeOfArms;

internal static class WeaponCatalog
{
    private static readonly List<ItemDrop> _craftable = [];
    private static readonly Dictionary<string, ItemDrop> _byName = new(StringComparer.Ordinal);
    private static int _recipesSeen = -1;

    /// <summary>
    /// Setting the counters back to -1 and the time far into the past makes the next Ensure, Find
    /// and Stored calls each rebuild from scratch.
    /// </summary>
    internal static void Reset()
    {
        _craftable.Clear();
        _byName.Clear();
        _recipesSeen = -1;
        _everyByName.Clear();
        _itemsSeen = -1;
        _stored.Clear();
        _storedAt = -1000f;
    }

    private static void Ensure()
    {
        var ob = ObjectDB.instance;
        // The recipe count is the only change check. -1 never matches a real count, so the first
        // call always rebuilds, and later calls rebuild only when the count differs.
        if (ob == null || ob.m_recipes == null || ob.m_recipes.Count == _recipesSeen)
            return;
        _recipesSeen = ob.m_recipes.Count;
        _craftable.Clear();
        _byName.Clear();
        foreach (var r in ob.m_recipes)
        {
            if (r == null || !r.m_enabled || r.m_item == null)
                continue;
            var d = r.m_item.m_itemData;
            if (d == null || d.m_shared == null || !d.IsWeapon())
                continue;
            var name = d.m_shared.m_name;
            // The first enabled recipe for a weapon name wins, so each name appears once in both
            // the list and the index.
            if (string.IsNullOrEmpty(name) || _byName.ContainsKey(name))
                continue;
            _byName[name] = r.m_item;
            _craftable.Add(r.m_item);
        }
    }

    private static readonly Dictionary<string, ItemDrop> _everyByName = new(StringComparer.Ordinal);
    private static int _itemsSeen = -1;

    private static readonly List<StoredWeapon> _stored = [];
    /// <summary>
    /// Because this starts far below zero, the first Stored call always rescans, since the elapsed
    /// time already exceeds StoredSeconds.
    /// </summary>
    private static float _storedAt = -1000f;
    private const float StoredSeconds = 3f;

    internal static ItemDrop Find(string name)
    {
        var ob = ObjectDB.instance;
        if (ob == null || ob.m_items == null || string.IsNullOrEmpty(name))
            return null;
        if (ob.m_items.Count != _itemsSeen)
        {
            _itemsSeen = ob.m_items.Count;
            _everyByName.Clear();
            foreach (GameObject go in ob.m_items)
            {
                var d = go != null ? go.GetComponent<ItemDrop>() : null;
                var data = d != null ? d.m_itemData : null;
                if (data == null || data.m_shared == null || !data.IsWeapon())
                    continue;
                // As with recipes, the first prefab registered under a name is kept.
                if (!_everyByName.ContainsKey(data.m_shared.m_name))
                    _everyByName[data.m_shared.m_name] = d;
            }
        }

        return _everyByName.TryGetValue(name, out var found) ? found : null;
    }

    internal static List<ItemDrop> AllCraftable()
    {
        Ensure();
        // The same list instance is returned every time, and Ensure clears and refills it in
        // place, so any change a caller makes alters the cache.
        return _craftable;
    }

    internal static List<ItemDrop> KnownRecipes(Player player)
    {
        Ensure();
        var knownList = new List<ItemDrop>();
        foreach (var d in _craftable)
        {
            if (player.IsRecipeKnown(d.m_itemData.m_shared.m_name))
                knownList.Add(d);
        }

        return knownList;
    }

    internal static List<ItemDrop> EverMade()
    {
        Ensure();
        var made = new List<ItemDrop>();
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        var stats = profile != null && profile.m_playerStats != null && profile.m_playerStats.Length > 0
            ? profile.m_playerStats[0]
            : null;
        // Stats come only from the profile's first entry, and an empty list is returned when they
        // are missing.
        if (stats == null || stats.m_itemCraftStats == null)
            return made;
        foreach (var kv in stats.m_itemCraftStats)
        {
            // The negated comparison also skips NaN counts. Only names indexed from enabled weapon
            // recipes end up in the result.
            if (!(kv.Value > 0f))
                continue;
            if (_byName.TryGetValue(kv.Key, out var d))
                made.Add(d);
        }

        return made;
    }

    internal static List<StoredWeapon> Stored(Player player)
    {
        // For example, a scan at time 10.0 is reused for a call at 12.5, and a call at 13.0
        // rescans.
        if (Time.unscaledTime - _storedAt < StoredSeconds)
            return _stored;
        _storedAt = Time.unscaledTime;
        _stored.Clear();
        var me = player.GetPlayerID();
        foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            var inv = container != null ? container.GetInventory() : null;
            if (inv == null)
                continue;
            foreach (var item in inv.GetAllItems())
            {
                if (item == null || item.m_shared == null || !item.IsWeapon())
                    continue;
                _stored.Add(new StoredWeapon { Item = item, Mine = item.m_crafterID == me });
            }
        }

        return _stored;
    }

    internal static ItemDrop.ItemData Fresh(ItemDrop drop)
    {
        // The copy gets quality 1 and stack 1, and it is tied to this prefab and the current world
        // level.
        var data = drop.m_itemData.Clone();
        data.m_quality = 1;
        data.m_stack = 1;
        data.m_dropPrefab = drop.gameObject;
        data.m_worldLevel = Game.m_worldLevel;
        return data;
    }
}
