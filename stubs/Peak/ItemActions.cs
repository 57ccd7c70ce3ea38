// Stand-in for PEAK's item actions: the behaviours on an item that say what using or eating it does, kept as data.
using Peak.Afflictions;
using UnityEngine;

public class ItemAction : MonoBehaviour
{
    /// <summary>The action runs when the item's use finishes casting.</summary>
    public bool OnCastFinished;
    /// <summary>The action runs when the item is consumed.</summary>
    public bool OnConsumed;
}

public class Action_ApplyAffliction : ItemAction
{
    public Affliction affliction;
    public Affliction[] extraAfflictions;
}

public class Action_ClearAllStatus : ItemAction
{
}

public class Action_Consume : ItemAction
{
}

public class Action_ConsumeAndSpawn : ItemAction
{
}

public class Action_GiveExtraStamina : ItemAction
{
    public float amount;
}

public class Action_IncrementSteamStat : ItemAction
{
}

public class Action_InflictPoison : ItemAction
{
    public float inflictionTime;
    public float poisonPerSecond;
    public float delay;
}

public class Action_ModifyStatus : ItemAction
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;
    public bool ifSkeleton;
}

public class Action_PlayAnimation : ItemAction
{
}

public class Action_PlayItemAnimation : ItemAction
{
}

public class Action_ReduceUses : ItemAction
{
    public bool consumeOnFullyUsed;
}

public class Action_RestoreHunger : ItemAction
{
    public float restorationAmount;
}

public class Action_TryHotDogAchievement : ItemAction
{
}
