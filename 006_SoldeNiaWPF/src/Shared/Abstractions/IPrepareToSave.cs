namespace SoldeNia.WPF.Shared.Abstractions
{
    /// <summary>
    /// A setting that brings its saved members up to date just before it is written.
    /// </summary>
    public interface IPrepareToSave
    {
        void PrepareToSave();
    }
}
