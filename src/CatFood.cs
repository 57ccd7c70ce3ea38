/*
 * Decides whether an item can be fed to a cat and summarizes what eating it does. IsEdible asks
 * for a consume or reduce-uses component, a non-empty summary from For, and uses left. For returns
 * one FoodEffects per item ID: a fixed profile for treats, otherwise what Read collects from the
 * item's firing actions. Read turns afflictions into instant changes, flags or timed effects
 * through Translate. TakeBite spends one use of a bite-by-bite food through the game's RPC, and
 * Refuses checks item names against the configured word list.
 */
using System.Collections.Generic;
using Peak.Afflictions;

namespace PeakCats;

/// Feeding reuses the game's own food contract: any item carrying Action_Consume or
/// Action_ReduceUses is food, and its actions are the intended effect.
internal static class CatFood
{
    // An action counts only if it fires when the cast finishes or when the item is consumed.
    internal static bool Fires(ItemAction a) => a != null && (a.OnCastFinished || a.OnConsumed);

    /// <summary>
    /// Effect summaries by item ID. The first item seen for an ID decides the entry, and later
    /// calls for that ID return the stored value.
    /// </summary>
    private static readonly Dictionary<ushort, FoodEffects> s_cache = new Dictionary<ushort, FoodEffects>();
    /// <summary>
    /// Lowercased, trimmed words parsed from s_refusedCfg; s_refusedByItem holds verdicts that are
    /// valid only for that same config string.
    /// </summary>
    private static readonly List<string> s_refusedWords = new List<string>();
    private static readonly Dictionary<ushort, bool> s_refusedByItem = new Dictionary<ushort, bool>();
    private static string s_refusedCfg;

    /// <summary>
    /// True only for non-cat items with a consume or reduce-uses component, at least one effect the
    /// cat can use, and no explicit zero use count.
    /// </summary>
    public static bool IsEdible(Item it)
    {
        if (it == null || it is CatItem) return false;
        // Action_Consume marks an instant food (berries/grapes/mushrooms); Action_ReduceUses is
        // a finite food tool eaten bite by bite (trail mix).
        var c = it.GetComponent<Action_Consume>();
        var r = it.GetComponent<Action_ReduceUses>();
        if (c == null && r == null) return false;
        // For is memoized per item ID, so after the first call this check is a dictionary lookup.
        if (!For(it).any) return false;          // edible but no effect (the dud egg): toy, never food
        // A fully used food tool is no longer food.
        if (it.data != null && it.data.TryGetDataEntry(DataEntryKey.ItemUses, out OptionableIntItemData uses) && uses.HasData && uses.Value == 0) return false;
        // Items with no uses entry, or with uses still left, reach this line.
        return true;
    }

    /// <summary>
    /// The item ID is checked in the cache before the database lookup, so a repeat call costs one
    /// dictionary lookup.
    /// </summary>
    public static FoodEffects For(Item it)
    {
        if (it == null) return new FoodEffects();
        if (s_cache.TryGetValue(it.itemID, out var cached)) return cached;
        // Effects are read from the database prefab when there is one.
        var def = ItemDatabase.TryGetItem(it.itemID, out Item prefab) && prefab != null ? prefab : it;
        if (CatToys.IsTreat(def))
        {
            // Treats cure everything and fill the cat up.
            var treat = new FoodEffects { cureAll = true, any = true };
            // Uses Read's sign convention, where restoring hunger subtracts from the hunger value.
            treat.instant[(int)CharacterAfflictions.STATUSTYPE.Hunger] = -1f;
            s_cache[it.itemID] = treat;
            return treat;
        }
        FoodEffects e = Read(def);
        s_cache[it.itemID] = e;
        // Only items with at least one effect are logged, with hunger change, extra stamina and
        // timed-effect count.
        if (e.any)
            Plugin.D($"Cat food '{def.GetItemName()}': hunger {e.instant[(int)CharacterAfflictions.STATUSTYPE.Hunger]:F3}, extra stamina {e.extraStamina:F2}, {e.timed.Count} timed effects");
        return e;
    }

    /// <summary>
    /// Returns true when a bite-by-bite food should stay after this bite: it has no uses data, it
    /// has uses left, or it is not set to be consumed when used up. Returns false for
    /// Action_Consume foods and for a tool eaten down to zero.
    /// </summary>
    public static bool TakeBite(Item it)
    {
        var r = it != null ? it.GetComponent<Action_ReduceUses>() : null;
        if (r == null) return false;                                         // Action_Consume: vanilla consumption handles it
        // Vanilla owns the count: ReduceUsesRPC.
        it.photonView.RPC("ReduceUsesRPC", Photon.Pun.RpcTarget.All);
        var uses = it.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        // Example: uses goes from 1 to 0 with consumeOnFullyUsed set, so all three tests fail and
        // the result is false.
        return !uses.HasData || uses.Value != 0 || !r.consumeOnFullyUsed;
    }

    /// Refused foods (config, case-insensitive substrings, comma separated).
    /// Matching is string work, too heavy for every frame, so it is memoized per item
    /// and the cache dies with its config.
    public static bool Refuses(Item it)
    {
        if (it == null) return false;
        string cfg = Plugin.RefusedFoods.Value;
        // A changed config string triggers a re-parse and drops every cached verdict.
        if (cfg != s_refusedCfg)
        {
            s_refusedCfg = cfg;
            s_refusedByItem.Clear();
            s_refusedWords.Clear();
            // Example: " Berry , ,MUSHROOM" yields "berry" and "mushroom"; the blank piece is
            // dropped.
            foreach (string w in cfg.Split(','))
            {
                string t = w.Trim().ToLowerInvariant();
                if (t.Length > 0) s_refusedWords.Add(t);
            }
        }
        // Verdicts are keyed by item ID, so every item with that ID shares the answer worked out
        // from the first name seen.
        if (s_refusedByItem.TryGetValue(it.itemID, out bool refused)) return refused;
        // The UI name comes first, then the object name. With neither name, no word can match.
        string low = (it.UIData?.itemName ?? it.name ?? "").ToLowerInvariant();
        refused = false;
        foreach (string w in s_refusedWords)
            if (low.Contains(w)) { refused = true; break; }
        s_refusedByItem[it.itemID] = refused;
        return refused;
    }

    /// <summary>
    /// Collects effects from every firing action component. Several components of one kind add up,
    /// and any is set as soon as one contributes.
    /// </summary>
    public static FoodEffects Read(Item it)
    {
        var e = new FoodEffects();
        if (it == null) return e;
        foreach (var a in it.GetComponents<Action_ModifyStatus>())
        {
            if (!Fires(a) || a.ifSkeleton) continue;                          // a cat is no skeleton
            // The status change is added as it stands, so positive amounts raise that status.
            e.instant[(int)a.statusType] += a.changeAmount;
            e.any = true;
        }
        foreach (var a in it.GetComponents<Action_RestoreHunger>())
        {
            if (!Fires(a)) continue;
            // Example: a restoration of 0.3 adds -0.3 to the hunger entry.
            e.instant[(int)CharacterAfflictions.STATUSTYPE.Hunger] -= a.restorationAmount;
            e.any = true;
        }
        foreach (var a in it.GetComponents<Action_GiveExtraStamina>())
        {
            if (!Fires(a)) continue;
            e.extraStamina += a.amount;
            e.any = true;
        }
        foreach (var a in it.GetComponents<Action_ClearAllStatus>())
        {
            if (!Fires(a)) continue;
            e.clearAll = true;
            e.any = true;
        }
        foreach (var a in it.GetComponents<Action_InflictPoison>())
        {
            if (!Fires(a)) continue;
            // Poison from this action becomes a timed status-over-time entry carrying its
            // per-second rate, duration and delay.
            Add(e, new TimedEffect { kind = CatEffect.StatusOverTime, a = (int)CharacterAfflictions.STATUSTYPE.Poison,
                b = a.poisonPerSecond, duration = a.inflictionTime, delay = a.delay });
        }
        foreach (var a in it.GetComponents<Action_ApplyAffliction>())
        {
            if (!Fires(a)) continue;
            // The main affliction and each extra one are translated separately; a null entry adds
            // nothing.
            AddAffliction(e, a.affliction);
            if (a.extraAfflictions != null)
                foreach (var x in a.extraAfflictions) AddAffliction(e, x);
        }
        return e;
    }

    /// <summary>
    /// A null entry is skipped; otherwise the entry is appended and the summary is marked as having
    /// an effect.
    /// </summary>
    private static void Add(FoodEffects e, TimedEffect t)
    {
        if (t == null) return;
        e.timed.Add(t);
        e.any = true;
    }

    private static void AddAffliction(FoodEffects e, Affliction a)
    {
        var t = Translate(e, a);
        if (t != null) Add(e, t);
    }

    /// <summary>
    /// Lasting afflictions come back as a TimedEffect. Afflictions that act once write straight
    /// into e and return null.
    /// </summary>
    private static TimedEffect Translate(FoodEffects e, Affliction a)
    {
        switch (a)
        {
            case null:
                return null;
            case Affliction_PoisonOverTime x:
                // Poison keeps its start delay; the cold and drowsy cases below set no delay.
                return new TimedEffect { kind = CatEffect.StatusOverTime, a = (int)CharacterAfflictions.STATUSTYPE.Poison, b = x.statusPerSecond, duration = x.totalTime, delay = x.delayBeforeEffect };
            case Affliction_AdjustColdOverTime x:
                return new TimedEffect { kind = CatEffect.StatusOverTime, a = (int)CharacterAfflictions.STATUSTYPE.Cold, b = x.statusPerSecond, duration = x.totalTime };
            case Affliction_AdjustDrowsyOverTime x:
                return new TimedEffect { kind = CatEffect.StatusOverTime, a = (int)CharacterAfflictions.STATUSTYPE.Drowsy, b = x.statusPerSecond, duration = x.totalTime };
            case Affliction_AdjustStatus x:
                // Amounts for the same status add up across afflictions.
                e.instant[(int)x.statusType] += x.statusAmount;
                e.any = true;
                return null;
            case Affliction_AddBonusStamina x:
                e.extraStamina += x.staminaAmount;
                e.any = true;
                return null;
            case Affliction_ClearAllStatus _:
                e.clearAll = true;
                e.any = true;
                return null;
            case Affliction_HealAll x:
                e.healAll += x.maxHealing;
                e.any = true;
                return null;
            case Affliction_InfiniteStamina x:
                // The drowsy affliction is translated recursively for onEnd. If it is a kind that
                // acts once, it is folded into e at once and onEnd stays null.
                return new TimedEffect { kind = CatEffect.InfiniteStamina, duration = x.totalTime, onEnd = Translate(e, x.drowsyAffliction) };
            case Affliction_FasterBoi x:
                // Speed lowers drowsiness right away and also adds the timed speed entry, so both
                // paths mark the summary.
                e.instant[(int)CharacterAfflictions.STATUSTYPE.Drowsy] -= 0.5f;
                e.any = true;
                return new TimedEffect { kind = CatEffect.Speed, a = x.moveSpeedMod, b = x.climbSpeedMod, duration = x.totalTime, drowsyOnEnd = x.drowsyOnEnd };
            case Affliction_NoHunger x:
                return new TimedEffect { kind = CatEffect.NoHunger, duration = x.totalTime };
            case Affliction_Sunscreen x:
                return new TimedEffect { kind = CatEffect.Sunscreen, duration = x.totalTime };
            case Affliction_Invincibility x:
                return new TimedEffect { kind = CatEffect.Invincible, duration = x.totalTime };
            case Affliction_LowGravity x:
                return new TimedEffect { kind = CatEffect.LowGravity, a = x.lowGravAmount, duration = x.totalTime };
            case Affliction_Exhaustion x:
                return new TimedEffect { kind = CatEffect.Exhaustion, a = x.drainAmount, duration = x.totalTime };
            case Affliction_ClimbingChalk x:
                return new TimedEffect { kind = CatEffect.ClimbingChalk, a = x.climbStaminaMultiplier, duration = x.totalTime };
            case Affliction_PreventPoisonHealing x:
                return new TimedEffect { kind = CatEffect.PreventPoisonHeal, duration = x.totalTime };
            case Affliction_Chaos x:
                // Only the parameters from the last chaos affliction read are kept, since each
                // call overwrites them.
                Chaos(e, x);
                return null;
            default:
                // Unknown affliction types are logged by type name and contribute nothing.
                Plugin.D($"Cat food: affliction {a.GetType().Name} has no cat equivalent (ignored)");
                return null;
        }
    }

    private static void Chaos(FoodEffects e, Affliction_Chaos x)
    {
        e.chaos = true;
        e.chaosAvg = x.statusAmountAverage;
        e.chaosSd = x.statusAmountStandardDeviation;
        e.chaosBonusAvg = x.averageBonusStamina;
        e.chaosBonusSd = x.standardDeviationBonusStamina;
        e.any = true;
    }
}
