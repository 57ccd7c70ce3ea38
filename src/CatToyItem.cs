namespace PeakCats;

// An item that is a cat toy of a given kind.
internal class CatToyItem : Item
{
    /// <summary>
    /// Set when built; IsTreat compares it against ToyKind.Treat.
    /// </summary>
    public ToyKind kind;
}
