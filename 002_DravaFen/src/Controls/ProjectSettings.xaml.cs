using System.Windows;
using System.Windows.Controls;
using SymeBex.Extensions;
using SymeBex.FenreRia.Models;
using MPLATFORMLib;


namespace DravaFen.Controls
{
    /// <summary>
    /// Interaction logic for ProjectSettings.xaml
    /// </summary>
    public partial class ProjectSettings : UserControl
    {
        public ProjectSettings()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(ProjectSettings), new PropertyMetadata("New Project"));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        int lastCaretIndex;
        TextBox lastFocus = null;
        private void InsertButton_Click(object sender, RoutedEventArgs e)
        {
            int index = lastCaretIndex.Clamp(0, lastFocus.Text.Length);
            var text = lastFocus;
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var item = sender as TextBox;
            lastFocus = item;
            lastCaretIndex = item.CaretIndex;
        }
    }
}
