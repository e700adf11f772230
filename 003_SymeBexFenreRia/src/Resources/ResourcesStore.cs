using System;
using System.Windows;

namespace SymeBex.FenreRia.Resources
{
    /// <summary>
    /// Values shared by all previews; views bind to the static properties, which report their
    /// changes through StaticPropertyChanged.
    /// </summary>
    public static class ResourcesStore
    {
        private static Thickness previewMargin = PreviewMarginAnim;

        public static event EventHandler<System.ComponentModel.PropertyChangedEventArgs> StaticPropertyChanged;

        /// <summary>
        /// The margin while no preview runs, leaving room around the waiting animation.
        /// </summary>
        public static Thickness PreviewMarginAnim => new Thickness(10);

        /// <summary>
        /// The margin while a preview runs: the picture fills its area.
        /// </summary>
        public static Thickness PreviewMarginStatic => new Thickness(0);

        public static Thickness PreviewMargin
        {
            get => previewMargin;
            set
            {
                if (previewMargin == value)
                    return;

                previewMargin = value;
                StaticPropertyChanged?.Invoke(null, new System.ComponentModel.PropertyChangedEventArgs(nameof(PreviewMargin)));
            }
        }
    }
}
