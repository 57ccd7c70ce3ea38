/*
 * Plays each cat job as a player would, through typed game commands and waits, then checks logs,
 * notices, vitals and positions. Spawn passes the host's 2 s spawn guard before every request,
 * because the game clock carries on from test to test. Plugin settings changed in a test are set
 * back afterwards, in finally blocks or before the asserts, since they outlast the Play. After a
 * scene change the cat is looked up again by name rather than the old reference being reused.
 */
using System;
using System.IO;
using System.Linq;
using PeakCats;
using Photon.Pun;
using UnityEngine;
using Xunit;
using STATUS = CharacterAfflictions.STATUSTYPE;

// Cats in the world, each job as a player runs it, then the rules it rests on.
public class WorldTests
{
    /// <summary>
    /// Waits out the guard, asks for the cat, then gives it half a second to appear. Single throws
    /// if no cat, or more than one, has that name.
    /// </summary>
    static CatBrain Spawn(Play play, int type, string name, bool inHand = false)
    {
        Game.Wait(2f);   // past the host's 2 s guard since the last spawn (the clock runs on from test to test)
        CatNet.RequestSpawn(type, name, inHand);
        Game.Wait(0.5f);
        return play.Cats.Single(c => c.catName == name);
    }

    /// <summary>
    /// Horizontal distance only: a cat directly below you on the ground while you stand 8 m up on
    /// the rock counts as 0 m away.
    /// </summary>
    static float Dist(Component a, Vector3 b) { Vector3 d = a.transform.position - b; d.y = 0f; return d.magnitude; }

    // ---- 1.1 adopt

    [Fact]
    public void Adopting_from_the_panel_puts_a_cat_in_your_hands_or_at_your_feet_and_writes_the_journal()
    {
        using var play = new Play();
        // Type 0's adoption count before this test, since the journal may carry counts from
        // earlier.
        int before = CatJournal.Get(0).adopted;
        // The first adoption goes to your hands by default. Clicking "In hand" then switches Nyx
        // to your feet; the 2.5 s wait passes the spawn guard between them.
        play.Do("wait 2", "key J", "type Mochi", "click Adopt Snowball", "wait 2.5");
        play.Do("click In hand", "type Nyx", "click Adopt Snowball", "wait 1", "key J");

        Assert.Contains(play.Log, l => l.Contains("Spawned cat 'Mochi' (Fluffy white cloud) for actor 1, inHand=True"));
        Assert.Contains(play.Log, l => l.Contains("Spawned cat 'Nyx' (Fluffy white cloud) for actor 1, inHand=False"));
        CatBrain mochi = play.Cats.Single(c => c.catName == "Mochi"), nyx = play.Cats.Single(c => c.catName == "Nyx");
        Assert.Equal(ItemState.Held, mochi.item.itemState);
        Assert.Same(Game.Me, mochi.item.holderCharacter);
        Assert.Equal(ItemState.Ground, nyx.item.itemState);
        // Both adoptions of type 0 are counted.
        Assert.Equal(before + 2, CatJournal.Get(0).adopted);
        string journal = File.ReadAllText(Path.Combine(play.Dir, "BepInEx", "config", "com.solrabex.peakcats.journal.txt"));
        // The journal file is tab-separated: type id 0 leads the line, the rescued flag is third
        // and the adopted count fourth.
        Assert.StartsWith($"0\t1\t{(CatJournal.Get(0).rescued ? 1 : 0)}\t{before + 2}\t", journal);
    }

    [Fact]
    public void The_host_refuses_a_cat_out_of_a_room_with_a_player_without_PeakCats_while_dead_for_an_unrescued_wild_breed_or_over_the_limit()
    {
        using var play = new Play();
        // Out of a room, the first refusal is "Join a game first."
        PhotonHost.LeaveRoom();
        CatNet.RequestSpawn(0, "A", false);
        PhotonHost.JoinRoom("PeakCats", "Player");
        // Bob joins without the mod, so any spawn is refused and he is named.
        play.Do("join Bob nomod");
        CatNet.RequestSpawn(0, "B", false);
        play.Do("leave Bob", "die");
        CatNet.RequestSpawn(0, "C", false);
        play.Do("revive");
        // Type 9 is wild and not yet rescued, so it is refused even though the player is alive and
        // in a room with everyone modded.
        CatNet.RequestSpawn(9, "D", false);   // Yeti, wild, never rescued here
        Assert.False(CatJournal.Get(9).rescued);
        Game.Wait(0.5f);
        Assert.Empty(play.Cats);
        // The four refusals appear in request order, one notice each.
        Assert.Equal(new[] { "Join a game first.", "Everyone needs PeakCats to spawn cats. Missing: Bob",
                             "You can't do that while dead.", "Rescue a wild Snow Leopard kitten on the mountain first!" },
                     play.Notices.ToArray());
        play.Do("key J");   // the locked breed's card says why
        // The locked breed's card label ends with the same text as the last notice.
        Assert.Contains(UnityHost.Controls, c => c.Kind == "Label" && c.Text.Contains("<b>Yeti</b>") && c.Text.EndsWith(play.Notices.Last()));
        play.Do("key J");

        // A limit of 2: E is taken, F falls within E's 2 s guard and is dropped, G is taken after
        // a wait, and H is then over the limit.
        Plugin.MaxCatsPerPlayer.Value = 2;
        Game.Wait(2f);   // past the guard of any earlier spawn
        CatNet.RequestSpawn(0, "E", false);
        CatNet.RequestSpawn(1, "F", false);   // within 2 s: dropped without a word
        Spawn(play, 2, "G");
        Game.Wait(2f);
        CatNet.RequestSpawn(3, "H", false);
        Game.Wait(0.5f);
        // The limit is put back before the asserts, so a failing assert does not leave it at 2.
        Plugin.MaxCatsPerPlayer.Value = 3;
        Assert.Equal(new[] { "E", "G" }, play.Cats.Select(c => c.catName).OrderBy(n => n).ToArray());
        Assert.Equal("You already have 2 cats (max 2).", play.Notices.Last());
    }

    // ---- 1.10 following, catching up, rescue

    [Fact]
    public void A_cat_follows_its_owner_teleports_back_when_left_far_behind_and_is_rescued_when_it_falls_out_of_the_world()
    {
        using var play = new Play();
        CatBrain cat = Spawn(play, 0, "Mochi");
        // A 10 m walk with 6 s to follow; the cat must end within 3 m.
        play.Do("walk 10 0", "wait 6");
        Assert.True(Dist(cat, Game.Me.transform.position) < 3f, "did not follow");

        // A 70 m walk, too far to trot in time, so only catching up brings it within 4 m.
        play.Do("walk 70 0", "wait 12");
        Assert.True(Dist(cat, Game.Me.transform.position) < 4f, "did not catch up");

        Plugin.CatchUp.Value = false;   // no teleport to a following cat: the safety net alone
        cat.transform.position = new Vector3(70f, -70f, 3f);   // through a hole in the world
        Game.Wait(8f);   // over 60 m below its last safe spot, or 6 s in the air
        Plugin.CatchUp.Value = true;
        Assert.Contains(play.Log, l => l.Contains("Cat 'Mochi' fell out of the world at"));
        Assert.Contains("Mochi landed on their feet next to you!", play.Notices);
        Assert.True(cat.transform.position.y > -1f && Dist(cat, Game.Me.transform.position) < 3f);
    }

    [Fact]
    public void With_FollowOwner_and_CatchUp_off_a_cat_left_behind_stays_where_it_is()
    {
        using var play = new Play();
        CatBrain cat = Spawn(play, 5, "Smokey");
        Plugin.FollowOwner.Value = false;
        Plugin.CatchUp.Value = false;
        // The finally block resets both flags even if the walk throws.
        try { play.Do("walk 90 0", "wait 20"); }
        finally { Plugin.FollowOwner.Value = true; Plugin.CatchUp.Value = true; }
        // Left more than 60 m behind after a 90 m walk.
        Assert.True(Dist(cat, Game.Me.transform.position) > 60f);
    }

    [Fact]
    public void Cats_climb_the_rock_after_you_and_follow_on_top_and_one_whose_stamina_is_spent_lets_go()
    {
        using var play = new Play();
        // The checks below read debug log lines.
        Plugin.DebugLogging.Value = true;
        CatBrain mochi = Spawn(play, 0, "Mochi"), tiger = Spawn(play, 2, "Tiger");
        play.Do("walk -3 -3", "wait 2", "walk -6 -6");
        // A height of 8 m means you stand on top of the rock.
        Assert.Equal(8f, Game.Me.transform.position.y, 3);   // up on the rock
        // Polls up to 40 times at 0.25 s, so at most 10 s, until Tiger is on the wall and above 1
        // m.
        for (int i = 0; i < 40 && !(tiger.climbing && tiger.transform.position.y > 1f); i++) Game.Wait(0.25f);
        Assert.True(tiger.climbing, "Tiger did not climb");
        tiger.vitals.Add(STATUS.Hunger, 0.97f);   // its bars fill: the stamina left is spent on the wall
        play.Do("wait 8", "walk -7 -7", "wait 4");

        Assert.Contains(play.Log, l => l.Contains($"Cat {mochi.photonView.ViewID} starts climbing"));
        // Mochi, with spare stamina, ends above 7.5 m and within 2.5 m of you.
        Assert.True(mochi.transform.position.y > 7.5f && Dist(mochi, Game.Me.transform.position) < 2.5f, "Mochi is not with you on top");
        Assert.Contains(play.Log, l => l.Contains($"Cat {tiger.photonView.ViewID} completely out of stamina - lets go"));
        // Below 0.5 m, Tiger has fallen back to the ground.
        Assert.True(tiger.transform.position.y < 0.5f, "Tiger did not fall");
    }

    [Fact]
    public void A_cat_climbing_the_rock_below_you_is_grabbed_and_lifted_up_when_you_reach_for_it_but_not_when_you_look_away()
    {
        using var play = new Play();
        CatBrain cat = Spawn(play, 0, "Mochi");
        // Debug logging is switched on by command here rather than through Plugin.
        play.Do("set Debug.DebugLogging true", "walk -3 -3", "wait 2", "walk -6 -6");   // up on the rock; the cat climbs its wall after you
        for (int i = 0; i < 40 && !(cat.climbing && cat.transform.position.y > 1f); i++) Game.Wait(0.25f);
        Assert.True(cat.climbing, "the cat did not climb");
        // A step back from the edge above it: your hand holds it 1 m out from you, over the rock.
        play.Do(FormattableString.Invariant($"walk {cat.transform.position.x} -5.2"));
        // The log line that marks a grab; it must appear only once you look at the cat.
        string grabbed = $"Cat {cat.photonView.ViewID} grabbed by Player";

        // Reaching while looking away, out over the rock behind you: it climbs on into your reach, and nobody takes it.
        play.Do("aim -6 9 -9");
        // Each reach lasts 0.25 s, up to 40 times, until the cat is within 3 m of your centre or
        // stops climbing.
        for (int i = 0; i < 40 && cat.climbing && Vector3.Distance(Game.Me.Center, cat.transform.position) > 3f; i++) play.Do("reach 0.25");
        Assert.True(cat.climbing && Vector3.Distance(Game.Me.Center, cat.transform.position) <= 3f, "the cat did not climb into your reach");
        Assert.DoesNotContain(play.Log, l => l.Contains(grabbed));

        // Looking down at it: it is grabbed and lifted up to you.
        Vector3 at = cat.transform.position;
        // Aims straight at the cat, then reaches for 3 s.
        play.Do(FormattableString.Invariant($"aim {at.x} {at.y} {at.z}"), "reach 3", "wait 3");
        Assert.Contains(play.Log, l => l.Contains(grabbed));
        Assert.True(cat.transform.position.y > 7.5f && Dist(cat, Game.Me.transform.position) < 2f, "the cat is not on top beside you");
    }

    [Fact]
    public void Cats_at_your_feet_ride_your_trail_up_the_rope_and_on_Level_1_up_the_jungle_vine_onto_the_rock_beside_you()
    {
        using var play = new Play();
        Plugin.DebugLogging.Value = true;
        // You stand near the rope's foot before the cats spawn there.
        play.Do("walk -2.5 -5");
        Spawn(play, 0, "Mochi"); Spawn(play, 2, "Tiger");
        CatBrain[] Ours() => play.Cats.Where(c => c.catName is "Mochi" or "Tiger").ToArray();   // not a wild stray of the Tropics
        // Each level gives its own foot point to walk to before climbing.
        foreach (var (level, foot) in new[] { ("Level_0", "-3.7 -6"), ("Level_1", "-6 -3.7") })
        {
            if (level == "Level_1")
            {
                play.Do("scene Level_1");
                // Polls up to 60 times at 0.25 s, so 15 s, until both cats have arrived.
                for (int i = 0; i < 60 && Ours().Length < 2; i++) Game.Wait(0.25f);   // they come along
            }
            // Clearing the log leaves only this level's climb lines for the checks.
            play.Log.Clear();
            play.Do("walk " + foot, "wait 4", "climb", "wait 6");
            Assert.Equal(8f, Game.Me.transform.position.y, 3);   // on top of the rock
            foreach (CatBrain cat in Ours())
            {
                Assert.Contains(play.Log, l => l.Contains($"Cat '{cat.catName}' starts climbing a rope/vine trail ("));
                Assert.True(cat.transform.position.y > 7.5f && Dist(cat, Game.Me.transform.position) < 2.5f, $"{cat.catName} is not beside you on {level}'s rock");
            }
            // Exactly two: no cat lost or doubled by the climb or the scene change.
            Assert.Equal(2, Ours().Length);
        }
    }

    [Fact]
    public void A_cat_following_you_onto_a_low_block_leaps_the_gap_to_the_next()
    {
        using var play = new Play();
        Plugin.DebugLogging.Value = true;
        CatBrain cat = Spawn(play, 0, "Mochi");
        play.Do("walk -12.5 1.5", "wait 10", "walk -15.75 1.5", "wait 4");   // onto the first block, then across the 1.5 m gap onto the second

        Assert.Contains(play.Log, l => l.Contains($"Cat {cat.photonView.ViewID} leaps a "));
        // Past x = -14.75 and level with the second block's 1.5 m top, close beside you.
        Assert.True(cat.transform.position.x < -14.75f && Mathf.Abs(cat.transform.position.y - 1.5f) < 0.1f
            && Dist(cat, Game.Me.transform.position) < 2.5f, "Mochi is not with you on the far block");
    }

    // ---- 1.11 needs, vitals, hazards

    [Fact]
    public void A_cat_gets_hungry_cold_at_night_until_by_a_lit_fire_hurt_by_a_hard_landing_and_passes_out_at_a_full_bar()
    {
        using var play = new Play();
        CatBrain cat = Spawn(play, 0, "Mochi");
        // Hunger before the night, to compare against.
        float hunger = cat.vitals.Get(STATUS.Hunger);
        play.Do("night", "wait 20");   // the game's ascent has cold nights
        Assert.True(cat.vitals.Get(STATUS.Hunger) > hunger);
        Assert.True(cat.vitals.Get(STATUS.Cold) > 0f);
        // At the fire, once lit, Cold drains to 0 within 10 s.
        play.Do("walk 7 6", "light", "wait 10");
        Assert.Equal(0f, cat.vitals.Get(STATUS.Cold));

        // Thrown lightly from your arms: a short drop does no harm; off the top of the rock it lands hurt, with an Injury
        // part on its bar.
        Plugin.DebugLogging.Value = true;
        // First a light throw at ground level, then one off the rock's edge. Only the second must
        // leave an Injury.
        foreach (bool offTheRock in new[] { false, true })
        {
            // Aims at the cat's feet and holds interact for half a second to pick it up.
            play.Do("day", FormattableString.Invariant($"aim {cat.transform.position.x} 0.2 {cat.transform.position.z}"), "interact 0.5",
                offTheRock ? "walk -4.3 -6" : "wait 0", "aim -2 9 -6", "throw 0.1");   // on the rock's edge, looking out over it
            Game.Wait(3f);
            // Single also checks that the throw left one cat.
            cat = play.Cats.Single();
            Assert.Equal(offTheRock, cat.vitals.Get(STATUS.Injury) > 0f);
        }
        // The screen command writes the drawn screen to Out, where the Injury part of the bar
        // shows as Cat_Injury.
        play.Do("screen");
        Assert.Contains(play.Log, l => l.Contains("Cat 'Mochi' fall damage"));
        Assert.Contains("Cat_Injury", play.Out.ToString());

        // A full Hunger bar passes the cat out within a second; lowering it again wakes it.
        cat.vitals.Add(STATUS.Hunger, 1f);
        Game.Wait(1f);
        Assert.True(cat.passedOut);
        Assert.Equal(CatMode.Out, cat.mode);
        cat.vitals.Sub(STATUS.Hunger, 1f);
        Game.Wait(1f);
        Assert.False(cat.passedOut);
    }

    [Fact]
    public void With_CatNeeds_off_a_cat_neither_hungers_chills_nor_passes_out_but_feels_its_load_and_its_vitals_reach_the_others()
    {
        using var play = new Play();
        CatBrain cat = Spawn(play, 0, "Mochi");
        Plugin.CatNeeds.Value = false;
        try
        {
            float hunger = cat.vitals.Get(STATUS.Hunger);
            Vector3 at = cat.transform.position + Vector3.up * 0.2f;
            // Takes a Compass, aims at the cat and holds the secondary use for 1.5 s, so the cat
            // ends up carrying the Compass.
            play.Do("take Compass", FormattableString.Invariant($"aim {at.x} {at.y} {at.z}"), "wait 0.1", "use secondary 1.5");
            play.Do("night", "walk 12 -10", "wait 6", "walk 12 -3", "wait 20");   // a cold night, in and out of the water
            // With needs off, Cold added by hand is cleared again within a second.
            cat.vitals.Add(STATUS.Cold, 1f);
            Game.Wait(1f);
            // Unchanged hunger after a cold night in and out of the water.
            Assert.Equal(hunger, cat.vitals.Get(STATUS.Hunger));
            Assert.Equal(0f, cat.vitals.Get(STATUS.Cold));
            Assert.Equal(0.025f, cat.vitals.Get(STATUS.Weight), 3);   // the Compass it carries (weight 1)
            // Even the Cold added above does not pass it out.
            Assert.False(cat.passedOut);
        }
        finally { Plugin.CatNeeds.Value = true; }

        // What the owner sends to the others, as another client's copy of this cat receives it.
        var bob = PhotonHost.AddRemotePlayer("Bob");
        // The payload has one byte per shown status, followed by 4 more bytes.
        byte[] sent = new byte[CatVitals.Shown.Length + 4];
        // 255 in Hunger's slot is read as a full bar, 1f.
        sent[Array.IndexOf(CatVitals.Shown, STATUS.Hunger)] = 255;
        sent[CatVitals.Shown.Length + 1] = 1;
        PhotonHost.DeliverRpc(bob, cat.photonView, "RPC_Vitals", sent);
        Assert.Equal(1f, cat.vitals.Get(STATUS.Hunger));
        Assert.True(cat.passedOut);
    }

    // Waits a tenth of a second at a time, at most that long, until the condition holds.
    static bool Until(Func<bool> holds, float seconds)
    {
        // Checks before each 0.1 s wait, so a condition that already holds costs no wait. With 15
        // s it waits at most 150 times. The final check decides the result.
        for (float t = 0f; t < seconds && !holds(); t += 0.1f) Game.Wait(0.1f);
        return holds();
    }

    [Fact]
    public void Each_levels_danger_reaches_a_cat_the_Shores_water_the_Alpine_wind_the_Mesa_sun_and_the_Calderas_lava()
    {
        using var play = new Play();
        Plugin.DebugLogging.Value = true;
        CatBrain cat = Spawn(play, 0, "Mochi");
        // Hazards are looked up every 10 s, so the first wait lets them load before walking into
        // the water.
        play.Do("wait 10", "walk 12 -10");   // once the cats have looked up this world's hazards (every 10 s), into the Shore's water: the cat trots out of it, slowed
        Assert.True(Until(() => cat.inWater && cat.mode == CatMode.Trot, 15f));
        Game.Wait(0.5f);
        // Only the horizontal part of the velocity is measured; 1.5 × 0.7 = 1.05 m/s lies in the
        // 0.8–1.2 range.
        Vector3 v = cat.GetComponent<Rigidbody>().linearVelocity;
        Assert.InRange(new Vector3(v.x, 0f, v.z).magnitude, 0.8f, 1.2f);   // a 1.5 m/s trot, at 0.7
        play.Do("walk 12 -3", "wait 4");
        // Leaving the water, the cat grooms for 3.5 s and takes a Cold hit over 0.02.
        Assert.Contains(play.Log, l => l.Contains("'Mochi' -> Groom for 3.5s"));
        Assert.True(cat.vitals.Get(STATUS.Cold) > 0.02f, "no Cold hit on leaving the water");

        play.Do("scene Level_2", "wait 8");   // the cat comes along
        cat = play.Cats.Single(c => c.catName == "Mochi");
        float cold = cat.vitals.Get(STATUS.Cold);
        play.Do("walk 12 -10", "wait 10");   // into the Alpine's wind
        // The Alpine's wind adds over 0.05 Cold in 10 s on top of what it carried in.
        Assert.True(cat.vitals.Get(STATUS.Cold) > cold + 0.05f);

        play.Do("scene Level_3", "wait 8");
        cat = play.Cats.Single(c => c.catName == "Mochi");
        play.Do("night", "walk 12 -10", "wait 15");   // under the Mesa's sun: weak at night, burning by day
        // The night sun adds no Hot at all, but 15 s of day adds over 0.1.
        Assert.Equal(0f, cat.vitals.Get(STATUS.Hot));
        play.Do("day", "wait 15");
        Assert.True(cat.vitals.Get(STATUS.Hot) > 0.1f);

        play.Do("scene Level_4", "wait 8");   // the Caldera: its lava rises from far down
        cat = play.Cats.Single(c => c.catName == "Mochi");
        play.Do("walk 5 5", "light", "night", "wait 40");
        // A nap by the lit fire at night, ended by the rising lava within 60 s.
        Assert.True(cat.sleeping, "no nap by the fire");
        Assert.True(Until(() => !cat.sleeping, 60f), "slept on as the lava rose");
        Assert.True(cat.nearLava);

        // The lava pool's centre, used for the distances below.
        Vector3 lava = new Vector3(12f, 0f, -10f);
        play.Do("day", "wait 25", "walk 10 -13");   // beside it, once risen
        // Once the cat is near the risen lava it trots, and within a second it must be over 0.5 m
        // farther from the centre.
        Assert.True(Until(() => cat.mode == CatMode.Trot, 8f));
        float near = Dist(cat, lava);
        Game.Wait(1f);
        Assert.True(Dist(cat, lava) > near + 0.5f, "did not flee the lava");

        play.Do("walk 14 -8", "wait 3");   // across its pool: the cat following is burnt and leaps out
        Assert.Contains(play.Log, l => l.Contains("Cat 'Mochi' touched lava - leaps out"));
        // Touching lava leaves over 0.2 Injury and Hot, and the cat ends more than 2 m from the
        // centre.
        Assert.True(cat.vitals.Get(STATUS.Injury) > 0.2f && cat.vitals.Get(STATUS.Hot) > 0.2f);
        Assert.True(Dist(cat, lava) > 2f);
    }

    [Fact]
    public void Fog_chills_a_cat_outside_the_Peaks_fog_sphere_and_below_the_Roots_fog_but_not_inside_the_sphere()
    {
        using var play = new Play();
        play.Do("scene Level_5");
        CatBrain cat = Spawn(play, 0, "Mochi");
        // No Cold after 10 s inside the sphere at the start.
        play.Do("wait 10");   // inside the sphere, by the start
        Assert.Equal(0f, cat.vitals.Get(STATUS.Cold));
        play.Do("walk 12 -10", "wait 15");   // outside it
        // Outside the sphere it gains over 0.05 Cold in 15 s.
        Assert.True(cat.vitals.Get(STATUS.Cold) > 0.05f);

        play.Do("scene Level_6", "wait 8");
        cat = play.Cats.Single(c => c.catName == "Mochi");
        float cold = cat.vitals.Get(STATUS.Cold);
        play.Do("wait 10");   // under the Roots' fog
        // Below the Roots' fog it gains over 0.05 on top of what it brought.
        Assert.True(cat.vitals.Get(STATUS.Cold) > cold + 0.05f);
    }

    // ---- 1.12 HUD bars

    [Fact]
    public void Each_cat_has_a_HUD_bar_at_the_bottom_while_held_hidden_out_of_range_or_when_switched_off()
    {
        using var play = new Play();
        CatBrain held = Spawn(play, 0, "Mochi", true), near = Spawn(play, 1, "Nyx");
        // The bars sit on the HUD canvas under a child named PeakCatsBars.
        Transform layer = GUIManager.instance.hudCanvas.transform.Find("PeakCatsBars");
        // Only active bars count as shown.
        Transform[] Shown() => layer.Cast<Transform>().Where(b => b.gameObject.activeSelf).ToArray();
        Assert.Equal(2, Shown().Length);
        // One bar sits centred across the screen, 28 px above 22% of its height; on a 1080 px
        // screen that is y = 265.6.
        Assert.Contains(Shown(), b => Mathf.Abs(b.position.x - Screen.width * 0.5f) < 1f
                                      && Mathf.Abs(b.position.y - (Screen.height * 0.22f + 28f)) < 1f);

        // A 0.5 m range hides the cat on the ground but not the held one.
        Plugin.StatusBarRange.Value = 0.5f;
        Game.Wait(0.2f);
        Assert.Single(Shown());   // only the one in your hands
        Plugin.StatusBarRange.Value = 25f;
        // Switched off, no bar shows, held or not.
        Plugin.ShowStatusBars.Value = false;
        Game.Wait(0.2f);
        Assert.Empty(Shown());
        Plugin.ShowStatusBars.Value = true;
    }

    // ---- 1.13 sleep, night, campfire naps

    [Fact]
    public void At_night_a_cat_naps_by_the_lit_campfire_and_wakes_in_the_morning()
    {
        using var play = new Play();
        // You stand near the campfire before the cat spawns.
        play.Do("walk 6 5");
        CatBrain cat = Spawn(play, 5, "Smokey");
        Plugin.DebugLogging.Value = true;
        play.Do("light", "night", "wait 45");
        Plugin.DebugLogging.Value = false;
        Assert.Contains(play.Log, l => l.Contains("Cat 'Smokey' heads to the campfire for a nap"));
        Assert.True(cat.sleeping);
        // The campfire stands at (8, 0, 8); the message reports how far off the cat slept.
        Assert.True(Dist(cat, new Vector3(8f, 0f, 8f)) < 2f, "asleep " + Dist(cat, new Vector3(8f, 0f, 8f)) + " m from the fire");

        // Ninety seconds of day must wake it.
        play.Do("day", "wait 90");
        Assert.False(cat.sleeping);
    }

    [Fact]
    public void A_tired_cat_sleeps_and_none_naps_by_the_fire_with_CampfireNaps_off()
    {
        using var play = new Play();
        play.Do("walk 6 5");
        CatBrain cat = Spawn(play, 5, "Smokey");
        Plugin.CampfireNaps.Value = false;
        try
        {
            play.Do("light");
            // Energy this low makes it tired enough to sleep anywhere.
            cat.energy = 0.05f;
            Game.Wait(30f);
        }
        finally { Plugin.CampfireNaps.Value = true; }
        Assert.True(cat.sleeping);
        // It sleeps more than 2 m from the lit fire, so the nap was not a campfire one.
        Assert.True(Dist(cat, new Vector3(8f, 0f, 8f)) > 2f);
    }

    // ---- 1.25 growing up

    [Fact]
    public void A_kitten_grows_up_in_GrowMinutes()
    {
        using var play = new Play();
        // Half a minute is raised to one, so the kitten is still small at 40 s and grown at 70 s.
        Plugin.GrowMinutes.Value = 0.5f;   // floored to one minute
        CatBrain kit = Spawn(play, 7, "Bean");
        Assert.True(kit.IsKitten);
        Game.Wait(40f);
        Assert.True(kit.IsKitten);
        Game.Wait(30f);
        // Reset before the asserts, so a failure cannot leave it at half a minute.
        Plugin.GrowMinutes.Value = 60f;
        Assert.False(kit.IsKitten);
        Assert.Contains("Bean is all grown up!", play.Notices);
    }

    // ---- 1.26 social

    [Fact]
    public void Two_cats_near_each_other_socialize_unless_CatsSocialize_is_off()
    {
        // A fresh Play for each run: first with socializing on, then off.
        foreach (bool on in new[] { true, false })
        {
            using var play = new Play();
            Plugin.CatsSocialize.Value = on;
            CatBrain a = Spawn(play, 0, "Mochi"), b = Spawn(play, 1, "Nyx");
            bool met = false;
            // Up to 360 polls at 0.25 s, so 90 s, for either cat to bat or pair up.
            for (int i = 0; i < 90 * 4 && !met; i++)
            {
                Game.Wait(0.25f);
                met = (a.mode == CatMode.Bat || b.mode == CatMode.Bat) || Social(a) || Social(b);
            }
            Plugin.CatsSocialize.Value = true;
            Assert.Equal(on, met);
        }
    }

    /// <summary>
    /// Reads CatBrain's private socialWith field; anything but null counts as socializing.
    /// </summary>
    static bool Social(CatBrain c) =>
        typeof(CatBrain).GetField("socialWith", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(c) != null;

    // ---- 1.27 rebind, notices, voices

    [Fact]
    public void A_rejoining_owner_gets_their_cat_back_and_a_player_without_PeakCats_is_announced_on_screen()
    {
        using var play = new Play();
        play.Do("join Bob");
        Character bob = Character.AllCharacters.Single(c => c.characterName == "Bob");
        // Sends the raw spawn event as Bob's client would, with his view id and a spot 1 m ahead
        // of him.
        PhotonHost.DeliverEvent(bob.photonView.Owner, 173,   // CatNet.EvSpawn
            new object[] { 4, "Tux", false, bob.photonView.ViewID, bob.Center + Vector3.forward, false, 0 });
        Game.Wait(1f);
        CatBrain tux = play.Cats.Single();
        // The owner stored in the cat's item data is Bob's actor number.
        Assert.Equal(bob.photonView.Owner.ActorNumber, CatData.Owner(tux.item.data));

        play.Do("leave Bob", "join Bob", "wait 6");
        // Rejoining gives Bob a new player entry, fetched here by name.
        var again = PhotonNetwork.PlayerList.Single(p => p.NickName == "Bob");
        Assert.Contains(play.Log, l => l.Contains("'Tux' found its owner again (Bob rejoined)."));
        // The cat is rebound to the new actor number.
        Assert.Equal(again.ActorNumber, CatData.Owner(tux.item.data));

        play.Do("join Eve nomod", "wait 4.5");
        const string notice = "Eve doesn't have PeakCats - they can't see cats. New cats are paused.";
        // The notice is logged and drawn on screen, and gone from the screen after 6 more seconds.
        Assert.Equal(notice, play.Notices.Last());
        Assert.Contains(UnityHost.Controls, c => c.Text == notice);
        play.Do("wait 6");
        Assert.DoesNotContain(UnityHost.Controls, c => c.Text == notice);
    }

    [Fact]
    public void A_cats_voice_plays_through_its_own_AudioSource_at_Volume()
    {
        using var play = new Play();
        CatBrain cat = Spawn(play, 0, "Mochi");
        // Volume set to 0.4 before the meow, then put back before the asserts.
        Plugin.Volume.Value = 0.4f;
        cat.Voice(CatSound.Meow);
        Game.Wait(0.1f);
        Plugin.Volume.Value = 1f;
        // The one non-looping AudioSource on the cat is its voice; Single fails if there are none
        // or several.
        AudioSource voice = cat.GetComponents<AudioSource>().Single(s => !s.loop);
        // The voice's last one-shot played at 0.4.
        Assert.Equal(0.4f, UnityHost.OneShots.Last(s => s.Source == voice).Volume, 3);
    }
}
