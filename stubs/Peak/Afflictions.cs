// Stand-in for PEAK's Peak.Afflictions: the timed effects food gives, kept as plain data.
namespace Peak.Afflictions
{
    public abstract class Affliction
    {
        public float totalTime;
    }

    public class Affliction_AddBonusStamina : Affliction
    {
        public float staminaAmount;
    }

    public class Affliction_AdjustColdOverTime : Affliction
    {
        public float statusPerSecond;
    }

    public class Affliction_AdjustDrowsyOverTime : Affliction
    {
        public float statusPerSecond;
    }

    public class Affliction_AdjustStatus : Affliction
    {
        public CharacterAfflictions.STATUSTYPE statusType;
        public float statusAmount;
    }

    public class Affliction_Chaos : Affliction
    {
        public float statusAmountAverage;
        public float statusAmountStandardDeviation;
        public float averageBonusStamina;
        public float standardDeviationBonusStamina;
    }

    public class Affliction_ClearAllStatus : Affliction
    {
    }

    public class Affliction_ClimbingChalk : Affliction
    {
        public float climbStaminaMultiplier;
    }

    public class Affliction_Exhaustion : Affliction
    {
        public float drainAmount;
    }

    public class Affliction_FasterBoi : Affliction
    {
        public float moveSpeedMod;
        public float climbSpeedMod;
        public float drowsyOnEnd;
    }

    public class Affliction_HealAll : Affliction
    {
        public float maxHealing;
    }

    public class Affliction_InfiniteStamina : Affliction
    {
        public Affliction drowsyAffliction;
    }

    public class Affliction_Invincibility : Affliction
    {
    }

    public class Affliction_LowGravity : Affliction
    {
        public float lowGravAmount;
    }

    public class Affliction_NoHunger : Affliction
    {
    }

    public class Affliction_PoisonOverTime : Affliction
    {
        public float delayBeforeEffect;
        public float statusPerSecond;
    }

    public class Affliction_PreventPoisonHealing : Affliction
    {
    }

    public class Affliction_Sunscreen : Affliction
    {
    }
}
