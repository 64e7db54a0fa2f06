/*
 * Plain data holders for one compendium creature, its weak spots and its attacks; Foe rescales its
 * health on every read and fills its attack list from Bestiary.ReadAttacks on first access, then
 * caches it.
 */
using System.Collections.Generic;

namespace TomeOfArms;

internal sealed class WeakSpotInfo
{
  internal string Name;
  internal HitData.DamageModifiers Mods;
}

internal sealed class FoeAttack
{
  internal string Name;
  internal HitData.DamageTypes Damage;
  internal float Total;
}

internal sealed class Foe
{
  private List<FoeAttack> _attacks;
  internal string Prefab;
  internal string NameKey;
  internal string Name;
  internal float Health;
  internal bool Boss;
  internal bool Dummy;
  internal Heightmap.Biome Biomes;
  internal Heightmap.Biome Home;
  internal Character.Faction Faction;
  internal Heightmap.Biome Ungated;
  internal Heightmap.Biome Gated;
  internal string GrowsInto;

  /// <summary>
  /// Multiplies base health by world level times the game's enemy HP multiplier, e.g. Health 200,
  /// level 2, multiplier 0.5 gives 200; at level 0 or with no game instance the base value is
  /// returned.
  /// </summary>
  internal float EffectiveHealth
  {
    get
    {
      var hp = Health;
      if (Game.m_worldLevel > 0 && Game.instance != null)
        hp *= Game.m_worldLevel * Game.instance.m_worldLevelEnemyHPMultiplier;
      return hp;
    }
  }

  internal readonly List<WeakSpotInfo> WeakSpots = new();
  internal HitData.DamageModifiers Mods;
  /// <summary>
  /// If ReadAttacks returns null, the next access calls it again.
  /// </summary>
  internal List<FoeAttack> Attacks => _attacks ??= Bestiary.ReadAttacks(this);
}
