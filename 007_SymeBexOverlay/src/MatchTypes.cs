namespace SymeBex.Overlay
{
    /// <summary>
    /// How a data overlay finds its value in an incoming line.
    /// </summary>
    public enum MatchTypes
    {
        HeaderMatch,
        RegularExpressionMatch,
        DefinedData,
    }
}
