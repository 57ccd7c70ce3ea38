/*
 * Draws an IMGUI window over the game, opened and closed by a configurable key, with five pages
 * picked by the page index. Update runs every frame: it works out which input device was used
 * last, toggles IsOpen, and runs the portrait renderer and the 3D preview only while the visible
 * page needs them. OnGUI scales the window to the screen height and hands a content rectangle to
 * one page method. Changes to a held cat are sent as RPCs to the cat's controller and stored with
 * CatLooks.Remember. Clan edits go through CatClan, and spawns through CatNet.
 */
namespace PeakCats;

using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The cat panel, opened and closed with the panel key: adopt a cat, look
/// after your Clan, dress the cat in your hands (with a live 3D cat you can spin),
/// read the Cat Journal, and the settings: the [Warrior] prefix colour and Warriors Mode.</summary>
internal class CatPanel : MonoBehaviour
{
    /// <summary>
    /// Static, so it is shared by every instance. OnDestroy clears it, so a destroyed panel never
    /// leaves it set.
    /// </summary>
    public static bool IsOpen;
    // The gamepad was used more recently than the mouse or the keyboard.
    public static bool UsingPad;

    /// <summary>
    /// The order matters: OnGUI maps index 0..3 to the named pages and sends anything else to
    /// Settings. Update tests page &lt;= 1 for portraits and page == 2 for the preview.
    /// </summary>
    private static readonly string[] Pages = { "Adopt", "Clan", "Dress", "Journal", "Settings" };
    /// <summary>
    /// Each entry supplies the button text, the button tint and the value passed to
    /// CatAccount.SetPrefixColor.
    /// </summary>
    private static readonly (string name, Color c)[] PrefixColours =
    {
        ("Gold", CatAccount.DefaultPrefix), ("Red", new Color(0.9f, 0.25f, 0.25f)), ("Sky", new Color(0.35f, 0.7f, 1f)),
        ("Leaf", new Color(0.4f, 0.85f, 0.4f)), ("Violet", new Color(0.7f, 0.5f, 1f)), ("Snow", Color.white),
    };

    private int page;
    private string adoptName = "";
    private bool inHand = true;
    /// <summary>
    /// The Clan page's selected cat type; it starts at 0 until a row is clicked.
    /// </summary>
    private int clanType;
    /// <summary>
    /// Null means the rename field shows the selected member's saved name. It is reset to null
    /// whenever another member is picked or the member is reset.
    /// </summary>
    private string clanName;
    private GUIStyle label;

    private void OnDestroy() => IsOpen = false;

    private void Update()
    {
        Keyboard kb = Keyboard.current;
        Gamepad gp = Gamepad.current;
        // The later of the keyboard and mouse update times, with a missing device counting as 0.
        // The pad wins only if strictly later: pad at 10.2 and mouse at 10.5 gives UsingPad false.
        double keys = System.Math.Max(kb != null ? kb.lastUpdateTime : 0, Mouse.current != null ? Mouse.current.lastUpdateTime : 0);
        UsingPad = gp != null && gp.lastUpdateTime > keys;

        // Key.None disables the toggle key. Escape can only close, and because of the else it is
        // ignored on a frame when the panel key was pressed.
        if (kb != null && Plugin.PanelKey.Value != Key.None && kb[Plugin.PanelKey.Value].wasPressedThisFrame) IsOpen = !IsOpen;
        else if (IsOpen && kb != null && kb.escapeKey.wasPressedThisFrame) IsOpen = false;

        // Portraits run only on the Adopt and Clan pages, so closing the panel or switching pages
        // turns them off.
        CatPortraits.SetActive(IsOpen && page <= 1);
        if (IsOpen && page <= 1) CatPortraits.Tick();
        // Show is called every frame with the cat's current data, so a change made on the Dress
        // page appears in the preview on the next frame.
        CatBrain cat = IsOpen && page == 2 ? HeldCat() : null;
        CatPreview.SetActive(cat != null);
        if (cat != null)
        {
            CatPreview.Show(cat.typeId, cat.age, CatData.Collar(cat.item.data), CatData.Cosmetics(cat.item.data), CatData.Markings(cat.item.data));
            CatPreview.Tick(Time.unscaledDeltaTime);
        }
    }

    /// <summary>Your own cat in your hands, if any.</summary>
    private static CatBrain HeldCat()
    {
        Character me = Character.localCharacter;
        // The held item must carry a CatBrain with item data, and its owner actor must match the
        // local player. Otherwise the result is null, so other players' cats can't be dressed.
        CatBrain b = me != null && me.data.currentItem != null ? me.data.currentItem.GetComponent<CatBrain>() : null;
        return b != null && b.item.data != null && PhotonNetwork.LocalPlayer != null
               && b.ownerActor == PhotonNetwork.LocalPlayer.ActorNumber ? b : null;
    }

    /// <summary>
    /// At 1080 pixels tall this is 1, at 720 it is 0.67, and at 540 it is clamped up to 0.6.
    /// </summary>
    private static float Scale => Mathf.Max(0.6f, Screen.height / 1080f);

    private void OnGUI()
    {
        if (!IsOpen) return;
        float s = Scale;
        // A 1120 by 800 window scaled and centred: on a 1920 by 1080 screen it starts at x 400, y
        // 140.
        Rect win = new Rect(Screen.width * 0.5f - 560f * s, Screen.height * 0.5f - 400f * s, 1120f * s, 800f * s);
        Color oldColor = GUI.color;
        GUI.color = new Color(1f, 0.95f, 0.93f, 0.95f);
        GUI.Box(win, "PeakCats");
        GUI.color = Color.white;
        // Built lazily inside OnGUI because GUI.skin can only be read there. The font size is
        // recomputed on every call so a resolution change takes effect.
        if (label == null) label = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = true };
        label.fontSize = Mathf.RoundToInt(16f * s);

        for (int i = 0; i < Pages.Length; i++)
            if (GUI.Button(new Rect(win.x + 20f * s + i * 130f * s, win.y + 30f * s, 120f * s, 32f * s), Pages[i])) page = i;
        if (GUI.Button(new Rect(win.xMax - 110f * s, win.y + 30f * s, 90f * s, 32f * s), "Close")) IsOpen = false;

        Rect area = new Rect(win.x + 20f * s, win.y + 80f * s, win.width - 40f * s, win.height - 100f * s);
        switch (page)
        {
            case 0: Adopt(area, s); break;
            case 1: Clan(area, s); break;
            case 2: Dress(area, s); break;
            case 3: Journal(area, s); break;
            default: Settings(area, s); break;
        }
        GUI.color = oldColor;
    }

    private void Adopt(Rect a, float s)
    {
        GUI.Label(new Rect(a.x, a.y, 80f * s, 28f * s), "Name", label);
        adoptName = GUI.TextField(new Rect(a.x + 80f * s, a.y, 260f * s, 28f * s), adoptName, CatData.MaxName);
        inHand = GUI.Toggle(new Rect(a.x + 360f * s, a.y, 200f * s, 28f * s), inHand, inHand ? "In hand" : "At your feet");
        // A grid of five columns and three rows. A card's cell comes from the type Id, so Id 7
        // lands in column 2, row 1.
        float w = a.width / 5f, h = (a.height - 40f * s) / 3f;
        foreach (CatType t in CatTypes.All)
        {
            Rect card = new Rect(a.x + (t.Id % 5) * w, a.y + 40f * s + (t.Id / 5) * h, w - 8f * s, h - 8f * s);
            GUI.color = t.Card;
            GUI.Box(card, "");
            GUI.color = Color.white;
            Texture tex = CatPortraits.Tex(t.Id);
            if (tex != null) GUI.DrawTexture(new Rect(card.x + 4f * s, card.y + 4f * s, 80f * s, 80f * s), tex);
            string text = "<b>" + t.Name + "</b>\n" + t.Blurb;
            // Only the text changes for a locked type; the Adopt button below is still drawn and
            // sends the request.
            if (!CatJournal.CanAdopt(t.Id)) text += "\nRescue a wild " + CatTypes.BreedName(t) + " on the mountain first!";
            GUI.Label(new Rect(card.x + 88f * s, card.y + 4f * s, card.width - 92f * s, card.height - 44f * s), text, label);
            if (GUI.Button(new Rect(card.x + 4f * s, card.yMax - 34f * s, card.width - 8f * s, 30f * s), "Adopt " + t.Name))
                CatNet.RequestSpawn(t.Id, adoptName, inHand);
        }
    }

    private void Clan(Rect a, float s)
    {
        float rowH = 30f * s;
        foreach (CatType t in CatTypes.All)
        {
            CatClan.Member m = CatClan.Get(t.Id);
            // Rows are stacked by type Id, one row plus a 4-pixel gap each.
            Rect r = new Rect(a.x, a.y + t.Id * (rowH + 4f * s), 260f * s, rowH);
            Texture tex = CatPortraits.Tex(t.Id);
            if (tex != null) GUI.DrawTexture(new Rect(r.x, r.y, rowH, rowH), tex);
            // Clearing clanName makes the rename field reload the newly selected member's name.
            if (GUI.Button(new Rect(r.x + rowH + 4f * s, r.y, r.width - rowH - 4f * s, rowH), CatClan.ShownName(m)))
            { clanType = t.Id; clanName = null; }
        }

        CatClan.Member cur = CatClan.Get(clanType);
        float x = a.x + 300f * s, y = a.y, w = a.width - 300f * s;
        GUI.Label(new Rect(x, y, w, 50f * s), "<b>" + CatClan.ShownName(cur) + "</b>  (" + CatTypes.Get(clanType).Name + ")\n"
            + CatClan.RankOf(cur) + (cur.role > 0 ? " - " + CatBrain.RoleName(cur.role) : ""), label);
        y += 60f * s;
        clanName = GUI.TextField(new Rect(x, y, 260f * s, 30f * s), clanName ?? cur.name, CatData.MaxName);
        if (GUI.Button(new Rect(x + 270f * s, y, 140f * s, 30f * s), "Rename")) CatClan.Rename(clanType, clanName);
        y += 40f * s;
        // A Clan cat out with you saves its own age, collar and markings over these.
        bool home = CatNet.ClanCatOut(clanType) == null && !CatNet.ClanCatCarried(clanType);
        if (!home) GUI.Label(new Rect(x, y, w, 30f * s), CatClan.ShownName(cur) + " is out with you.", label);
        if (home && GUI.Button(new Rect(x, y, 260f * s, 30f * s), "Change age")) CatClan.CycleAge(clanType);
        y += 40f * s;
        if (home && GUI.Button(new Rect(x, y, 260f * s, 30f * s), "Collar: " + CatCollars.Get(cur.collar).Name))
            CatClan.SetCollar(clanType, (cur.collar + 1) % CatCollars.All.Length);
        y += 40f * s;
        if (home && GUI.Button(new Rect(x, y, 260f * s, 30f * s), "Reset markings")) CatClan.ResetMarkings(clanType);
        y += 40f * s;
        // After a reset the field is cleared so it shows the new kit's name.
        if (home && GUI.Button(new Rect(x, y, 260f * s, 30f * s), "Reset to a new kit")) { CatClan.Reset(clanType); clanName = null; }
        y += 50f * s;
        if (GUI.Button(new Rect(x, y, 260f * s, 36f * s), "Call " + CatClan.ShownName(cur))) CatNet.RequestClanSpawn(clanType);
    }

    private void Dress(Rect a, float s)
    {
        CatBrain cat = HeldCat();
        if (cat == null) { GUI.Label(new Rect(a.x, a.y, a.width, 30f * s), "Hold one of your cats to dress it.", label); return; }
        if (CatPreview.Tex != null) GUI.DrawTexture(new Rect(a.xMax - 300f * s, a.y, 300f * s, 300f * s), CatPreview.Tex);
        // Each press turns the preview by 30 degrees.
        if (GUI.Button(new Rect(a.xMax - 300f * s, a.y + 305f * s, 145f * s, 30f * s), "Spin left")) CatPreview.Spin(-30f);
        if (GUI.Button(new Rect(a.xMax - 150f * s, a.y + 305f * s, 145f * s, 30f * s), "Spin right")) CatPreview.Spin(30f);

        // These arrays are edited in place below and then sent whole to CatLooks.Remember after
        // each change.
        int[] cos = CatData.Cosmetics(cat.item.data);
        int[] marks = CatData.Markings(cat.item.data);
        float rowH = 28f * s, w = a.width - 320f * s;
        for (int slot = 0; slot < CatCosmetics.SlotCount; slot++)
        {
            float y = a.y + slot * (rowH + 4f * s);
            GUI.Label(new Rect(a.x, y, 80f * s, rowH), CatCosmetics.SlotNames[slot], label);
            var options = CatCosmetics.Options((CosSlot)slot);
            // The row width left after the slot label is split evenly among the slot's options.
            float bw = (w - 80f * s) / options.Count;
            for (int i = 0; i < options.Count; i++)
            {
                Cosmetic c = CatCosmetics.Get(options[i]);
                Rect r = new Rect(a.x + 80f * s + i * bw, y, bw - 4f * s, rowH);
                // A null cosmetic is the "No <slot>" choice and is always offered. A locked one is
                // drawn as a label with its requirement, with no button.
                if (c != null && !CatCosmetics.Unlocked(c, CatAccount.Best)) { GUI.Label(r, c.Name + " - " + CatCosmetics.Requirement(c), label); continue; }
                GUI.color = cos[slot] == options[i] ? new Color(1f, 0.6f, 0.75f) : Color.white;
                if (GUI.Button(r, c != null ? c.Name : "No " + CatCosmetics.SlotNames[slot]))
                {
                    cos[slot] = options[i];
                    // The slot and option go as bytes, matching the byte-sized cosmetic ids the
                    // RPC expects.
                    Send(cat, "RPC_SetCosmetic", (byte)slot, (byte)options[i]);
                    CatLooks.Remember(cat.typeId, cat.catName, cos, marks);
                }
                GUI.color = Color.white;
            }
        }

        float my = a.y + CatCosmetics.SlotCount * (rowH + 4f * s) + 10f * s;
        for (int layer = 0; layer < 4; layer++)
        {
            int p = CatMarkings.PatternOf(marks[layer]), col = CatMarkings.ColourOf(marks[layer]);
            float y = my + layer * (rowH + 4f * s);
            // -1 means nothing was clicked on this layer this frame.
            int next = -1;
            if (GUI.Button(new Rect(a.x, y, 260f * s, rowH), "Marking " + (layer + 1) + ": " + CatMarkings.Patterns[p]))
                next = (p + 1) % CatMarkings.Patterns.Length == 0 ? 0 : CatMarkings.Make((p + 1) % CatMarkings.Patterns.Length, col);
            // A colour button appears only once a pattern is set; it cycles through the six
            // colours.
            if (p != 0 && GUI.Button(new Rect(a.x + 270f * s, y, 260f * s, rowH), "Colour " + (layer + 1) + ": " + CatMarkings.ColourNames[col]))
                next = CatMarkings.Make(p, (col + 1) % CatMarkings.Colours.Length);
            if (next < 0) continue;
            marks[layer] = next;
            // The packed int is sent whole, so the receiver gets pattern and colour together.
            Send(cat, "RPC_SetMarking", (byte)layer, next);
            CatLooks.Remember(cat.typeId, cat.catName, cos, marks);
        }

        float jy = my + 4 * (rowH + 4f * s) + 10f * s;
        GUI.Label(new Rect(a.x, jy, 80f * s, rowH), "Job", label);
        for (int r = 0; r < CatBrain.RoleNames.Length; r++)
        {
            GUI.color = cat.role == r ? new Color(1f, 0.6f, 0.75f) : Color.white;
            // The request goes through the cat; cat.role changes only when the cat itself updates
            // it.
            if (GUI.Button(new Rect(a.x + 80f * s + r * 130f * s, jy, 124f * s, rowH), CatBrain.RoleName(r))) cat.RequestRole(r);
        }
        GUI.color = Color.white;
        // The role is clamped so an out-of-range role still picks a blurb.
        GUI.Label(new Rect(a.x, jy + rowH + 4f * s, w, 50f * s), CatBrain.RoleBlurbs[Mathf.Clamp(cat.role, 0, CatBrain.RoleBlurbs.Length - 1)], label);
    }

    // A choice goes to whoever controls the cat.
    private static void Send(CatBrain cat, string rpc, byte which, object value)
    {
        // Falls back to the master client when the view has no controller. Nothing is sent outside
        // a room.
        Photon.Realtime.Player to = cat.photonView.Controller ?? PhotonNetwork.MasterClient;
        if (PhotonNetwork.InRoom && to != null) cat.photonView.RPC(rpc, to, which, value);
    }

    private void Journal(Rect a, float s)
    {
        GUI.Label(new Rect(a.x, a.y, a.width, 30f * s), $"<b>Cat Journal</b>  -  wild cats rescued: {CatJournal.WildFound} / {CatJournal.WildTotal}", label);
        float y = a.y + 40f * s;
        foreach (CatType t in CatTypes.All)
        {
            if (!t.Wild) continue;
            CatJournal.Entry e = CatJournal.Get(t.Id);
            // A type neither seen nor rescued keeps its breed hidden and shows only a biome hint.
            // The place and time are appended only when they are non-empty.
            string text = !e.seen && !e.rescued ? "???  - not yet spotted (" + CatTypes.BiomeName(t.Home) + ")"
                : "<b>" + CatTypes.BreedName(t) + "</b>  - " + (e.rescued ? $"rescued {e.rescues}x" : "spotted")
                  + (e.where.Length > 0 ? " in " + e.where : "") + (e.when.Length > 0 ? ", " + e.when : "")
                  + (e.adopted > 0 ? $", adopted {e.adopted}x" : "");
            GUI.Label(new Rect(a.x, y, a.width, 30f * s), text, label);
            y += 34f * s;
        }
    }

    private void Settings(Rect a, float s)
    {
        float y = a.y;
        // Only warriors get the colour buttons; anyone else sees how to earn the prefix.
        if (CatAccount.IsWarrior)
        {
            GUI.Label(new Rect(a.x, y, a.width, 30f * s), "Your [Warrior] prefix colour", label);
            y += 34f * s;
            for (int i = 0; i < PrefixColours.Length; i++)
            {
                GUI.color = PrefixColours[i].c;
                if (GUI.Button(new Rect(a.x + i * 130f * s, y, 124f * s, 30f * s), PrefixColours[i].name)) CatAccount.SetPrefixColor(PrefixColours[i].c);
            }
            GUI.color = Color.white;
        }
        else GUI.Label(new Rect(a.x, y, a.width, 30f * s), "Take 3 cats to the Peak together to earn the [Warrior] prefix.", label);
        y += 50f * s;
        // With no Mode setting the Warriors toggles are skipped entirely.
        if (CatWarrior.Mode == null) return;
        CatWarrior.Mode.Value = GUI.Toggle(new Rect(a.x, y, 400f * s, 30f * s), CatWarrior.Mode.Value, "Warriors Mode");
        // Each pair is a label and a setting. The toggles write their value back on every OnGUI
        // pass, and they stay editable even while Warriors Mode is off.
        var parts = new[] { ("Warrior names", CatWarrior.Names), ("Clan speak", CatWarrior.ClanSpeak), ("StarClan", CatWarrior.StarClan),
                            ("Clan kits", CatWarrior.ClanKits), ("Moons", CatWarrior.Moons) };
        for (int i = 0; i < parts.Length; i++)
            parts[i].Item2.Value = GUI.Toggle(new Rect(a.x + 30f * s, y + (i + 1) * 34f * s, 370f * s, 30f * s), parts[i].Item2.Value, parts[i].Item1);
    }
}
