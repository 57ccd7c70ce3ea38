using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Steamworks;
using UnityEngine;
using Photon.Pun;

namespace PeakCats
{
    /// <summary>
    /// Summit progress tracker + [Warrior] name prefix.
    ///
    /// Keeps the best number of your own cats (0..3) taken to the Peak in a run. Records persist
    /// per Steam account in their own config file.
    ///
    /// Your Best tier rides your Photon player properties together with your prefix colour, so
    /// other players can read it. Reaching 3 makes you a Warrior, shown with the colour you choose
    /// in the panel's settings (default honey-gold).
    ///
    /// Records are sealed with an HMAC tied to the Steam account (the key ships in the DLL, so
    /// it's a deterrent against casual id transfers, not security): edited or foreign values
    /// are rejected and start from 0.
    /// </summary>
    class CatAccount : MonoBehaviourPunCallbacks
    {
        public static CatAccount I;
        public const string PropTier = "PeakCatsTier";     // int 0..3 (visible to everyone)
        public const string PropPrefix = "PeakCatsPrefix"; // RGB hex of your warrior color

        ConfigFile file;
        ConfigEntry<int> bestEntry;
        ConfigEntry<string> colorEntry, sealEntry;
        string steamId = "";
        int best;
        public static readonly Color DefaultPrefix = new Color32(232, 176, 74, 255); // #e8b04a
        Color prefix = DefaultPrefix;

        public static int Best => I != null ? Mathf.Clamp(I.best, 0, 3) : 0;
        public static Color PrefixColor => I != null ? I.prefix : DefaultPrefix;
        public static bool IsWarrior => Best >= 3;

        void Awake() { I = this; }

        void Start()
        {
            steamId = LocalSteamId();
            string section = "Account " + (string.IsNullOrEmpty(steamId) ? "local" : steamId);
            file = new ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, "com.solrabex.peakcats.progress.cfg"), true);
            bestEntry = file.Bind(section, "BestSummit", 0,
                "Most of your own cats you've taken to the Peak together (unlocks 10 / 20 / 30 customizations).\n" +
                "Sealed to your Steam account - edited values stop counting. r2modman's \"Export profile as code\" takes it to another PC.");
            colorEntry = file.Bind(section, "WarriorColour", "#e8b04a",
                "Colour of your [Warrior] name prefix (set it in the cat panel settings).");
            sealEntry = file.Bind(section, "Seal", "", "Ties this progress to your Steam account. Don't edit.");

            // Out-of-range config values are clamped to 0..3 before the seal check.
            best = Mathf.Clamp(bestEntry.Value, 0, 3);
            // A zero record needs no seal. The seal covers Steam id, record and colour, so editing
            // the colour by hand also resets progress.
            if (best > 0 && sealEntry.Value != Seal(best, colorEntry.Value))
            {
                Plugin.Log.LogWarning("PeakCats progress seal doesn't match this Steam account (or the file was edited) - starting from 0.");
                best = 0;
            }
            // An unparsable colour falls back to honey-gold.
            if (!ColorUtility.TryParseHtmlString(colorEntry.Value, out prefix))
                prefix = DefaultPrefix;
            Publish();
        }

        void Save()
        {
            bestEntry.Value = best;
            // Stored as lowercase "#rrggbb" so the string sealed here matches the one Start reads
            // back and checks.
            colorEntry.Value = "#" + ColorUtility.ToHtmlStringRGB(prefix).ToLowerInvariant();
            sealEntry.Value = Seal(best, colorEntry.Value);
            file.Save();
        }

        string Seal(int b, string color)
        {
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes("SEAL_KEY_PLACEHOLDER")))
            {
                // If Steam is unavailable, steamId is empty and the seal is bound to the "local"
                // section's empty id.
                byte[] d = h.ComputeHash(Encoding.UTF8.GetBytes($"{steamId}|{b}|{color.ToLowerInvariant()}"));
                var sb = new StringBuilder();
                // Only the first 16 of the 32 hash bytes are kept, giving a 32-character hex seal.
                for (int i = 0; i < 16; i++) sb.Append(d[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static string LocalSteamId()
        {
            try { return SteamUser.GetSteamID().m_SteamID.ToString(); } catch { return ""; }
        }

        public override void OnJoinedRoom() { Publish(); }

        void Publish()
        {
            // LocalPlayer is null before connecting; OnJoinedRoom publishes again once in a room.
            if (PhotonNetwork.LocalPlayer == null) return;
            var p = new Hashtable();
            p.Add(PropTier, Best);
            // Sent without '#'; WarriorOf prepends it when parsing.
            p.Add(PropPrefix, ColorUtility.ToHtmlStringRGB(PrefixColor));
            PhotonNetwork.LocalPlayer.SetCustomProperties(p);
        }

        // ---------- wire up (anyone) ----------
        public static int TierOf(Photon.Realtime.Player p)
        {
            // Remote values only count if they are an int, and are clamped to 0..3.
            if (p != null && p.CustomProperties != null && p.CustomProperties.TryGetValue(PropTier, out var o) && o is int t)
                return Mathf.Clamp(t, 0, 3);
            return 0;
        }

        public static object PrefixProp(Photon.Realtime.Player p)
        {
            if (p == null || p.CustomProperties == null || !p.CustomProperties.TryGetValue(PropPrefix, out var o)) return null;
            return o;
        }

        public static bool WarriorOf(Photon.Realtime.Player p, out Color c)
        {
            c = DefaultPrefix;
            // TierOf returns 0 for a null player, so p is non-null past this check.
            if (TierOf(p) < 3) return false;
            if (p.CustomProperties.TryGetValue(PropPrefix, out var o) && o is string hex)
            {
                ColorUtility.TryParseHtmlString("#" + hex, out c);
            }
            return true;
        }

        // ---------- climb results ----------
        /// <summary>Called with the best climb result of a run; stored as 1..3 when it beats the record.</summary>
        public static void RecordSummit(int cats)
        {
            if (I == null || cats <= 0) return;
            cats = Mathf.Clamp(cats, 1, 3);
            // Only a new best is saved and published; an equal or lower result changes nothing.
            if (cats <= I.best) return;
            int old = I.best;
            I.best = cats;
            I.Save();
            I.Publish();
            // The Warrior message shows only on the run that first reaches 3.
            CatNet.Notice(cats >= 3 && old < 3
                ? "You brought 3 cats to the Peak! All 30 cat customizations and the [Warrior] prefix are yours!"
                : $"Cat customizations unlocked: {CatCosmetics.UnlockedCount(cats)} / 30  (open the cat panel)");
        }

        public static void SetPrefixColor(Color c)
        {
            if (I == null) return;
            I.prefix = c;
            // Save reseals the record, since the seal includes the colour.
            I.Save();
            I.Publish();
        }

    }
}
