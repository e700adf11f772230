/*
 * Describes a stream input that starts from an address and also takes audio settings. It reports
 * connection, disconnection, hard reset and resolution changes, and exposes frames, its MObject,
 * name, signal state and transmission type.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using MPLATFORMLib;
using SoldeNia.Standard.Enum;

namespace SymeBex.FenreRia.Models;

public interface IStreamInput : IAudioInput
{
    event EventHandler Connected;
    event EventHandler Disconnected;
    event EventHandler HardReset;
    event EventHandler<Size> ResolutionChanged;

    bool HasSignal { get; }
    TransmissionTypes TransmissionType { get; }

    string GetAddress();
    MFrame GetFrame();
    IMObject GetMObject();
    string GetName();
    Size GetResolution();
    void LockResolution(Size resolution);
    Task StartAsync(string address);
    Task StopAsync();
}
