using System;
using System.IO;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace PeakCats
{
    // The Cat Journal: a bestiary of every kitty you've met on the mountain. Your own file on
    // disk - which types you've spotted and rescued, where and when, and how many times you've
    // adopted each breed. Wild breeds can only be adopted once rescued.
    internal static class CatJournal
    {
        // Our rescued wild breeds ride our player props as a bitmask by type id,
        // so others in the room can see them.
        public const string PropWild = "PeakCatsWild";
        /// <summary>
        /// One line of the journal file per breed. where and when stay empty until a first sighting
        /// or rescue.
        /// </summary>
        public sealed class Entry
        {
            public bool seen;
            public bool rescued;
            public int adopted;
            public int rescues;
            public string where = "";
            public string when = "";
        }

        static Entry[] s_entries;
        static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "com.solrabex.peakcats.journal.txt");
        // A file we couldn't parse must not be overwritten by an empty journal - keep its
        // bytes untouched (this session's changes just aren't saved) so nothing is lost.
        static bool s_readFailed;

        public static Entry Get(int type)
        {
            Load();
            // An out-of-range type maps to the first or last entry rather than throwing.
            return s_entries[Mathf.Clamp(type, 0, s_entries.Length - 1)];
        }

        // A wild breed can be adopted only once you've rescued one.
        public static bool CanAdopt(int type) => !CatTypes.Get(type).Wild || Get(type).rescued;
        public static int WildFound { get { int n = 0; foreach (CatType t in CatTypes.All) if (t.Wild && Get(t.Id).rescued) n++; return n; } }
        public static int WildTotal { get { int n = 0; foreach (CatType t in CatTypes.All) if (t.Wild) n++; return n; } }

        public static void Adopted(int type)
        {
            Entry e = Get(type);
            e.adopted++;
            e.seen = true;
            Write();
        }

        // The journal keeps the first sighting of a breed, with where.
        public static void Spotted(int type, string where)
        {
            Entry e = Get(type);
            // Only the first sighting is recorded and announced; later ones do nothing.
            if (e.seen) return;
            e.seen = true;
            e.where = where;
            e.when = DateTime.Now.ToString("MMM d");
            Write();
            CatNet.Notice($"You spotted a wild {CatTypes.BreedName(CatTypes.Get(type))} in {where}! Feed it to rescue it.");
        }

        public static void Rescued(int type, string where)
        {
            Entry e = Get(type);
            bool first = !e.rescued;
            e.seen = true;
            e.rescued = true;
            e.rescues++;
            // Place and date are set on the first rescue. They are also set when none was recorded
            // yet, e.g. a breed only adopted before.
            if (first || e.where.Length == 0) { e.where = where; e.when = DateTime.Now.ToString("MMM d"); }
            Write();
            // Republished on every rescue so peers see the new breed straight away.
            Publish();
            string word = CatTypes.BreedName(CatTypes.Get(type));
            CatNet.Notice(first ? $"You rescued a wild {word}! It's yours - and {word}s are in your adopt panel now." : $"You rescued another {word}!");
            if (first && WildFound == WildTotal) CatNet.Notice("Cat Journal complete - you've found every wild cat on the mountain!");
        }

        // Your rescued wild breeds as a bitmask by type id.
        public static int WildMask
        { get
        { int m = 0;
          // Bit per type id, so ids must stay below 32 to fit an int. For example, rescued ids 2
          // and 5 give 4 | 32 = 36.
          foreach (CatType t in CatTypes.All) if (t.Wild && Get(t.Id).rescued) m |= 1 << t.Id;
          return m;
        } }

        // Puts our WildMask on our player props.
        public static void Publish()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
            Hashtable props = new Hashtable { { PropWild, WildMask } };
            PhotonNetwork.LocalPlayer.SetCustomProperties(props);
        }

        // Whether a player in the room may adopt this breed: a wild one only if their
        // published mask has it. A player who never published has none.
        public static bool PeerCanAdopt(Photon.Realtime.Player p, int type)
        {
            if (!CatTypes.Get(type).Wild) return true;
            // A missing or non-int value counts as no rescued breeds.
            if (p == null || p.CustomProperties == null || !p.CustomProperties.TryGetValue(PropWild, out object o) || !(o is int bits)) return false;
            return (bits & (1 << type)) != 0;
        }

        // ---- file ----------------------------------------------------------------

        static void Load()
        {
            // Loads lazily, once. Entries are sized by CatTypes.All, so every valid type has an
            // entry even with no file.
            if (s_entries != null) return;
            s_entries = new Entry[CatTypes.All.Length];
            for (int i = 0; i < s_entries.Length; i++) s_entries[i] = new Entry();

            string[] lines;
            // A missing file isn't a read failure: the journal starts empty and saves normally.
            try { if (!File.Exists(FilePath)) return; lines = File.ReadAllLines(FilePath); }
            catch (Exception e) { s_readFailed = true; Plugin.Log.LogWarning($"Couldn't read the Cat Journal (won't overwrite it): {e.Message}"); return; }
            foreach (string line in lines)
            {
                try
                {
                    string[] f = line.Split('\t');
                    // Format: type, seen, rescued, adopted, rescues, base64 where, when,
                    // tab-separated. Short lines and unknown types are skipped; a repeated type
                    // keeps the last line.
                    if (f.Length < 7 || !int.TryParse(f[0], out int type) || type < 0 || type >= s_entries.Length) continue;
                    Entry e = s_entries[type];
                    e.seen = f[1] == "1";
                    e.rescued = f[2] == "1";
                    // An unparsable count stays 0.
                    int.TryParse(f[3], out e.adopted);
                    int.TryParse(f[4], out e.rescues);
                    e.where = Encoding.UTF8.GetString(Convert.FromBase64String(f[5]));
                    e.when = f[6];
                }
                catch (Exception) { /* a mangled line costs that one entry, not the journal */ }
            }
        }

        static void Write()
        {
            // After a failed read, every write this session is skipped.
            if (s_readFailed || s_entries == null) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < s_entries.Length; i++)
                {
                    Entry e = s_entries[i];
                    sb.Append(i).Append('\t').Append(e.seen ? "1" : "0").Append('\t')
                      .Append(e.rescued ? "1" : "0").Append('\t').Append(e.adopted).Append('\t')
                      .Append(e.rescues).Append('\t')
                      // Base64 so a where can hold any tab or newline.
                      .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(e.where ?? ""))).Append('\t')
                      .Append(e.when ?? "").Append('\n');
                }
                // Temp-sibling replace: exact bytes or the old file - a power cut / antivirus lock
                // mid-write can't leave a half-written journal.
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                // File.Replace needs an existing target, so the first save moves the temp file
                // instead.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null); else File.Move(tmp, FilePath);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't save the Cat Journal: {e.Message}"); }
        }
    }
}
