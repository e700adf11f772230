/*
 * Hosts video tiles on a square grid drawn over a canvas. Each tile's position and size are held
 * as cell coordinates (CellX, CellY, CellsWide, CellsHigh) out of GridCount cells per side, and
 * the pixel size of a cell is recomputed from the canvas's current size whenever it is needed. A
 * press on a tile selects it and starts a drag that turns the pointer into a cell origin; edge
 * snapping is previewed while moving and applied on release. A press on empty canvas starts a
 * rubber-band drag that raises CreateTileRequested with the covered cell rectangle. Changes to the
 * bound Tiles collection arrive through a weak collection-changed handler, which renumbers z-order
 * and queues a single automatic layout on the dispatcher.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SoldeNia.WPF.Features.VideoInputs;
using SoldeNia.WPF.Shared.Abstractions;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using UserControl = System.Windows.Controls.UserControl;
using Vector = System.Windows.Vector;

namespace SoldeNia.WPF.Features.VideoStage;

/// <summary>
/// Provides a user interface for managing and displaying a collection of video tiles within a stage, including support for selection,
/// creation, resizing, and snapping operations.
/// </summary>
/// <remarks>StageControl enables interactive video stage layouts with features such as tile selection,
/// drag-and-drop positioning, snapping to stage edges, and dynamic grid adjustment. The control automatically handles tile ordering via
/// ZIndex. All layout and selection logic is handled internally; consumers typically set the
/// Tiles collection and handle CreateTileRequested events to respond to user-driven tile creation.</remarks>
public partial class StageControl : UserControl
{
    /// <summary>
    /// A press on empty canvas becomes a create drag only once the pointer moves this many pixels
    /// on either axis; smaller movement is treated as a click that just clears selection.
    /// </summary>
    private const double CreateDragThresholdPx = 6.0;
    /// <summary>
    /// Distance in pixels from a tile's bottom-right corner within which an unselected tile's
    /// resize thumb is shown at high opacity.
    /// </summary>
    private const double ResizeHandleProximityPx = 32.0;
    /// <summary>
    /// Snap hysteresis: a drag enters a zone within 30 px of the top, left or right edge but leaves
    /// it only beyond 60 px, so the preview does not flicker while the pointer hovers near the
    /// boundary.
    /// </summary>
    private const double SnapEnterThresholdPx = 30.0;
    private const double SnapExitThresholdPx = 60.0;

    /// <summary>
    /// Cell rectangle, not pixels, of the create-drag preview: X/Y are the origin cell and
    /// Width/Height are cell counts, as built by UpdateCreatePreview.
    /// </summary>
    public static readonly DependencyProperty CreatePreviewRectProperty =
        DependencyProperty.Register(nameof(CreatePreviewRect), typeof(Int32Rect), typeof(StageControl),
            new PropertyMetadata(default(Int32Rect)));

    public static readonly DependencyProperty CreatePreviewVisibleProperty =
        DependencyProperty.Register(nameof(CreatePreviewVisible), typeof(bool), typeof(StageControl),
            new PropertyMetadata(false));

    /// <summary>
    /// Cells per side of the square grid; both axes use the same count, so cells are not square
    /// when the canvas is not. Dragging, snapping and creation all work in these cells.
    /// </summary>
    public static readonly DependencyProperty GridCountProperty =
        DependencyProperty.Register(nameof(GridCount), typeof(int), typeof(StageControl),
            new PropertyMetadata(12));

    /// <summary>
    /// Changing the mode re-runs the automatic layout at once through LayoutMode_Changed.
    /// </summary>
    public static readonly DependencyProperty LayoutModeProperty =
        DependencyProperty.Register(nameof(LayoutMode), typeof(LayoutModes), typeof(StageControl),
            new PropertyMetadata(LayoutModes.Default, LayoutMode_Changed));

    /// <summary>
    /// Two-way by default, so a bound view model sees selection made by clicks; the change callback
    /// keeps each tile's IsSelected flag in step.
    /// </summary>
    public static readonly DependencyProperty SelectedTileProperty =
        DependencyProperty.Register(nameof(SelectedTile), typeof(VideoWindow), typeof(StageControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                SelectedTilePropertyChanged));

    /// <summary>
    /// Cell rectangle of the snap target shown while dragging, filled from GetSnapRect.
    /// </summary>
    public static readonly DependencyProperty SnapPreviewRectProperty =
        DependencyProperty.Register(nameof(SnapPreviewRect), typeof(Int32Rect), typeof(StageControl),
            new PropertyMetadata(default(Int32Rect)));

    public static readonly DependencyProperty SnapPreviewVisibleProperty =
        DependencyProperty.Register(nameof(SnapPreviewVisible), typeof(bool), typeof(StageControl),
            new PropertyMetadata(false));

    /// <summary>
    /// Pixel height of the stage canvas, published with a private setter and refreshed on Loaded
    /// and SizeChanged.
    /// </summary>
    public static readonly DependencyProperty StageHeightProperty =
        DependencyProperty.Register(nameof(StageHeight), typeof(double), typeof(StageControl), new PropertyMetadata(0.0));

    public static readonly DependencyProperty StageWidthProperty =
        DependencyProperty.Register(nameof(StageWidth), typeof(double), typeof(StageControl), new PropertyMetadata(0.0));

    /// <summary>
    /// Assigning a new collection moves the change subscription from the old collection to the new
    /// one and queues a layout.
    /// </summary>
    public static readonly DependencyProperty TilesProperty =
        DependencyProperty.Register(nameof(Tiles), typeof(ObservableCollection<VideoWindow>), typeof(StageControl),
            new PropertyMetadata(Tiles_Changed));

    /// <summary>
    /// Read before the handle-opacity update and before a create drag starts.
    /// </summary>
    private readonly bool isResizing;
    /// <summary>
    /// Set once a create drag passes CreateDragThresholdPx; until then a release counts as a plain
    /// click and no tile is requested.
    /// </summary>
    private bool createHasMoved;
    private Point createStartMousePos;
    /// <summary>
    /// Snap zone the current drag is in. GetSnapModeWithHysteresis reads it to choose between the
    /// enter and exit thresholds, and mouse-up applies it.
    /// </summary>
    private SnapMode currentSnapMode = SnapMode.None;
    // Drag grab pivot (pixel offset from tile’s top-left at grab time)
    private double dragGrabOffsetXPx;
    private double dragGrabOffsetYPx;
    /// <summary>
    /// Tile being moved; non-null only between a tile press that starts a drag and the following
    /// mouse-up.
    /// </summary>
    private VideoWindow? dragTarget;
    private bool isCreating;
    private bool isDragging;
    /// <summary>
    /// Set on Unloaded or when the main window closes; RequestLayout does nothing while it is true.
    /// </summary>
    private bool isUnloaded;
    /// <summary>
    /// Last queued layout operation; while it is still pending, further RequestLayout calls are
    /// folded into it.
    /// </summary>
    private DispatcherOperation? pendingLayoutOp;
    /// <summary>
    /// Collection currently subscribed to, kept so DetachTiles removes the handler from that same
    /// instance even after Tiles has been replaced.
    /// </summary>
    private INotifyCollectionChanged? tilesNotify;

    /// <summary>
    /// Wires the lifecycle events only; the Tiles subscription is made in Loaded and in
    /// Tiles_Changed.
    /// </summary>
    public StageControl()
    {
        InitializeComponent();

        Loaded += StageControl_Loaded;
        Unloaded += StageControl_Unloaded;
        SizeChanged += StageControl_SizeChanged;

        // Dereferences Application.Current.MainWindow, so a main window must exist when the
        // control is constructed.
        Application.Current.MainWindow.Closed += MainWindow_Closed;
    }

    /// <summary>
    /// Raised on mouse-up of a create drag that moved past the threshold, carrying the covered cell
    /// rectangle; the control adds no tile itself.
    /// </summary>
    public event EventHandler<CreateTileEventArgs>? CreateTileRequested;

    public Int32Rect CreatePreviewRect
    {
        get => (Int32Rect)GetValue(CreatePreviewRectProperty);
        set => SetValue(CreatePreviewRectProperty, value);
    }

    public bool CreatePreviewVisible
    {
        get => (bool)GetValue(CreatePreviewVisibleProperty);
        set => SetValue(CreatePreviewVisibleProperty, value);
    }

    public int GridCount
    {
        get => (int)GetValue(GridCountProperty);
        set => SetValue(GridCountProperty, value);
    }

    public LayoutModes LayoutMode
    {
        get => (LayoutModes)GetValue(LayoutModeProperty);
        set => SetValue(LayoutModeProperty, value);
    }

    public VideoWindow? SelectedTile
    {
        get => (VideoWindow?)GetValue(SelectedTileProperty);
        set => SetValue(SelectedTileProperty, value);
    }

    public Int32Rect SnapPreviewRect
    {
        get => (Int32Rect)GetValue(SnapPreviewRectProperty);
        set => SetValue(SnapPreviewRectProperty, value);
    }

    public bool SnapPreviewVisible
    {
        get => (bool)GetValue(SnapPreviewVisibleProperty);
        set => SetValue(SnapPreviewVisibleProperty, value);
    }

    /// <summary>
    /// The canvas the tiles sit on; its actual size sets the cell size.
    /// </summary>
    public Canvas StageCanvasElement => StageCanvas;

    public double StageHeight
    {
        get => (double)GetValue(StageHeightProperty);
        private set => SetValue(StageHeightProperty, value);
    }

    public double StageWidth
    {
        get => (double)GetValue(StageWidthProperty);
        private set => SetValue(StageWidthProperty, value);
    }

    public ObservableCollection<VideoWindow>? Tiles
    {
        get => (ObservableCollection<VideoWindow>?)GetValue(TilesProperty);
        set => SetValue(TilesProperty, value);
    }

    /// <summary>
    /// Clamps to the range 0 to 1; keeps the relative grab point inside the tile when it is
    /// restored from snap.
    /// </summary>
    private static double Clamp01(double v)
    {
        if (v < 0) return 0;
        if (v > 1) return 1;
        return v;
    }

    [System.Diagnostics.Conditional("DEBUG")]
    private static void D(string message)
    {
    }

    /// <summary>
    /// Looks up the resize thumb under either of two names in the tile's name scope; when neither
    /// is found, handle-opacity tracking is not wired for that tile.
    /// </summary>
    private static Thumb? FindResizeThumb(VideoWindow item)
    {
        return item.FindName("ResizeHandleElement") as Thumb ?? item.FindName("ResizeHandle") as Thumb;
    }

    /// <summary>
    /// Maps a snap mode to a literal cell rectangle sized for a 12-cell grid: Left is the left half
    /// (0,0,6,12), Right the right half (6,0,6,12), and Top or any other mode the whole stage
    /// (0,0,12,12).
    /// </summary>
    private static (int x, int y, int w, int h) GetSnapRect(SnapMode mode)
    {
        switch (mode)
        {
            case SnapMode.Left: return (0, 0, 6, 12);
            case SnapMode.Right: return (6, 0, 6, 12);
            case SnapMode.Top: return (0, 0, 12, 12);
            default: return (0, 0, 12, 12);
        }
    }

    /// <summary>
    /// Walks up the visual tree from the event's original source, so a press on the tile's
    /// ResizeThumb or anything inside it is not turned into a move.
    /// </summary>
    private static bool IsFromResizeThumb(DependencyObject? source, VideoWindow owner)
    {
        if (source == null) return false;

        for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
            if (ReferenceEquals(current, owner.ResizeThumb))
                return true;

        return false;
    }

    /// <summary>
    /// Re-lays out the current tiles in the new mode; LayoutVideos is called without a grid count
    /// here, so its default of 12 applies.
    /// </summary>
    private static void LayoutMode_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not StageControl control) return;
        IEnumerable<VideoWindow> videos = control.Tiles ?? Enumerable.Empty<VideoWindow>();
        LayoutVideos(videos, control.LayoutMode);
    }

    /// <summary>
    /// Assigns cell rectangles from a fixed table keyed on the tile count and each tile's index in
    /// enumeration order. Only the combinations listed get a position; any other tile keeps the
    /// cells it already has.
    /// </summary>
    private static void LayoutVideos(IEnumerable<VideoWindow> videos, LayoutModes mode, int gridCount = 12)
    {
        int total = videos.Count();

        for (var i = 0; i < total; i++)
        {
            VideoWindow? window = videos.ElementAt(i);
            if (window is null) continue;

            // A single tile fills the whole grid in either mode, and the method returns because
            // nothing else needs placing.
            if (total == 1 && i == 0)
            {
                window.CellX = 0;
                window.CellY = 0;
                window.CellsHigh = gridCount;
                window.CellsWide = gridCount;
                return;
            }

            // Default mode: 2 tiles split into left and right halves; 3 put two quarters on top
            // and a full-width half below; 4 form 2x2 quarters; 5 put three thirds on top and two
            // halves below; 6 form thirds by halves. With gridCount 12 and 6 tiles, tile 5 sits at
            // cell (8,6) and is 4 wide and 6 high.
            if (mode == LayoutModes.Default)
                if (total == 2 && i == 0)
                {
                    window.CellX = 0;
                    window.CellY = 0;
                    window.CellsHigh = gridCount;
                    window.CellsWide = gridCount / 2;
                }
                else if (total == 2 && i == 1)
                {
                    window.CellX = gridCount / 2;
                    window.CellY = 0;
                    window.CellsHigh = gridCount;
                    window.CellsWide = gridCount / 2;
                }
                else if (total is 3 or 4 && i == 0)
                {
                    window.CellX = 0;
                    window.CellY = 0;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 2;
                }
                else if (total is 3 or 4 && i == 1)
                {
                    window.CellX = gridCount / 2;
                    window.CellY = 0;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 2;
                }
                else if (total == 3 && i == 2)
                {
                    window.CellX = 0;
                    window.CellY = gridCount / 2;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount;
                }
                else if (total == 4 && i == 2)
                {
                    window.CellX = 0;
                    window.CellY = gridCount / 2;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 2;
                }
                else if (total == 4 && i == 3)
                {
                    window.CellX = gridCount / 2;
                    window.CellY = gridCount / 2;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 2;
                }
                else if (total is 5 or 6 && i == 0)
                {
                    window.CellX = 0;
                    window.CellY = 0;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 3;
                }
                else if (total is 5 or 6 && i == 1)
                {
                    window.CellX = gridCount / 3;
                    window.CellY = 0;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 3;
                }
                else if (total is 5 or 6 && i == 2)
                {
                    // Integer division happens before the multiply: 12 gives 12/3*2 = 8, and 10
                    // gives 3*2 = 6.
                    window.CellX = gridCount / 3 * 2;
                    window.CellY = 0;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 3;
                }
                else if (total == 5 && i == 3)
                {
                    window.CellX = 0;
                    window.CellY = gridCount / 2;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 2;
                }
                else if (total == 5 && i == 4)
                {
                    window.CellX = gridCount / 2;
                    window.CellY = gridCount / 2;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 2;
                }
                else if (total == 6 && i == 3)
                {
                    window.CellX = 0;
                    window.CellY = gridCount / 2;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 3;
                }
                else if (total == 6 && i == 4)
                {
                    window.CellX = gridCount / 3;
                    window.CellY = gridCount / 2;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 3;
                }
                else if (total == 6 && i == 5)
                {
                    // Divides in floating point and truncates afterwards; for a grid count of 12
                    // this gives 8.
                    window.CellX = (int)(gridCount / 3.0 * 2);
                    window.CellY = gridCount / 2;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 3;
                }

            // PriorityLeft gives the first tile the left two thirds at full height, then stacks
            // the others in the right third: one full-height tile for 2, two halves for 3, three
            // thirds for 4. With gridCount 12, (int)(12 / 1.5) is 8, so the right column starts at
            // cell 8 and is 4 wide. The rows used for four tiles are the literal cells 0, 4 and 8.
            if (mode == LayoutModes.PriorityLeft)
            {
                if (i == 0)
                {
                    window.CellX = 0;
                    window.CellY = 0;
                    window.CellsHigh = gridCount;
                    window.CellsWide = (int)(gridCount / 1.5);
                }

                if (total == 2 && i == 1)
                {
                    window.CellX = (int)(gridCount / 1.5);
                    window.CellY = 0;
                    window.CellsHigh = gridCount;
                    window.CellsWide = gridCount / 3;
                }

                if (total == 3 && i == 1)
                {
                    window.CellX = (int)(gridCount / 1.5);
                    window.CellY = 0;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 3;
                }

                if (total == 3 && i == 2)
                {
                    window.CellX = (int)(gridCount / 1.5);
                    window.CellY = gridCount / 2;
                    window.CellsHigh = gridCount / 2;
                    window.CellsWide = gridCount / 3;
                }

                if (total == 4 && i == 1)
                {
                    window.CellX = (int)(gridCount / 1.5);
                    window.CellY = 0;
                    window.CellsHigh = gridCount / 3;
                    window.CellsWide = gridCount / 3;
                }

                if (total == 4 && i == 2)
                {
                    window.CellX = (int)(gridCount / 1.5);
                    window.CellY = 4;
                    window.CellsHigh = gridCount / 3;
                    window.CellsWide = gridCount / 3;
                }

                if (total == 4 && i == 3)
                {
                    window.CellX = (int)(gridCount / 1.5);
                    window.CellY = 8;
                    window.CellsHigh = gridCount / 3;
                    window.CellsWide = gridCount / 3;
                }
            }
        }
    }

    /// <summary>
    /// Clears IsSelected on the tile that was selected and sets it on the new one, so the flag
    /// follows every change made through this property.
    /// </summary>
    private static void SelectedTilePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not StageControl) return;

        if (e.OldValue is VideoWindow oldV) oldV.IsSelected = false;
        if (e.NewValue is VideoWindow newV) newV.IsSelected = true;
    }

    /// <summary>
    /// Runs when Tiles is replaced. It unsubscribes from the old collection, subscribes to the new
    /// one if that raises change notifications, and queues a layout.
    /// </summary>
    private static void Tiles_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not StageControl self) return;

        self.DetachTiles();
        self.AttachTiles(e.NewValue);
        self.RequestLayout();
    }

    /// <summary>
    /// Saves the current cell rectangle into the PreSnap fields before overwriting it, so
    /// RestoreFromSnapUnderMouse can give the tile back its earlier size when it is next grabbed;
    /// IsSnapped tells that method to do so.
    /// </summary>
    private void ApplySnap(VideoWindow item, SnapMode mode)
    {
        item.PreSnapCellX = item.CellX;
        item.PreSnapCellY = item.CellY;
        item.PreSnapCellsWide = item.CellsWide;
        item.PreSnapCellsHigh = item.CellsHigh;

        item.IsSnapped = true;

        (var x, var y, var w, var h) = GetSnapRect(mode);
        item.CellX = x;
        item.CellY = y;
        item.CellsWide = w;
        item.CellsHigh = h;
    }

    /// <summary>
    /// Uses the weak event manager, so the collection does not keep this control alive. A value
    /// that is not INotifyCollectionChanged leaves nothing subscribed.
    /// </summary>
    private void AttachTiles(object? newValue)
    {
        if (newValue is INotifyCollectionChanged notify)
        {
            tilesNotify = notify;
            CollectionChangedEventManager.AddHandler(notify, Tiles_CollectionChanged);
        }
    }

    /// <summary>
    /// Puts the tile one above the current highest z, renumbers, and selects it. Example: A, B and
    /// C at z 0, 1 and 2 with A as the target: A becomes 3, then renumbering gives B 0, C 1 and A
    /// 2.
    /// </summary>
    private void BringToFront(VideoWindow target)
    {
        if (Tiles == null || Tiles.Count == 0)
            return;

        var maxZ = Tiles.Max(t => t.ZIndex);

        target.ZIndex = maxZ + 1;
        NormalizeZIndices();
        SelectedTile = target;
    }

    /// <summary>
    /// Resets only the tracked mode and the visibility; SnapPreviewRect keeps its last value. The
    /// reset mode also makes the next hysteresis check use the enter threshold.
    /// </summary>
    private void ClearSnapPreview()
    {
        currentSnapMode = SnapMode.None;
        SnapPreviewVisible = false;
    }

    private void DetachTiles()
    {
        if (tilesNotify != null)
        {
            CollectionChangedEventManager.RemoveHandler(tilesNotify, Tiles_CollectionChanged);
            tilesNotify = null;
        }
    }

    /// <summary>
    /// Falls back when there is no current application, the key is missing, or the resource is not
    /// a Brush.
    /// </summary>
    private Brush? GetBrush(string key, Brush fallback)
    {
        return Application.Current?.Resources[key] as Brush ?? fallback;
    }

    /// <summary>
    /// Pixel size of one cell, found by dividing canvas width and height by GridCount; 1200x600
    /// with 12 cells gives 100x50. Returns zero metrics before the canvas has a size or when
    /// GridCount is not positive, and callers treat zero as 'cannot position'.
    /// </summary>
    private GridMetrics GetCellSize()
    {
        var stageW = StageCanvas.ActualWidth;
        var stageH = StageCanvas.ActualHeight;

        if (stageW <= 0 || stageH <= 0 || GridCount <= 0) return new GridMetrics(0, 0);
        return new GridMetrics(stageW / GridCount, stageH / GridCount);
    }

    /// <summary>
    /// Outside any zone, entry is tested in the order Top, Left, Right, so a pointer in the
    /// top-left corner snaps Top. Inside a zone only that zone's wider exit test applies: after
    /// entering Left at x=25, x=50 stays Left and x=61 returns None. A change from one zone to
    /// another passes through None on one move first.
    /// </summary>
    private SnapMode GetSnapModeWithHysteresis(Point mousePos)
    {
        var stageW = StageCanvas.ActualWidth;
        var stageH = StageCanvas.ActualHeight;

        if (stageW <= 0 || stageH <= 0) return SnapMode.None;

        if (currentSnapMode == SnapMode.None)
        {
            if (mousePos.Y <= SnapEnterThresholdPx) return SnapMode.Top;
            if (mousePos.X <= SnapEnterThresholdPx) return SnapMode.Left;
            if (mousePos.X >= stageW - SnapEnterThresholdPx) return SnapMode.Right;
            return SnapMode.None;
        }

        switch (currentSnapMode)
        {
            case SnapMode.Top:
                if (mousePos.Y <= SnapExitThresholdPx) return SnapMode.Top;
                return SnapMode.None;
            case SnapMode.Left:
                if (mousePos.X <= SnapExitThresholdPx) return SnapMode.Left;
                return SnapMode.None;
            case SnapMode.Right:
                if (mousePos.X >= stageW - SnapExitThresholdPx) return SnapMode.Right;
                return SnapMode.None;
            default:
                return SnapMode.None;
        }
    }

    /// <summary>
    /// Hooks a tile's events when it loads; each -= before += keeps a handler from being attached
    /// twice if the tile loads again. The preview mouse handlers are added with handledEventsToo
    /// set to true, so they run even when an inner element has already handled the event.
    /// </summary>
    private void GridRectangle_Loaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not VideoWindow item) return;

        item.CloseRequested -= Item_CloseRequested;
        item.CloseRequested += Item_CloseRequested;

        item.BringToFrontRequested -= Item_BringToFrontRequested;
        item.BringToFrontRequested += Item_BringToFrontRequested;

        item.SendToBackRequested -= Item_SendToBackRequested;
        item.SendToBackRequested += Item_SendToBackRequested;

        item.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Item_PreviewMouseLeftButtonDown), true);
        item.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(Item_PreviewMouseMove), true);
        item.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(Item_PreviewMouseLeftButtonUp), true);

        // Tracking of handle opacity on mouse move and mouse leave is wired only for tiles that
        // have a resize thumb; the thumb's Tag points back to its tile.
        var thumb = FindResizeThumb(item);
        if (thumb != null)
        {
            thumb.Tag = item;

            item.MouseMove -= Item_MouseMoveForHandle;
            item.MouseMove += Item_MouseMoveForHandle;
            item.MouseLeave -= Item_MouseLeave;
            item.MouseLeave += Item_MouseLeave;
        }

        // Pushes the tile's stored z value to the canvas panel, so the visual stacking matches
        // ZIndex from first display.
        Panel.SetZIndex(item, item.ZIndex);

        if (item.CanModify) item.Cursor = Cursors.SizeAll;
    }

    /// <summary>
    /// Undoes the subscriptions to the tile's own events and the handle tracking made in
    /// GridRectangle_Loaded.
    /// </summary>
    private void GridRectangle_Unloaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not VideoWindow item) return;

        item.BringToFrontRequested -= Item_BringToFrontRequested;
        item.SendToBackRequested -= Item_SendToBackRequested;
        item.CloseRequested -= Item_CloseRequested;

        item.MouseMove -= Item_MouseMoveForHandle;
        item.MouseLeave -= Item_MouseLeave;
    }

    private void Item_BringToFrontRequested(object? sender, EventArgs e)
    {
        if (sender is not VideoWindow item) return;

        BringToFront(item);
    }

    /// <summary>
    /// Removing the tile from Tiles raises Tiles_CollectionChanged, which also clears SelectedTile
    /// if it is this tile and queues a layout.
    /// </summary>
    private void Item_CloseRequested(object? sender, EventArgs e)
    {
        if (sender is not VideoWindow item) return;

        // Clear selection first (also makes MainWindow hide settings panel)
        if (SelectedTile != null && ReferenceEquals(SelectedTile, item.DataContext))
            SelectedTile = null;

        Tiles?.Remove(item);
    }

    /// <summary>
    /// Returns the resize handle to its idle opacity when the pointer leaves the tile.
    /// </summary>
    private void Item_MouseLeave(object? sender, MouseEventArgs e)
    {
        if (sender is not VideoWindow item) return;

        var thumb = FindResizeThumb(item);
        if (thumb is null) return;

        thumb.Opacity = 0.2;
    }

    /// <summary>
    /// For unselected tiles, handle opacity follows the pointer: 0.85 within 32 px of both the
    /// right and bottom edges, otherwise 0.2. On a 300x200 tile, (280, 180) is 20 px from each edge
    /// and gives 0.85; (200, 180) is 100 px from the right and gives 0.2.
    /// </summary>
    private void Item_MouseMoveForHandle(object? sender, MouseEventArgs e)
    {
        if (isResizing) return;
        if (sender is not VideoWindow item) return;

        var thumb = FindResizeThumb(item);
        if (thumb is null) return;

        // selected tile always visible handle
        if (ReferenceEquals(item.DataContext, SelectedTile))
        {
            thumb.Opacity = 0.95;
            return;
        }

        var p = e.GetPosition(item);

        var distFromRight = item.ActualWidth - p.X;
        var distFromBottom = item.ActualHeight - p.Y;

        // A negative distance means the pointer is past that edge, which does not count as near.
        var near =
            distFromRight >= 0 && distFromBottom >= 0 &&
            distFromRight <= ResizeHandleProximityPx &&
            distFromBottom <= ResizeHandleProximityPx;

        thumb.Opacity = near ? 0.85 : 0.2;
    }

    /// <summary>
    /// Starts a tile drag. Presses on the resize thumb, the close button or the pin button are left
    /// to those elements, and tiles that cannot be modified are ignored. When the grid has no size,
    /// the press clears drag state without selecting.
    /// </summary>
    private void Item_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not VideoWindow item) return;

        if (!item.CanModify) return;

        if (IsFromResizeThumb(e.OriginalSource as DependencyObject, item)) return;
        if (UIHelpers.IsFromElement(e.OriginalSource as DependencyObject, item.CloseButton)) return;
        if (UIHelpers.IsFromElement(e.OriginalSource as DependencyObject, item.PinButton)) return;

        // selection by Mouse Down, without drag
        var m = GetCellSize();
        if (m.CellW <= 0 || m.CellH <= 0)
        {
            isDragging = false;
            dragTarget = null;
            return;
        }

        // Selecting on press, not on release, means a click without movement still selects the
        // tile; a snap preview left over from an earlier drag is hidden.
        SelectedTile = item;
        ClearSnapPreview();

        // pinned items: selection only, no drag
        if (item.IsPinned)
        {
            item.PlayPinnedFeedback();
            e.Handled = true;
            return;
        }

        // From here until mouse-up, Item_PreviewMouseMove moves dragTarget.
        dragTarget = item;
        isDragging = true;

        var mousePos = e.GetPosition(StageCanvas);

        // Optional: debug coordinate spaces
        LogSpaces(item, mousePos);

        // If snapped: relative restore so the tile "appears" under the mouse
        Point tileTopLeftWhenGrabbed;
        if (item.IsSnapped)
        {
            RestoreFromSnapUnderMouse(item, mousePos);

            // Recompute after restore
            mousePos = e.GetPosition(StageCanvas);

            // Layout has not run yet, so take the restored top-left from the cells
            tileTopLeftWhenGrabbed = new Point(item.CellX * m.CellW, item.CellY * m.CellH);
        }
        else
        {
            // An unsnapped tile uses its rendered top-left on the canvas, so the grab offset
            // matches exactly where the press landed.
            tileTopLeftWhenGrabbed = item.TransformToAncestor(StageCanvas).Transform(new Point(0, 0));
        }

        // Compute grab pivot (pixel offset from tile top-left)
        dragGrabOffsetXPx = mousePos.X - tileTopLeftWhenGrabbed.X;
        dragGrabOffsetYPx = mousePos.Y - tileTopLeftWhenGrabbed.Y;

        // Capturing the mouse keeps move and up events coming to this tile while the pointer
        // leaves it during the drag.
        item.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Ends a drag. If the pointer was in a snap zone at release, the tile takes the snap rectangle
    /// in place of the cell position set while moving. It runs for any tile's mouse-up but does
    /// nothing when no drag is active.
    /// </summary>
    private void Item_PreviewMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (dragTarget == null) return;

        if (currentSnapMode != SnapMode.None) ApplySnap(dragTarget, currentSnapMode);

        ClearSnapPreview();

        isDragging = false;
        dragTarget?.ReleaseMouseCapture();
        dragTarget = null;

        e.Handled = true;
    }

    /// <summary>
    /// Turns the pointer into a cell origin. Subtracting the grab offset gives the tile's intended
    /// top-left in pixels, and adding half a cell before flooring rounds it to the nearest cell.
    /// With 100x50 cells, pointer (490, 220) and offset (30, 20): left 460 gives floor(510/100) =
    /// 5, and top 200 gives floor(225/50) = 4.
    /// </summary>
    private void Item_PreviewMouseMove(object? sender, MouseEventArgs e)
    {
        if (!isDragging || dragTarget == null) return;

        var mousePos = e.GetPosition(StageCanvas);

        // Snap zones are judged from the raw pointer position, not from the tile's edges, and are
        // updated before the cell-size check.
        var newMode = GetSnapModeWithHysteresis(mousePos);
        if (newMode != currentSnapMode)
        {
            currentSnapMode = newMode;
            if (currentSnapMode == SnapMode.None)
                ClearSnapPreview();
            else
                ShowSnapPreview(currentSnapMode);
        }

        var m = GetCellSize();
        if (m.CellW <= 0 || m.CellH <= 0)
            return;

        double tileLeftPx = mousePos.X - dragGrabOffsetXPx;
        double tileTopPx = mousePos.Y - dragGrabOffsetYPx;

        int cellX = (int)Math.Floor((tileLeftPx + m.CellW / 2.0) / m.CellW);
        int cellY = (int)Math.Floor((tileTopPx + m.CellH / 2.0) / m.CellH);

        if (dragTarget == null)
            return;

        // Clamping keeps the whole tile inside the grid; a 6-wide tile on a 12-cell grid can have
        // a CellX from 0 to 6.
        var maxX = GridCount - dragTarget.CellsWide;
        var maxY = GridCount - dragTarget.CellsHigh;

        cellX = Math.Max(0, Math.Min(maxX, cellX));
        cellY = Math.Max(0, Math.Min(maxY, cellY));

        // Cells are written only when they change, so movement within one cell sets no properties.
        if (cellX != dragTarget.CellX || cellY != dragTarget.CellY)
        {
            dragTarget.CellX = cellX;
            dragTarget.CellY = cellY;
        }

        e.Handled = true;
    }

    private void Item_SendToBackRequested(object? sender, EventArgs e)
    {
        if (sender is not VideoWindow item) return;

        SendToBack(item);
    }

    private void LogSpaces(VideoWindow item, Point mouseInStage)
    {
        var stageW = StageCanvas.ActualWidth;
        var stageH = StageCanvas.ActualHeight;

        var cellW = GridCount > 0 ? stageW / GridCount : double.NaN;
        var cellH = GridCount > 0 ? stageH / GridCount : double.NaN;

        var mouseInWindow = Mouse.GetPosition(Root);
        var tileInStage = item.TransformToAncestor(StageCanvas).Transform(new Point(0, 0));
        _ = new Point(item.CellX * cellW, item.CellY * cellH);
    }

    /// <summary>
    /// Marks the control as unloaded when the main window closes, so RequestLayout stops queuing
    /// work.
    /// </summary>
    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        isUnloaded = true;
    }

    /// <summary>
    /// Renumbers tiles to consecutive z values 0..n-1 in their current stacking order and pushes
    /// each value to Panel.ZIndex; OrderBy is stable, so tiles with equal z keep their collection
    /// order.
    /// </summary>
    private void NormalizeZIndices()
    {
        if (Tiles == null || Tiles.Count == 0)
            return;

        var z = 0;
        foreach (var t in Tiles.OrderBy(t => t.ZIndex))
        {
            t.ZIndex = z;
            Panel.SetZIndex(t, z);
            z++;
        }
    }

    /// <summary>
    /// Rebuilds the dot grid from scratch, with (GridCount+1)^2 dots at cell corners and every
    /// third row-and-column crossing drawn larger in the accent brush. With 12 cells that is 169
    /// dots, 25 of them accented (0, 3, 6, 9, 12 on each axis). Each dot is centered on its corner
    /// by offsetting half its size and does not hit-test, so clicks reach the canvas.
    /// </summary>
    private void RedrawGrid()
    {
        if (StageCanvas.ActualWidth <= 0 || StageCanvas.ActualHeight <= 0 || GridCount <= 0)
            return;

        GridOverlay.Children.Clear();

        var w = StageCanvas.ActualWidth;
        var h = StageCanvas.ActualHeight;

        var cellW = w / GridCount;
        var cellH = h / GridCount;

        var fill = GetBrush("TextFillColorTertiaryBrush", Brushes.Gray)!;
        var accent = GetBrush("SystemAccentColorPrimaryBrush", Brushes.DodgerBlue)!;

        double dotSize = 2;
        double accentDotSize = 4;

        for (var gy = 0; gy <= GridCount; gy++)
            for (var gx = 0; gx <= GridCount; gx++)
            {
                var isAccent = gx % 3 == 0 && gy % 3 == 0;

                var d = isAccent ? accentDotSize : dotSize;
                var b = isAccent ? accent : fill;

                var x = gx * cellW;
                var y = gy * cellH;

                var dot = new Ellipse
                {
                    Width = d,
                    Height = d,
                    Fill = b,
                    SnapsToDevicePixels = true,
                    IsHitTestVisible = false
                };

                Canvas.SetLeft(dot, x - d / 2);
                Canvas.SetTop(dot, y - d / 2);

                RenderOptions.SetEdgeMode(dot, EdgeMode.Aliased);

                GridOverlay.Children.Add(dot);
            }
    }

    /// <summary>
    /// Queues one LayoutVideos pass at Loaded priority, so several tile changes made in one burst
    /// produce a single layout. A call from another thread is first run synchronously on the UI
    /// thread through Dispatcher.Invoke.
    /// </summary>
    private void RequestLayout()
    {
        if (isUnloaded)
            return;

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RequestLayout);
            return;
        }

        // A layout that is still waiting will read the latest Tiles when it runs, so a second one
        // is not queued.
        if (pendingLayoutOp is not null && pendingLayoutOp.Status is DispatcherOperationStatus.Pending)
            return;

        pendingLayoutOp = Dispatcher.BeginInvoke(() =>
        {
            // Tiles, LayoutMode and GridCount are read when the operation runs, not when it was
            // queued.
            LayoutVideos(Tiles ?? Enumerable.Empty<VideoWindow>(), LayoutMode, GridCount);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Restores a snapped tile to its saved size while keeping the grab point at the same relative
    /// spot under the pointer. With 100x50 cells, a Left-snapped tile (0,0,6,12) is 600x600 px, and
    /// a press at (300, 150) lies at 50% and 25% of it. Restored to 4x4 cells (400x200 px), that
    /// point sits 200 and 50 px in, so left is 100 and top 100, giving cell (1, 2).
    /// </summary>
    private void RestoreFromSnapUnderMouse(VideoWindow tile, Point mousePos)
    {
        var m = GetCellSize();
        if (m.CellW <= 0 || m.CellH <= 0)
            return;

        var snapX = tile.CellX * m.CellW;
        var snapY = tile.CellY * m.CellH;
        // A floor of 1 px keeps the divisions below from dividing by zero.
        var snapW = Math.Max(1.0, tile.CellsWide * m.CellW);
        var snapH = Math.Max(1.0, tile.CellsHigh * m.CellH);

        var offsetXPx = mousePos.X - snapX;
        var offsetYPx = mousePos.Y - snapY;

        // Clamping keeps the grab point within the tile even when the pointer lies outside the
        // snapped cell rectangle.
        var relX = Clamp01(offsetXPx / snapW);
        var relY = Clamp01(offsetYPx / snapH);

        var restoreW = tile.PreSnapCellsWide;
        var restoreH = tile.PreSnapCellsHigh;

        tile.CellsWide = restoreW;
        tile.CellsHigh = restoreH;
        tile.CellX = tile.PreSnapCellX;
        tile.CellY = tile.PreSnapCellY;
        tile.IsSnapped = false;

        var restoreWpx = Math.Max(1.0, tile.CellsWide * m.CellW);
        var restoreHpx = Math.Max(1.0, tile.CellsHigh * m.CellH);
        var expectedOffsetXpx = relX * restoreWpx;
        var expectedOffsetYpx = relY * restoreHpx;

        var desiredLeft = mousePos.X - expectedOffsetXpx;
        var desiredTop = mousePos.Y - expectedOffsetYpx;

        // Math.Round defaults to rounding halves to even, so a position exactly halfway between
        // cells goes to the even-numbered cell.
        var desiredCellX = (int)Math.Round(desiredLeft / m.CellW);
        var desiredCellY = (int)Math.Round(desiredTop / m.CellH);

        // Clamped with the restored size so the tile stays fully inside the grid.
        desiredCellX = Math.Max(0, Math.Min(GridCount - restoreW, desiredCellX));
        desiredCellY = Math.Max(0, Math.Min(GridCount - restoreH, desiredCellY));

        tile.CellX = desiredCellX;
        tile.CellY = desiredCellY;
    }

    /// <summary>
    /// Mirrors BringToFront: puts the tile below the lowest z, renumbers, and selects it. With z 0,
    /// 1 and 2 and the target at 2, the target becomes -1, then renumbering gives it 0 and the
    /// others 1 and 2.
    /// </summary>
    private void SendToBack(VideoWindow target)
    {
        if (Tiles == null || Tiles.Count == 0)
            return;

        var minZ = Tiles.Min(t => t.ZIndex);

        target.ZIndex = minZ - 1;
        NormalizeZIndices();

        SelectedTile = target;
    }

    /// <summary>
    /// Shows the cell rectangle the dragged tile will take if released now.
    /// </summary>
    private void ShowSnapPreview(SnapMode mode)
    {
        (var x, var y, var w, var h) = GetSnapRect(mode);
        SnapPreviewRect = new Int32Rect(x, y, w, h);
        SnapPreviewVisible = true;
    }

    /// <summary>
    /// Clears selection only when the press lands on the canvas itself; presses inside tiles have a
    /// different OriginalSource, and grid dots do not hit-test.
    /// </summary>
    private void StageCanvas_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, StageCanvas))
            SelectedTile = null;
    }

    /// <summary>
    /// Starts a create drag from a press on bare canvas; it is ignored while a tile is being
    /// dragged or resized. Capturing on the canvas keeps move and up events coming while the
    /// pointer leaves it.
    /// </summary>
    private void StageCanvas_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, StageCanvas))
            return;

        if (isDragging || isResizing)
            return;

        SelectedTile = null;

        ClearSnapPreview();

        isCreating = true;
        createHasMoved = false;
        createStartMousePos = e.GetPosition(StageCanvas);

        // The preview stays hidden until the move handler sees the threshold passed.
        CreatePreviewVisible = false;

        StageCanvas.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Ends a create drag. A release before the threshold only ends the gesture, since the press
    /// already cleared selection; otherwise the cell rectangle from the press point to the release
    /// point goes out in CreateTileRequested.
    /// </summary>
    private void StageCanvas_PreviewMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (!isCreating)
            return;

        isCreating = false;

        StageCanvas.ReleaseMouseCapture();
        CreatePreviewVisible = false;

        if (!createHasMoved)
        {
            e.Handled = true;
            return;
        }

        var endPos = e.GetPosition(StageCanvas);

        if (TryGetCellRectFromDrag(createStartMousePos, endPos, out int cellX, out int cellY, out int cellsW, out int cellsH))
        {
            CreateTileRequested?.Invoke(this, new CreateTileEventArgs(cellX, cellY, cellsW, cellsH));
        }

        e.Handled = true;
    }

    /// <summary>
    /// Nothing is shown until the pointer is 6 px from the press point on either axis; after that
    /// the preview follows every move, snapped to whole cells.
    /// </summary>
    private void StageCanvas_PreviewMouseMove(object? sender, MouseEventArgs e)
    {
        if (!isCreating)
            return;

        var p = e.GetPosition(StageCanvas);

        if (!createHasMoved)
        {
            var delta = p - createStartMousePos;
            if (Math.Abs(delta.X) < CreateDragThresholdPx && Math.Abs(delta.Y) < CreateDragThresholdPx)
                return;

            createHasMoved = true;
            CreatePreviewVisible = true;
        }

        UpdateCreatePreview(createStartMousePos, p);
        e.Handled = true;
    }

    /// <summary>
    /// Re-subscribes on each load because Unloaded detached the collection handler; DetachTiles
    /// first avoids a double subscription. It then publishes the canvas size and draws the grid.
    /// </summary>
    private void StageControl_Loaded(object? sender, RoutedEventArgs e)
    {
        isUnloaded = false;
        DetachTiles();
        AttachTiles(Tiles);

        StageWidth = StageCanvas.ActualWidth;
        StageHeight = StageCanvas.ActualHeight;

        RedrawGrid();
    }

    /// <summary>
    /// The redraw is queued at Loaded priority, so it runs after the layout work already pending on
    /// the dispatcher.
    /// </summary>
    private void StageControl_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        StageWidth = StageCanvas.ActualWidth;
        StageHeight = StageCanvas.ActualHeight;

        Dispatcher.BeginInvoke(RedrawGrid, DispatcherPriority.Loaded);
    }

    private void StageControl_Unloaded(object? sender, RoutedEventArgs e)
    {
        isUnloaded = true;
        DetachTiles();
    }

    /// <summary>
    /// Keeps z values unique and compact as tiles are added: an added tile whose z is 0 or equals
    /// another tile's z is placed above all current tiles, then everything is renumbered. Removing
    /// the selected tile clears selection, and every change action queues a layout.
    /// </summary>
    private void Tiles_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is not null && Tiles is not null)
        {
            // Tiles already holds the added items when this runs, so maxZ includes their own z
            // values.
            var maxZ = Tiles.Count == 0 ? 0 : Tiles.Max(t => t.ZIndex);

            foreach (VideoWindow added in e.NewItems.OfType<VideoWindow>())
            {
                // With tiles at z 0, 1 and 2 and an added tile at z 0, maxZ is 2, the tile becomes
                // 3, and renumbering leaves the four tiles at 0 to 3.
                if (Tiles.Any(t => !ReferenceEquals(t, added) && t.ZIndex == added.ZIndex) ||
                    added.ZIndex == 0)
                {
                    maxZ++;
                    added.ZIndex = maxZ;
                }

                Panel.SetZIndex(added, added.ZIndex);
            }

            NormalizeZIndices();
        }

        if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems is not null)
            foreach (VideoWindow removed in e.OldItems.OfType<VideoWindow>())
                if (ReferenceEquals(SelectedTile, removed))
                    SelectedTile = null;

        RequestLayout();
    }

    /// <summary>
    /// Converts two pixel points into the cells they touch: the low corner floors and the high
    /// corner ceils, so partly covered cells count. With 100x50 cells, (130, 40) to (370, 160)
    /// gives x0=1, y0=0, x1=4, y1=4, which is cell (1,0) sized 3x4. It returns false only when the
    /// grid has no size.
    /// </summary>
    private bool TryGetCellRectFromDrag(Point a, Point b, out int cellX, out int cellY, out int cellsWide, out int cellsHigh)
    {
        cellX = 0;
        cellY = 0;
        cellsWide = 0;
        cellsHigh = 0;

        var m = GetCellSize();
        if (m.CellW <= 0 || m.CellH <= 0)
            return false;

        var xMinPx = Math.Min(a.X, b.X);
        var yMinPx = Math.Min(a.Y, b.Y);
        var xMaxPx = Math.Max(a.X, b.X);
        var yMaxPx = Math.Max(a.Y, b.Y);

        var x0 = (int)Math.Floor(xMinPx / m.CellW);
        var y0 = (int)Math.Floor(yMinPx / m.CellH);
        var x1 = (int)Math.Ceiling(xMaxPx / m.CellW);
        var y1 = (int)Math.Ceiling(yMaxPx / m.CellH);

        x0 = Math.Max(0, Math.Min(GridCount - 1, x0));
        y0 = Math.Max(0, Math.Min(GridCount - 1, y0));
        // The x0 + 1 floor is applied after the grid limit, so a drag that starts and ends on the
        // same cell line, such as x from 100 to 100, still gives one cell.
        x1 = Math.Max(x0 + 1, Math.Min(GridCount, x1));
        y1 = Math.Max(y0 + 1, Math.Min(GridCount, y1));

        cellX = x0;
        cellY = y0;
        cellsWide = x1 - x0;
        cellsHigh = y1 - y0;

        return cellsWide > 0 && cellsHigh > 0;
    }

    /// <summary>
    /// Hides the preview when no cell rectangle can be computed, such as before the canvas has a
    /// size.
    /// </summary>
    private void UpdateCreatePreview(Point start, Point current)
    {
        if (!TryGetCellRectFromDrag(start, current, out int cellX, out int cellY, out int cellsW, out int cellsH))
        {
            CreatePreviewVisible = false;
            return;
        }

        CreatePreviewRect = new Int32Rect(cellX, cellY, cellsW, cellsH);
        CreatePreviewVisible = true;
    }

    /// <summary>
    /// Cell rectangle for a requested tile, in the same units as a tile's CellX, CellY, CellsWide
    /// and CellsHigh.
    /// </summary>
    public sealed class CreateTileEventArgs : EventArgs
    {
        public CreateTileEventArgs(int cellX, int cellY, int cellsWide, int cellsHigh)
        {
            CellX = cellX;
            CellY = cellY;
            CellsWide = cellsWide;
            CellsHigh = cellsHigh;
        }

        public int CellsHigh { get; }

        public int CellsWide { get; }

        public int CellX { get; }

        public int CellY { get; }
    }

    /// <summary>
    /// Pixel size of one grid cell; zero in either dimension means nothing can be positioned.
    /// </summary>
    private readonly struct GridMetrics
    {
        public GridMetrics(double cellW, double cellH)
        {
            CellW = cellW;
            CellH = cellH;
        }

        public double CellH { get; }

        public double CellW { get; }
    }

    /// <summary>
    /// Snap targets for a dragged tile; there is no bottom-edge zone.
    /// </summary>
    private enum SnapMode
    {
        None,
        Left,
        Right,
        Top
    }
}
