namespace SoldeNia.WPF.Shared.Abstractions
{
    /// <summary>
    /// An object told apart from others of its type by a number, such as the channel it belongs
    /// to.
    /// </summary>
    public interface IId
    {
        int Id { get; set; }
    }
}
