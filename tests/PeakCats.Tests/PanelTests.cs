/*
 * Checks the cat panel that opens on J. The Journal page must count the wild breeds rescued out of
 * a total of 6 and list each wild breed by name. While open, the panel keeps the keys that would
 * otherwise open the command wheel (G) or perch a cat (H). Prompts show the binding of whichever
 * device was used last, mouse or pad.
 */
using System;
using System.Linq;
using PeakCats;
using UnityEngine;
using Xunit;

/// <summary>The cat panel itself, opened with its key J (each page's job is tested with its job), and the Journal page.</summary>
public class PanelTests
{
    /// <summary>
    /// True when any control drawn through UnityHost has text containing the given piece. Controls
    /// with null text are skipped rather than matched.
    /// </summary>
    internal static bool Shows(string text) => UnityHost.Controls.Any(c => c.Text != null && c.Text.Contains(text));

    [Fact]
    public void Journal_page_shows_found_of_total_and_each_wild_breed()
    {
        using var play = new Play();
        CatType wild = CatTypes.All.First(t => t.Wild);
        // Marks one wild breed as spotted, so the page has an entry to list.
        CatJournal.Spotted(wild.Id, "the Alpine");
        play.Do("key J", "click Journal");
        Assert.Equal(6, CatJournal.WildTotal);
        Assert.True(Shows($"wild cats rescued: {CatJournal.WildFound} / 6"));
        // The breed's name is shown in bold, followed by two spaces and a dash.
        Assert.True(Shows("<b>" + CatTypes.BreedName(wild) + "</b>  - "));
    }

    [Fact]
    public void The_panel_opens_and_closes_on_its_key_keeps_the_wheel_and_perch_keys_while_open_and_prompts_name_the_device_used_last()
    {
        using var play = new Play();
        // Adopting defaults to your hands, so clicking "In hand" sends Mochi to your feet and "At
        // your feet" switches back for Tig. Waiting 2.1 s passes the host's 2 s spawn guard before
        // the second adoption.
        play.Do("aim 0 0 2", "key J", "type Mochi", "click In hand", "click Adopt Snowball", "wait 2.1", "click At your feet",
            "type Tig", "click Adopt Shadow", "wait 1");   // Mochi at your feet, Tig in your hands
        Assert.True(CatPanel.IsOpen);
        // With the panel open, holding G must not open the wheel and H must not perch any cat.
        play.Do("press G", "key H");
        Assert.False(CatCommandWheel.IsOpen);
        Assert.DoesNotContain(play.Cats, c => c.Perched);
        play.Do("release G", "key J");
        Assert.False(CatPanel.IsOpen);
        // The panel's buttons are gone once it closes.
        Assert.False(Shows("Adopt Snowball"));

        play.Do("take Apple");
        Vector3 at = play.Cats.Single(c => c.catName == "Mochi").transform.position + Vector3.up * 0.2f;
        // Invariant formatting keeps a decimal point in the aim command whatever the machine's
        // culture.
        play.Do(FormattableString.Invariant($"aim {at.x} {at.y} {at.z}"), "wait 0.1");
        Assert.True(Shows("[Right-click]"));
        // A pad button switches the prompts to pad names, and the K key below switches them back
        // to mouse names.
        play.Do("pad buttonSouth 0.1", "wait 0.1");
        Assert.True(CatPanel.UsingPad);
        Assert.True(Shows("[LT]"));
        play.Do("key K", "wait 0.1");
        Assert.True(Shows("[Right-click]"));
    }
}
