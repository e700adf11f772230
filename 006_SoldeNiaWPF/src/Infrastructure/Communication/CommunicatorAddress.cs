using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// Where a communicator connects: named parts such as "IP" and "Port" or "ComPort". A part
    /// that is not set reads as an empty string.
    /// </summary>
    public class CommunicatorAddress : Dictionary<string, string>
    {
        public CommunicatorAddress() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public new string this[string key]
        {
            get => TryGetValue(key, out var value) ? value : string.Empty;
            set => base[key] = value;
        }

        public override string ToString() => string.Join(":", Values.Where(v => !string.IsNullOrEmpty(v)));
    }
}
