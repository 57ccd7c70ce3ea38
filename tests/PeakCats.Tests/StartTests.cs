/*
 * Starts the plug-in once and checks that every part is wired in. The cat item is registered in
 * the game's item database and with Photon, along with 4 toys and the luggage prefab. Postfixes
 * are patched onto six game methods, and each listed component sits on the object that holds
 * CatNet. A requested cat then appears on the ground with its type and name.
 */
using System.Reflection;
using HarmonyLib;
using PeakCats;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Xunit;

public class StartTests
{
    [Fact]
    public void The_start_joins_every_part_and_a_requested_cat_appears()
    {
        using var play = new Play();
        // The cat model loads during start, before any check below.
        Assert.Contains(play.Log, l => l.Contains("Cat model loaded: "));

        var db = SingletonAsset<ItemDatabase>.Instance.itemLookup;
        // The cat prefab must be both a game item and a network prefab under its name.
        Assert.Contains(Plugin.CatPrefab, db.Values);
        Assert.Same(Plugin.CatPrefab.gameObject, PhotonHost.Prefabs[Plugin.CatPrefabName]);
        Assert.Equal(4, CatToys.Prefabs.Count);
        Assert.All(CatToys.Prefabs.Values, t => Assert.Contains(t, db.Values));
        Assert.NotNull(CatLuggage.PrefabName);
        Assert.True(PhotonHost.Prefabs.ContainsKey(CatLuggage.PrefabName));

        // Each of the six game methods must carry at least one Harmony postfix.
        foreach (MethodBase target in new MethodBase[] {
            AccessTools.Method(typeof(CharacterStats), "Win"), AccessTools.Method(typeof(EndScreenScoutWindow), "Init"),
            AccessTools.Method(typeof(UIPlayerNames), "UpdateName"), AccessTools.Method(typeof(Campfire), "Light_Rpc"),
            AccessTools.Method(typeof(CharacterAfflictions), "UpdateWeight"), AccessTools.Method(typeof(CharacterAnimations), "RPCA_PlayRemove") })
            Assert.NotEmpty(Harmony.GetPatchInfo(target).Postfixes);

        // The object holding CatNet is taken as the host of all the other components.
        GameObject host = Object.FindAnyObjectByType<CatNet>().gameObject;
        foreach (var t in new[] { typeof(CatNet), typeof(CatAccount), typeof(CatCarryOver), typeof(CatHud), typeof(CatCommandWheel),
                                  typeof(CatInteract), typeof(CatPerchInput), typeof(CatTrails), typeof(CatDebug), typeof(CatSummit),
                                  typeof(CatStrayWatcher), typeof(CatLuggageWatcher), typeof(CatPanel) })
            Assert.Contains(host.GetComponents<MonoBehaviour>(), c => c.GetType() == t);

        // Type 2, named Mochi, at your feet (false means not in hand). One second later it must be
        // the only cat, lying on the ground.
        CatNet.RequestSpawn(2, "Mochi", false);
        Game.Wait(1f);
        CatBrain cat = Assert.Single(play.Cats);
        Assert.Equal(2, cat.typeId);
        Assert.Equal("Mochi", cat.catName);
        Assert.Equal(ItemState.Ground, cat.item.itemState);
    }
}
