/*
 * Contract for a motor set by an integer position, with a full-rotation count, inversion and
 * enabled flags, and an UpdateMotor event.
 */
using SoldeNia.Core.Desktop.Devices.Models;
using System;

namespace SoldeNia.Core.Desktop.Interfaces;

public interface IMotor
{
    #region Public Properties

    int FullRotation { get; }

    bool Inverted { get; set; }
    bool IsEnabled { get; }
    #endregion Public Properties

    #region Public Methods

    void SetPosition(int position);
    #endregion Public Methods

    #region Events

    event EventHandler<MotorEventArgs> UpdateMotor;
    #endregion Events
}
