namespace SoldeNia.WPF.Features.DataDefinition
{
    /// <summary>
    /// A regular expression that incoming data lines are matched against, and the field name each of
    /// its groups defines: Definitions maps a group name or number to the field name.
    /// </summary>
    public class DataDefinition
    {
        public Dictionary<string, string> Definitions { get; set; } = new();

        public string Expression { get; set; } = string.Empty;
    }
}
