namespace DravaFen.Services
{
    /// <summary>
    /// What this edition of the program is and offers. The licence found at start (SKUVM) can
    /// narrow it further.
    /// </summary>
    public static class SKUService
    {
        public static string ApplicationTitle => "SoldeNia DVR+";

        public static string ApplicationAbbrev => "DVR+";

        public static string ManualFilename => "DVR+ Manual.pdf";

        /// <summary>
        /// The update container's name, before the deployment environment's suffix.
        /// </summary>
        public static string Container => "dvrplus";

        public static int NumberOfInputs => 1;

        public static bool UseCodeMeter => true;

        /// <summary>
        /// The licence product codes this edition accepts; none is known to this build.
        /// </summary>
        public static int[] CodemeterProductCode => [];

        public static bool UseProfiles => true;

        public static bool AllowOnlyRentalAssets => false;

        public static bool RequiresStreamValidationOrEdgeLicense => true;

        public static bool HasGPU_h264 => false;

        public static bool IsAudioEnabled => true;

        public static bool IsTimecodeEnabled => true;

        public static bool ShowBlackbox => true;

        public static bool ShowDataOutput => true;

        public static bool ShowEdgeDefault => true;

        public static bool ShowInspection => true;

        public static bool ShowLocalMediaCapture => true;

        public static bool ShowOverlay => true;

        public static bool ShowRTSPOutput => true;

        public static bool ShowRayfin => true;

        public static bool ShowRayfinOnly => false;

        public static bool ShowScreenCapture => true;

        public static bool ShowStreaming => true;

        public static bool ShowVideoOutput => true;
    }
}
