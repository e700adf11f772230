using SymeBex.DVR.Helpers;

namespace SymeBex.Decklink
{
    /// <summary>
    /// The project's own view of Blackmagic Decklink cards: their outputs are the renderer
    /// devices whose names contain "decklink".
    /// </summary>
    public static class DecklinkOutputs
    {
        public static IEnumerable<string> GetOutputs() =>
            OutputHelper.GetValidOutputs(false).Where(d => d.IndexOf("decklink", StringComparison.OrdinalIgnoreCase) >= 0);
    }
}
