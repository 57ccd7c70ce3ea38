using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PeakCats;
using Photon.Pun;
using UnityEngine;
using Xunit;

/// <summary>The cat panel, as the plug-in adds it: opened with its key J, each page's job done with clicks and typing.</summary>
public class PanelTests
{
    internal static bool Shows(string text) => UnityHost.Controls.Any(c => c.Text != null && c.Text.Contains(text));

    [Fact]
    public void Adopt_page_spawns_the_typed_name_in_hand_and_J_closes_the_panel()
    {
        using var play = new Play();
        play.Do("key J");
        Assert.True(CatPanel.IsOpen);
        Assert.True(Shows("Adopt Snowball"));

        play.Do("type Mochi", "click Adopt Marmalade");
        Game.Wait(1f);
        CatBrain cat = Assert.Single(play.Cats);
        Assert.Equal(2, cat.typeId);
        Assert.Equal("Mochi", cat.catName);
        Assert.Equal(ItemState.Held, cat.item.itemState);
        Assert.Contains(play.Log, l => l.Contains("Spawned cat 'Mochi' (Ginger. One brain cell.) for actor 1, inHand=True"));

        play.Do("key J");
        Assert.False(CatPanel.IsOpen);
        Assert.False(Shows("Adopt Snowball"));
    }

    [Fact]
    public void A_locked_wild_breed_says_why_on_its_card_and_does_not_spawn()
    {
        using var play = new Play();
        CatType wild = CatTypes.All.First(t => t.Wild && !CatJournal.CanAdopt(t.Id));
        string why = "Rescue a wild " + wild.Blurb + " on the mountain first!";
        play.Do("key J");
        Assert.Contains(UnityHost.Controls, c => c.Kind == "Label" && c.Text.Contains(wild.Name) && c.Text.Contains(why));

        play.Do("type Rex", "click Adopt " + wild.Name);
        Game.Wait(1f);
        Assert.Empty(play.Cats);
        Assert.Equal(why, play.Notices.Last());
    }

    [Fact]
    public void Clan_page_edits_a_member_and_calls_it()
    {
        using var play = new Play();
        play.Do("key J", "click Clan", "click Reset to a new kit");
        play.Do("type Frost", "click Rename", "click Change age", "click Collar: Red");
        CatClan.Member m = CatClan.Get(0);
        Assert.Equal(("Frost", 0.46f, 2), (m.name, m.age, m.collar));
        Assert.True(Shows("Apprentice - 6 moons"));

        play.Do("click Call Frost");
        Game.Wait(1f);
        CatBrain cat = Assert.Single(play.Cats);
        Assert.Equal(("Frost", 0, 2), (cat.catName, cat.typeId, CatData.Collar(cat.item.data)));
        Assert.True(CatData.Clan(cat.item.data));
        Assert.Equal(0.46f, cat.age, 2);

        play.Do("click Call Frost");
        Assert.Equal("Frost is already here!", play.Notices.Last());
        Assert.Single(play.Cats);
    }

    [Fact]
    public void Dress_page_sets_a_cosmetic_a_marking_and_a_job_on_the_held_cat()
    {
        using var play = new Play();
        play.Do("key J", "click Dress");
        Assert.True(Shows("Hold one of your cats to dress it."));

        CatAccount.RecordSummit(1);
        play.Do("click Adopt", "type Pip", "click Adopt Tux");
        Game.Wait(1f);
        CatBrain cat = play.Cats.Single();
        play.Do("click Dress", "click Party Hat", "click Marking 1", "click Hunter");
        Game.Wait(0.5f);
        Assert.Equal(3, CatData.Cosmetics(cat.item.data)[(int)CosSlot.Head]);
        Assert.Equal(CatMarkings.Make(1, 0), CatData.Markings(cat.item.data)[0]);
        Assert.Equal(1, cat.role);
        Assert.True(Shows("Marking 1: Stripes"));
        Assert.True(Shows(CatBrain.RoleBlurbs[1]));
    }

    [Fact]
    public void Journal_page_shows_found_of_total_and_each_wild_breed()
    {
        using var play = new Play();
        CatType wild = CatTypes.All.First(t => t.Wild);
        CatJournal.Spotted(wild.Id, "the Alpine");
        play.Do("key J", "click Journal");
        Assert.Equal(6, CatJournal.WildTotal);
        Assert.True(Shows($"wild cats rescued: {CatJournal.WildFound} / 6"));
        Assert.True(Shows("<b>" + CatTypes.BreedName(wild) + "</b>  - "));
    }

    [Fact]
    public void Settings_page_sets_a_warriors_prefix_colour_and_toggles_Warriors_Mode()
    {
        using var play = new Play();
        play.Do("key J", "click Settings");
        Assert.True(Shows("Take 3 cats to the Peak together"));
        Assert.False(Shows("Violet"));

        CatAccount.RecordSummit(3);
        play.Do("click Violet");
        string hex = ColorUtility.ToHtmlStringRGB(new Color(0.7f, 0.5f, 1f));
        Assert.Equal(hex, PhotonNetwork.LocalPlayer.CustomProperties[CatAccount.PropPrefix]);
        Assert.Contains("WarriorColour = #" + hex.ToLowerInvariant(), File.ReadAllText(Path.Combine(play.Dir, "BepInEx", "config", "com.solrabex.peakcats.progress.cfg")));

        bool was = CatWarrior.Mode.Value;
        play.Do("click Warriors Mode");
        Assert.Equal(!was, CatWarrior.Mode.Value);
        play.Do("click Clan speak");
        Assert.False(CatWarrior.ClanSpeak.Value);
    }

    [Fact]
    public void Prompts_name_the_gamepad_button_once_the_pad_was_used_last()
    {
        using var play = new Play();
        play.Do("aim 0 0 2", "key J", "type Mochi", "click In hand", "click Adopt Snowball", "key J", "wait 1", "take Apple");
        Vector3 at = Assert.Single(play.Cats).transform.position + Vector3.up * 0.2f;
        play.Do(FormattableString.Invariant($"aim {at.x} {at.y} {at.z}"), "wait 0.1");
        Assert.True(Shows("[Right-click]"));
        play.Do("pad buttonSouth 0.1", "wait 0.1");
        Assert.True(CatPanel.UsingPad);
        Assert.True(Shows("[LT]"));
        play.Do("key K", "wait 0.1");
        Assert.True(Shows("[Right-click]"));
    }
}
