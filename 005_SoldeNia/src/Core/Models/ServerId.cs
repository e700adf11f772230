namespace SoldeNia.Core.Models
{
    /// <summary>
    /// A streaming server: the name shown to the user and the host it is reached at.
    /// </summary>
    public class ServerId
    {
        public string Name { get; set; }

        public string Address { get; set; }

        public override string ToString() => Name;
    }
}
