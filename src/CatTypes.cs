/*
 * Holds a fixed table of cat looks and personality values, with colours built from packed RGB
 * integers, plus lookups over that table. Get turns an id into an entry by clamping it into range.
 * WildOf maps a biome to the one wild species that lives there. BiomeName and BreedName give
 * display text. The only shared state is the static array, and its order matters because Get
 * indexes it directly by id.
 */
using UnityEngine;

namespace PeakCats;

/// <summary>Cat appearance registry. 0-8 are the domestic breeds; 9+ are wild species, each bound to
///   its own biome. The Halloween cat is never picked by WildOf.</summary>
internal static class CatTypes
{
    /// <summary>
    /// Unpacks a 0xRRGGBB integer by shifting each byte down, masking it and dividing by 255, with
    /// alpha left at the Color default. For example, 0xFF8000 gives r = 1, g = 128/255 ≈ 0.502 and
    /// b = 0.
    /// </summary>
    private static Color C(int hex) => new((hex >> 16 & 0xff) / 255f, (hex >> 8 & 0xff) / 255f, (hex & 0xff) / 255f);

    /// <summary>
    /// Each entry's Id equals its position in the array (0 through 14), which Get depends on.
    /// Inserting or reordering entries without renumbering them would make Get return the wrong
    /// cat.
    /// </summary>
    public static readonly CatType[] All =
    [
        // Domestics
        new CatType { Id = 0, Name = "Snowball",      Blurb = "Fluffy white cloud",     Eye = C(0x5FB7EE), LidColor = C(0xEDEAE4), Card = C(0xDDEBFA), PupilSize = 0.50f, Laziness = 0.60f, Playfulness = 0.40f, Pitch = 1.08f },
        new CatType { Id = 1, Name = "Shadow",        Blurb = "Mysterious void kitty",  Eye = C(0xF2C230), LidColor = C(0x1E1D22), Card = C(0xD9D3F0), PupilSize = 0.46f, Laziness = 0.50f, Playfulness = 0.70f, Pitch = 1.00f },
        new CatType { Id = 2, Name = "Marmalade",     Blurb = "Ginger. One brain cell.", Eye = C(0x8FCB4A), LidColor = C(0xE58E3A), Card = C(0xFFE0BD), PupilSize = 0.50f, Laziness = 0.80f, Playfulness = 0.50f, Pitch = 0.92f },
        new CatType { Id = 3, Name = "Patches",       Blurb = "Calico queen",           Eye = C(0xE7A83A), LidColor = C(0xF2EEE6), Card = C(0xFBE3D6), PupilSize = 0.50f, Laziness = 0.45f, Playfulness = 0.60f, Pitch = 1.12f },
        new CatType { Id = 4, Name = "Tux",           Blurb = "Dressed for the summit", Eye = C(0x9BD35A), LidColor = C(0x1B1A1E), Card = C(0xE3E7EC), PupilSize = 0.48f, Laziness = 0.35f, Playfulness = 0.80f, Pitch = 1.02f },
        new CatType { Id = 5, Name = "Smokey",        Blurb = "Soft grey sleepyhead",   Eye = C(0xE9923B), LidColor = C(0x80868F), Card = C(0xE0E4EA), PupilSize = 0.50f, Laziness = 0.70f, Playfulness = 0.35f, Pitch = 0.95f },
        new CatType { Id = 6, Name = "Sapphire",      Blurb = "Chatty siamese",         Eye = C(0x3F8FE0), LidColor = C(0x5A4032), Card = C(0xF3EBDC), PupilSize = 0.44f, Laziness = 0.30f, Playfulness = 0.75f, Pitch = 1.18f },
        new CatType { Id = 7, Name = "Tabby Kitten",  Blurb = "Fluffy little tabby",    Eye = C(0x8A6A3A), LidColor = C(0x6E6256), Card = C(0xEDE3D6), PupilSize = 0.70f, Laziness = 0.45f, Playfulness = 0.85f, Pitch = 1.22f },
        new CatType { Id = 8, Name = "Moose",         Blurb = "Maine Coon. Gentle giant", Eye = C(0xC9A437), LidColor = C(0x6B4A30), Card = C(0xF0DDC4), PupilSize = 0.50f, Laziness = 0.55f, Playfulness = 0.55f, Pitch = 0.86f, Scale = 1.25f },
        // Wild species — each bound to its own biome.
        new CatType { Id = 9,  Name = "Yeti",   Blurb = "Snow Leopard kitten (wild)", Eye = C(0x8FC7C2), LidColor = C(0xCFCFC9), Card = C(0xE4EEF2), PupilSize = 0.55f, Laziness = 0.40f, Playfulness = 0.80f, Pitch = 1.10f, Scale = 0.95f, Wild = true, Home = Biome.BiomeType.Alpine },
        new CatType { Id = 10, Name = "Dune",   Blurb = "Sand Cat (wild)",            Eye = C(0xB7C247), LidColor = C(0xCBB28A), Card = C(0xF6EAD2), PupilSize = 0.50f, Laziness = 0.50f, Playfulness = 0.70f, Pitch = 1.20f, Scale = 0.88f, Wild = true, Home = Biome.BiomeType.Mesa },
        new CatType { Id = 11, Name = "Mango",  Blurb = "Ocelot (wild)",              Eye = C(0xD08E2A), LidColor = C(0x8C6433), Card = C(0xF3E2C2), PupilSize = 0.46f, Laziness = 0.35f, Playfulness = 0.75f, Pitch = 0.95f, Scale = 1.10f, Wild = true, Home = Biome.BiomeType.Tropics },
        new CatType { Id = 12, Name = "Cinder", Blurb = "Ember Cat (wild)",           Eye = C(0xFF8A1C), LidColor = C(0x2A2420), Card = C(0xF2D2C4), PupilSize = 0.42f, Laziness = 0.50f, Playfulness = 0.60f, Pitch = 0.92f, Wild = true, Home = Biome.BiomeType.Volcano },
        new CatType { Id = 13, Name = "Nova",   Blurb = "Starlight Cat (legendary)",  Eye = C(0xBFE0FF), LidColor = C(0x252D55), Card = C(0xDCDDF6), PupilSize = 0.55f, Laziness = 0.45f, Playfulness = 0.60f, Pitch = 1.05f, Wild = true, Home = Biome.BiomeType.Peak },
        // Halloween cat: skipped by WildOf.
        new CatType { Id = 14, Name = "Hex",    Blurb = "Witch's Cat (Halloween)",    Eye = C(0x9BFF3A), LidColor = C(0x18141F), Card = C(0xE4D6F0), PupilSize = 0.38f, Laziness = 0.40f, Playfulness = 0.75f, Pitch = 0.98f, Wild = true, Halloween = true, Home = Biome.BiomeType.Shore },
    ];

    /// <summary>"Sand Cat (wild)" -> "Sand Cat": strips the wild, legendary and Halloween tags from the blurb.</summary>
    public static string BreedName(CatType t) =>
        t.Blurb.Replace(" (wild)", "").Replace(" (legendary)", "").Replace(" (Halloween)", "");

    /// <summary>
    /// Clamps instead of throwing, so any out-of-range id still gets a cat. For example, -3 or -1
    /// gives Snowball at index 0, and 99 gives Hex at index 14.
    /// </summary>
    public static CatType Get(int id) => All[Mathf.Clamp(id, 0, All.Length - 1)];

    /// <summary>Roots reads as Tropics for the cat habitat.</summary>
    public static int WildOf(Biome.BiomeType b)
    {
        // Roots has no species of its own, so it is remapped before the search. WildOf(Roots)
        // therefore returns 11 (Mango).
        if (b == Biome.BiomeType.Roots) b = Biome.BiomeType.Tropics;
        // The search returns the first match in array order. Among the wild, non-Halloween entries
        // every Home is different, so at most one cat can match.
        foreach (var t in All)
            if (t.Wild && !t.Halloween && t.Home == b) return t.Id;
        // This is reached for biomes that have no eligible cat. Shore is one of them, because its
        // only resident is Hex, which the Halloween check excludes.
        return -1;
    }

    /// <summary>
    /// Volcano is shown as "the Caldera". Any biome not listed, including Shore (Hex's home), falls
    /// back to "the mountain".
    /// </summary>
    public static string BiomeName(Biome.BiomeType b) => b switch
    {
        Biome.BiomeType.Tropics => "the Tropics",
        Biome.BiomeType.Roots => "the Roots",
        Biome.BiomeType.Alpine => "the Alpine",
        Biome.BiomeType.Mesa => "the Mesa",
        Biome.BiomeType.Volcano => "the Caldera",
        Biome.BiomeType.Peak => "the Peak",
        _ => "the mountain"
    };
}
