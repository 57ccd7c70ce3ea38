/*
 * Cosmetic behaviour is tested two ways. Panel clicks show what a player can reach, and RPCs
 * delivered directly through the Photon host check what a cat's owner or another player may
 * change. Effects are checked on the cat's data, on named child transforms of its model, on its
 * materials and effects component, and on the IMGUI controls of the last frame. A cosmetic's tier
 * requirement is unlocked by recording summits on the account beforehand.
 */
using System.IO;
using System.Linq;
using PeakCats;
using Photon.Pun;
using UnityEngine;
using Xunit;

/// <summary>Cosmetics, markings, collars, remembered looks, the live preview and the portraits,
/// driven from the cat panel as a player drives them.</summary>
public class CosmeticsTests
{
    /// <summary>
    /// Searches every Transform in the scene by name and returns null if none matches.
    /// </summary>
    static Transform Named(string name) =>
        Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name);

    /// <summary>
    /// Includes inactive children, so a part counts as worn even while it is hidden.
    /// </summary>
    static bool Wears(Transform root, string part) => root.GetComponentsInChildren<Transform>(true).Any(t => t.name == part);

    // Adopts a cat of that breed into your hands from the Adopt page, and returns it.
    static CatBrain Adopt(Play play, string name, string breed)
    {
        play.Do("click Adopt", "type " + name, "click Adopt " + breed);
        // The 2.1 s wait gets past the 2 s adoption guard before the next adoption.
        Game.Wait(2.1f);
        return play.Cats.Last();
    }

    static void Rpc(Photon.Realtime.Player from, CatBrain cat, string rpc, byte which, object value)
    {
        PhotonHost.DeliverRpc(from, cat.photonView, rpc, which, value);
        // The 0.1 s wait lets frames run, so the RPC's effects are in place before the test
        // asserts.
        Game.Wait(0.1f);
    }

    [Fact]
    public void Dressing_the_held_cat_puts_the_parts_and_effects_on_its_model()
    {
        using var play = new Play();
        // Tier 2 unlocks items such as Little Wings, while Battle Scars stays locked.
        CatAccount.RecordSummit(2);
        play.Do("key J", "click Dress");
        // With no held cat, the Dress page shows only a hint.
        Assert.True(PanelTests.Shows("Hold one of your cats to dress it."));
        CatBrain cat = Adopt(play, "Wisp", "Smokey");
        play.Do("click Dress", "click Little Wings", "click Heart Trail");
        Game.Wait(0.5f);

        Assert.Equal(15, CatData.Cosmetics(cat.item.data)[(int)CosSlot.Back]);
        Assert.Equal(8, CatData.Cosmetics(cat.item.data)[(int)CosSlot.Sparkle]);
        Assert.True(Wears(cat.transform, "Cos_Wings"));
        var fx = cat.GetComponent<CatCosmeticFx>();
        Assert.Equal(CatCosmeticFx.Trail.Hearts, fx.trail);
        Assert.Equal(2, fx.flappers.Count);
        // A locked item is drawn as a label with its requirement, not as a button.
        Assert.True(PanelTests.Shows("Battle Scars - Take 3 cats to the Peak together"));
        Assert.DoesNotContain(UnityHost.Controls, c => c.Kind == "Button" && c.Text == "Battle Scars");
    }

    [Fact]
    public void SetCosmetic_takes_only_the_owners_unlocked_item_in_its_own_slot()
    {
        using var play = new Play();
        play.Do("key J");
        CatBrain cat = Adopt(play, "Tok", "Patches");
        var me = PhotonNetwork.LocalPlayer;
        int Hat() => CatData.Cosmetics(cat.item.data)[(int)CosSlot.Head];

        Rpc(me, cat, "RPC_SetCosmetic", (byte)CosSlot.Head, (byte)3);      // Party Hat, tier 1: locked at tier 0
        Assert.Equal(0, Hat());
        play.Do("click Dress");
        Assert.True(PanelTests.Shows("Party Hat - Take a cat to the Peak"));

        CatAccount.RecordSummit(1);
        play.Do("join Bob");
        // A non-owner's change is refused even once the tier allows the hat.
        Rpc(PhotonNetwork.PlayerList.First(p => p.NickName == "Bob"), cat, "RPC_SetCosmetic", (byte)CosSlot.Head, (byte)3);
        Rpc(me, cat, "RPC_SetCosmetic", (byte)CosSlot.Eyes, (byte)3);       // a hat is no pair of eyes
        // Slot 9 is past the nine cosmetic slots, so the change is ignored, and the array is still
        // all zeros.
        Rpc(me, cat, "RPC_SetCosmetic", (byte)9, (byte)0);
        Assert.Equal(new int[9], CatData.Cosmetics(cat.item.data));
        Rpc(me, cat, "RPC_SetCosmetic", (byte)CosSlot.Head, (byte)3);
        Assert.Equal(3, Hat());

        // A Halloween item: unlocked by a treat (light a campfire with your cat beside you), not by the tier.
        Plugin.Halloween.Value = "On";
        Assert.Equal("Trick-or-treat: light a campfire with your cat beside you", CatCosmetics.Requirement(CatCosmetics.Get(33)));
        // Lighting a campfire with the cat nearby grants treat 33, which unlocks the Pumpkin Hat
        // without the tier.
        play.Do("light");
        Assert.True(CatHalloween.Has(33));
        play.Do("click Pumpkin Hat");
        Game.Wait(0.1f);
        Assert.Equal(33, Hat());
        Assert.True(Wears(cat.transform, "Cos_PumpkinHat"));
    }

    [Fact]
    public void Markings_paint_four_layers_and_an_invalid_value_is_sanitised()
    {
        using var play = new Play();
        play.Do("key J");
        CatBrain cat = Adopt(play, "Dot", "Snowball");
        var body = cat.GetComponentInChildren<SkinnedMeshRenderer>(true);
        Material plain = body.sharedMaterial;
        // Each click advances one step. Two clicks on Marking 2 give its layer pattern 2, and
        // Colour 4 changes the colour of the fourth layer.
        play.Do("click Dress", "click Marking 1", "click Marking 2", "click Marking 2", "click Marking 3", "click Marking 4", "click Colour 4");
        Game.Wait(0.2f);
        Assert.Equal(new[] { CatMarkings.Make(1, 0), CatMarkings.Make(2, 0), CatMarkings.Make(1, 0), CatMarkings.Make(1, 1) },
                     CatData.Markings(cat.item.data));
        Assert.EndsWith("_Marked", body.sharedMaterial.name);

        var me = PhotonNetwork.LocalPlayer;
        Rpc(me, cat, "RPC_SetMarking", (byte)0, CatMarkings.Make(99, 0));  // unknown pattern
        Rpc(me, cat, "RPC_SetMarking", (byte)4, CatMarkings.Make(1, 0));   // there is no fifth layer
        // The unknown pattern on layer 0 becomes 0, and the write to layer index 4 changes
        // nothing.
        Assert.Equal(new[] { 0, CatMarkings.Make(2, 0), CatMarkings.Make(1, 0), CatMarkings.Make(1, 1) }, CatData.Markings(cat.item.data));

        for (byte layer = 1; layer < 4; layer++) Rpc(me, cat, "RPC_SetMarking", layer, 0);
        // Once every layer is clear, the very same original material object is back on the body.
        Assert.Same(plain, body.sharedMaterial);
    }

    [Fact]
    public void A_Clan_kit_is_born_with_random_markings_and_wears_its_records_collar()
    {
        using var play = new Play();
        // Resetting the record makes a new kit with random markings, which the called kit must
        // carry.
        play.Do("key J", "click Settings", "click Warriors Mode", "click Clan", "click Reset to a new kit");
        play.Do("click Collar: Red", "click Call");
        Game.Wait(2.1f);
        CatBrain kit = play.Cats.Single();
        CatClan.Member m = CatClan.Get(0);
        Assert.True(CatMarkings.AnyLayer(m.marks));
        Assert.Equal(m.marks, CatData.Markings(kit.item.data));
        Assert.Equal(2, CatData.Collar(kit.item.data));
        Assert.True(Wears(kit.transform, "Collar"));

        // An adopted cat has no collar.
        CatBrain adopted = Adopt(play, "Plain", "Tux");
        Assert.Equal(0, CatData.Collar(adopted.item.data));
        Assert.False(Wears(adopted.transform, "Collar"));
    }

    [Fact]
    public void A_cat_adopted_again_under_its_type_and_name_comes_back_dressed()
    {
        using var play = new Play();
        CatAccount.RecordSummit(1);
        // A unique name keeps this cat's remembered looks apart from any other entry in the file.
        string name = "Looks" + System.Guid.NewGuid().ToString("N").Substring(0, 6);
        play.Do("key J");
        Adopt(play, name, "Sapphire");
        play.Do("click Dress", "click Tail Bow", "click Marking 2");
        Game.Wait(0.2f);
        string file = File.ReadAllText(Path.Combine(play.Dir, "BepInEx", "config", "com.solrabex.peakcats.looks.txt"));
        // The saved line holds nine cosmetic values, with the tail slot set to 6, followed by four
        // marking layers.
        Assert.Contains("0,0,0,0,0,0,6,0,0\t0,1,0,0", file);

        play.Do("click In hand");
        // A lowercase name still finds the remembered looks, so the match ignores case.
        CatBrain again = Adopt(play, name.ToLowerInvariant(), "Sapphire");
        Assert.Equal(6, CatData.Cosmetics(again.item.data)[(int)CosSlot.Tail]);
        Assert.Equal(CatMarkings.Make(1, 0), CatData.Markings(again.item.data)[1]);
        Assert.True(Wears(again.transform, "Cos_TailBow"));

        CatBrain other = Adopt(play, name, "Shadow");
        // The same name under another breed comes back undressed, because the looks are keyed by
        // both type and name.
        Assert.Equal(new int[9], CatData.Cosmetics(other.item.data));
    }

    [Fact]
    public void The_preview_shows_the_cat_being_dressed_and_spins_and_portraits_follow_the_Clan()
    {
        using var play = new Play();
        CatAccount.RecordSummit(1);
        play.Do("key J");
        // The panel draws one portrait texture for each cat type.
        Assert.Equal(CatTypes.All.Length, UnityHost.Controls.Count(c => c.Kind == "Texture" && c.Text.StartsWith("PeakCatsPortrait")));
        Adopt(play, "Spin", "Moose");
        play.Do("click Dress", "click Summit Beanie");
        Game.Wait(0.2f);
        Assert.Contains(UnityHost.Controls, c => c.Kind == "Texture" && c.Text == "PeakCatsPreview");
        Assert.True(Wears(Named("PreviewCat"), "Cos_Beanie"));

        float yaw = CatPreview.Yaw;
        play.Do("click Spin right");
        // One Spin right click lowers the yaw by about 30 degrees.
        Assert.InRange(CatPreview.Yaw, yaw - 30f, yaw - 29f);
        Game.Wait(3f);
        // The preview keeps turning afterwards, so after 3 s the yaw is above that value.
        Assert.True(CatPreview.Yaw > yaw - 30f);

        play.Do("click Clan");
        Game.Wait(0.2f);
        Transform before = Named("PortraitCat0");
        play.Do("click Reset to a new kit", "click Collar: Red");
        Game.Wait(0.2f);
        Transform after = Named("PortraitCat0");
        // Resetting the kit rebuilds its portrait cat as a new object, which then wears the new
        // collar.
        Assert.NotSame(before, after);
        Assert.True(Wears(after, "Collar"));
        Assert.Equal(2, CatClan.Get(0).collar);
    }
}
