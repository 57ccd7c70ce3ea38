using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace PeakCats
{
    /// <summary>
    /// Warriors Mode: Clan names that grow with the cat (kit, paw, then a warrior
    /// suffix, or "star" after the Peak), ages in moons, and notices in Clan words.
    /// One master switch and a switch for each part, in the "Warriors" config section.
    /// </summary>
    internal static class CatWarrior
    {
        public static ConfigEntry<bool> Mode, Names, ClanSpeak, StarClan, ClanKits, Moons;

        public static void Bind(ConfigFile cfg)
        {
            // Off by default while every part defaults on, so this one switch turns the whole mode
            // on.
            Mode = cfg.Bind("Warriors", "WarriorsMode", false, "Warriors Mode: Clan names, ranks, moons and Clan talk. The switches below only count while this is on.");
            Names = cfg.Bind("Warriors", "WarriorNames", true, "Cats take kit / paw / warrior names as they grow.");
            ClanSpeak = cfg.Bind("Warriors", "ClanSpeak", true, "Notices use Clan words (Twolegs, moons, Highstones...).");
            StarClan = cfg.Bind("Warriors", "StarClan", true, "A cat whose owner dies walks with StarClan and waits at the statue.");
            ClanKits = cfg.Bind("Warriors", "ClanKits", true, "Clan kits are born with random markings.");
            Moons = cfg.Bind("Warriors", "Moons", true, "Young cats show their age in moons.");
        }

        /// <summary>Warriors Mode is on, and so is this part of it.</summary>
        public static bool On(ConfigEntry<bool> part) =>
            Mode != null && Mode.Value && part != null && part.Value;

        /// <summary>0 kit, 1 apprentice (from six moons), 2 warrior (grown).</summary>
        public static int Stage(float age) => age >= 0.999f ? 2 : age >= Apprentice ? 1 : 0;

        /// <summary>Age in moons: six as a kit, six more as an apprentice, twelve when grown.</summary>
        public static int MoonsOf(float age)
        {
            if (age >= 0.999f) return 12;
            // Kits map ages 0 to 0.45 onto 0 to 5 moons. For example, age 0.3 gives 0.3 / 0.45 * 6
            // = 4. Negative ages count as 0.
            if (age < Apprentice) return Mathf.Clamp((int)(Mathf.Max(0f, age) / Apprentice * 6f), 0, 5);
            // Apprentices map ages 0.45 to 0.999 onto 6 to 11 moons. For example, age 0.7 gives 6
            // + (int)(0.25 / 0.549 * 6) = 8.
            return Mathf.Clamp(6 + (int)((age - Apprentice) / (0.999f - Apprentice) * 6f), 6, 11);
        }

        /// <summary>
        /// Must stay below 0.999, or the apprentice stage never occurs.
        /// </summary>
        const float Apprentice = 0.45f;

        /// <summary>The shown name: plain for band 0, else the Warriors form for the stage,
        /// with the moons while young when <paramref name="moons"/> is on.</summary>
        public static string NameOf(string baseName, float age, int band, bool moons)
        {
            if (band == 0) return baseName;
            // Band 1 and up pick the warrior form at index band - 1.
            string name = CatBrain.WarriorForm(baseName, Stage(age), band - 1);
            // Grown cats never show moons, even with the switch on.
            if (!moons || age >= 0.999f) return name;
            int m = MoonsOf(age);
            return name + " (" + m + (m == 1 ? " moon)" : " moons)");
        }

        // People, months and the Peak in Clan words. No output contains an input word, so
        // a notice that passes through twice reads the same.
        static readonly (Regex from, string to)[] Words =
        {
            (new Regex(@"\bpeople\b"), "Twolegs"), (new Regex(@"\bPeople\b"), "Twolegs"),
            (new Regex(@"\bperson\b"), "Twoleg"), (new Regex(@"\bmonths\b"), "moons"),
            (new Regex(@"\bmonth\b"), "moon"), (new Regex(@"\bthe Peak\b"), "Highstones"),
            (new Regex(@"\bthe mountain\b"), "the high moors"), (new Regex(@"\bfriends\b"), "Clanmates"),
        };

        /// <summary>The notice in Clan words while ClanSpeak is on.</summary>
        public static string Speak(string text)
        {
            if (string.IsNullOrEmpty(text) || !On(ClanSpeak)) return text;
            // Matches are case-sensitive and whole-word, so "Person" or "peoples" stay as they
            // are.
            foreach (var (from, to) in Words) text = from.Replace(text, to);
            return text;
        }

        /// <summary>Random markings for a newborn Clan kit: always one layer, sometimes more.</summary>
        public static int[] RandomMarkings()
        {
            var m = new int[4];
            // Layer 0 is always filled, and each other layer has a 0.4 chance. Unfilled layers
            // stay 0. Patterns start at index 1, and Unity's int Random.Range never returns its
            // upper bound.
            for (int i = 0; i < m.Length; i++)
                if (i == 0 || Random.value < 0.4f)
                    m[i] = CatMarkings.Make(Random.Range(1, CatMarkings.Patterns.Length), Random.Range(0, CatMarkings.Colours.Length));
            return m;
        }
    }
}
