/*
 * Holds counts and sums for hits, damage by kind and by type, swings and misses, and Add merges
 * another tally into this one field by field.
 */
using UnityEngine;

namespace TomeOfArms
{
internal sealed class Tally
{
    internal int Hits;
    internal float Damage;
    /// <summary>
    /// Min starts at float.MaxValue and Max at 0, so merging an empty tally changes neither; an
    /// empty tally's own Min stays at MaxValue.
    /// </summary>
    internal float Min = float.MaxValue, Max;
    internal float PacedDamage;
    internal float PacedSeconds;
    internal int Unseen;
    internal int PlainHits;
    internal int FinisherHits;
    internal int StaggeredHits;
    internal int BackstabHits;
    internal float PlainDamage, FinisherDamage, StaggeredDamage, BackstabDamage, PlainMin = float.MaxValue, PlainMax;
    // Plain-hit damage and hit count per type, one slot for each of the ten types. A slot that is never
    // used stays zero.
    internal readonly float[] PlainByType = new float[DamageLog.TypeCount];
    internal readonly int[] PlainTypeHits = new int[DamageLog.TypeCount];
    internal int Swings;
    internal int Misses;
    internal float MissSeconds;

    /// <summary>
    /// Zero when no paced time was recorded; 300 paced damage over 12 seconds gives 25.
    /// </summary>
    internal float Dps => PacedSeconds > 0f ? PacedDamage / PacedSeconds : 0f;

    /// <summary>
    /// o must not be null: sums are added, the bounds keep the smaller Min and the larger Max, and
    /// the two ten-slot arrays are added slot by slot.
    /// </summary>
    internal void Add(Tally o)
    {
        Hits += o.Hits; Damage += o.Damage;
        Min = Mathf.Min(Min, o.Min); Max = Mathf.Max(Max, o.Max);
        PacedDamage += o.PacedDamage; PacedSeconds += o.PacedSeconds; Unseen += o.Unseen;
        PlainHits += o.PlainHits; PlainDamage += o.PlainDamage;
        PlainMin = Mathf.Min(PlainMin, o.PlainMin); PlainMax = Mathf.Max(PlainMax, o.PlainMax);
        FinisherHits += o.FinisherHits; FinisherDamage += o.FinisherDamage;
        StaggeredHits += o.StaggeredHits; StaggeredDamage += o.StaggeredDamage;
        BackstabHits += o.BackstabHits; BackstabDamage += o.BackstabDamage;
        Swings += o.Swings; Misses += o.Misses; MissSeconds += o.MissSeconds;
        for (int i = 0; i < PlainByType.Length; i++)
        { PlainByType[i] += o.PlainByType[i]; PlainTypeHits[i] += o.PlainTypeHits[i]; }
    }
}
}
