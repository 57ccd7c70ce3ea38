using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakCats;

// When someone wins at the peak, the cats perched on them, carried by them or standing
// near them celebrate. Their names are kept per player for the end screen, and the
// winner's own screen shows a "SUMMIT KITTY!" banner.
internal class CatSummit : MonoBehaviour
{
    public static readonly Dictionary<int, List<string>> Companions = new();
    static float s_bannerAt = -99f;
    static string s_banner;
    GUIStyle big, small;

    void Awake()
    {
        // Companions and the banner last only until the next scene loads.
        SceneManager.sceneLoaded += (s, m) =>
        {
            Companions.Clear();
            s_banner = null;
        };
    }

    // --- Called when a character wins.

    public static void OnWin(Character c)
    {
        if (c == null || c.photonView == null || c.photonView.Owner == null) return;
        int actor = c.photonView.Owner.ActorNumber;

        var names = new List<string>();
        var found = new List<CatBrain>();
        foreach (var b in CatBrain.All)
        {
            if (b == null) continue;
            // A cat counts if it is perched on the winner, on the ground within 20 units of the
            // winner's center, or held by the winner. A ground cat counts whoever owns it, but a
            // cat held by someone else never does.
            bool withWinner = (b.perchActor == actor && b.Perched)
                        || (b.item.itemState == ItemState.Ground &&
                            Vector3.Distance(b.transform.position, c.Center) < 20f);
            if (b.item.itemState == ItemState.Held && b.item.holderCharacter == c)
                withWinner = true; // carried by the winner
            if (!withWinner) continue;

            names.Add(b.DisplayName);
            found.Add(b);
            b.GetComponent<CatFx>()?.Burst();
            if (b.photonView.IsMine) b.Voice(CatSound.Trill); // the owning client plays the trill
        }
        if (names.Count == 0) return;

        // A second win by the same player replaces the earlier list.
        Companions[actor] = names;

        // Only the winner's own client records the summit for the cats they own.
        if (c.IsLocal)
        {
            int made = 0;
            // Only the winner's own cats count toward the record, though other cats near the
            // winner still celebrate.
            foreach (var b in found)
                if (b.ownerActor == actor) made++;
            if (made > 0) CatAccount.RecordSummit(made);

            // and a Halloween treat at the peak
            if (made > 0)
                CatHalloween.TrickOrTreat(c.Center, "the Peak");

            // each owned cat's summit is marked: clan cats on the clan record, the rest on their looks
            foreach (var b in found)
            {
                if (b.ownerActor != actor) continue;
                if (CatData.Clan(b.item.data)) CatClan.MarkStar(b.typeId);
                else CatLooks.MarkSummit(b.typeId, b.catName);
            }
        }

        Plugin.Log.LogInfo($"Summit! {c.characterName} made it with {string.Join(", ", names)}");

        if (c.IsLocal)
        {
            s_banner = CatWarrior.Speak(names.Count == 1 ? names[0] + " made it to the Peak with you!"
                                                         : Join(names) + " made it to the Peak with you!");
            s_bannerAt = Time.unscaledTime;
        }
    }

    public static string Join(List<string> n)
    {
        // One name gives "A", three give "A, B & C", and an empty list gives an empty string.
        if (n.Count > 1) return string.Join(", ", n.GetRange(0, n.Count - 1)) + " & " + n[n.Count - 1];
        return n.Count == 1 ? n[0] : "";
    }

    // --- The banner on screen.

    void OnGUI()
    {
        float t = Time.unscaledTime - s_bannerAt;
        // The banner shows for 9 s after the win.
        if (t > 9f || s_banner == null) return;
        if (big == null)
        {
            big = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(Screen.height * 0.075f),
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            };
            small = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(Screen.height * 0.03f),
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                wordWrap = true
            };
        }
        // Alpha fades in over the first third of a second and out over the last second, so t 0.1
        // gives 0.3 and t 8.5 gives 0.5.
        float a = Mathf.Clamp01(t * 3f) * Mathf.Clamp01(9f - t);
        // a short wobble in scale as the title appears
        float pop = 1f + 0.12f * Mathf.Exp(-t * 4f) * Mathf.Sin(t * 18f);

        var keep = GUI.matrix;
        var keepC = GUI.color;
        var pivot = new Vector2(Screen.width * 0.5f, Screen.height * 0.24f);
        GUIUtility.ScaleAroundPivot(new Vector2(pop, pop), pivot);
        Shadowed(new Rect(0, Screen.height * 0.17f, Screen.width, Screen.height * 0.12f),
                 "SUMMIT KITTY!", big, new Color(1f, 0.82f, 0.25f, a), a);
        // Only the title is scaled, and the matrix is restored before the subtitle is drawn.
        GUI.matrix = keep;
        Shadowed(new Rect(Screen.width * 0.15f, Screen.height * 0.29f, Screen.width * 0.7f, Screen.height * 0.08f),
                 s_banner, small, new Color(1f, 0.93f, 0.96f, a), a);
        GUI.color = keepC;
    }

    static void Shadowed(Rect r, string text, GUIStyle st, Color c, float a)
    {
        GUI.color = new Color(0.12f, 0.05f, 0.1f, 0.75f * a);
        // The shadow offset is 6 percent of the font size and at least 2 pixels. Five offset
        // copies are drawn under the colored text.
        float d = Mathf.Max(2f, st.fontSize * 0.06f);
        foreach (var o in new[] { new Vector2(d, d), new Vector2(-d, d), new Vector2(d, -d), new Vector2(-d, -d), new Vector2(0, d * 1.6f) })
            GUI.Label(new Rect(r.x + o.x, r.y + o.y, r.width, r.height), text, st);
        GUI.color = c;
        GUI.Label(r, text, st);
    }
}

[HarmonyPatch(typeof(CharacterStats), nameof(CharacterStats.Win))]
internal static class Patch_SummitWin
{
    // Never let a failure here interfere with the game's own win.
    static void Postfix(CharacterStats __instance)
    {
        try { CatSummit.OnWin(__instance.character); }
        catch (Exception e) { Plugin.Log.LogError("Summit hook: " + e); }
    }
}

// The end screen lists each player's summit cats under their name.
[HarmonyPatch(typeof(EndScreenScoutWindow), "Init", new Type[] { typeof(Character) })]
internal static class Patch_EndScreenCats
{
    static void Postfix(EndScreenScoutWindow __instance, Character character)
    {
        if (character == null || character.photonView == null || character.photonView.Owner == null
            || __instance.scoutName == null) return;
        if (!CatSummit.Companions.TryGetValue(character.photonView.Owner.ActorNumber, out var n) || n.Count == 0) return;
        __instance.scoutName.richText = true;
        // The cat line is appended below whatever the name holds by now, including any Warrior
        // tag.
        __instance.scoutName.text += "\n<size=60%><color=#FFB3D9>+ " + CatSummit.Join(n) + "</color></size>";
    }
}
