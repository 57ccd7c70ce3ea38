using System;
using System.Linq;
using PeakCats;
using UnityEngine;
using Xunit;

// Issue 7: the three mends in place (GAPS.md 2), each through the code that uses it.
public class MendTests
{
    [Fact]
    public void Feline_Luggage_opened_by_the_master_gives_two_different_cat_toys()
    {
        using var play = new Play();
        Game.Wait(12f);   // the watcher places the luggage at the lit-up camp
        CatLuggage box = UnityEngine.Object.FindObjectsByType<CatLuggage>(FindObjectsSortMode.None)
            .OrderBy(l => l.transform.position.sqrMagnitude).First();
        Vector3 at = box.transform.position;
        play.Do(FormattableString.Invariant($"walk {at.x - 1.5f} {at.z}"));
        PeakHost.Aim(Game.Me, at + Vector3.up * 0.15f);
        play.Do("interact 1.2", "wait 1");

        CatToy[] toys = UnityEngine.Object.FindObjectsByType<CatToy>(FindObjectsSortMode.None)
            .Where(t => Vector3.Distance(t.transform.position, at) < 1f).ToArray();
        Assert.Equal(2, toys.Length);
        Assert.NotEqual(toys[0].kind, toys[1].kind);
        Assert.All(toys, t => Assert.Contains(t.kind, new[] { ToyKind.Laser, ToyKind.Wand, ToyKind.Yarn, ToyKind.Treat }));
    }

    [Fact]
    public void A_cat_whose_owner_never_went_down_never_heads_for_the_origin_from_the_mood_lottery()
    {
        using var play = new Play();
        play.Do("walk 40 40");
        CatNet.RequestSpawn(3, "Patch", false);
        Game.Wait(1f);
        CatBrain cat = play.Cats.Single();
        Plugin.FollowOwner.Value = false;   // the whole lottery, Walk and Trot included
        var modes = new System.Collections.Generic.HashSet<CatMode>();
        float nearest = float.MaxValue;
        for (int i = 0; i < 120 * 4; i++)
        {
            Game.Wait(0.25f);
            modes.Add(cat.mode);
            nearest = Mathf.Min(nearest, cat.transform.position.magnitude);
        }
        Plugin.FollowOwner.Value = true;
        Assert.Contains(CatMode.Trot, modes);
        Assert.DoesNotContain(CatMode.Vigil, modes);
        Assert.True(nearest > 30f, "came within " + nearest + " m of (0,0,0)");
    }

    [Fact]
    public void A_sleeping_cats_eyeballs_are_hidden_under_its_lids()
    {
        using var play = new Play();
        CatNet.RequestSpawn(0, "Mochi", false);
        Game.Wait(1f);
        CatBrain cat = play.Cats.Single();
        Renderer[] Balls() => cat.GetComponentsInChildren<Renderer>(true)
            .Where(r => r.name == "Ball" || r.name == "Pupil").ToArray();
        Assert.NotEmpty(Balls());
        cat.FallAsleep();
        Game.Wait(2f);
        Assert.True(cat.sleeping);
        Assert.All(Balls(), r => Assert.False(r.enabled, r.name + " shows through closed lids"));
    }
}
