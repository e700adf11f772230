namespace SoldeNia.Core.Enums
{
    /// <summary>
    /// File types a still can be saved as. Jpg and Jpeg are the same type.
    /// </summary>
    public enum ImageFileTypes
    {
        Png,
        Jpeg,
        Jpg = Jpeg,
    }
}
