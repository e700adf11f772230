namespace SoldeNia.Standard.Enum
{
    /// <summary>
    /// How a stream is carried between the program and its peer.
    /// </summary>
    public enum TransmissionTypes
    {
        Direct,
        WebRTC,
        SRT,
        RTMP,
        Box,
        AwsMediaConnect,
        Subscription,

        // Spellings used by some callers for the same kinds.
        WebRtc = WebRTC,
        Srt = SRT,
    }
}
