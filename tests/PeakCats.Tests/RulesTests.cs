using System;
using System.IO;
using BepInEx.Configuration;
using PeakCats;
using Xunit;

public class RulesTests
{
    static void Warriors(bool mode)
    {
        var cfg = new ConfigFile(Path.Combine(Path.GetTempPath(), "peakcats-" + Guid.NewGuid().ToString("N") + ".cfg"), true);
        CatWarrior.Bind(cfg);
        CatWarrior.Mode.Value = mode;
    }

    [Fact]
    public void Warrior_names_follow_stage_and_moons_only_in_Warriors_Mode()
    {
        Warriors(false);
        Assert.False(CatWarrior.On(CatWarrior.Names));
        Assert.Equal("Trick or treat at the Peak, people!", CatWarrior.Speak("Trick or treat at the Peak, people!"));

        Warriors(true);
        Assert.True(CatWarrior.On(CatWarrior.Names));
        CatWarrior.Names.Value = false;
        Assert.False(CatWarrior.On(CatWarrior.Names));

        Assert.Equal(new[] { 0, 1, 2 }, new[] { CatWarrior.Stage(0f), CatWarrior.Stage(0.46f), CatWarrior.Stage(1f) });
        Assert.Equal(0, CatWarrior.MoonsOf(0f));
        Assert.Equal(6, CatWarrior.MoonsOf(0.46f));
        Assert.Equal(12, CatWarrior.MoonsOf(1f));
        Assert.Equal("Mochi", CatWarrior.NameOf("Mochi", 0.2f, 0, true));
        Assert.Equal("Mochikit (2 moons)", CatWarrior.NameOf("mochi", 0.2f, 1, true));
        Assert.Equal("Mochipaw", CatWarrior.NameOf("mochi", 0.46f, 1, false));
        Assert.Equal("Mochistar", CatWarrior.NameOf("mochi", 1f, CatBrain.StarSuffix + 1, true));

        string once = CatWarrior.Speak("Your cat made it to the Peak with you, people!");
        Assert.Equal("Your cat made it to Highstones with you, Twolegs!", once);
        Assert.Equal(once, CatWarrior.Speak(once));
    }

    [Fact]
    public void Markings_are_sanitized_and_a_kit_gets_a_valid_set()
    {
        Assert.Equal(0, CatMarkings.Sanitize(99));
        Assert.Equal(0, CatMarkings.Sanitize(CatMarkings.Make(1, 40)));
        Assert.Equal(CatMarkings.Make(2, 3), CatMarkings.Sanitize(CatMarkings.Make(2, 3)));
        Assert.False(CatMarkings.AnyLayer(new int[4]));
        Assert.False(CatMarkings.AnyLayer(null));
        Assert.True(CatMarkings.AnyLayer(new[] { 0, 0, 5, 0 }));

        int[] kit = CatWarrior.RandomMarkings();
        Assert.Equal(4, kit.Length);
        Assert.True(CatMarkings.AnyLayer(kit));
        foreach (int m in kit) Assert.Equal(m, CatMarkings.Sanitize(m));
    }

    [Fact]
    public void A_cats_identity_is_written_and_read_back_from_item_data()
    {
        var d = new ItemInstanceData(Guid.NewGuid());
        Assert.False(CatData.IsCat(d));
        CatData.SetType(d, 4);
        CatData.SetName(d, "Sir <b>Fluffington</b> the Third of Peak");
        CatData.SetOwner(d, 2);
        Assert.True(CatData.IsCat(d));
        Assert.Equal(4, CatData.Type(d));
        Assert.Equal(2, CatData.Owner(d));
        Assert.Equal("Sir bFluffington/b", CatData.Name(d));
    }
}
