using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace PeakCats;

/// <summary>The cat's state lives in its ItemInstanceData (Photon-synced item state). Keys are high so
/// they can't collide with the game's own entries.</summary>
internal static class CatData
{
    private const byte KeyType = 200;   // cat type id
    private const byte KeyFlags = 201;  // FlagSleeping | FlagSoul
    private const byte KeyOwner = 202;  // actor nr
    private const byte KeyEnergy = 203;
    private const byte KeyNameLen = 204; // chars
    /// <summary>
    /// The nine name entries occupy keys 205 to 213, so the next free key is 214 (KeyEffectExtra).
    /// </summary>
    private const byte KeyName0 = 205;  // packed: low word = char 2i, high word = char 2i+1 (9 entries)
    public const int MaxName = 18;
    private const int NameInts = 9;
    public const int FlagSleeping = 1, FlagSoul = 2;

    // 24-bit-ish FNV-1a tag of the owner's UserId, since actor numbers don't survive the owner leaving.
    private const byte KeyOwnerUid = 227;
    /// <summary>Status floats start here, one key per status index.</summary>
    private const byte KeyStatus0 = 220;
    private const byte KeyStamina = 236;
    /// <summary>Age fraction, 0..1.</summary>
    private const byte KeyAge = 237;
    private const byte KeyCollar = 238;
    private const byte KeyDeathX = 243, KeyDeathY = 244, KeyDeathZ = 245;    // where the cat rests
    /// <summary>Cosmetic slots, a contiguous block of nine keys.</summary>
    private const byte KeyCos0 = 246;
    /// <summary>Marking layers, a contiguous block of four keys.</summary>
    private const byte KeyMark0 = 228;
    private const byte KeyPerch = 242;
    private const byte KeyCarry = 241;

    private const byte KeyWarrior = 232;
    private const byte KeyClan = 233;
    private const byte KeyRole = 234;
    private const byte KeyStray = 235;

    private const byte KeyEffectExtra = 214;
    private const byte KeyInfLeft = 215;
    private const byte KeyInfCrash = 216;
    private const byte KeySpdLeft = 217;
    private const byte KeySpdA = 218;
    private const byte KeySpdB = 219;
    private const byte KeySpdCrash = 239;
    private const byte KeyDrowsy = 240;

    private static DataEntryKey K(byte b) => (DataEntryKey)b;

    /// <summary>Any data flags it as a cat item.</summary>
    public static bool IsCat(ItemInstanceData d) => d != null && d.HasData(K(KeyType));
    public static int GetInt(ItemInstanceData d, byte key, int def)
        => d != null && d.TryGetDataEntry<IntItemData>(K(key), out var e) ? e.Value : def;
    public static void SetInt(ItemInstanceData d, byte key, int value)
    {
        if (d == null) return;
        // The existing entry is updated in place. A new one is registered only on the first write
        // of a key.
        if (d.TryGetDataEntry<IntItemData>(K(key), out var e)) e.Value = value;
        else d.RegisterEntry(K(key), new IntItemData { Value = value });
    }

    public static int Type(ItemInstanceData d) => GetInt(d, KeyType, 0);
    public static void SetType(ItemInstanceData d, int t) => SetInt(d, KeyType, t);
    /// <summary>
    /// -1 means no owner recorded.
    /// </summary>
    public static int Owner(ItemInstanceData d) => GetInt(d, KeyOwner, -1);
    public static int OwnerUid(ItemInstanceData d) => GetInt(d, KeyOwnerUid, 0);
    public static void SetOwnerUid(ItemInstanceData d, int uid) => SetInt(d, KeyOwnerUid, uid);
    /// <summary>FNV-1a tag of the player's UserId; 0 when there is none, otherwise always nonzero thanks to the `| 1`.</summary>
    public static int Uid(Photon.Realtime.Player p)
    {
        string id = p?.UserId ?? "";
        if (id.Length == 0) return 0;
        uint h = 2166136261; // FNV-1a offset basis
        // Unchecked is needed because the FNV multiply overflows uint by design.
        foreach (char c in id) unchecked { h = (h ^ c) * 16777619; }
        // The | 1 forces the low bit, so any real UserId gives a nonzero tag and 0 is left to mean
        // "no UserId".
        return unchecked((int)h) | 1;
    }
    public static void SetOwner(ItemInstanceData d, int actor) => SetInt(d, KeyOwner, actor);

    public static bool Sleeping(ItemInstanceData d) => (GetInt(d, KeyFlags, 0) & FlagSleeping) != 0;
    public static void SetSleeping(ItemInstanceData d, bool s)
    {
        int f = GetInt(d, KeyFlags, 0);
        // Sleeping and soul share one int, so read-modify-write keeps the other bit as it was.
        SetInt(d, KeyFlags, s ? f | FlagSleeping : f & ~FlagSleeping);
    }

    /// <summary>
    /// Energy and age read as 1 when never set.
    /// </summary>
    public static float Energy(ItemInstanceData d) => GetF(d, KeyEnergy, 1f);
    public static void SetEnergy(ItemInstanceData d, float e) => SetF(d, KeyEnergy, e);
    public static float Age(ItemInstanceData d) => GetF(d, KeyAge, 1f);
    public static int Collar(ItemInstanceData d) => GetInt(d, KeyCollar, 0);
    public static void SetCollar(ItemInstanceData d, int c) => SetInt(d, KeyCollar, c);
    /// <summary>
    /// Age is clamped on write only. Reads return whatever the entry holds.
    /// </summary>
    public static void SetAge(ItemInstanceData d, float a) => SetF(d, KeyAge, Mathf.Clamp01(a));

    private static float GetF(ItemInstanceData d, byte key, float def)
        => d != null && d.TryGetDataEntry<FloatItemData>(K(key), out var e) ? e.Value : def;
    private static void SetF(ItemInstanceData d, byte key, float value)
    {
        if (d == null) return;
        if (d.TryGetDataEntry<FloatItemData>(K(key), out var e)) e.Value = value;
        else d.RegisterEntry(K(key), new FloatItemData { Value = value });
    }

    /// <summary>
    /// i is not range-checked. The key is cast to byte, so i must stay within the status block or
    /// it lands on another key.
    /// </summary>
    public static float GetStatus(ItemInstanceData d, int i) => GetF(d, (byte)(KeyStatus0 + i), 0f);
    public static void SetStatus(ItemInstanceData d, int i, float v) => SetF(d, (byte)(KeyStatus0 + i), v);
    public static float Stamina(ItemInstanceData d) => GetF(d, KeyStamina, 1f);
    public static void SetStamina(ItemInstanceData d, float v) => SetF(d, KeyStamina, v);
    public static bool Soul(ItemInstanceData d) => (GetInt(d, KeyFlags, 0) & FlagSoul) != 0;

    /// <summary>The resting cat's remembered spot, set with the soul flag.</summary>
    public static Vector3 DeathPos(ItemInstanceData d)
        => new(GetF(d, KeyDeathX, 0f), GetF(d, KeyDeathY, 0f), GetF(d, KeyDeathZ, 0f));
    public static void SetSoul(ItemInstanceData d, bool on, Vector3 deathPos = default)
    {
        int f = GetInt(d, KeyFlags, 0);
        SetInt(d, KeyFlags, on ? f | FlagSoul : f & ~FlagSoul);
        // The position is written only when the flag turns on. Clearing the soul leaves the old
        // position stored.
        if (on) { SetF(d, KeyDeathX, deathPos.x); SetF(d, KeyDeathY, deathPos.y); SetF(d, KeyDeathZ, deathPos.z); }
    }
    // ---- cosmetics ----
    // Each slot holds a cosmetic id (0 = none).

    public static int Cosmetic(ItemInstanceData d, int slot)
        => GetInt(d, (byte)(KeyCos0 + slot), 0);
    public static void SetCosmetic(ItemInstanceData d, int slot, int id)
        => SetInt(d, (byte)(KeyCos0 + slot), id);
    /// <summary>All slots into a caller-owned buffer.</summary>
    public static void Cosmetics(ItemInstanceData d, int[] into)
    { for (int i = 0; i < into.Length; i++) into[i] = Cosmetic(d, i); }
    public static void Markings(ItemInstanceData d, int[] into)
    { for (int i = 0; i < into.Length; i++) into[i] = Marking(d, i); }
    public static int[] Cosmetics(ItemInstanceData d)
    { var a = new int[CatCosmetics.SlotCount]; Cosmetics(d, a); return a; }

    // Stray cats: the value is the biome plus one, 0 = not a stray.
    public static bool Stray(ItemInstanceData d) => d != null && GetInt(d, KeyStray, 0) > 0;
    /// <summary>
    /// The default of 1 makes a non-stray read as biome 0 rather than -1.
    /// </summary>
    public static Biome.BiomeType StrayBiome(ItemInstanceData d) => (Biome.BiomeType)(GetInt(d, KeyStray, 1) - 1);
    public static void SetStray(ItemInstanceData d, int biomePlusOne) => SetInt(d, KeyStray, biomePlusOne);
    public static int Role(ItemInstanceData d) => GetInt(d, KeyRole, 0);
    public static void SetRole(ItemInstanceData d, int r) => SetInt(d, KeyRole, r);

    // Pack membership.
    public static bool Clan(ItemInstanceData d) => d != null && GetInt(d, KeyClan, 0) == 1;
    public static void SetClan(ItemInstanceData d, bool on) => SetInt(d, KeyClan, on ? 1 : 0);

    public static int WarriorName(ItemInstanceData d) => GetInt(d, KeyWarrior, 0);
    public static void SetWarriorName(ItemInstanceData d, int v) => SetInt(d, KeyWarrior, v);

    // Markings: one int per layer.
    public static int Marking(ItemInstanceData d, int layer) => GetInt(d, (byte)(KeyMark0 + layer), 0);
    public static void SetMarking(ItemInstanceData d, int layer, int v) { SetInt(d, (byte)(KeyMark0 + layer), v); }
    /// <summary>
    /// The 4 matches the four marking keys starting at 228.
    /// </summary>
    public static int[] Markings(ItemInstanceData d)
    { var a = new int[4]; Markings(d, a); return a; }

    // Snapshot of the cat's active timed effects.
    public static void SetEffects(ItemInstanceData d,
        float extra,
        float drowsy,
        float infLeft, float infCrash,
        float spdLeft, float spdA, float spdB, float spdCrash)
    {
        SetF(d, KeyEffectExtra, extra); SetF(d, KeyInfLeft, infLeft);
        SetF(d, KeyInfCrash, infCrash); SetF(d, KeySpdLeft, spdLeft);
        SetF(d, KeySpdA, spdA); SetF(d, KeySpdB, spdB);
        SetF(d, KeySpdCrash, spdCrash);
        SetF(d, KeyDrowsy, drowsy);
    }
    public static void GetEffects(ItemInstanceData d, out float extra, out float drowsy,
        out float infLeft, out float infCrash,
        out float spdLeft, out float spdA, out float spdB, out float spdCrash)
    {
        extra = GetF(d, KeyEffectExtra, 0f); infLeft = GetF(d, KeyInfLeft, 0f);
        infCrash = GetF(d, KeyInfCrash, 0f); spdLeft = GetF(d, KeySpdLeft, 0f);
        spdA = GetF(d, KeySpdA, 0f); spdB = GetF(d, KeySpdB, 0f);
        spdCrash = GetF(d, KeySpdCrash, 0f);
        drowsy = GetF(d, KeyDrowsy, 0f);
    }

    // Perch: the actor the cat is perched on, -1 = none.
    public static int Perch(ItemInstanceData d) => GetInt(d, KeyPerch, -1);
    public static void SetPerch(ItemInstanceData d, int actor) => SetInt(d, KeyPerch, actor);

    // Carry: one item stowed in a BackpackData entry on the cat.
    public static bool TryGetCarried(ItemInstanceData d, out Item prefab, out ItemInstanceData data)
    {
        prefab = null; data = null;
        if (d == null || !d.TryGetDataEntry<BackpackData>(K(KeyCarry), out var bp)
            || bp.itemSlots == null || bp.itemSlots.Length == 0) return false;
        var s = bp.itemSlots[0];
        if (s == null || s.IsEmpty()) return false;
        prefab = s.prefab; data = s.data;
        // A slot holding data but no prefab counts as not carrying anything.
        return prefab != null;
    }
    public static void SetCarried(ItemInstanceData d, Item prefab, ItemInstanceData data)
    {
        if (d == null) return;
        if (!d.TryGetDataEntry<BackpackData>(K(KeyCarry), out var bp))
            bp = d.RegisterNewEntry<BackpackData>(K(KeyCarry));
        // Only slot 0 is ever used. It assumes RegisterNewEntry gives the backpack at least one
        // slot.
        bp.itemSlots[0].SetItem(prefab, data);
    }
    public static void ClearCarried(ItemInstanceData d)
    {
        // A cat that never carried anything has no BackpackData, so this is usually a no-op.
        if (d != null && d.TryGetDataEntry<BackpackData>(K(KeyCarry), out var bp))
            bp.itemSlots[0].EmptyOut();
    }

    // Name, packed: KeyNameLen holds the char count and key (KeyName0 + i) holds chars
    // 2i (low word) and 2i+1 (high word), so the whole name syncs in a few Photon ints.
    public static string Name(ItemInstanceData d)
    {
        int len = GetInt(d, KeyNameLen, 0);
        // An empty stored name comes back as null, not "", so DisplayName falls back to the type's
        // name.
        if (len <= 0) return null;
        var sb = new StringBuilder(len);
        // len is at most 18 (MaxName), which fills all nine ints. For an odd length the last high
        // word is skipped.
        for (int i = 0; i < NameInts && sb.Length < len; i++)
        {
            int packed = GetInt(d, (byte)(KeyName0 + i), 0);
            sb.Append((char)(packed & 0xFFFF));
            // The mask is needed because >> on a negative int sign-extends. A char at or above
            // 0x8000 in the high word makes the packed value negative.
            if (sb.Length < len) sb.Append((char)((packed >> 16) & 0xFFFF));
        }
        return sb.ToString();
    }
    public static void SetName(ItemInstanceData d, string name)
    {
        name = Sanitize(name);
        SetInt(d, KeyNameLen, name.Length);
        for (int i = 0; i < NameInts; i++)
        {
            // All nine ints are written every time and padded with 0, so characters left from a
            // longer earlier name are cleared.
            int lo = 2 * i < name.Length ? name[2 * i] : 0;
            int hi = 2 * i + 1 < name.Length ? name[2 * i + 1] : 0;
            // The high char can set the sign bit. Name masks it back out, so a negative packed
            // value is expected.
            SetInt(d, (byte)(KeyName0 + i), lo | hi << 16);
        }
    }
    /// <summary>Drops control characters and angle brackets, caps the length at <see cref="MaxName"/>
    /// and trims. Never returns null.</summary>
    public static string Sanitize(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var sb = new StringBuilder();
        foreach (char c in name)
        {
            // The cap is applied before Trim, so leading spaces count toward the 18 characters and
            // the result can be shorter than 18.
            if (sb.Length >= MaxName) break;
            if (!char.IsControl(c) && c != '<' && c != '>') sb.Append(c);
        }
        return sb.ToString().Trim();
    }
    /// <summary>Display name (custom name or the type's name) run through the warrior naming, cached per item
    /// and rebuilt only when the name, rank, stage or moons change.</summary>
    public static string DisplayName(ItemInstanceData d)
    {
        string name = Name(d);
        string baseName = string.IsNullOrEmpty(name) ? CatTypes.Get(Type(d)).Name : name;
        int band = WarriorName(d); float age = Age(d);
        bool moons = CatWarrior.On(CatWarrior.Moons);
        // The key packs band, stage and moons into one int. For example, band 2, stage 1 and moon
        // 6 give 2000 + 100 + 7 = 2107. The fields stay apart only while the stage is under 10 and
        // moons + 1 is under 100.
        int key = band * 1000 + (band != 0 ? CatWarrior.Stage(age) * 100 : 0)
                + (moons && age < 0.999f ? CatWarrior.MoonsOf(age) + 1 : 0);    // +1: moon 0 is not "no moons"
        // ConditionalWeakTable rejects a null key, so unlike the other accessors DisplayName needs
        // a non-null d.
        var slot = s_names.GetOrCreateValue(d);
        if (slot.key != key || slot.name != baseName)
            (slot.key, slot.name, slot.text) = (key, baseName, CatWarrior.NameOf(baseName, age, band, moons));
        return slot.text;
    }

    // One entry per live cat item; dies with the item.
    private static readonly ConditionalWeakTable<ItemInstanceData, NameCache> s_names = new ConditionalWeakTable<ItemInstanceData, NameCache>();

    private sealed class NameCache
    {
        public string name;
        public string text;
        /// <summary>
        /// Starting at int.MinValue, together with a null name, makes a fresh entry miss, so the
        /// first call always builds the text.
        /// </summary>
        public int key = int.MinValue;
    }
}
