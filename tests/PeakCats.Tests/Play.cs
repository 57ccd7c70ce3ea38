using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using PeakCats;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in as the example does, in a fresh folder, and keeps what it logs and says.</summary>
internal sealed class Play : IDisposable
{
    /// <summary>
    /// Each game gets its own folder, so saved files from one test never reach another.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "peakcats-" + Guid.NewGuid().ToString("N"));
    public readonly List<string> Log = new List<string>();
    public readonly StringWriter Out = new StringWriter();

    public Play()
    {
        Directory.CreateDirectory(Dir);
        // The handler is attached before Game.Start, so the start's own log lines are kept.
        ManualLogSource.LineLogged += Log.Add;
        Game.Out = Out;
        // A new game is a new process: what the plug-in reads or does once a process (journal, Clan, looks, Halloween
        // treats, the toys' hold poses) is done again, from this game's folder.
        Forget(typeof(CatJournal), "s_entries", null);
        Forget(typeof(CatClan), "s_members", null);
        Forget(typeof(CatLooks), "s_looks", null);
        Forget(typeof(CatHalloween), "s_mask", -1);
        Forget(typeof(CatHalloween), "s_scene", null);
        Forget(typeof(CatToys), "s_holdsDone", false);
        Game.Start(Dir);
        // The host's 2 s spawn guard remembers the last world's spawns (the clock runs on): let it pass first.
        Game.Wait(2f);
    }

    /// <summary>
    /// Static non-public fields are reset by reflection. A renamed field makes GetField return
    /// null, and this throws.
    /// </summary>
    static void Forget(Type t, string field, object value) =>
        t.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);

    public void Do(params string[] lines) { foreach (string l in lines) Game.Do(l); }

    /// <summary>The notices the player saw, oldest first.</summary>
    public IEnumerable<string> Notices => Log.Where(l => l.Contains("[notice] ")).Select(l => l.Substring(l.IndexOf("[notice] ") + 9));

    /// <summary>
    /// Destroyed Unity objects compare equal to null and are left out.
    /// </summary>
    public CatBrain[] Cats => CatBrain.All.Where(b => b != null).ToArray();

    public void Dispose()
    {
        // This detaches the handler, or earlier games' lists would keep collecting lines.
        ManualLogSource.LineLogged -= Log.Add;
        Game.Out = Console.Out;
    }
}
