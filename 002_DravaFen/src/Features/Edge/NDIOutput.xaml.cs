using System.Windows.Controls;

namespace DravaFen.Features.Edge
{
    /// <summary>
    /// Interaction logic for NDIOutput.xaml
    /// </summary>
    public partial class NDIOutput : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; state and commands live in the view model.
        /// </summary>
        public NDIOutput()
        {
            InitializeComponent();
        }
    }
}
