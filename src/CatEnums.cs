namespace PeakCats
{
    /// <summary>What a cat is doing; sent over the network as a byte.</summary>
    internal enum CatMode
    {
        /// <summary>
        /// Sent as a byte, so member order is the wire format. Append new members at the end, and
        /// keep the count under 256.
        /// </summary>
        Idle, Sit, LookAt, Loaf, Groom, Walk, Trot, Peer, Follow, Playing, Vigil,
        Eat, Sleep, Wake, Stretch, Bat, Air, Climb, Held, Out, Soul, ToFire
    }

    /// <summary>A cat's voice lines; sent over the network as a byte.</summary>
    internal enum CatSound
    {
        /// <summary>
        /// Same byte encoding as CatMode: reordering changes what a received value means.
        /// </summary>
        Meow, Chirp, Trill, Purr, Mrrp, SleepyMrrp, Yawn, Surprised, Startled, Yelp, LeftBehind, Hungry, NameCard
    }

    /// <summary>Orders from the command wheel, 0..6 (RPC_Command refuses anything above).</summary>
    internal enum CatCommand
    {
        /// <summary>
        /// GoTo is 6, the highest value RPC_Command accepts. A new member also needs that limit
        /// raised.
        /// </summary>
        None, Come, Follow, Stay, Sit, Nap, GoTo
    }

    /// <summary>The scout emotes a cat knows how to copy.</summary>
    internal enum CatEmote
    {
        None, Wave, Salute, Dance, BegDance, Clap, Flex, ThumbsUp, Backflip, Sit, PlayDead, Panic, Sad, Shrug, Think, No, Sassy, Punch, Cheer
    }

    /// <summary>Timed effects a food can have on a cat.</summary>
    internal enum CatEffect
    {
        StatusOverTime, InfiniteStamina, Speed, NoHunger, Sunscreen, Invincible, LowGravity, Exhaustion, ClimbingChalk, PreventPoisonHeal
    }

    /// <summary>Cosmetic slots, in CatCosmetics.SlotNames order.</summary>
    internal enum CosSlot
    {
        /// <summary>
        /// Order must match CatCosmetics.SlotNames index for index.
        /// </summary>
        Eyes, Head, Face, Ears, Neck, Back, Tail, Pelt, Sparkle
    }

    /// <summary>The four toys CatToys builds: laser pointer, feather wand, yarn ball and treat.</summary>
    internal enum ToyKind
    {
        Laser, Wand, Yarn, Treat
    }
}
