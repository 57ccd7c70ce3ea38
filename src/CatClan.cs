using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace PeakCats
{
    /// <summary>
    /// The clan cats that are yours to keep: one per cat type, each with its name,
    /// age, collar, coat and markings, saved to a small file in the config folder.
    /// A file that could not be read is never overwritten.
    /// </summary>
    internal static class CatClan
    {
        public sealed class Member
        {
            public int type;
            public string name;
            public float age;
            public int collar = 1;
            /// <summary>
            /// Load and Capture rely on these fixed lengths.
            /// </summary>
            public int[] cos = new int[CatCosmetics.SlotCount];
            public int[] marks = new int[4];
            public bool star;         // a Clan leader
            public bool born;         // born into the clan
            public int role;          // social role in the clan, 0..4 (0 none)
            /// <summary>
            /// Counts every change passed to Changed, including those in Reset and Rename.
            /// </summary>
            public int version;       // bumps on every applied change, so a living cat can refresh
        }

        private static Member[] s_members;
        private static bool s_readFailed;     // never overwrite a file we could not read

        private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "com.solrabex.peakcats.clan.txt");


        public static Member Get(int type)
        {
            Load();
            // An out-of-range type returns the first or last member instead of throwing.
            type = Mathf.Clamp(type, 0, s_members.Length - 1);
            return s_members[type];
        }

        /// <summary>
        /// Types beyond the name list reuse its last name.
        /// </summary>
        private static Member Fresh(int type) => new Member { type = type, name = DefaultNames[Mathf.Clamp(type, 0, DefaultNames.Length - 1)] };

        private static readonly string[] DefaultNames =
        {
            "Snow", "Shadow", "Ginger", "Patch", "Magpie", "Smoke", "Blue", "Bramble",
            "Lion", "Frost", "Dune", "Fern", "Cinder", "Nova", "Hex",
        };

        /// <summary>The name to show: the plain Clan name, or your Warriors name when
        /// Warriors Mode is on. The plain name stays the stored truth either way.</summary>
        public static string ShownName(Member m)
        {
            if (!CatWarrior.On(CatWarrior.Names)) return m.name;
            int stage = CatWarrior.Stage(m.age);
            int suffix = m.star ? CatBrain.StarSuffix : CatBrain.ChooseSuffixPlain(m.type, m.name);
            return CatBrain.WarriorForm(m.name, stage, suffix);
        }

        /// <summary>Rank and moons, for the Clan-meeting hover line.</summary>
        public static string RankOf(Member m)
        {
            int stage = CatWarrior.Stage(m.age);
            string rank = stage == 0 ? "Kit" : stage == 1 ? "Apprentice" : m.star ? "Leader" : "Warrior";
            // Stage 2 shows the rank alone; otherwise e.g. "Kit - 3 moons", with "moon" for
            // exactly one.
            return stage == 2 ? rank : rank + " - " + CatWarrior.MoonsOf(m.age) + " moon" + (CatWarrior.MoonsOf(m.age) == 1 ? "" : "s");
        }

        public static void Rename(int type, string name)
        {
            name = CatData.Sanitize(name ?? "").Trim();
            // A name that is empty after sanitizing is ignored, keeping the old one.
            if (name.Length == 0) return;
            var m = Get(type);
            m.name = name;
            Changed(m);
        }

        public static void CycleAge(int type)
        {
            var m = Get(type);
            // Stage 0 jumps to age 0.46, stage 1 to 1, anything else back to 0.
            m.age = CatWarrior.Stage(m.age) == 0 ? 0.46f : CatWarrior.Stage(m.age) == 1 ? 1f : 0f;
            Changed(m);
        }

        public static void SetCollar(int type, int collar)
        {
            var m = Get(type);
            if (m.collar == collar) return;
            m.collar = collar;
            Changed(m);
        }

        public static void ResetMarkings(int type)
        {
            var m = Get(type);
            m.marks = new int[4];
            Changed(m);
        }

        /// <summary>Back to a clan original: the stock look returns too.</summary>
        public static void Reset(int type)
        {
            Load();
            // Unlike Get, type is used unclamped here and must be in range.
            s_members[type] = Fresh(type);
            Changed(s_members[type]);
        }

        /// <summary>This cat was just born.</summary>
        public static void BeBorn(int type)
        {
            var m = Get(type);
            // Birth happens once; later calls change nothing and don't write.
            if (m.born) return;
            m.born = true;
            // With Clan Kits on, a newborn gets random markings.
            // Skipped once the cat wears markings of its own.
            if (CatWarrior.On(CatWarrior.ClanKits) && !CatMarkings.AnyLayer(m.marks)) m.marks = CatWarrior.RandomMarkings();
            Changed(m);
        }

        /// <summary>Give this cat a place in the clan's structure (0 = none).</summary>
        public static void SetRole(int type, int role)
        {
            var m = Get(type);
            if (m.role == role) return;
            m.role = role;
            Changed(m);
        }

        /// <summary>This cat is a Clan leader now, for good.</summary>
        public static void MarkStar(int type)
        {
            var m = Get(type);
            if (m.star) return;
            m.star = true;
            Changed(m);
        }

        /// <summary>
        /// Save what a clan cat looks like right now. Small age changes within the
        /// same stage are ignored unless force is set, which only skips nearly
        /// identical ages.
        /// </summary>
        public static void Capture(int type, float age, int collar, int[] cos, int[] marks, bool force = false)
        {
            var m = Get(type);
            // Without force, a drift under 0.05 within one stage is skipped, but reaching 0.999
            // from below always saves; e.g. 0.30 to 0.33 is skipped, 0.98 to 0.999 is saved. With
            // force, only changes under 0.0005 are skipped.
            if ((force ? Mathf.Abs(m.age - age) < 0.0005f
                : Mathf.Abs(m.age - age) < 0.05f && CatWarrior.Stage(m.age) == CatWarrior.Stage(age) && !(age >= 0.999f && m.age < 0.999f))
                && m.collar == collar && Same(m.cos, cos) && Same(m.marks, marks)) return;
            m.age = Mathf.Clamp01(age);
            m.collar = collar;
            // Copies only the overlapping length; extra incoming entries are dropped and a shorter
            // array leaves the rest as stored.
            System.Array.Copy(cos, m.cos, Mathf.Min(cos.Length, m.cos.Length));
            System.Array.Copy(marks, m.marks, Mathf.Min(marks.Length, m.marks.Length));
            Changed(m);
        }

        private static void Changed(Member m)
        {
            m.version++;
            // Every change rewrites the whole file.
            Write();
        }

        private static bool Same(int[] a, int[] b)
        {
            // Compares only the common prefix, so arrays of different length with equal prefixes
            // count as the same.
            int n = Mathf.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static void Load()
        {
            if (s_members != null) return;
            s_members = new Member[CatTypes.All.Length];
            // Defaults first, so missing or unreadable lines leave that type at its stock values.
            for (int i = 0; i < s_members.Length; i++) s_members[i] = Fresh(i);
            try
            {
                // No file is not a failure; the first change creates it.
                if (!File.Exists(FilePath)) return;
                string[] lines = File.ReadAllLines(FilePath);
                foreach (string line in lines)
                {
                    try
                    {
                        string[] f = line.Split('\t');
                        // Seven fields is the minimum; born and role are optional extras.
                        if (f.Length < 7 || !int.TryParse(f[0], out int t) || t < 0 || t >= s_members.Length) continue;
                        var m = Fresh(t);
                        // Bad base64 throws and the inner catch skips the whole line.
                        string n = Encoding.UTF8.GetString(System.Convert.FromBase64String(f[1]));
                        n = CatData.Sanitize(n).Trim();
                        if (n.Length > 0) m.name = n;
                        // A failed parse leaves 0, which for collar replaces the default of 1.
                        float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out m.age);
                        m.age = Mathf.Clamp01(m.age);
                        int.TryParse(f[3], out m.collar);
                        m.cos = Ints(f[4], CatCosmetics.SlotCount);
                        m.marks = Ints(f[5], 4);
                        m.star = f[6] == "1";
                        m.born = f.Length > 7 && f[7] == "1";
                        if (f.Length > 8) int.TryParse(f[8], out m.role);
                        m.role = Mathf.Clamp(m.role, 0, 4);
                        // A later line for the same type replaces an earlier one.
                        s_members[t] = m;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception e)
            {
                // Not silent: an unreadable file is left alone by Write (s_readFailed).
                s_readFailed = true;
                Plugin.Log.LogWarning("Couldn't read your Clan (won't overwrite it): " + e.Message);
            }
        }

        /// <summary>
        /// Always returns n entries; missing or unparsable ones are 0 and extras are ignored.
        /// </summary>
        private static int[] Ints(string s, int n)
        {
            var result = new int[n];
            string[] parts = s.Split(',');
            for (int i = 0; i < n && i < parts.Length; i++) int.TryParse(parts[i], out result[i]);
            return result;
        }

        private static void Write()
        {
            if (s_readFailed || s_members == null) return;   // never clobber a file we could not parse
            try
            {
                var sb = new StringBuilder();
                foreach (Member m in s_members)
                {
                    // Field order must match what Load reads: type, base64 name, age, collar,
                    // cosmetics, markings, star, born, role.
                    sb.Append(m.type).Append('\t')
                      .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(m.name ?? "")))
                      .Append('\t').Append(m.age.ToString("0.####", CultureInfo.InvariantCulture))
                      .Append('\t').Append(m.collar)
                      .Append('\t').Append(string.Join(",", m.cos))
                      .Append('\t').Append(string.Join(",", m.marks))
                      .Append('\t').Append(m.star ? "1" : "0")
                      .Append('\t').Append(m.born ? "1" : "0")
                      .Append('\t').Append(m.role)
                      .Append('\n');
                }
                // Written to a temp file first and then swapped in, so a failed write leaves the
                // old file whole.
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
            catch (Exception e)
            {
                // The members in memory keep the change, and the next change tries to save again.
                Plugin.Log.LogWarning("Couldn't save your Clan: " + e.Message);
            }
        }
    }
}
