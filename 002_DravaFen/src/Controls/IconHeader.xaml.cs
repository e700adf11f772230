/*
 * Code-behind for a header control that exposes a header text, a vector icon and a margin as
 * dependency properties, so the markup using the control can set or bind them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravaFen.Controls
{
    /// <summary>
    /// Interaction logic for IconHeader.xaml
    /// </summary>
    public partial class IconHeader : UserControl
    {
        public IconHeader()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to an empty string rather than null, so a header with no text set still reads
        /// as a string.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
    nameof(Header), typeof(string), typeof(IconHeader), new PropertyMetadata(string.Empty));

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// Defaults to null, meaning no icon geometry until one is set.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
    nameof(Icon), typeof(Geometry), typeof(IconHeader), new PropertyMetadata(null));

        public Geometry Icon
        {
            get { return (Geometry)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        /// <summary>
        /// Registered on this type under the name Margin, apart from the inherited FrameworkElement
        /// margin; its default is 15 above, 5 below and nothing at the sides.
        /// </summary>
        public static readonly DependencyProperty MarginProperty = DependencyProperty.Register(
    nameof(Margin), typeof(Thickness), typeof(IconHeader), new PropertyMetadata(new Thickness(0, 15, 0, 5)));

        public Thickness Margin
        {
            get { return (Thickness)GetValue(MarginProperty); }
            set { SetValue(MarginProperty, value); }
        }
    }
}
