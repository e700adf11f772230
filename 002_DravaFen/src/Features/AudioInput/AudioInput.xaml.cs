using System.Windows.Controls;

namespace DravaFen.Features.AudioInput
{
    /// <summary>
    /// Interaction logic for AudioInput.xaml
    /// </summary>
    public partial class AudioInput : UserControl
    {
        /// <summary>
        /// Code-behind holds only the generated initialisation.
        /// </summary>
        public AudioInput()
        {

            InitializeComponent();
        }
    }
}
