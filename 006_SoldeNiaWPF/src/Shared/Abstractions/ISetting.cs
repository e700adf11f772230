using System.Threading.Tasks;

namespace SoldeNia.WPF.Shared.Abstractions
{
    /// <summary>
    /// An object whose state is saved in the settings. On load the settings store builds a copy
    /// from the saved values and hands it to the live object, which takes over what it needs.
    /// </summary>
    public interface ISetting
    {
        Task ApplySettingsAsync(object clone);
    }
}
