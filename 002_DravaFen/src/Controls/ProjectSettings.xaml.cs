/*
 * Lets the user insert tag placeholders into project text fields: each text box that loses focus
 * is remembered with its caret, and the insert button writes ${Name} for the selected tag at that
 * spot.
 */
using System.Windows;
using System.Windows.Controls;
using SymeBex.Extensions;
using SymeBex.FenreRia.Models;
using MPLATFORMLib;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Shared.TagBox;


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

        /// <summary>
        /// Both are set only by TextBox_LostFocus; until some text box has lost focus, inserting
        /// does nothing.
        /// </summary>
        int lastCaretIndex;
        TextBox lastFocus = null;
        private void InsertButton_Click(object sender, RoutedEventArgs e)
        {
            if (lastFocus == null) return;
            // Clamped because the text may have changed since focus left; for example caret 12 in
            // a text now 8 characters long inserts at 8.
            int index = lastCaretIndex.Clamp(0, lastFocus.Text.Length);
            var textBox = lastFocus;
            if (TagList.SelectedItem is TagSuggestion tag)
            {
                textBox.Text = textBox.Text.Insert(index, "${" + tag.Name + "}");
                // The text was set in code, so its binding source is updated explicitly here.
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
        }

        /// <summary>
        /// The project plan item picked in the tree becomes the plan's selected node.
        /// </summary>
        private void ProjectPlan_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            (DataContext as ViewModelLocator)?.DivePlanVM?.SelectedNode = e.NewValue as DirectoryNode;
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var item = sender as TextBox;
            lastFocus = item;
            lastCaretIndex = item.CaretIndex;
        }
    }
}
