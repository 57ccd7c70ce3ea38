/*
 * Turns a player emote into the same gesture on that player's nearby cats. A Harmony postfix on
 * CharacterAnimations.RPCA_PlayRemove passes the clip name to For, which maps it to a cat emote
 * and a duration. Each brain in CatBrain.All owned by the emoting actor within 25 m then receives
 * OnOwnerEmote. The CopyEmotes setting switches the whole path off.
 */
using HarmonyLib;

namespace PeakCats;

/// <summary>
/// "Copy my emotes": when a player performs an emote, the nearby cats that player owns play the
/// matching cat version. Hooked after CharacterAnimations.RPCA_PlayRemove; detection is by the
/// emote's animation clip name.
/// </summary>
internal static class CatEmotes
{
    /// <summary>Clip name → cat emote + approx length in seconds.</summary>
    public static CatEmote For(string emote, out float seconds)
    {
        // This default applies to every case that doesn't set its own length, including None.
        seconds = 3.2f;
        switch (emote)
        {
            case "A_Scout_Emote_Wave":
            // Several clip names can share one cat emote; unknown names return None and are
            // ignored.
            case "A_Scout_Emote_ImHere": return CatEmote.Wave;
            case "A_Scout_Emote_Salute":
            case "A_Scout_Emote_Salutew": return CatEmote.Salute;
            case "A_Scout_Emote_Dance1": seconds = 5.5f; return CatEmote.Dance;
            case "A_Scout_Emote_Dance2":
            case "A_Scout_Emote_Dance2_": seconds = 5.5f; return CatEmote.BegDance;
            case "A_Scout_Emote_Clap": return CatEmote.Clap;
            case "A_Scout_Emote_Flex": return CatEmote.Flex;
            case "A_Scout_Emote_ThumbsUp": return CatEmote.ThumbsUp;
            case "A_Scout_Emote_BackFlip": seconds = 1.1f; return CatEmote.Backflip;
            case "A_Scout_Emote_Sit": seconds = 5f; return CatEmote.Sit;
            case "A_Scout_Emote_PlayDead": seconds = 3.2f; return CatEmote.PlayDead;
            case "A_Scout_Emote_Panic": seconds = 2.6f; return CatEmote.Panic;
            case "A_Scout_Emote_Defeat":
            case "A_Scout_Emote_Despair":
            case "A_Scout_Emote_Crashout": seconds = 4f; return CatEmote.Sad;
            case "A_Scout_Emote_Shrug": return CatEmote.Shrug;
            case "A_Scout_Emote_Think": seconds = 4f; return CatEmote.Think;
            case "A_Scout_Emote_Nono": return CatEmote.No;
            case "A_Scout_Emote_CrossedArms": seconds = 4f; return CatEmote.Sassy;
            case "A_Scout_Emote_Fist":
            case "A_Scout_Emote_PunchFist": return CatEmote.Punch;
            case "A_Scout_Emote_Cinema": return CatEmote.Cheer;
            default: return CatEmote.None;
        }
    }

    public static void OnScoutEmote(Character ch, string emote)
    {
        // The photonView null check guards the OwnerActorNr read below.
        if (!Plugin.CopyEmotes.Value || ch == null || ch.photonView == null) return;
        var kind = For(emote, out float seconds);
        if (kind == CatEmote.None) return;
        int actor = ch.photonView.OwnerActorNr;
        var ownerPos = ch.Center;
        // Distance is compared squared against 625: a cat 20 m away gives 400 and mirrors the
        // emote, one 26 m away gives 676 and doesn't.
        foreach (var brain in CatBrain.All)
        {
            // Only the owner's cats within 25 m mirror the emote.
            if (brain != null && brain.ownerActor == actor
                && (brain.transform.position - ownerPos).sqrMagnitude < 25f * 25f)
                brain.OnOwnerEmote(kind, seconds);
        }
    }
}

[HarmonyPatch(typeof(CharacterAnimations), "RPCA_PlayRemove")]
internal static class Patch_CatsCopyEmotes
{
    /// <summary>
    /// Harmony injects the original argument by matching the parameter name emoteName, so renaming
    /// it breaks the injection.
    /// </summary>
    private static void Postfix(CharacterAnimations __instance, string emoteName)
    {
        // Exceptions are logged and swallowed so the game's RPC handler still completes; a missing
        // Character arrives as null and is rejected by OnScoutEmote.
        try { CatEmotes.OnScoutEmote(__instance.GetComponent<Character>(), emoteName); }
        catch (System.Exception e) { Plugin.D("Emote copy failed: " + e.Message); }
    }
}
