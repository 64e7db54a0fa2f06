/*
 * Keeps, for the session, a level per weapon name at which to show the arithmetic, matched by
 * exact ordinal name. Set and Clear ask the panel to refresh when the table changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TomeOfArms;

/// <summary>Weapon names whose arithmetic Arsenal shows at a level other than their own, kept for the session.</summary>
internal static class LevelOverride
{
    private static readonly Dictionary<string, int> _levels = new(System.StringComparer.Ordinal);

    /// <summary>
    /// A null name is looked up as empty, which Set never stores, so it finds nothing.
    /// </summary>
    internal static bool TryGet(string weaponName, out int level) => _levels.TryGetValue(weaponName ?? "", out level);

    internal static void Set(string weaponName, int level)
    {
        if (string.IsNullOrEmpty(weaponName))
        {
            return;
        }

        // Levels below 1 are raised to 1; there is no upper bound here.
        _levels[weaponName] = Mathf.Max(1, level);
        TomePanel.RefreshSoon();
    }

    internal static void Clear(string weaponName)
    {
        if (_levels.Remove(weaponName ?? ""))
        {
            TomePanel.RefreshSoon();
        }
    }

    internal static void ClearAll() => _levels.Clear();
}
