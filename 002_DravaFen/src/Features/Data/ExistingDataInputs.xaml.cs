/*
 * Code-behind for a user control that exposes two bindable dependency properties for its XAML: IO,
 * which defaults to the text "Input", and ShowTitle, which defaults to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Data
{
    /// <summary>
    /// Interaction logic for ExistingDataInputs.xaml
    /// </summary>
    public partial class ExistingDataInputs : UserControl
    {
        public ExistingDataInputs()
        {
            InitializeComponent();
        }

        public string IO
        {
            get { return (string)GetValue(IOProperty); }
            set { SetValue(IOProperty, value); }
        }

        /// <summary>
        /// The registered name must match the IO wrapper above, because bindings and XAML find the
        /// property by that name.
        /// </summary>
        public static readonly DependencyProperty IOProperty =
            DependencyProperty.Register("IO", typeof(string), typeof(ExistingDataInputs), new PropertyMetadata("Input"));

        public bool ShowTitle
        {
            get { return (bool)GetValue(ShowTitleProperty); }
            set { SetValue(ShowTitleProperty, value); }
        }

        public static readonly DependencyProperty ShowTitleProperty =
            DependencyProperty.Register("ShowTitle", typeof(bool), typeof(ExistingDataInputs), new PropertyMetadata(true));

    }

}
