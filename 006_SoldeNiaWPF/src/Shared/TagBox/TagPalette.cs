/*
 * Shared background brushes for the three kinds of tags, each built once when the class is first
 * used.
 */
using System.Windows.Media;

namespace SoldeNia.WPF.Shared.TagBox
{
    /// <summary>
    /// The backgrounds of the kinds of tags.
    /// </summary>
    public static class TagPalette
    {
        public static Brush DateTimeBrush { get; } = Freeze(new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)));

        public static Brush DefinedDataBrush { get; } = Freeze(new SolidColorBrush(Color.FromRgb(0x15, 0x65, 0xC0)));

        public static Brush ProjectBrush { get; } = Freeze(new SolidColorBrush(Color.FromRgb(0x6A, 0x1B, 0x9A)));

        /// <summary>
        /// Freezing makes the brush read-only, so one static instance can serve every tag and every
        /// thread.
        /// </summary>
        private static Brush Freeze(Brush brush)
        {
            brush.Freeze();
            return brush;
        }
    }
}
