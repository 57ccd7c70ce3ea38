/*
 * Plays whole levels through the Play host to check wild strays and the Cat Journal, the Halloween
 * treats and the Hex cat, summit progress and the end screen, carrying cats over to the next
 * scene, the cat toys and the Feline Luggage. Cats are spawned through CatNet and looked up by
 * name with Adopt. The world is driven by play.Do scene, walk, aim and light commands. Settings
 * are changed through the static Plugin values before each scene loads. Results are read from the
 * log, notices, GUI controls, the saved config files in the session directory, and Photon custom
 * properties.
 */
using System;
using System.IO;
using System.Linq;
using PeakCats;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Xunit;

// The mountain: wild strays and the Cat Journal, Halloween, the summit, scene carry-over, cat toys and
// the Feline Luggage, played through the example's host.
public class MountainTests
{
    static CatBrain Adopt(int type, string name, bool inHand)
    {
        CatNet.RequestSpawn(type, name, inHand);
        Game.Wait(2.2f);   // the host spawns one cat per player every 2 s
        // Last picks the newest cat with the name, since unnamed cats share the empty name.
        return CatBrain.All.Last(b => b != null && b.catName == name);
    }

    static void Aim(Play play, Vector3 p) => play.Do(FormattableString.Invariant($"aim {p.x} {p.y} {p.z}"));
    /// <summary>
    /// Only x and z are sent; walking keeps the character on the ground.
    /// </summary>
    static void Walk(Play play, Vector3 p) => play.Do(FormattableString.Invariant($"walk {p.x} {p.z}"));

    /// <summary>
    /// Reads a saved file from the session's BepInEx config folder as plain text.
    /// </summary>
    static string File(Play play, string name) => System.IO.File.ReadAllText(Path.Combine(play.Dir, "BepInEx", "config", name));

    /// <summary>
    /// Horizontal distance, ignoring height, for cats and items sitting on uneven ground.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

    // ---- 1.15 wild strays and the Cat Journal

    [Fact]
    public void A_stray_is_placed_on_a_level_spotted_into_the_journal_comes_to_food_and_is_rescued_by_feeding()
    {
        using var play = new Play();
        // 2 × 0.65 gives 1.3, above 1, so any roll places a stray.
        Plugin.StrayChance.Value = 2f;   // certain: the roll is StrayChance x 0.65
        play.Do("scene Level_1", "wait 18");
        Assert.Contains(play.Log, l => l.Contains("Wild cats: a Ocelot (wild) is hiding in the Tropics"));
        CatBrain stray = Assert.Single(play.Cats, c => c.IsStray);
        Assert.Equal(11, stray.typeId);
        // A wild stray can't be picked up.
        Assert.False(stray.item.IsInteractible(Game.Me));

        // Walks to about 5.8 m from the stray, close enough to spot it.
        Walk(play, stray.transform.position + new Vector3(-5f, 0f, -3f));
        play.Do("wait 2");
        Assert.Contains("You spotted a wild Ocelot in the Tropics! Feed it to rescue it.", play.Notices);
        // The journal line is compared as raw tab-separated text; after the rescue its third and
        // fifth fields read 1.
        Assert.Contains("11\t1\t0\t0\t0\t", File(play, "com.solrabex.peakcats.journal.txt"));

        play.Do("take Apple", "wait 4");
        // Holding food draws the stray to within 2.5 m in 4 s.
        Assert.True(Flat(stray.transform.position, Game.Me.transform.position) < 2.5f);
        Aim(play, stray.transform.position + Vector3.up * 0.15f);
        play.Do("use secondary 2", "wait 1");

        Assert.Contains("You rescued a wild Ocelot! It's yours - and Ocelots are in your adopt panel now.", play.Notices);
        Assert.Contains(play.Log, l => l.Contains("Wild cats: Player rescued the Ocelot (wild)."));
        Assert.False(stray.IsStray);
        Assert.Equal(1, stray.ownerActor);
        Assert.True(CatJournal.CanAdopt(11));
        Assert.Contains("11\t1\t1\t0\t1\t", File(play, "com.solrabex.peakcats.journal.txt"));
        // A bitmask with bit 11 set (2048), matching the Ocelot's typeId 11.
        Assert.Equal(1 << 11, (int)PhotonNetwork.LocalPlayer.CustomProperties[CatJournal.PropWild]);
    }

    [Fact]
    public void A_stray_flees_people_and_one_fed_at_the_limit_stays_wild_but_its_breed_is_unlocked()
    {
        using var play = new Play();
        Plugin.StrayChance.Value = 2f;
        // With the cap at 1, Mochi fills it, so the stray can't join.
        Plugin.MaxCatsPerPlayer.Value = 1;
        play.Do("scene Level_2", "wait 18");
        Adopt(0, "Mochi", false);
        CatBrain stray = Assert.Single(play.Cats, c => c.IsStray);
        Assert.Equal(9, stray.typeId);

        Walk(play, stray.transform.position + new Vector3(-2.5f, 0f, 0f));
        float near = Flat(stray.transform.position, Game.Me.transform.position);
        play.Do("wait 2");
        // Within 2 s the stray moved more than 1 m farther from the player.
        Assert.True(Flat(stray.transform.position, Game.Me.transform.position) > near + 1f);

        play.Do("take Apple", "wait 5");
        Aim(play, stray.transform.position + Vector3.up * 0.15f);
        play.Do("use secondary 2", "wait 1");
        Assert.Contains("The Snow Leopard kitten (wild) trusts you now, but you already have 1 cats. It's in your journal!", play.Notices);
        Assert.True(stray.IsStray);
        Assert.True(CatJournal.CanAdopt(9));
    }

    [Fact]
    public void No_stray_on_the_Shore_at_StrayChance_0_with_an_older_PeakCats_in_the_room_or_with_WildStrays_off()
    {
        using var play = new Play();
        // No stray is rolled in the starting scene.
        play.Do("wait 16");
        Assert.DoesNotContain(play.Log, l => l.Contains("Wild cats"));
        Plugin.StrayChance.Value = 0f;
        play.Do("scene Level_1", "wait 16");
        Assert.Contains(play.Log, l => l.Contains("Wild cats: no Ocelot (wild) in the Tropics this run."));
        Plugin.StrayChance.Value = 2f;
        // An older client in the room blocks strays whatever the chance.
        play.Do("join Old nomod", "scene Level_2", "wait 16", "leave Old");
        Assert.Contains(play.Log, l => l.Contains("No wild cats: someone has an older PeakCats."));
        Plugin.WildStrays.Value = false;
        play.Do("scene Level_3", "wait 16");
        Assert.DoesNotContain(play.Cats, c => c.IsStray);
    }

    // ---- 1.16 Halloween

    [Fact]
    public void In_season_lighting_a_campfire_with_your_cat_gives_spooky_treats_and_the_Hex_cat_comes_at_night()
    {
        using var play = new Play();
        Plugin.Halloween.Value = "On";
        Plugin.StrayChance.Value = 2f;
        Adopt(0, "Mochi", true);
        play.Do("walk 5 5", "light");
        // Lighting a campfire with a cat in hand unlocks two items.
        Assert.Contains("Trick or treat! Mochi found Pumpkin Hat and Jack-o'-Lantern Eyes at the campfire!  (2 / 10 Halloween items)", play.Notices);
        Assert.True(CatHalloween.Has(33) && CatHalloween.Has(31));
        Assert.Contains("treats=5", File(play, "com.solrabex.peakcats.halloween.txt"));
        // The treat count is also published as a Photon player property.
        Assert.Equal(5, (int)PhotonNetwork.LocalPlayer.CustomProperties[CatHalloween.PropSpooky]);

        play.Do("night", "wait 16");
        Assert.Contains(play.Log, l => l.Contains("Wild cats: a Witch's Cat (Halloween) is hiding"));
        Assert.Contains(play.Cats, c => c.IsStray && c.typeId == 14);
    }

    [Fact]
    public void No_treat_out_of_season_without_a_cat_near_or_twice_at_one_fire_and_no_Hex_out_of_season()
    {
        using var play = new Play();
        Plugin.Halloween.Value = "Off";
        Plugin.StrayChance.Value = 2f;
        Adopt(0, "Mochi", true);
        // Out of season there is no treat, and night brings no Hex cat.
        play.Do("light", "night", "wait 16");
        Assert.DoesNotContain(play.Notices, n => n.StartsWith("Trick or treat"));
        Assert.DoesNotContain(play.Cats, c => c.typeId == 14);

        Plugin.Halloween.Value = "On";
        // Two lights at one fire give only one treat.
        play.Do("light", "light");
        Assert.Single(play.Notices, n => n.StartsWith("Trick or treat"));
        play.Do("scene Level_1", "light");   // the cat comes along only after a few seconds
        Assert.Single(play.Notices, n => n.StartsWith("Trick or treat"));
        Assert.Equal(2, CatHalloween.Owned);
    }

    // ---- 1.17 summit and end screen

    [Fact]
    public void Reaching_the_Peak_with_cats_shows_the_banner_records_progress_marks_stars_and_lists_them_on_the_end_screen()
    {
        using var play = new Play();
        Adopt(0, "Mochi", true);
        Adopt(1, "Pip", false);
        play.Do("summit", "wait 1");

        Assert.Contains(play.Log, l => l.Contains("Summit! Player made it with Mochi, Pip"));
        // Summiting with cats unlocks cat customizations, shown as a count.
        Assert.Contains("Cat customizations unlocked: 20 / 30  (open the cat panel)", play.Notices);
        Assert.Contains(UnityHost.Controls, c => c.Text == "SUMMIT KITTY!");
        Assert.Contains(UnityHost.Controls, c => c.Text == "Mochi & Pip made it to the Peak with you!");
        // The best summit records the two cats that made it.
        Assert.Contains("BestSummit = 2", File(play, "com.solrabex.peakcats.progress.cfg"));
        Assert.True(CatLooks.Summited(0, "Mochi") && CatLooks.Summited(1, "Pip"));
        EndScreenScoutWindow window = UnityEngine.Object.FindObjectsByType<EndScreenScoutWindow>(FindObjectsSortMode.None).Single();
        // The cats' names are added to the player's name on the end screen.
        Assert.EndsWith("\n<size=60%><color=#FFB3D9>+ Mochi & Pip</color></size>", window.scoutName.text);

        play.Do("wait 9");
        // After 9 s more the banner is gone.
        Assert.DoesNotContain(UnityHost.Controls, c => c.Text == "SUMMIT KITTY!");
    }

    [Fact]
    public void A_cat_left_far_below_does_not_count_for_the_summit()
    {
        using var play = new Play();
        Adopt(0, "Mochi", false);
        // With both settings off the cat stays behind while the player walks 30 m and summits.
        Plugin.FollowOwner.Value = Plugin.CatchUp.Value = false;
        play.Do("walk 0 30", "summit", "wait 1");
        Assert.DoesNotContain(play.Log, l => l.Contains("Summit!"));
        Assert.DoesNotContain(UnityHost.Controls, c => c.Text == "SUMMIT KITTY!");
        Assert.False(CatLooks.Summited(0, "Mochi"));
    }

    // ---- 1.20 scene carry-over

    [Fact]
    public void Your_cats_in_hand_at_your_feet_or_in_your_backpack_come_along_to_the_next_scene_and_a_failure_is_logged()
    {
        using var play = new Play();
        Adopt(2, "Sunny", true);
        play.Do("stash");   // into the backpack you wear
        // A stashed cat is not in play.Cats until it is brought over.
        Assert.DoesNotContain(play.Cats, c => c.catName == "Sunny");
        Adopt(0, "Mochi", true);
        Adopt(1, "Pip", false);

        play.Do("scene Level_1", "wait 10");
        Assert.Contains("Your 3 cats came along with you!", play.Notices);
        // ownerActor 1 is the local player.
        Assert.Equal(new[] { "Mochi", "Pip", "Sunny" }, play.Cats.Where(c => c.ownerActor == 1).Select(c => c.catName).OrderBy(n => n));

        play.Do("join Old nomod", "scene Level_2", "wait 30");
        // With an older client present, every cat fails to come back and is counted in the log.
        Assert.Contains(play.Log, l => l.Contains("Carry-over: 3 cat(s) couldn't be brought back"));

        // Two unnamed cats of one breed: the one brought back doesn't count for the other, refused at the cap.
        play.Do("leave Old");
        Adopt(0, "", false);
        Adopt(0, "", false);
        Plugin.MaxCatsPerPlayer.Value = 1;
        play.Do("scene Level_3", "wait 35");
        // The cap of 1 lets exactly one of the two come back.
        Assert.Single(play.Cats, c => c.ownerActor == 1);
        Assert.Contains(play.Log, l => l.Contains("Carry-over: 1 cat(s) couldn't be brought back"));
    }

    // ---- 1.22 cat toys

    [Fact]
    public void Cats_chase_the_laser_dot_bat_the_wand_and_a_treat_cures_and_fills_them()
    {
        using var play = new Play();
        // Waits long enough for the toys to be registered in the item database.
        play.Do("wait 3.1");
        Item flare = SingletonAsset<ItemDatabase>.Instance.itemLookup.Values.First(i => i.name == "Flare");
        // The laser pointer uses the Flare's hold position.
        Assert.Equal(flare.defaultPos, CatToys.Prefabs[ToyKind.Laser].defaultPos);
        Assert.Equal(4, SingletonAsset<ItemDatabase>.Instance.itemLookup.Values.Count(i => i is CatToyItem));

        CatBrain cat = Adopt(0, "Mochi", false);
        var dot = new Vector3(3f, 0f, 4f);
        play.Do("take Laser Pointer");
        Aim(play, dot);
        // Holds the beam on the dot for 3 s.
        play.Do("use primary 3");
        Assert.True(Flat(cat.transform.position, dot) < 1.5f);   // from 4 m away

        play.Do("take Feather Wand", "aim 0 1 1", "use primary 3");
        Assert.Equal(CatMode.Bat, cat.mode);

        Game.Wait(3f);
        play.Do("take Mushroom");
        Aim(play, cat.transform.position + Vector3.up * 0.15f);
        play.Do("use secondary 2", "wait 1");
        // The mushroom poisons the cat, which the treat then clears.
        Assert.True(cat.vitals.Get(CharacterAfflictions.STATUSTYPE.Poison) > 0f);
        play.Do("take Cat Treat");
        Aim(play, cat.transform.position + Vector3.up * 0.15f);
        play.Do("use secondary 2", "wait 1");
        Assert.Equal(0f, cat.vitals.Get(CharacterAfflictions.STATUSTYPE.Poison));
        // The treat also brings hunger down to almost zero.
        Assert.True(cat.vitals.Get(CharacterAfflictions.STATUSTYPE.Hunger) < 0.01f);
    }

    [Fact]
    public void A_cat_chases_and_swats_a_thrown_yarn_ball()
    {
        using var play = new Play();
        CatBrain cat = Adopt(0, "Mochi", false);
        play.Do("take Yarn Ball", "aim 0 1 4", "throw 0.3");
        Item yarn = Item.ALL_ITEMS.Single(i => i is CatToyItem t && t.kind == ToyKind.Yarn && i.itemState == ItemState.Ground);
        // Polls up to 8 × 0.5 s and stops as soon as the cat bats.
        for (int i = 0; i < 8 && cat.mode != CatMode.Bat; i++) Game.Wait(0.5f);
        // Taken once the cat is batting, so any later move comes from the swats.
        Vector3 landed = yarn.transform.position;
        Assert.Equal(CatMode.Bat, cat.mode);
        Game.Wait(3f);
        Assert.True(Flat(yarn.transform.position, landed) > 0.2f);
    }

    // ---- 1.23 Feline Luggage

    [Fact]
    public void A_Feline_Luggage_at_each_camp_and_the_crash_site_opens_to_two_different_toys_to_take_out_and_use_and_a_new_level_places_them_again()
    {
        using var play = new Play();
        // Log lines from before the scene load are skipped below.
        int level1 = play.Log.Count;
        play.Do("scene Level_1", "wait 14");
        Assert.Contains(play.Log.Skip(level1), l => l.Contains("Feline Luggage placed at the campfire"));
        Assert.Contains(play.Log.Skip(level1), l => l.Contains("Feline Luggage placed at the crash site"));
        CatLuggage[] boxes = UnityEngine.Object.FindObjectsByType<CatLuggage>(FindObjectsSortMode.None);
        Assert.Equal(2, boxes.Length);

        // The box nearest the origin is taken as the crash site.
        CatLuggage crash = boxes.OrderBy(b => b.transform.position.magnitude).First();
        Walk(play, crash.transform.position * 0.5f);
        Aim(play, crash.transform.position + Vector3.up * 0.15f);
        play.Do("interact 0.5");
        Assert.True(crash.IsInteractible(Game.Me));   // too short a hold: still shut
        UnityEngine.Random.InitState(0);   // the loot's dice: a treat and a yarn ball
        play.Do("interact 1.5", "wait 1");
        Assert.False(crash.IsInteractible(Game.Me));
        // The loot is the toys on the ground within 0.6 m of the opened box.
        var loot = Item.ALL_ITEMS.OfType<CatToyItem>().Where(t => t.itemState == ItemState.Ground && Vector3.Distance(t.transform.position, crash.transform.position) < 0.6f).ToList();
        Assert.Equal(2, loot.Count);
        Assert.NotEqual(loot[0].kind, loot[1].kind);
        // The toys are held still, kinematic, inside the box.
        Assert.All(loot, t => Assert.True(t.rig.isKinematic));
        // Taken out past the open box's walls, and fed to a cat (the toys' uses are 1.22's tests).
        CatToyItem treat = loot.Single(t => t.kind == ToyKind.Treat), other = loot.Single(t => t != treat);
        // Points from the other toy to the treat, so walking along it keeps the other toy behind
        // the treat.
        Vector3 side = (treat.transform.position - other.transform.position).normalized;
        Walk(play, treat.transform.position + side * 0.5f);   // beside the treat, the other toy behind it
        Aim(play, treat.transform.position);
        play.Do("interact 0.5");
        Assert.Equal(ToyKind.Treat, Assert.IsType<CatToyItem>(Game.Me.data.currentItem).kind);
        Aim(play, Game.Me.transform.position + side * 2f);   // away from the box: the cat comes where you look
        CatBrain cat = Adopt(0, "Mochi", false);
        Aim(play, cat.transform.position + Vector3.up * 0.15f);
        play.Do("use secondary 2");
        // The cat eats the treat given from the hand.
        Assert.Equal(CatMode.Eat, cat.mode);

        int level2 = play.Log.Count;
        play.Do("scene Level_2", "wait 14");
        Assert.Contains(play.Log.Skip(level2), l => l.Contains("Feline Luggage placed at the crash site"));
    }

    [Fact]
    public void No_Feline_Luggage_with_an_older_PeakCats_in_the_room_or_with_FelineLuggage_off()
    {
        using var play = new Play();
        play.Do("join Old nomod", "scene Level_1", "wait 14");
        // The log names the player whose older version blocks the luggage.
        Assert.Contains(play.Log, l => l.Contains("No Feline Luggage: Old has an older PeakCats."));
        play.Do("leave Old");
        Plugin.FelineLuggage.Value = false;
        play.Do("scene Level_2", "wait 14");
        Assert.Empty(UnityEngine.Object.FindObjectsByType<CatLuggage>(FindObjectsSortMode.None));
    }
}
