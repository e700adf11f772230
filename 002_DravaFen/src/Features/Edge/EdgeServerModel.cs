/*
 * Holds the edge server's IP address and a port that defaults to 44301. Both setters skip
 * assignment when the value is unchanged, and the address check compares references.
 */
using System;
using System.Net;

namespace DravaFen.Features.Edge
{
    public class EdgeServerModel
    {
        private IPAddress address;
        private int port = 44301;

        public IPAddress Address
        {
            get => address;
            set
            {
                if (ReferenceEquals(value, address)) return;
                address = value;
            }
        }

        public int Port { get => port; set { if (value == port) return; port = value; } }

        public event EventHandler<IPAddress> AddressChanged;
    }
}
