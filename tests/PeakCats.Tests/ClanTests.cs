/*
 * Clan, loyalty, job and account-tier behaviour is tested through a Play session driven by command
 * strings, much as a player would drive it. "key J" brackets the panel steps, "click" and "type"
 * act on the IMGUI controls in the next frame, and "wait" advances game time. Results are read
 * back from three places: the notices and the cat list, the config files written to disk, and a
 * text dump of the screen. Every test makes a fresh Play and disposes it with using, so no state
 * carries over between tests.
 */
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using PeakCats;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static CharacterAfflictions;

/// <summary>Clan cats and Warriors names, loyalty, cat jobs and the account's [Warrior] tier.</summary>
public class ClanTests
{
    /// <summary>
    /// Reads a config file from the session's own directory, so tests can check what was written to
    /// disk and not only the in-memory state.
    /// </summary>
    static string Saved(Play p, string file) => File.ReadAllText(Path.Combine(p.Dir, "BepInEx", "config", "com.solrabex.peakcats." + file));

    /// <summary>
    /// clan.txt holds one line per cat type, indexed by type id. Fields are tab-separated: type,
    /// name, age, collar and so on; field 6 is read later for the leader's name.
    /// </summary>
    static string ClanLine(Play p, int type) => Saved(p, "clan.txt").Split('\n')[type];

    /// <summary>
    /// Clearing the output builder first means the returned text holds only this dump, not
    /// everything printed earlier in the test.
    /// </summary>
    static string Screen(Play p)
    {
        p.Out.GetStringBuilder().Clear();
        p.Do("screen");
        return p.Out.ToString();
    }

    /// <summary>
    /// Opens the panel, switches Warriors Mode in Settings, and closes the panel again.
    /// </summary>
    static void WarriorsMode(Play p) => p.Do("key J", "click Settings", "click Warriors Mode", "key J");

    // Cats adopted from the panel at your feet, 2 s apart (the host's spam guard).
    static void AdoptAtFeet(Play p, params string[] nameAndType)
    {
        p.Do("key J", "click In hand");
        // Each entry is "name breed": the first word goes into the name field, and the second
        // picks the matching Adopt button.
        foreach (string n in nameAndType)
            p.Do("type " + n.Split(' ')[0], "click Adopt " + n.Split(' ')[1], "wait 2.1");
        p.Do("key J");
    }

    /// <summary>
    /// Reads the local player's current value for one status type, such as Injury, Poison or Cold.
    /// </summary>
    static float Status(STATUSTYPE t) => Game.Me.refs.afflictions.GetCurrentStatus(t);

    // --- 1.2 Clan cats, Warriors names and naming ceremonies

    [Fact]
    public void A_Clan_cat_called_from_the_panel_is_saved_and_takes_its_names_as_it_grows()
    {
        using var play = new Play();
        CatClan.Reset(0);
        // With growth at one minute, the 70 s wait below covers both steps seen in the notices:
        // kit to apprentice, then apprentice to warrior.
        Plugin.GrowMinutes.Value = 1f;
        WarriorsMode(play);
        play.Do("key J", "click Clan", "click Call Snowkit", "key J", "wait 1");

        CatBrain cat = Assert.Single(play.Cats);
        Assert.True(CatData.Clan(cat.item.data));
        Assert.Equal("Snowkit", cat.DisplayName);
        Game.Wait(70f);
        // The expected warrior name is built with the game's own helpers, so the suffix choice is
        // not hard-coded into the test.
        string warrior = CatBrain.WarriorForm("Snow", 2, CatBrain.ChooseSuffixPlain(0, "Snow"));
        Assert.Contains("Snowkit is now Snowpaw!", play.Notices);
        Assert.Contains("Snowpaw is now " + warrior + "!", play.Notices);
        Assert.StartsWith("0\tU25vdw==\t1\t", ClanLine(play, 0));   // grown, saved
    }

    [Fact]
    public void The_Clan_record_is_edited_from_the_panel_and_saved_while_the_cat_is_at_home()
    {
        using var play = new Play();
        CatClan.Reset(3);
        play.Do("key J", "click Clan", "click Call Snow", "wait 1");   // out with you, Snow saves its own looks
        string snow = Screen(play);
        Assert.Contains("[Label] Snow is out with you.", snow);
        // While the cat is out, none of the record-editing buttons are drawn.
        Assert.All(new[] { "Change age", "Collar: ", "Reset markings", "Reset to a new kit" }, b => Assert.DoesNotContain(b, snow));

        play.Do("click Patch", "type", "click Rename");   // a blank name is ignored
        Assert.StartsWith("3\tUGF0Y2g=\t0\t1\t", ClanLine(play, 3));

        // A rename, one age change and one collar click take the record from age 0, collar 1 to
        // age 0.46, collar 2, as the next assertion pins.
        play.Do("type Dapple", "click Rename", "click Change age", "click Collar: ");
        Assert.StartsWith("3\tRGFwcGxl\t0.46\t2\t", ClanLine(play, 3));
        // A second age change makes the rank Warrior.
        play.Do("click Change age");
        Assert.Equal("Warrior", CatClan.RankOf(CatClan.Get(3)));

        // The marking is changed only in memory. The reset that follows must write zeros back to
        // the file.
        CatClan.Get(3).marks[0] = 5;
        play.Do("click Reset markings");
        Assert.Contains("\t0,0,0,0\t", ClanLine(play, 3));
        play.Do("click Reset to a new kit");
        // Resetting to a new kit restores the name, age 0 and collar 1 that the record started
        // with.
        Assert.StartsWith("3\tUGF0Y2g=\t0\t1\t", ClanLine(play, 3));
        play.Do("click Change age", "click Collar: ", "wait 1", "click Call Patch", "wait 1");   // past the host's 2 s spawn guard
        CatBrain patch = play.Cats.Single(c => c.typeId == 3);
        // The called cat carries the record's edited age and collar.
        Assert.Equal(0.46f, patch.age, 2);
        Assert.Equal(2, CatData.Collar(patch.item.data));
    }

    [Fact]
    public void A_Clan_cat_is_refused_while_it_is_out_or_coming_along_to_the_next_scene()
    {
        using var play = new Play();
        CatClan.Reset(1);
        // Calling Shadow twice within the test: the second call only adds a refusal notice, so
        // there is still a single cat.
        play.Do("key J", "click Clan", "click Shadow", "click Call Shadow", "wait 1", "click Call Shadow");
        Assert.Single(play.Cats);
        Assert.Contains("Shadow is already here!", play.Notices);

        play.Do("key J", "scene Airport", "scene Level_1", "key J", "click Clan", "click Shadow", "click Call Shadow", "wait 1");
        // A count of 2 shows the call made after the scene change was refused as well, and no cat
        // is present afterwards.
        Assert.Equal(2, play.Notices.Count(n => n == "Shadow is already here!"));
        Assert.Empty(play.Cats);
    }

    [Fact]
    public void A_Clan_warrior_that_reaches_the_Peak_earns_a_leaders_name()
    {
        using var play = new Play();
        CatClan.Reset(0);
        // Two age steps take record 0 from kit to warrior, so the summit below can promote it.
        CatClan.CycleAge(0);
        CatClan.CycleAge(0);
        WarriorsMode(play);
        play.Do("key J", "click Clan", "click Call Snow", "key J", "wait 3", "summit", "wait 3");

        string warrior = CatBrain.WarriorForm("Snow", 2, CatBrain.ChooseSuffixPlain(0, "Snow"));
        Assert.Contains(warrior + " has earned a leader's name: Snowstar!", play.Notices);
        Assert.Equal("Snowstar", play.Cats.Single().DisplayName);
        // Field 6 of the saved line turns to 1 once the leader's name has been earned.
        Assert.Equal("1", ClanLine(play, 0).Split('\t')[6]);
    }

    [Fact]
    public void Warriors_names_and_Clan_words_follow_their_switches()
    {
        using var play = new Play();
        CatClan.Reset(9);
        play.Do("key J", "click Clan", "click Frost", "click Call Frost", "key J");
        // Without Warriors Mode, calling Frost is refused with the plain wording, and role 2 has
        // its plain name.
        Assert.Equal("Rescue a wild Snow Leopard kitten on the mountain first!", play.Notices.Last());
        Assert.Equal("Medic", CatBrain.RoleName(2));

        WarriorsMode(play);
        play.Do("key J", "click Clan", "click Call Frostkit");
        Assert.Equal("Rescue a wild Snow Leopard kitten on the high moors first!", play.Notices.Last());
        Assert.Equal("Medicine cat", CatBrain.RoleName(2));
        // Feeding the translated text back in still gives the Clan wording, so a second pass does
        // not alter it.
        Assert.Equal("Twolegs reach Highstones", CatWarrior.Speak(CatWarrior.Speak("people reach the Peak")));
        // A member of age 0.5 is shown under its apprentice name.
        Assert.Equal("Frostpaw", CatClan.ShownName(new CatClan.Member { type = 9, name = "Frost", age = 0.5f }));

        // Turning Warrior names off brings back the plain name while Warriors Mode stays on.
        play.Do("click Settings", "click Warrior names", "key J");
        Assert.Equal("Frost", CatClan.ShownName(CatClan.Get(9)));
    }

    // --- 1.14 Loyalty: vigil, reunion, ghost and statue

    [Fact]
    public void A_cat_keeps_vigil_by_its_passed_out_owner_and_waits_at_the_statue_as_a_ghost()
    {
        using var play = new Play();
        AdoptAtFeet(play, "Mochi Snowball");
        play.Do("pass-out", "wait 3");
        CatBrain cat = Assert.Single(play.Cats);
        // After passing out and waiting 3 s, the cat is in Vigil mode.
        Assert.Equal(CatMode.Vigil, cat.mode);

        play.Do("revive", "wait 2");
        Assert.Contains("Mochi is SO happy you're back!", play.Notices);

        play.Do("die", "wait 15");
        Assert.Contains(play.Log, l => l.Contains("'Mochi' is a ghost now (bones at"));
        Assert.True(cat.soul);
        Vector3 statue = MapHandler.CurrentScoutStatue.transform.position, at = cat.transform.position;
        // Only the horizontal distance is compared, so a height difference between the ghost and
        // the statue does not matter.
        Assert.True(new Vector2(at.x - statue.x, at.z - statue.z).magnitude < 1f, "the ghost sits on the statue: " + at);
        GameObject bones = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "CatSkeleton_Mochi").gameObject;
        // The bones stay where the cat died, more than 5 units from the statue.
        Assert.True(bones != null && Vector3.Distance(bones.transform.position, statue) > 5f);

        play.Do("revive", "wait 2");
        Assert.Contains("Mochi came back to life with you!", play.Notices);
        Assert.False(cat.soul);
        // After the revive, the bones object compares equal to null: it is gone.
        Assert.True(bones == null);
    }

    [Fact]
    public void Only_a_cat_on_the_ground_becomes_a_ghost_and_StarClan_speaks_only_in_Warriors_Mode()
    {
        using var play = new Play();
        AdoptAtFeet(play, "Tig Shadow");
        play.Do("key J", "click At your feet", "type Mochi", "click Adopt Snowball", "key J", "wait 1");
        play.Do("die", "wait 2");
        // Of the two cats, only Tig becomes a ghost, and the StarClan notice is absent outside
        // Warriors Mode.
        Assert.Equal(new[] { "Tig" }, play.Cats.Where(c => c.soul).Select(c => c.catName));
        Assert.DoesNotContain(play.Notices, n => n.Contains("StarClan"));

        play.Do("revive", "wait 2");
        WarriorsMode(play);
        play.Do("die", "wait 3");
        Assert.Contains(play.Notices, n => n.EndsWith("walks with StarClan now... it'll wait for you at the statue."));
    }

    // --- 1.21 Cat jobs

    [Fact]
    public void A_job_chosen_in_the_panel_reaches_the_cat_and_a_medic_heals_its_owner()
    {
        using var play = new Play();
        // Adopts a cat, then picks the Medic job on the Dress page.
        play.Do("key J", "type Mochi", "click Adopt Snowball", "wait 1", "click Dress", "click Medic", "key J");
        play.Do("key H", "take Mushroom", "use primary 1", "walk -6 -6", "walk -6 -1");   // poisoned, then a fall off the rock: 0.1 each, 0.3
        Assert.Equal(0.3f, Status(STATUSTYPE.Injury), 3);
        float poison = Status(STATUSTYPE.Poison);

        CatBrain cat = Assert.Single(play.Cats);
        Assert.Equal(2, cat.role);
        Assert.Equal(2, CatData.Role(cat.item.data));
        Game.Wait(12f);   // a heal every 6 s
        // Two heals in 12 s take Injury from 0.3 to 0.25, which is 0.025 each. Poison falls by
        // 0.02 each, 0.04 in total.
        Assert.Equal(0.25f, Status(STATUSTYPE.Injury), 3);
        Assert.Equal(poison - 0.04f, Status(STATUSTYPE.Poison), 3);
    }

    [Fact]
    public void A_hunter_brings_safe_food_and_a_scout_finds_the_luggage()
    {
        using var play = new Play();
        AdoptAtFeet(play, "Mochi Snowball", "Tig Shadow");
        CatBrain hunter = play.Cats.Single(c => c.catName == "Mochi"), scout = play.Cats.Single(c => c.catName == "Tig");
        // Jobs are requested by number: 1 for the hunter, 3 for the scout. The 200 s wait gives
        // both jobs time to report.
        hunter.RequestRole(1);
        scout.RequestRole(3);
        Game.Wait(200f);

        Assert.Contains(play.Notices, n => new[] { "Apple", "Berry", "Trail Mix", "Marshmallow" }.Any(f => n == "Mochi caught you a " + f + "!"));   // never the mushroom
        Assert.Contains("Tig found some luggage!", play.Notices);
    }

    [Fact]
    public void A_cozy_cat_warms_only_within_its_range()
    {
        using var play = new Play();
        AdoptAtFeet(play, "Mochi Snowball");
        CatBrain cat = play.Cats.Single();
        // Role 4, with a Stay command, pins the cat in place so the player's distance from it can
        // be set exactly.
        cat.RequestRole(4);
        cat.RequestCommand(CatCommand.Stay, cat.transform.position);
        Game.Wait(1f);
        play.Do("walk " + (cat.transform.position.x + 6f) + " " + cat.transform.position.z);
        Game.Me.refs.afflictions.SetStatus(STATUSTYPE.Cold, 0.5f, true);
        Game.Wait(6f);
        // Six units away, Cold stays at exactly 0.5, so no warming happened.
        Assert.Equal(0.5f, Status(STATUSTYPE.Cold));

        play.Do("walk " + (cat.transform.position.x + 1f) + " " + cat.transform.position.z);
        Game.Wait(6f);   // once at once, no more than twice in 6 s (every 5 s)
        // One or two steps of 0.035 in 6 s, with a 0.001 tolerance: the range is 0.429 to 0.466.
        Assert.InRange(Status(STATUSTYPE.Cold), 0.5f - 2 * 0.035f - 0.001f, 0.5f - 0.035f + 0.001f);
    }

    [Fact]
    public void A_job_change_is_refused_by_a_too_old_host_and_from_anyone_but_the_owner()
    {
        using var play = new Play();
        play.Do("key J", "type Mochi", "click Adopt Snowball", "wait 1", "click Dress");
        CatBrain cat = play.Cats.Single();
        // The remote player is given the local player's own properties, so only ownership differs.
        var stranger = PhotonHost.AddRemotePlayer("Bob", PhotonNetwork.LocalPlayer.CustomProperties);
        PhotonHost.DeliverRpc(stranger, cat.photonView, "RPC_SetRole", (byte)1);
        // Role 5, sent by the owner, is not applied either; the role stays 0.
        PhotonHost.DeliverRpc(PhotonNetwork.LocalPlayer, cat.photonView, "RPC_SetRole", (byte)5);
        Assert.Equal(0, CatData.Role(cat.item.data));

        // Version 170 with the master role makes the host too old, so the job click is refused
        // with a notice.
        var old = PhotonHost.AddRemotePlayer("Old", new Hashtable { { "PeakCats", 1 }, { "PeakCatsVer", 170 } });
        PhotonHost.SetMaster(old);
        play.Do("click Hunter");
        Assert.Contains("Old needs PeakCats 1.8.0 or newer for cat jobs.", play.Notices);
        Assert.Equal(0, CatData.Role(cat.item.data));
    }

    // --- 1.18 Account progress and the [Warrior] prefix

    [Fact]
    public void Three_cats_at_the_Peak_seal_the_Warrior_tier_and_its_colour_is_set_in_the_panel()
    {
        using var play = new Play();
        AdoptAtFeet(play, "Mochi Snowball", "Tig Shadow", "Ginny Marmalade");
        play.Do("key J", "click Settings");
        Assert.Contains(UnityHost.Controls, c => c.Text == "Take 3 cats to the Peak together to earn the [Warrior] prefix.");
        // Before the tier is earned, the Sky colour button is not drawn.
        Assert.DoesNotContain(UnityHost.Controls, c => c.Text == "Sky");
        play.Do("key J", "summit");

        Assert.Contains("You brought 3 cats to the Peak! All 30 cat customizations and the [Warrior] prefix are yours!", play.Notices);
        Assert.Contains("BestSummit = 3", Saved(play, "progress.cfg"));
        // The saved tier is sealed with 32 hex digits.
        Assert.Matches("Seal = [0-9a-f]{32}", Saved(play, "progress.cfg"));
        string screen = Screen(play);
        Assert.Contains("[Name] <color=#E8B04A>[Warrior]</color> Player", screen);
        Assert.Contains("[Results] <color=#E8B04A>[Warrior]</color> Player |", screen);

        play.Do("key J", "click Settings", "click Sky", "key J");
        // The colour is saved in lowercase, while the name tag shows it in uppercase.
        Assert.Contains("WarriorColour = #59b2ff", Saved(play, "progress.cfg"));
        Assert.Contains("[Name] <color=#59B2FF>[Warrior]</color> Player", Screen(play));
    }

    [Fact]
    public void The_best_tier_only_rises_survives_a_restart_and_an_edited_file_is_reset()
    {
        using var play = new Play();
        AdoptAtFeet(play, "Mochi Snowball");
        play.Do("summit", "summit");
        // Only the first summit with one cat announces the unlock; the repeat adds no second
        // notice.
        Assert.Single(play.Notices, "Cat customizations unlocked: 10 / 30  (open the cat panel)");

        // Restarting from the same directory reloads the saved best tier of 1.
        Game.Start(play.Dir);
        Assert.Equal(1, CatAccount.Best);

        string file = Path.Combine(play.Dir, "BepInEx", "config", "com.solrabex.peakcats.progress.cfg");
        // Raising BestSummit without a matching seal makes the next start reject the file and
        // reset the tier to 0.
        File.WriteAllText(file, File.ReadAllText(file).Replace("BestSummit = 1", "BestSummit = 3"));
        Game.Start(play.Dir);
        Assert.Contains(play.Log, l => l.Contains("PeakCats progress seal doesn't match"));
        Assert.Equal(0, CatAccount.Best);
        Assert.Equal(0, CatAccount.TierOf(PhotonNetwork.LocalPlayer));
    }

    [Fact]
    public void Only_a_tier_3_player_gets_the_prefix_in_their_own_colour()
    {
        using var play = new Play();
        // Two remote players ask for the same colour, one at tier 2 and one at tier 3. Only tier 3
        // should get the prefix.
        foreach (var (name, tier) in new[] { ("Bob", 2), ("Ann", 3) })
            PeakHost.SpawnCharacter(name, new Vector3(2f, 0f, 0f), PhotonHost.AddRemotePlayer(name,
                new Hashtable { { "PeakCats", 1 }, { "PeakCatsVer", 190 }, { CatAccount.PropTier, tier }, { CatAccount.PropPrefix, "FF0000" } }));
        Game.Wait(0.1f);

        string screen = Screen(play);
        // Removing carriage returns makes "\n" mark the end of the name, so these lines prove
        // nothing follows the plain name.
        Assert.Contains("[Name] Player\n", screen.Replace("\r", ""));
        Assert.Contains("[Name] Bob\n", screen.Replace("\r", ""));
        Assert.Contains("[Name] <color=#FF0000>[Warrior]</color> Ann", screen);
    }
}
