// Stand-in for the licence registration classes that come with the Medialooks MPlatform SDK and
// its decoder, encoder and streaming packs (not served by any registry; the SDK is a renderer and
// device layer, so a plain stand-in). They are in the namespace of the program's MLProtect class,
// which calls them. They register nothing and hold no key.
namespace DravaFen.MLProtect
{
    public static class MPlatformSDKLic
    {
        public static void IntializeProtection()
        {
        }
    }

    public static class DecoderlibLic
    {
        public static void IntializeProtection()
        {
        }
    }

    public static class EncoderlibLic
    {
        public static void IntializeProtection()
        {
        }
    }

    public static class StreamingPackLic
    {
        public static void IntializeProtection()
        {
        }
    }
}
