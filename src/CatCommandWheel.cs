/*
 * Shows a six-slot radial command menu while a key or D-pad left is held, and adds a small data
 * class for cosmetic entries. Update polls input each frame. It opens the wheel on a key press or
 * once the D-pad has been held for 0.25 s, turns the stick or mouse direction into a hovered slot,
 * and closes on release, Escape, death or when CatPanel is open. Open fixes the targets, the name
 * shown in the centre and the ground point once. OnGUI draws from those fields, and Close sends
 * the hovered command to every target.
 */
namespace PeakCats;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Radial command wheel, opened by holding the command key (or
/// holding D-pad left). Point the mouse or stick at a command; releasing
/// issues it. Targets the owned cat you're aiming at, else all your cats
/// that are on the ground.</summary>
internal class CatCommandWheel : MonoBehaviour
{
    /// <summary>
    /// Public and static, so it can be read without an instance; Open sets it and Close clears it.
    /// </summary>
    public static bool IsOpen;

    /// <summary>
    /// Array order fixes each slot's position: slot i sits i*60 degrees clockwise from the top, and
    /// hover indexes this array.
    /// </summary>
    private static readonly (CatCommand cmd, string label, string deed)[] Items =
    {
        (CatCommand.Come,  "Come",        "comes running"),
        (CatCommand.Follow,"Follow",      "follows you"),
        (CatCommand.Stay,  "Stay",        "stays put"),
        (CatCommand.Sit,   "Sit",         "sits"),
        (CatCommand.Nap,   "Nap",         "curls up for a nap"),
        (CatCommand.GoTo,  "Go there",    "heads over there"),
    };

    /// <summary>
    /// Filled once by Open and kept until the next Open, so cats that leave the ground while the
    /// wheel is up still receive the command.
    /// </summary>
    private readonly List<CatBrain> targets = new();
    private string who;
    /// <summary>
    /// -1 means no slot hovered yet; Close then issues nothing.
    /// </summary>
    private int hover = -1;
    /// <summary>
    /// Holds a usable position only while hasPoint is true.
    /// </summary>
    private Vector3 goPoint;
    private bool hasPoint;
    /// <summary>
    /// Unscaled seconds that D-pad left has been held continuously, reset to 0 on release.
    /// </summary>
    private float padHeld;
    private bool openedByPad;
    private Texture2D disc, ring;
    private GUIStyle label, title;

    private void Update()
    {
        Character me = Character.localCharacter;
        Keyboard kb = Keyboard.current;
        Gamepad gp = Gamepad.current;
        // Closing here passes false, so nothing is issued when the player dies or the panel opens
        // mid-selection.
        if (me == null || me.data.dead || CatPanel.IsOpen)
        {
            if (IsOpen) Close(false);
            padHeld = 0f;
            return;
        }

        bool keyDown = kb != null && Plugin.CommandKey.Value != Key.None
                       && kb[Plugin.CommandKey.Value].isPressed;
        bool padDown = gp != null && gp.dpad.left.isPressed;
        padHeld = padDown ? padHeld + Time.unscaledDeltaTime : 0f;

        if (!IsOpen)
        {
            bool tap = kb != null && Plugin.CommandKey.Value != Key.None
                       && kb[Plugin.CommandKey.Value].wasPressedThisFrame;
            // True only on the frame the hold crosses 0.25 s. With 0.1 s frames the held time runs
            // 0.1, 0.2, 0.3, and only the 0.3 frame has a previous value (0.2) below the
            // threshold, so holding on does not reopen the wheel.
            bool padSlow = padDown && padHeld >= 0.25f
                           && padHeld - Time.unscaledDeltaTime < 0.25f;
            if ((tap || padSlow) && me.CanDoInput()) Open(me, padSlow);
            return;
        }

        if (kb != null && kb.escapeKey.wasPressedThisFrame) { Close(false); return; }

        Vector2 aim = Vector2.zero;
        if (gp != null)
        {
            // The right stick wins, and the left stick is read only when the right one is inside
            // the 0.2 squared-magnitude deadzone.
            aim = gp.rightStick.ReadValue();
            if (aim.sqrMagnitude < 0.2f) aim = gp.leftStick.ReadValue();
        }
        // The mouse counts only when both sticks are idle and the wheel was not opened by the pad,
        // and only beyond 28*Scale pixels from the screen centre.
        if (aim.sqrMagnitude < 0.2f && Mouse.current != null && !openedByPad)
        {
            Vector2 d = Mouse.current.position.ReadValue()
                      - new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            if (d.magnitude > 28f * Scale) aim = d;
        }
        // Below a magnitude of 0.2 the previous hover is kept, so letting the stick spring back
        // does not clear the choice before release.
        if (aim.sqrMagnitude > 0.04f)
        {
            // Atan2(x, y) measures clockwise from straight up. Aiming at (1, 1) gives 45°, and
            // 45/60 = 0.75 rounds to slot 1 (Follow). 350° gives 5.83, which rounds to 6, and % 6
            // wraps it to slot 0 (Come).
            float ang = Mathf.Atan2(aim.x, aim.y) * Mathf.Rad2Deg;
            if (ang < 0f) ang += 360f;
            hover = Mathf.RoundToInt(ang / (360f / Items.Length)) % Items.Length;
        }
        // Releasing the button that opened the wheel issues the hovered command.
        if (openedByPad ? !padDown : !keyDown) Close(true);
    }

    /// <summary>
    /// 1 at 1080 pixels high and about 0.67 at 720, floored at 0.6 for any height below 648.
    /// </summary>
    private static float Scale => Mathf.Max(0.6f, Screen.height / 1080f);

    private void Open(Character me, bool byPad)
    {
        targets.Clear();
        // -1 when there is no local player.
        int actor = Photon.Pun.PhotonNetwork.LocalPlayer != null
            ? Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber : -1;
        CatBrain aimed = CatInteract.AimedCat(me);
        // An aimed cat is used alone only if it passes the same ownership, ground and perch checks
        // as the loop below; otherwise the wheel falls back to every eligible cat.
        if (aimed != null && aimed.ownerActor == actor && !aimed.soul
            && aimed.item.itemState == ItemState.Ground && !aimed.Perched)
        {
            targets.Add(aimed);
            who = aimed.DisplayName;
        }
        else
        {
            foreach (CatBrain c in CatBrain.All)
            {
                if (c == null || c.ownerActor != actor || c.soul
                    || c.item.itemState != ItemState.Ground || c.Perched) continue;
                targets.Add(c);
            }
            who = targets.Count == 1 ? targets[0].DisplayName : $"All your cats ({targets.Count})";
        }
        // Returns before IsOpen is set, so the wheel stays closed.
        if (targets.Count == 0)
        {
            CatNet.Notice("None of your cats are on the ground to command.");
            return;
        }

        Transform cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
        hasPoint = false;
        // Casts 60 units along the view against terrain only; normal.y > 0.5 rejects surfaces
        // steeper than 60° from horizontal.
        if (cam != null && Physics.Raycast(cam.position, cam.forward, out var hit, 60f,
                HelperFunctions.terrainMapMask) && hit.normal.y > 0.5f)
        {
            hasPoint = true;
            goPoint = hit.point;
        }

        // Cleared on every open so a slot hovered last time is not issued by a quick tap.
        hover = -1;
        openedByPad = byPad;
        IsOpen = true;
        if (GUIManager.instance != null) GUIManager.instance.UpdateWindowStatus();
        // Keyboard+mouse: pin the cursor to the wheel centre so it never starts
        // at the screen corner.
        if (Mouse.current != null && !byPad)
            Mouse.current.WarpCursorPosition(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
    }

    private void Close(bool issue)
    {
        // Cleared before the early returns, so the wheel closes even when no command goes out.
        IsOpen = false;
        if (GUIManager.instance != null) GUIManager.instance.UpdateWindowStatus();
        if (!issue || hover < 0) return;

        var (cmd, labelText, deed) = Items[hover];
        // With no ground point, GoTo sends nothing to any cat and only shows a hint.
        if (cmd == CatCommand.GoTo && !hasPoint)
        {
            CatNet.Notice("Look at some ground to send your cat there.");
            return;
        }
        foreach (CatBrain c in targets)
            if (c != null) c.RequestCommand(cmd, goPoint);
        // One target gives the name plus its deed, for example "<name> sits!"; several give "Your
        // cats: Sit!".
        CatNet.Notice(targets.Count == 1
            ? $"{targets[0].DisplayName} {deed}!"
            : $"Your cats: {labelText}!");
    }

    private void OnGUI()
    {
        if (!IsOpen) return;
        // Both 128-pixel textures are built on the first drawn frame and reused afterwards.
        if (disc == null) { disc = Circle(128, false); ring = Circle(128, true); }

        float s = Scale;
        Vector2 c = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        // At Scale 1, slot centres sit 150 px from the middle and each button has a 58 px radius.
        float dist = 150f * s, btn = 58f * s;
        Color oldColor = GUI.color;

        GUI.color = new Color(0.12f, 0.08f, 0.1f, 0.35f);
        // The backdrop disc covers every button plus a 10 px margin, 436 px across at Scale 1.
        GUI.DrawTexture(new Rect(c.x - dist - btn - 10f * s, c.y - dist - btn - 10f * s,
            (dist + btn + 10f * s) * 2f, (dist + btn + 10f * s) * 2f), disc);

        if (label == null)
        {
            label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold, wordWrap = true };
        }
        label.fontSize = Mathf.RoundToInt(21f * s);
        for (int i = 0; i < Items.Length; i++)
        {
            float ang = i * (360f / Items.Length) * Mathf.Deg2Rad;
            // GUI y grows downward, so -cos puts slot 0 above the centre, matching the
            // clockwise-from-up angle used for hover in Update.
            Vector2 p = c + new Vector2(Mathf.Sin(ang), -Mathf.Cos(ang)) * dist;
            bool sel = i == hover;
            float r = sel ? btn * 1.12f : btn;
            GUI.color = sel ? new Color(1f, 0.55f, 0.72f, 0.97f) : new Color(1f, 0.95f, 0.93f, 0.92f);
            GUI.DrawTexture(new Rect(p.x - r, p.y - r, r * 2, r * 2), disc);
            GUI.color = sel ? Color.white : new Color(1f, 0.6f, 0.75f, 0.9f);
            GUI.DrawTexture(new Rect(p.x - r, p.y - r, r * 2, r * 2), ring);

            GUI.color = Color.white;
            label.normal.textColor = sel ? Color.white : new Color(0.42f, 0.25f, 0.33f);
            string text = Items[i].label;
            // Swaps in a smaller two-line hint when no ground was found; richText lets the size
            // tag take effect.
            if (Items[i].cmd == CatCommand.GoTo && !hasPoint)
                text = $"<size={Mathf.RoundToInt(15f * s)}>Go there\n(look at ground)</size>";
            label.richText = true;
            GUI.Label(new Rect(p.x - r, p.y - r, r * 2, r * 2), text, label);
        }

        // The target's name in the middle.
        if (title == null) title = new GUIStyle(label) { wordWrap = true };
        title.fontSize = Mathf.RoundToInt(19f * s);
        title.normal.textColor = Color.white;
        GUI.color = new Color(0f, 0f, 0f, 0.55f);
        // The same text is drawn twice, first in dark 2 px down and right, as a drop shadow.
        GUI.Label(new Rect(c.x - 90f * s + 2, c.y - 40f * s + 2, 180f * s, 80f * s), who, title);
        GUI.color = Color.white;
        GUI.Label(new Rect(c.x - 90f * s, c.y - 40f * s, 180f * s, 80f * s), who, title);
        GUI.color = oldColor;
    }

    /// <summary>
    /// Builds an n×n white texture whose alpha forms a filled disc, or a thin ring when outline is
    /// true.
    /// </summary>
    private static Texture2D Circle(int n, bool outline)
    {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        Color32[] px = new Color32[n * n];
        float h = n * 0.5f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Distance of the pixel centre from the texture centre in radii: 0 in the middle,
                // 1 at the inscribed circle's edge.
                float d = Mathf.Sqrt((x + 0.5f - h) * (x + 0.5f - h) + (y + 0.5f - h) * (y + 0.5f - h)) / h;
                // (1 - d) * n/2 is the distance to the rim in pixels, so the edge fades over about
                // one pixel. The outline factor also needs d above 0.9, giving a ring about 6.4 px
                // wide at n = 128.
                float a = outline
                    ? Mathf.Clamp01((1f - d) * n * 0.5f) * Mathf.Clamp01((d - 0.9f) * n * 0.5f)
                    : Mathf.Clamp01((1f - d) * n * 0.5f);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        t.SetPixels32(px);
        // No mipmaps are rebuilt, and the CPU-side pixel copy is released after upload.
        t.Apply(false, true);
        return t;
    }
}

/// <summary>A custom cosmetic entry: id, slot, name and tier.</summary>
internal sealed class Cosmetic
{
    public int Id;
    public CosSlot Slot;
    public string Name;
    public int Tier;     // 3 warrior, 4 spooky
    public bool Warrior => Tier == 3;
    public bool Spooky => Tier == 4;

    public Cosmetic(int id, CosSlot slot, string name, int tier)
    {
        Id = id; Slot = slot; Name = name; Tier = tier;
    }
}
