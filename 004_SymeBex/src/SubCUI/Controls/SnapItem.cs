/*
 * Row, Column and the spans are dependency properties. Their shared change callback copies them
 * into the Grid attached properties, which is how the host's Grid panel places the item. A press
 * records the start point and start cell and captures the mouse. Each move recomputes the cell
 * from the pixel offset. The release ends the drag and raises the events only if the cell changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SymeBex.SubCUI.Controls
{
    /// <summary>
    /// A tile of a DragHost: it sits on the host's 12 x 12 grid at Row/Column with RowSpan and
    /// ColumnSpan cells. Dragging it with the left button moves it a whole cell at a time; when the
    /// drag ends it reports the new cell rectangle (Left = column, Top = row, Width/Height = spans)
    /// through PositionUpdated, and UserModified tells that a user moved it.
    /// </summary>
    public class SnapItem : ContentControl
    {
        /// <summary>
        /// All four cell properties share OnCellChanged, so a change to any one of them rewrites
        /// all four Grid values.
        /// </summary>
        public static readonly DependencyProperty RowProperty = DependencyProperty.Register(nameof(Row), typeof(int), typeof(SnapItem), new PropertyMetadata(0, OnCellChanged));
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.Register(nameof(Column), typeof(int), typeof(SnapItem), new PropertyMetadata(0, OnCellChanged));
        public static readonly DependencyProperty RowSpanProperty = DependencyProperty.Register(nameof(RowSpan), typeof(int), typeof(SnapItem), new PropertyMetadata(1, OnCellChanged));
        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.Register(nameof(ColumnSpan), typeof(int), typeof(SnapItem), new PropertyMetadata(1, OnCellChanged));
        /// <summary>
        /// Has no change callback. A press sets it and DragHost.DeselectAll clears it.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(SnapItem), new PropertyMetadata(false));

        /// <summary>
        /// Null means no drag is in progress, so mouse moves and releases are ignored.
        /// </summary>
        private Point? dragStart;
        private int startRow;
        private int startColumn;

        public event EventHandler<Rect> PositionUpdated;

        public event EventHandler UserModified;

        public int Row { get => (int)GetValue(RowProperty); set => SetValue(RowProperty, value); }

        public int Column { get => (int)GetValue(ColumnProperty); set => SetValue(ColumnProperty, value); }

        public int RowSpan { get => (int)GetValue(RowSpanProperty); set => SetValue(RowSpanProperty, value); }

        public int ColumnSpan { get => (int)GetValue(ColumnSpanProperty); set => SetValue(ColumnSpanProperty, value); }

        public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            IsSelected = true;
            // The position is taken relative to the parent, not the item, because the item itself
            // moves during the drag and would shift its own coordinates.
            var host = Parent as IInputElement;
            dragStart = e.GetPosition(host);
            startRow = Row;
            startColumn = Column;
            // Capture keeps move and release events coming to this item even after the pointer
            // leaves it.
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragStart == null || !(Parent is FrameworkElement host) || host.ActualWidth <= 0 || host.ActualHeight <= 0)
            {
                return;
            }

            var now = e.GetPosition(host);
            // With a host 600 px wide, cellWidth is 50. Dragging 130 px right from column 2 gives
            // 2.6, which rounds to 3, so the item lands in column 5.
            var cellWidth = host.ActualWidth / DragHost.Cells;
            var cellHeight = host.ActualHeight / DragHost.Cells;
            // The clamp keeps the whole span on the grid: with ColumnSpan 4 the highest column is
            // 12 - 4 = 8.
            Column = Math.Clamp(startColumn + (int)Math.Round((now.X - dragStart.Value.X) / cellWidth), 0, DragHost.Cells - ColumnSpan);
            Row = Math.Clamp(startRow + (int)Math.Round((now.Y - dragStart.Value.Y) / cellHeight), 0, DragHost.Cells - RowSpan);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (dragStart == null)
            {
                return;
            }

            dragStart = null;
            ReleaseMouseCapture();
            // A click without movement only selects the item and raises no events.
            if (Row != startRow || Column != startColumn)
            {
                UserModified?.Invoke(this, EventArgs.Empty);
                // The Rect is in cells, not pixels: X = Column, Y = Row, Width = ColumnSpan,
                // Height = RowSpan.
                PositionUpdated?.Invoke(this, new Rect(Column, Row, ColumnSpan, RowSpan));
            }
        }

        private static void OnCellChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (SnapItem)d;
            Grid.SetRow(item, item.Row);
            Grid.SetColumn(item, item.Column);
            // Spans are floored at 1 because Grid rejects spans below 1.
            Grid.SetRowSpan(item, Math.Max(item.RowSpan, 1));
            Grid.SetColumnSpan(item, Math.Max(item.ColumnSpan, 1));
        }
    }
}
