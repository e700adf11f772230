using System.ComponentModel;

namespace SoldeNia.Core.Desktop
{
    /// <summary>
    /// Filters and formats the lines a communicator outputs. Parse returns an empty string for a
    /// line the matcher rejects.
    /// </summary>
    public interface IMatcher : INotifyPropertyChanged
    {
        string Parse(string input);
    }
}
