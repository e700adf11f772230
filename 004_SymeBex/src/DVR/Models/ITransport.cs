using MPLATFORMLib;

namespace SymeBex.DVR.Models
{
    /// <summary>
    /// Recording output that reports file lifecycle events and supports timed or named splits.
    /// </summary>
    public interface ITransport
    {
        /// <summary>
        /// The disk is full
        /// </summary>
        event EventHandler DiskFull;

        /// <summary>
        /// A file finished
        /// </summary>
        event EventHandler<string> FileCompleted;

        /// <summary>
        /// File was split internally (DirectShow)
        /// </summary>
        event EventHandler<string> FileSplit;

        /// <summary>
        /// A file was created and had no errors. (Doesn't invoke on split)
        /// </summary>
        event EventHandler<string> FileStarted;

        /// <summary>
        /// Invoked when the recording length has changed.
        /// </summary>
        event EventHandler<TimeSpan> RecordingDurationChanged;

        /// <summary>
        /// There was an error with the encoding, goes hand in hand with the event log
        /// </summary>
        event EventHandler<string> TransportAborted;

        /// <summary>
        /// Codec of the transport
        /// </summary>
        string Codec { get; }

        /// <summary>
        /// The path the transport will write the next file to.
        /// </summary>
        string Path { get; }

        /// <summary>
        /// Reevaluates the file name on each split.
        /// </summary>
        bool ReevaluateTagsOnSplit { get; set; }

        /// <summary>
        /// Stops the file split timer.
        /// </summary>
        void DisableSplitting();

        /// <summary>
        /// Starts the file split timer.
        /// </summary>
        void EnableSplitting();

        /// <summary>
        /// Gets the Medialooks writer state.
        /// </summary>
        eMState GetState();

        /// <summary>
        /// Use when the transport is going to continue with a new session but in the future.
        /// Reevaluation of System.Now occurs before the next split.
        /// </summary>
        void SetPath(Func<string> path);

        /// <summary>
        /// Split on the internal timer
        /// </summary>
        void Split();

        /// <summary>
        /// Use when the transport wants to forcefully name the next split.
        /// </summary>
        void Split(string name);

        /// <summary>
        /// Ends all recording immediately and cleans up the transport.
        /// </summary>
        Task StopAsync();
    }
}
