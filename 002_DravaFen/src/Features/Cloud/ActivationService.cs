using System;
using SoldeNia.Standard.Models;

namespace DravaFen.Features.Cloud
{
    /// <summary>
    /// Activation of this device's channels with the activation server. Nothing in the program
    /// activates yet, so Activated is never raised and no start passes through here.
    /// </summary>
    public class ActivationService
    {
        /// <summary>
        /// The channel count is what an activation would be asked for.
        /// </summary>
        public ActivationService(int numberOfChannels)
        {
        }

#pragma warning disable CS0067 // raised only by an activation, which nothing asks for yet
        public event EventHandler<ActivationResult> Activated;
#pragma warning restore CS0067
    }
}
