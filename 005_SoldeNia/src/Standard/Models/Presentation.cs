namespace SoldeNia.Standard.Models
{
    /// <summary>
    /// A presentation of a group as the management API returns it: where its streams go and
    /// what it allows.
    /// </summary>
    public class Presentation
    {
        public int Id { get; set; }

        public string Title { get; set; }

        public string GroupId { get; set; }

        public string AccessCode { get; set; }

        public bool IsArchived { get; set; }

        public bool IsDataEnabled { get; set; }

        public bool IsOneTime { get; set; }

        public bool IsPointToPoint { get; set; }

        /// <summary>
        /// Set by this program when one of the presentation's channels is streaming.
        /// </summary>
        public bool IsStarted { get; set; }

        public bool IsTest { get; set; }

        public bool IsVideoEnabled { get; set; }

        public bool UseIdInAddress { get; set; }

        public override string ToString() => Title;
    }
}
