namespace SymeBex.Services.Interfaces
{
    /// <summary>
    /// Turns a value received as text into the type of the property it is meant for; named by
    /// SymeBex.Attributes.ConverterAttribute.
    /// </summary>
    public interface IStringConverter
    {
        object Convert(string value);
    }
}
