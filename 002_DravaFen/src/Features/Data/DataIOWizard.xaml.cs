namespace DravaFen.Features.Data
{
    /// <summary>
    /// Interaction logic for DataIOWizard.xaml
    /// </summary>
    public partial class DataIOWizard
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public DataIOWizard()
        {
            InitializeComponent();
        }
    }
}
