/*
 * Pushes an IMPlugins source to an address, with settable bitrate, a choice of encoder, a login
 * timeout and a nullable started state.
 */
using System;
using System.Collections.Generic;
using MPLATFORMLib;

namespace SymeBex.FenreRia.Interfaces;

public interface IStreamer
{
    event EventHandler<bool?> IsStartedChanged;

    int Bitrate { get; set; }
    IEnumerable<string> Encoders { get; }
    bool? IsStarted { get; }
    IMPlugins Source { get; set; }

    void SetEncoder(string encoder);
    void SetLoginTimeout(TimeSpan timeout);
    void Start(string address);
    void StopStreaming();
}
