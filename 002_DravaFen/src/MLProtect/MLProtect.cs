/*
 * Calls the static IntializeProtection method of four classes, one after another in a fixed order.
 */
namespace DravaFen.MLProtect;

public static class MLProtect
{
    public static void IntializeProtection()
    {
        MPlatformSDKLic.IntializeProtection();
        DecoderlibLic.IntializeProtection();
        EncoderlibLic.IntializeProtection();
        StreamingPackLic.IntializeProtection();
    }
}
