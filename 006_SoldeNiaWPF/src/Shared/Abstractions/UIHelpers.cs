using System.Windows;
using System.Windows.Media;

namespace SoldeNia.WPF.Shared.Abstractions
{
    /// <summary>
    /// Walks the WPF element tree upwards.
    /// </summary>
    public static class UIHelpers
    {
        /// <summary>
        /// The nearest element of type <typeparamref name="T"/> above <paramref name="element"/>,
        /// or null when there is none.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            var current = Parent(element);
            while (current != null)
            {
                if (current is T found)
                {
                    return found;
                }
                current = Parent(current);
            }
            return null;
        }

        /// <summary>
        /// True when <paramref name="source"/> is <paramref name="element"/> or lies inside it,
        /// such as the text of a button that was clicked.
        /// </summary>
        public static bool IsFromElement(DependencyObject source, DependencyObject element)
        {
            if (element == null)
            {
                return false;
            }
            for (var current = source; current != null; current = Parent(current))
            {
                if (ReferenceEquals(current, element))
                {
                    return true;
                }
            }
            return false;
        }

        private static DependencyObject Parent(DependencyObject element)
        {
            if (element == null)
            {
                return null;
            }
            // Text runs and other content elements are not visuals; their parent is the logical one.
            if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
            {
                return VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element);
            }
            return LogicalTreeHelper.GetParent(element);
        }
    }
}
