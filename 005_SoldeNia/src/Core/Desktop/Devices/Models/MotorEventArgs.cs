using System;

namespace SoldeNia.Core.Desktop.Devices.Models
{
    /// <summary>
    /// Encapsulates motor (stage, lens) events
    /// </summary>
    public class MotorEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the MotorEventArgs class.
        /// </summary>
        /// <remarks>The MotorEventArgs class is used to encapsulate the event data for motor-related
        /// events.</remarks>
        /// <param name="position">The position of the motor.</param>
        /// <param name="velocity">The velocity of the motor.</param>
        /// <param name="acceleration">The acceleration of the motor.</param>
        public MotorEventArgs(int position = 0, int velocity = 0, uint acceleration = 0)
        {
            // All three values default to zero, so a plain construction reports a motor at rest at
            // position zero.
            Position = position;
            Velocity = velocity;
            // Acceleration is unsigned while position and velocity may be negative, so direction
            // is carried only by the sign of velocity.
            Acceleration = acceleration;
        }

        /// <summary>
        /// position
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// speed or velocity
        /// </summary>
        public int Velocity { get; set; }

        /// <summary>
        /// rate of speed or velocity
        /// </summary>
        public uint Acceleration { get; set; }
    }
}
