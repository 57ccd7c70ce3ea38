/*
 * Keeps each cat's cosmetics, markings and summit star in a dictionary keyed by type plus a
 * lowercased cleaned name. The dictionary is loaded lazily from a tab-separated file the first
 * time any public method runs, since each one calls Load first. Remember and MarkSummit rewrite
 * the whole file after a real change. Each row holds the type, the Base64 name, two comma lists
 * and a star flag. If reading fails, nothing is written, so the old file survives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PeakCats
{
    // Remembers the cosmetics and markings you last gave each cat (keyed by its type + name,
    // so a rename starts fresh), and whether it has summited. Client-local.
    internal static class CatLooks
    {
        struct Look
        {
            public int[] cos;
            public int[] marks;
            public bool star;   // summited once
        }

        static Dictionary<string, Look> s_looks;
        static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "com.solrabex.peakcats.looks.txt");
        static bool s_readFailed;

        /// <summary>
        /// The name is sanitized and trimmed. An empty result falls back to the type's own Name, so
        /// all unnamed cats of one type share a single look.
        /// </summary>
        static string Key(int type, string name)
        {
            string n = CatData.Sanitize(name ?? "").Trim();
            if (n.Length == 0) n = CatTypes.Get(type).Name;
            return $"{type}|{n.ToLowerInvariant()}";
        }

        static void Load()
        {
            if (s_looks != null) return;
            s_looks = new Dictionary<string, Look>();
            string[] lines;
            try { if (!File.Exists(FilePath)) return; lines = File.ReadAllLines(FilePath); }
            catch (Exception e) { s_readFailed = true; Plugin.Log.LogWarning($"Couldn't read saved cat looks (won't overwrite them): {e.Message}"); return; }
            foreach (string line in lines)
            {
                try
                {
                    string[] f = line.Split('\t');
                    // Lines with under four fields or a non-numeric type are skipped. A missing
                    // fifth field just means no star. The decoded name is passed back through Key,
                    // so the entry lands under the same key it was saved from.
                    if (f.Length < 4 || !int.TryParse(f[0], out int type)) continue;
                    string name = Encoding.UTF8.GetString(Convert.FromBase64String(f[1]));
                    s_looks[Key(type, name)] = new Look { cos = Ints(f[2], CatCosmetics.SlotCount), marks = Ints(f[3], 4), star = f.Length > 4 && f[4] == "1" };
                }
                catch (Exception) { /* one garbled line doesn't cost the rest */ }
            }
        }

        /// <summary>
        /// Always returns exactly n values: missing or unparsable parts stay 0 and extra parts are
        /// dropped. For example, "3,x" with n = 4 gives [3,0,0,0].
        /// </summary>
        static int[] Ints(string s, int n)
        {
            int[] a = new int[n];
            string[] p = s.Split(',');
            for (int i = 0; i < n && i < p.Length; i++) int.TryParse(p[i], out a[i]);
            return a;
        }

        static void Write()
        {
            if (s_readFailed) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, Look> kv in s_looks)
                {
                    // The type part before the first '|' holds only digits and an optional sign,
                    // so any '|' in the name after it stays part of the name. The name written is
                    // the lowercased key form.
                    int cut = kv.Key.IndexOf('|');
                    sb.Append(kv.Key, 0, cut).Append('\t').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(kv.Key.Substring(cut + 1)))).Append('\t')
                      .Append(string.Join(",", kv.Value.cos)).Append('\t').Append(string.Join(",", kv.Value.marks)).Append('\t')
                      .Append(kv.Value.star ? "1" : "0").Append('\n');
                }
                string tmp = FilePath + ".tmp";   // temp-sibling replace, like the other sidecar files
                File.WriteAllText(tmp, sb.ToString());
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null); else File.Move(tmp, FilePath);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't save cat looks: {e.Message}"); }
        }

        public static void Remember(int type, string name, int[] cosmetics, int[] markings)
        {
            Load();
            string k = Key(type, name);
            bool had = s_looks.TryGetValue(k, out Look old);
            // The star is carried over from the old entry, so Remember never sets or clears it.
            Look now = new Look { cos = (int[])cosmetics.Clone(), marks = (int[])markings.Clone(), star = had && old.star };
            bool blank = !now.star;
            foreach (int v in now.cos) if (v != 0) { blank = false; break; }
            foreach (int v in now.marks) if (v != 0) { blank = false; break; }
            // An all-zero look with no star is removed instead of stored. If there was nothing to
            // remove, no write happens.
            if (blank) { if (!s_looks.Remove(k)) return; }
            else { if (had && Same(old.cos, now.cos) && Same(old.marks, now.marks)) return; s_looks[k] = now; }
            Write();
        }

        // Marks a cat as having summited.
        public static void MarkSummit(int type, string name)
        {
            Load();
            string k = Key(type, name);
            // Look is a struct, so the changed copy must be stored back into the dictionary.
            if (s_looks.TryGetValue(k, out Look l)) { if (l.star) return; l.star = true; s_looks[k] = l; }
            else s_looks[k] = new Look { cos = new int[CatCosmetics.SlotCount], marks = new int[4], star = true };
            Write();
        }

        public static bool Summited(int type, string name)
        {
            Load();
            return s_looks.TryGetValue(Key(type, name), out Look l) && l.star;
        }

        public static bool TryGet(int type, string name, out int[] cosmetics, out int[] markings)
        {
            Load();
            cosmetics = markings = null;
            if (!s_looks.TryGetValue(Key(type, name), out Look l)) return false;
            // Copies are handed out so callers can't change the stored arrays.
            cosmetics = (int[])l.cos.Clone();
            markings = (int[])l.marks.Clone();
            return true;
        }

        static bool Same(int[] a, int[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
