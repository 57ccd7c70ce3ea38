using System.Collections.Generic;

namespace PeakCats;

/// <summary>A timed status effect on a cat, optionally chained to a follow-up effect when it ends.</summary>
internal sealed class TimedEffect
{
    public CatEffect kind;
    public float a, b;
    public float duration;
    public float delay;
    public float drowsyOnEnd;
    public TimedEffect onEnd;
    public float remaining;
}

/// <summary>The effects a food item has on a cat: instant per-need changes plus timed effects.</summary>
internal sealed class FoodEffects
{
    public float extraStamina;
    public bool clearAll;
    public float healAll;
    public bool chaos;
    public float chaosAvg, chaosSd;
    public float chaosBonusAvg, chaosBonusSd;
    public bool cureAll;
    public bool any;
    /// <summary>
    /// Fixed at 16 slots, so indexing with a need value of 16 or more throws.
    /// </summary>
    public readonly float[] instant = new float[16];   // instant change per need
    /// <summary>
    /// Readonly, so the list itself is never replaced; effects are only added to it.
    /// </summary>
    public readonly List<TimedEffect> timed = new();
}
