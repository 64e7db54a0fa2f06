/*
 * Holds, for this session only, skill levels to try in place of the player's own, keyed by skill
 * type. Set and Clear ask the panel to refresh when the table changes; ClearAll empties it without
 * a refresh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TomeOfArms;

/// <summary>Skill levels tried in place of the player's own, kept for the session.</summary>
internal static class SkillOverride
{
    private static readonly Dictionary<Skills.SkillType, float> _levels = new();

    internal static bool TryGet(Skills.SkillType skill, out float level) => _levels.TryGetValue(skill, out level);

    internal static void Set(Skills.SkillType skill, float level)
    {
        // SkillType.None is ignored, so it is never stored.
        if (skill == Skills.SkillType.None)
        {
            return;
        }

        // Rounded and clamped, e.g. 104.6 becomes 100 and -3 becomes 0.
        _levels[skill] = Mathf.Clamp(Mathf.Round(level), 0f, 100f);
        TomePanel.RefreshSoon();
    }

    internal static void Clear(Skills.SkillType skill)
    {
        if (_levels.Remove(skill))
        {
            TomePanel.RefreshSoon();
        }
    }

    internal static void ClearAll() => _levels.Clear();
}
