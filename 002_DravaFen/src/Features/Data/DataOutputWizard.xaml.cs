namespace DravaFen.Features.Data
{
    /// <summary>
    /// Interaction logic for DataOutputWizard.xaml
    /// </summary>
    public partial class DataOutputWizard
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public DataOutputWizard()
        {
            InitializeComponent();
        }
    }
}
