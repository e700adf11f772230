using System.Windows.Controls;

namespace DravaFen.Features.Edge
{
    /// <summary>
    /// Interaction logic for NDIInput.xaml
    /// </summary>
    public partial class NDIInput : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; state and commands live in the view model.
        /// </summary>
        public NDIInput()
        {
            InitializeComponent();
        }
    }
}
