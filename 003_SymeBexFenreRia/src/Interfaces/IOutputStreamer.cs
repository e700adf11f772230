/*
 * Streams an IMPlugins source out. It raises events for connection, disconnection, errors,
 * warnings and started-state changes, and exposes bitrate, encoder, latency and string property
 * access.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DravaFen.Features.Output;
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using SoldeNia.Standard.Enum;

namespace SymeBex.FenreRia.Interfaces;

public interface IOutputStreamer : IStreamOutput
{
    event EventHandler Disconnected;
    event EventHandler Connected;
    event EventHandler<string> Error;
    event EventHandler<string> Warning;
    event EventHandler<bool> IsStartedChanged;

    bool IsStarted { get; }
    int BitRate { get; set; }
    string Encoder { get; set; }
    IEnumerable<string> Encoders { get; }
    int Latency { get; set; }
    RelayCommand<int> SetLatencyCmd { get; }
    TransmissionTypes TransmissionType { get; }
    string TypeDescription { get; }

    void PropsGet(string propertyName, out string value);
    void PropsSet(string propertyName, string value);
    Task StartAsync(IMPlugins plugin);
    /// <summary>
    /// Sends the object-typed IStreamOutput start to the typed overload by casting, so an input
    /// that is not an IMPlugins throws InvalidCastException.
    /// </summary>
    Task IStreamOutput.StartAsync(object input) => StartAsync((IMPlugins)input);
    Task StopAsync();
}
