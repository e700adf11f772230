namespace SymeBex.Interfaces
{
    /// <summary>
    /// Where an item moves in the stacking order: ToFront/FRONT on top, ToBack/BACK underneath.
    /// </summary>
    public enum Directions
    {
        FRONT,
        BACK,
        ToFront = FRONT,
        ToBack = BACK
    }
}
