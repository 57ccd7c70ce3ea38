/*
 * Harmony postfixes prefix a colored "[Warrior]" tag to player names in two places. On name
 * plates, any player whose tier is at least 3 gets the tag. The match-results header gets it
 * whenever WarriorOf reports true. CatPrefix.Decorate builds the decorated string and caches it
 * per actor number, reusing it while the name and prefix property stay the same.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeakCats;

/// <summary>
/// Puts a colored "[Warrior]" tag before the names of tier-3 players on the
/// name plates.
/// </summary>
[HarmonyPatch(typeof(UIPlayerNames), "UpdateName")]
internal static class Patch_WarriorPrefix
{
    private static void Postfix(UIPlayerNames __instance, int index)
    {
        if (__instance.playerNameText == null || index < 0
            || index >= __instance.playerNameText.Length) return;
        PlayerName slot = __instance.playerNameText[index];
        Character c = slot != null && slot.characterInteractable != null
            ? slot.characterInteractable.character : null;
        if (c == null || slot.text == null || string.IsNullOrWhiteSpace(c.characterName)
            || c.photonView == null) return;
        string want = CatPrefix.Decorate(c.photonView.Owner, c.characterName);
        // The text is rewritten only when it differs, so repeated UpdateName calls leave the label
        // alone.
        if (slot.text.text != want)
        {
            slot.text.richText = true;
            slot.text.text = want;
        }
    }
}

/// <summary>Prefix strings, cached per player until the name or prefix property changes.</summary>
internal static class CatPrefix
{
    /// <summary>The "[Warrior]" tag in the given color.</summary>
    public static string Tag(Color c)
    {
        // ToHtmlStringRGB gives six hex digits without alpha, e.g. pure red gives FF0000.
        return "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">[Warrior]</color>";
    }

    private static readonly Dictionary<int, (string name, object prefix, string decorated)>
        s_cache = new();

    public static string Decorate(Photon.Realtime.Player p, string name)
    {
        // Players below tier 3 get their plain name and no cache entry.
        if (p == null || CatAccount.TierOf(p) < 3) return name;
        object prefix = CatAccount.PrefixProp(p);
        // A cached entry is used only if both the name and the prefix property match. Equals also
        // accepts null prefixes.
        if (s_cache.TryGetValue(p.ActorNumber, out var hit)
            && hit.name == name && Equals(hit.prefix, prefix)) return hit.decorated;
        CatAccount.WarriorOf(p, out Color color);
        string d = Tag(color) + " " + name;
        s_cache[p.ActorNumber] = (name, prefix, d);
        return d;
    }
}

/// <summary>The match-results header's own name path.</summary>
[HarmonyPatch(typeof(EndScreenScoutWindow), "Init", typeof(Character))]
internal static class Patch_EndScreenPrefix
{
    /// <summary>
    /// High priority runs this postfix ahead of normal-priority postfixes on Init.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    private static void Postfix(EndScreenScoutWindow __instance, Character character)
    {
        if (character == null || character.photonView == null || __instance.scoutName == null) return;
        if (!CatAccount.WarriorOf(character.photonView.Owner, out Color c)) return;
        __instance.scoutName.richText = true;
        // Prepends to whatever text Init left, with no cache, so each Init call adds exactly one
        // tag.
        __instance.scoutName.text = CatPrefix.Tag(c) + " " + __instance.scoutName.text;
    }
}
