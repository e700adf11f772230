using System.Windows.Controls;

namespace DravaFen.Features.Data
{
    /// <summary>
    /// Interaction logic for DataTimeSourceView.xaml
    /// </summary>
    public partial class DataTimeSourceView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; no logic here.
        /// </summary>
        public DataTimeSourceView()
        {
            InitializeComponent();
        }
    }
}
