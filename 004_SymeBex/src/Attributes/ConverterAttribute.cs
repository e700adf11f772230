namespace SymeBex.Attributes
{
    /// <summary>
    /// Names the SymeBex.Services.Interfaces.IStringConverter that turns text received for this
    /// property into the property's type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConverterAttribute : Attribute
    {
        public ConverterAttribute(Type converterType)
        {
            ConverterType = converterType ?? throw new ArgumentNullException(nameof(converterType));
        }

        public Type ConverterType { get; }
    }
}
