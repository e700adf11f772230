/*
 * Camera search contract: CameraFound carries a found camera, SearchComplete signals completion,
 * with sync/async start and stop.
 */
using System;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.Interfaces;

public interface IOnvifCameraFinder
{
    #region Events

    event EventHandler<IOnvifCamera>? CameraFound;

    event EventHandler? SearchComplete;
    #endregion Events

    #region Methods

    void Start();

    Task StartAsync();

    void Stop();
    #endregion Methods
}
