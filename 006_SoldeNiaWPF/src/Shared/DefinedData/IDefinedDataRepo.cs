namespace SoldeNia.WPF.Shared.DefinedData
{
    /// <summary>
    /// The repository of the latest defined data values, under the name the program registers it by.
    /// </summary>
    public interface IDefinedDataRepo
    {
    }
}
