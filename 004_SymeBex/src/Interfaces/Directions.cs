namespace SymeBex.Interfaces
{
    /// <summary>
    /// Where an item moves in the stacking order.
    /// </summary>
    public enum Directions
    {
        ToFront,
        ToBack
    }
}
