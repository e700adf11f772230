namespace SoldeNia.WPF.Features.DataDefinition
{
    /// <summary>
    /// The data definitions currently configured.
    /// </summary>
    public interface IDataDefinitionProvider
    {
        IEnumerable<DataDefinition> GetDefinitions();
    }
}
