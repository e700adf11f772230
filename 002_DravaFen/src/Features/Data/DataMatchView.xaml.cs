/*
 * Code-behind for a view bound to a DataMatchVM. It forwards source selection changes to the view
 * model's SelectionChangedCmd. It declares four bool dependency properties, each defaulting to
 * true, that the XAML or a parent can bind or set.
 */
using System.Windows;
using System.Windows.Controls;
using SymeBex.Overlay.ViewModels.Overlays;

namespace DravaFen.Features.Data
{
    /// <summary>
    /// Interaction logic for DataMatchView.xaml
    /// </summary>
    public partial class DataMatchView : UserControl
    {
        public DataMatchView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands the change to the view model, which stops listening to the source left.
        /// </summary>
        private void Source_SelectionChanged(object sender, SelectionChangedEventArgs e) => (DataContext as DataMatchVM)?.SelectionChangedCmd.Execute(e);

        public bool ShowDataPreview
        {
            // The cast cannot fail, because the property is registered as bool with a non-null
            // default.
            get => (bool)GetValue(ShowDataPreviewProperty);
            set => SetValue(ShowDataPreviewProperty, value);
        }

        /// <summary>
        /// Registered under the CLR property's name so that XAML and bindings resolve it. The
        /// metadata makes the default true.
        /// </summary>
        public static readonly DependencyProperty ShowDataPreviewProperty =
            DependencyProperty.Register(nameof(ShowDataPreview), typeof(bool), typeof(DataMatchView), new PropertyMetadata(true));

        public bool ShowFormat
        {
            get => (bool)GetValue(ShowFormatProperty);
            set => SetValue(ShowFormatProperty, value);
        }

        /// <summary>
        /// Same pattern as ShowDataPreview: a bool that defaults to true.
        /// </summary>
        public static readonly DependencyProperty ShowFormatProperty =
            DependencyProperty.Register(nameof(ShowFormat), typeof(bool), typeof(DataMatchView), new PropertyMetadata(true));

        public bool ShowLastMatch
        {
            get => (bool)GetValue(ShowLastMatchProperty);
            set => SetValue(ShowLastMatchProperty, value);
        }

        /// <summary>
        /// Same pattern: a bool that defaults to true.
        /// </summary>
        public static readonly DependencyProperty ShowLastMatchProperty =
            DependencyProperty.Register(nameof(ShowLastMatch), typeof(bool), typeof(DataMatchView), new PropertyMetadata(true));

        public bool ShowMatchingOptions
        {
            get => (bool)GetValue(ShowMatchingOptionsProperty);
            set => SetValue(ShowMatchingOptionsProperty, value);
        }

        /// <summary>
        /// Same pattern: a bool that defaults to true.
        /// </summary>
        public static readonly DependencyProperty ShowMatchingOptionsProperty =
            DependencyProperty.Register(nameof(ShowMatchingOptions), typeof(bool), typeof(DataMatchView), new PropertyMetadata(true));
    }
}
