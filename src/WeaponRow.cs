/*
 * Holds every figure shown for one weapon from one origin, as plain fields that are filled
 * elsewhere. Most derived figures default to -1, and their factors and bonuses default to 1. Tip
 * is built once on first read, while Detail is rebuilt on every read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TomeOfArms
{
    /// One weapon, per its place.
    internal sealed class WeaponRow
    {
        internal string           Name    = "";
        internal string           NameKey = "";
        internal WeaponOrigin     Origin;
        internal Sprite           Icon;
        internal int              Quality;
        internal int              OwnQuality;
        internal bool             LevelOverridden;
        /// <summary>
        /// MaxQuality and Count start at 1, so a row that is never adjusted counts a single piece
        /// with a top quality of 1.
        /// </summary>
        internal int              MaxQuality    = 1;
        internal string           AmmoName      = "";
        internal int              Count         = 1;

        internal ItemDrop.ItemData Item;
        internal bool             Equipped;
        internal bool             Unarmed;
        internal Skills.SkillType Skill;
        internal string           SkillName = "";

        internal float SkillLevel;
        internal float OwnSkillLevel;

        internal bool             SkillOverridden;
        internal bool             SkillEqual;

        /// <summary>
        /// True when either SkillOverridden or SkillEqual is set.
        /// </summary>
        internal bool SkillPretend => SkillOverridden || SkillEqual;

        /// <summary>
        /// The first read calls TipSource and keeps the result, so later changes to TipSource are
        /// not seen. With no source, an empty tip is kept instead.
        /// </summary>
        internal string Tip => _tip ??= TipSource != null ? TipSource() : "";
        private string _tip;
        internal System.Func<string> TipSource;

        internal System.Func<string> DetailSource;
        /// <summary>
        /// Unlike Tip, this calls DetailSource again on every read.
        /// </summary>
        internal string Detail => DetailSource != null ? DetailSource() : "";

        internal float Base;
        internal float Skilled;
        internal float Min;
        internal float Max;

        /// The damage per hit.
        internal float Avg;

        /// Total damage across the whole combo.
        internal float Combo;

        /// How many hits the weapon's combo has.
        internal int    ChainHits;

        internal int    Strikes;

        internal float  Finisher;

        internal float  BlockForce;
        internal float  Stamina;
        internal float  Eitr;
        internal float  HitsToKill;

        internal Tally      Tally;
        internal HitData.DamageModifier Verdict;

        /// <summary>
        /// ComboAvg and PerAttack start at -1, and LastHitFactor starts at 1, like the secondary,
        /// backstab, block and parry figures below.
        /// </summary>
        internal float ComboAvg = -1f;
        internal float PerAttack = -1f;
        internal float LastHitFactor = 1f;

        internal float Secondary = -1f;
        internal float SecondaryFactor = 1f;
        internal float SecondaryDps = -1f;
        internal string SecondaryNote = "";
        internal float SecondaryRealDps = -1f;
        internal string SecondaryRealNote = "";

        internal float Backstab = -1f;
        internal float BackstabBonus = 1f;
        internal float Block = -1f;
        internal float Parry = -1f;
        internal float ParryBonus = 1f;
        internal float PerCost = -1f;
        internal int Projectiles = 1;

        internal string SwingNote = "";

        internal float AttackRate = -1f;

        internal float Dps = -1f;
        internal float RegularDps = -1f;
        internal float RealDps = -1f;
        /// <summary>
        /// Starts with zero capacity, so a row that never gets a weak-spot line reserves no room
        /// for one.
        /// </summary>
        internal readonly List<string> WeakSpotLines = new List<string>(0);
        internal string RealNote = "";
        internal float DirectShare = 1f;
    }
}
