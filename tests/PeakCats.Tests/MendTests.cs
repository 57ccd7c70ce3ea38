/*
 * Runs two regression checks in fresh sessions. One checks that a cat whose owner never went down
 * never picks Vigil or walks to the world origin from its random moods. The other checks that a
 * sleeping cat hides its eye renderers.
 */
using System.Linq;
using PeakCats;
using UnityEngine;
using Xunit;

// The mends in place, each through the code that uses it (the luggage loot is MountainTests').
public class MendTests
{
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
        // 480 samples, 0.25 s apart, cover two minutes.
        for (int i = 0; i < 120 * 4; i++)
        {
            Game.Wait(0.25f);
            modes.Add(cat.mode);
            nearest = Mathf.Min(nearest, cat.transform.position.magnitude);
        }
        // Restored before the asserts, so a failing assert cannot leave it off for later tests.
        Plugin.FollowOwner.Value = true;
        Assert.Contains(CatMode.Trot, modes);
        Assert.DoesNotContain(CatMode.Vigil, modes);
        // The owner stands at (40, 40), about 57 m from the origin.
        Assert.True(nearest > 30f, "came within " + nearest + " m of (0,0,0)");
    }

    [Fact]
    public void A_sleeping_cats_eyeballs_are_hidden_under_its_lids()
    {
        using var play = new Play();
        CatNet.RequestSpawn(0, "Mochi", false);
        Game.Wait(1f);
        CatBrain cat = play.Cats.Single();
        // true also finds inactive renderers, so hidden eyes are still found.
        Renderer[] Balls() => cat.GetComponentsInChildren<Renderer>(true)
            .Where(r => r.name == "Ball" || r.name == "Pupil").ToArray();
        Assert.NotEmpty(Balls());
        cat.FallAsleep();
        Game.Wait(2f);
        Assert.True(cat.sleeping);
        Assert.All(Balls(), r => Assert.False(r.enabled, r.name + " shows through closed lids"));
    }
}
