using System.Windows;
using System.Windows.Controls;

namespace SymeBex.SubCUI.Controls
{
    /// <summary>
    /// Lays out SnapItems (its ItemsSource, or Items) on a grid of Cells x Cells equal cells; each
    /// item places itself by its Row/Column and spans.
    /// </summary>
    public class DragHost : ItemsControl
    {
        public const int Cells = 12;

        public DragHost()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AddHandler(LoadedEvent, new RoutedEventHandler((s, e) => AddCells((Grid)s)));
            ItemsPanel = new ItemsPanelTemplate(grid);
        }

        /// <summary>
        /// Clears the selection of every item.
        /// </summary>
        public void DeselectAll()
        {
            foreach (var item in Items.OfType<SnapItem>())
            {
                item.IsSelected = false;
            }
        }

        protected override bool IsItemItsOwnContainerOverride(object item) => item is SnapItem;

        protected override DependencyObject GetContainerForItemOverride() => new SnapItem();

        private static void AddCells(Grid grid)
        {
            if (grid.RowDefinitions.Count > 0)
            {
                return;
            }

            for (var i = 0; i < Cells; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }
        }
    }
}
