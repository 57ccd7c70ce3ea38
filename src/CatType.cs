using UnityEngine;

namespace PeakCats;

// What a cat actually is, separated out so one 3D body can wear a few of them.
internal sealed class CatType
{
    public int    Id;
    public string Name;
    public string Blurb;

    public Color  Eye;
    public Color  LidColor;
    public Color  Card;
    public float  PupilSize;

    // 0..1.
    public float  Laziness;

    // 0..1.
    public float  Playfulness;

    // Multiplies the meow pitch.
    public float  Pitch;

    public bool   Wild;

    public Biome.BiomeType Home;

    public bool   Halloween;

    /// <summary>
    /// The only field with a default; the others stay zero, null or false until assigned.
    /// </summary>
    public float  Scale = 1f;
}
