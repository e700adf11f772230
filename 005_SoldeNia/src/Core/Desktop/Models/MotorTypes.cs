/*
 * Two motor axes, Pan and Tilt, with underlying values 0 and 1.
 */
namespace SoldeNia.Core.Desktop.Models;

public enum MotorTypes
{
    Pan,
    Tilt
}
