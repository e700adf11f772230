namespace SoldeNia.WPF.Shared.DefinedData
{
    /// <summary>
    /// Raises the values that incoming data defines, by field name.
    /// </summary>
    public interface IDataDefinitionParsingService
    {
        event EventHandler<Dictionary<string, string>> DataDefined;
    }
}
