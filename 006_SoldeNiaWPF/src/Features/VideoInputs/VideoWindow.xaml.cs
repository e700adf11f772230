/*
 * A user control for one video tile on a grid stage. Dependency properties hold the tile's cell
 * position and span, a second pre-snap placement, its live pixel size while it is being resized,
 * its pin, select and snap state, its z-order and its chosen input. Changing SelectedInputType
 * disposes the current input and then asks VideoInputFactory for a new one. Button and menu clicks
 * only raise events or toggle IsPinned, and the host acts on those events. ResizeThumbBehavior
 * reads IsPinned, calls PlayPinnedFeedback and writes the live-size and cell properties.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SoldeNia.WPF.Features.VideoInputs;

public partial class VideoWindow : UserControl
{
    public static readonly DependencyProperty CanModifyProperty = DependencyProperty.Register(
        nameof(CanModify), typeof(bool), typeof(VideoWindow), new PropertyMetadata(true));

    /// <summary>
    /// The placement properties (CellsHigh, CellsWide, CellX, CellY) bind two-way by default, so
    /// sizes written here, such as the snapped span from ResizeThumbBehavior, flow back to the
    /// bound source. The default is a 1×1 tile at cell (0,0).
    /// </summary>
    public static readonly DependencyProperty CellsHighProperty = DependencyProperty.Register(
        nameof(CellsHigh), typeof(int), typeof(VideoWindow), new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty CellsWideProperty = DependencyProperty.Register(
        nameof(CellsWide), typeof(int), typeof(VideoWindow), new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty CellXProperty = DependencyProperty.Register(
        nameof(CellX), typeof(int), typeof(VideoWindow), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty CellYProperty = DependencyProperty.Register(
        nameof(CellY), typeof(int), typeof(VideoWindow), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// One-way by default, unlike the placement properties, so a value set here does not flow back
    /// to its source.
    /// </summary>
    public static readonly DependencyProperty HasVideoProperty = DependencyProperty.Register(
        nameof(HasVideo), typeof(bool), typeof(VideoWindow), new FrameworkPropertyMetadata(false));

    // live sizing flag etc.
    public static readonly DependencyProperty IsLiveSizingProperty = DependencyProperty.Register(
        nameof(IsLiveSizing), typeof(bool), typeof(VideoWindow), new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Flipped by PinButton_Click. While it is true, ResizeThumbBehavior refuses to start a drag or
    /// apply one.
    /// </summary>
    public static readonly DependencyProperty IsPinnedProperty = DependencyProperty.Register(
        nameof(IsPinned), typeof(bool), typeof(VideoWindow), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// The change callback has an empty body, so selecting a tile causes no side effect in this
    /// class.
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
        nameof(IsSelected), typeof(bool), typeof(VideoWindow), new PropertyMetadata(false, IsSelected_Changed));

    public static readonly DependencyProperty IsSnappedProperty = DependencyProperty.Register(
        nameof(IsSnapped), typeof(bool), typeof(VideoWindow), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// NaN means there is no live size. ResizeThumbBehavior fills LiveHeightPx and LiveWidthPx
    /// during a drag and puts NaN back when it cleans up.
    /// </summary>
    public static readonly DependencyProperty LiveHeightPxProperty = DependencyProperty.Register(
        nameof(LiveHeightPx), typeof(double), typeof(VideoWindow), new FrameworkPropertyMetadata(double.NaN));

    public static readonly DependencyProperty LiveWidthPxProperty = DependencyProperty.Register(
        nameof(LiveWidthPx), typeof(double), typeof(VideoWindow), new FrameworkPropertyMetadata(double.NaN));

    /// <summary>
    /// The pre-snap placement defaults to the same 1×1 tile at (0,0) as the live placement and also
    /// binds two-way.
    /// </summary>
    public static readonly DependencyProperty PreSnapCellsHighProperty = DependencyProperty.Register(
        nameof(PreSnapCellsHigh), typeof(int), typeof(VideoWindow), new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty PreSnapCellsWideProperty = DependencyProperty.Register(
        nameof(PreSnapCellsWide), typeof(int), typeof(VideoWindow), new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty PreSnapCellXProperty = DependencyProperty.Register(
        nameof(PreSnapCellX), typeof(int), typeof(VideoWindow), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty PreSnapCellYProperty = DependencyProperty.Register(
        nameof(PreSnapCellY), typeof(int), typeof(VideoWindow), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Assigned by SelectedInputType_Changed. It stays null until a factory creates an input.
    /// </summary>
    public static readonly DependencyProperty SelectedInputProperty = DependencyProperty.Register(
        nameof(SelectedInput), typeof(IVideoInput), typeof(VideoWindow), new PropertyMetadata(null));

    /// <summary>
    /// WPF runs SelectedInputType_Changed only when the value actually changes, so setting the same
    /// kind again keeps the current input.
    /// </summary>
    public static readonly DependencyProperty SelectedInputTypeProperty = DependencyProperty.Register(
        nameof(SelectedInputType), typeof(VideoInputKind), typeof(VideoWindow), new PropertyMetadata(VideoInputKind.None, SelectedInputType_Changed));

    /// <summary>
    /// The default is an empty string, not null, so a bound text display never receives null.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(VideoWindow), new FrameworkPropertyMetadata(string.Empty));

    //---IVideoInputFactory---
    public static readonly DependencyProperty VideoInputFactoryProperty = DependencyProperty.Register(
        nameof(VideoInputFactory), typeof(IVideoInputFactory), typeof(VideoWindow), new PropertyMetadata(null));

    /// <summary>
    /// Binds two-way so the host can read and reorder stacking. This control only stores the value.
    /// </summary>
    public static readonly DependencyProperty ZIndexProperty = DependencyProperty.Register(
        nameof(ZIndex), typeof(int), typeof(VideoWindow), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// A fixed list of two choices, suitable as a picker's item source.
    /// </summary>
    public IEnumerable<VideoInputKind> InputTypes { get; } = [
        VideoInputKind.None, VideoInputKind.Rayfin
        ];

    public VideoWindow()
    {
        InitializeComponent();
    }

    public bool CanModify
    {
        get => (bool)GetValue(CanModifyProperty);
        set => SetValue(CanModifyProperty, value);
    }

    public int CellsHigh
    {
        get => (int)GetValue(CellsHighProperty);
        set => SetValue(CellsHighProperty, value);
    }

    public int CellsWide
    {
        get => (int)GetValue(CellsWideProperty);
        set => SetValue(CellsWideProperty, value);
    }

    public int CellX
    {
        get => (int)GetValue(CellXProperty);
        set => SetValue(CellXProperty, value);
    }

    public int CellY
    {
        get => (int)GetValue(CellYProperty);
        set => SetValue(CellYProperty, value);
    }

    public bool HasVideo
    {
        get => (bool)GetValue(HasVideoProperty);
        set => SetValue(HasVideoProperty, value);
    }

    public bool IsLiveSizing
    {
        get => (bool)GetValue(IsLiveSizingProperty);
        set => SetValue(IsLiveSizingProperty, value);
    }

    public bool IsPinned
    {
        get => (bool)GetValue(IsPinnedProperty);
        set => SetValue(IsPinnedProperty, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    public bool IsSnapped
    {
        get => (bool)GetValue(IsSnappedProperty);
        set => SetValue(IsSnappedProperty, value);
    }

    public double LiveHeightPx
    {
        get => (double)GetValue(LiveHeightPxProperty);
        set => SetValue(LiveHeightPxProperty, value);
    }

    public double LiveWidthPx
    {
        get => (double)GetValue(LiveWidthPxProperty);
        set => SetValue(LiveWidthPxProperty, value);
    }

    public int PreSnapCellsHigh
    {
        get => (int)GetValue(PreSnapCellsHighProperty);
        set => SetValue(PreSnapCellsHighProperty, value);
    }

    public int PreSnapCellsWide
    {
        get => (int)GetValue(PreSnapCellsWideProperty);
        set => SetValue(PreSnapCellsWideProperty, value);
    }

    public int PreSnapCellX
    {
        get => (int)GetValue(PreSnapCellXProperty);
        set => SetValue(PreSnapCellXProperty, value);
    }

    public int PreSnapCellY
    {
        get => (int)GetValue(PreSnapCellYProperty);
        set => SetValue(PreSnapCellYProperty, value);
    }

    public IVideoInput? SelectedInput
    {
        get => (IVideoInput)GetValue(SelectedInputProperty);
        set => SetValue(SelectedInputProperty, value);
    }

    public VideoInputKind SelectedInputType
    {
        get => (VideoInputKind)GetValue(SelectedInputTypeProperty);
        set => SetValue(SelectedInputTypeProperty, value);
    }

    //---Title Dependency Properties---
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public IVideoInputFactory? VideoInputFactory
    {
        get => (IVideoInputFactory)GetValue(VideoInputFactoryProperty);
        set => SetValue(VideoInputFactoryProperty, value);
    }

    public int ZIndex
    {
        get => (int)GetValue(ZIndexProperty);
        set => SetValue(ZIndexProperty, value);
    }

    /// <summary>
    /// All three events carry EventArgs.Empty. The window changes nothing itself; the subscriber
    /// does the reordering or closing.
    /// </summary>
    public event EventHandler? BringToFrontRequested;

    public event EventHandler? CloseRequested;

    public event EventHandler? SendToBackRequested;

    /// <summary>
    /// Called by ResizeThumbBehavior when someone tries to resize a pinned tile.
    /// </summary>
    public void PlayPinnedFeedback()
    {
        // look up the storyboard defined in the control resources
        if (Resources["PinnedFeedbackStoryboard"] is not Storyboard sb)
        {
            // If the resource is missing or is not a Storyboard, the method returns without doing
            // anything.
            return;
        }

        // good practice: use Clone() per-play to avoid shared-state issues when
        // multiple windows play the same storyboard concurrently
        var sbClone = sb.Clone();

        // run it with the control as the target (controllable = true keeps it interactive)
        sbClone.Begin(this, true);
    }

    /// <summary>
    /// Registered as the IsSelected change callback; its empty body means selection has no effect
    /// here.
    /// </summary>
    private static void IsSelected_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Runs as async void, so the caller continues after the first await. The factory and the new
    /// kind are used only after the old input has finished disposing.
    /// </summary>
    private static async void SelectedInputType_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not VideoWindow vw)
        {
            return;
        }

        // dispose old input if it exists
        if (vw.SelectedInput is IAsyncDisposable asyncDispose)
        {
            // Errors from disposal are swallowed so that a failing old input cannot block the new
            // one from being created.
            try { await asyncDispose.DisposeAsync(); } catch { }
        }
        else if (vw.SelectedInput is IDisposable disposable)
        {
            try { disposable.Dispose(); } catch { }
        }

        // NewValue is read after the await, but it was captured when the change happened, so it
        // still holds the kind that triggered this call.
        var kind = (VideoInputKind)e.NewValue;

        try
        {
            var factory = vw.VideoInputFactory;

            if (factory == null)
            {
                // With no factory, SelectedInput is left as it is.
                return;
            }

            // Any exception from Create falls into the catch below. For example, the
            // VideoInputFactory shown throws for every kind, so SelectedInput becomes null.
            var input = factory.Create(kind);
            vw.SelectedInput = input;
        }
        catch (Exception)
        {
            // A failed creation leaves the tile with no input rather than the old one.
            vw.SelectedInput = null;
        }
    }

    private void BringToFrontMenuItem_Click(object sender, RoutedEventArgs e)
    {
        BringToFrontRequested?.Invoke(this, EventArgs.Empty);
        // Marking the event handled stops it from bubbling further, so ancestor controls do not
        // also react to this click.
        e.Handled = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // optional: dispose selected input (async)
        SelectedInput?.DisposeAsync();
        // The ValueTask returned by DisposeAsync is not awaited, so CloseRequested fires while
        // disposal may still be running.
        CloseRequested?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void PinButton_Click(object sender, RoutedEventArgs e)
    {
        // Only flips the flag. Because IsPinned binds two-way, the new state also reaches the
        // bound source.
        IsPinned = !IsPinned;
        e.Handled = true;
    }

    private void SendToBackMenuItem_Click(object sender, RoutedEventArgs e)
    {
        SendToBackRequested?.Invoke(this, EventArgs.Empty);
        // Handled for the same reason as the bring-to-front item, so the menu click does not
        // bubble on.
        e.Handled = true;
    }
}
