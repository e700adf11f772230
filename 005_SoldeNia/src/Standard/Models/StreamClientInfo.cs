/*
 * Holds one client's identifiers and addresses as plain settable properties with no checks. Only
 * LastOnline is declared nullable, so a client with no online time can leave it empty.
 */
using System;

namespace SoldeNia.Standard.Models
{
    /// <summary>
    /// One streaming client of this device as sign-in returns it.
    /// </summary>
    public class StreamClientInfo
    {
        public int Id { get; set; }

        public string AccountId { get; set; }

        public string GroupId { get; set; }

        public string JanusAddress { get; set; }

        public DateTime? LastOnline { get; set; }

        public string MAC { get; set; }

        public int PresentationId { get; set; }

        public string SignalingServerUrl { get; set; }

        public string SourceName { get; set; }

        public string TurnAddress { get; set; }
    }
}
