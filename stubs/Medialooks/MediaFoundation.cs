// Stand-in for the two COM interfaces that the decoder check (SymeBex.FenreRia.Models.DecoderHelper)
// names in its Media Foundation imports, listed with the Medialooks MPlatform SDK types (not served
// by any registry; a renderer and device layer, so a plain stand-in). They carry no members: no
// decoder is made. They are in the namespace of DecoderHelper, which imports no other.
namespace SymeBex.FenreRia.Models
{
    public interface IMFMediaType
    {
    }

    public interface IMFVideoDecoder
    {
    }
}
