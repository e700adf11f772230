// Stand-in for the Medialooks SDK's licence registrations (not served by any registry). They
// register nothing and hold no key.
namespace DravaFen.MLProtect
{
    public static class MPlatformSDKLic
    {
        public static void IntializeProtection() { }
    }

    public static class DecoderlibLic
    {
        public static void IntializeProtection() { }
    }

    public static class EncoderlibLic
    {
        public static void IntializeProtection() { }
    }

    public static class StreamingPackLic
    {
        public static void IntializeProtection() { }
    }
}
