using System.Windows.Media;

namespace SoldeNia.WPF.Shared.TagBox
{
    /// <summary>
    /// A tag offered while typing a template, written as ${Name}, shown on its background.
    /// </summary>
    public class TagSuggestion
    {
        public TagSuggestion(string name, Brush background)
        {
            Name = name;
            Background = background;
        }

        public Brush Background { get; }

        public string Name { get; }
    }
}
