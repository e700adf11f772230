using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;
using SoldeNia.WPF.Features.VideoInputs;
using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.WPF.Features.VideoStage;

/// <summary>
/// Behavior attached to the resize Thumb on a VideoWindow used by the StageControl
/// to perform live resizing and snap the final size during drag end.
/// </summary>
public sealed class ResizeThumbBehavior : Behavior<Thumb>
{
    public static readonly DependencyProperty GridCountProperty = DependencyProperty.Register(
        nameof(GridCount), typeof(int), typeof(ResizeThumbBehavior), new PropertyMetadata(12));

    public static readonly DependencyProperty StageCanvasProperty = DependencyProperty.Register(
        nameof(StageCanvas), typeof(Canvas), typeof(ResizeThumbBehavior), new PropertyMetadata(null));

    public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(
        nameof(Target), typeof(VideoWindow), typeof(ResizeThumbBehavior), new PropertyMetadata(null));

    private double cellH;
    private double cellW;
    private int gridCount;
    private Canvas? stageCanvas;
    private double startHeightPx;
    private Point startMousePos;

    // drag start snapshot
    private double startWidthPx;
    private VideoWindow? target;

    public int GridCount
    {
        get => (int)GetValue(GridCountProperty);
        set => SetValue(GridCountProperty, value);
    }

    public Canvas? StageCanvas
    {
        get => (Canvas?)GetValue(StageCanvasProperty);
        set => SetValue(StageCanvasProperty, value);
    }

    public VideoWindow? Target
    {
        get => (VideoWindow?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    /// <summary>
    /// When the Thumb is already loaded, Loaded will not fire again, so the stage is resolved here
    /// instead.
    /// </summary>
    protected override void OnAttached()
    {
        base.OnAttached();

        AssociatedObject.Loaded += OnLoaded;
        AssociatedObject.DragStarted += OnDragStarted;
        AssociatedObject.DragDelta += OnDragDelta;
        AssociatedObject.DragCompleted += OnDragCompleted;

        if (AssociatedObject.IsLoaded)
        {
            ResolveStage();
        }
    }

    private void Cleanup()
    {
        if (target != null)
        {
            target.IsLiveSizing = false;
            target.LiveWidthPx = double.NaN;
            target.LiveHeightPx = double.NaN;
        }

        target = null;
        stageCanvas = null;
        cellW = 0;
        cellH = 0;
    }

    private void OnDragCompleted(object? sender, DragCompletedEventArgs e)
    {
        if (target is null || stageCanvas is null)
        {
            return;
        }

        // Cell sizes stay zero when the drag start returned early, for example when the canvas had
        // no layout yet. Cleanup still clears live sizing so the window does not stay in pixel
        // mode.
        if (cellW <= 0 || cellH <= 0)
        {
            Cleanup();
            return;
        }

        // snap to nearest cell boundary
        var wide = (int)Math.Round(target.LiveWidthPx / cellW);
        var high = (int)Math.Round(target.LiveHeightPx / cellH);

        // keep inside grid
        wide = Math.Max(1, wide);
        high = Math.Max(1, high);
        // The right and bottom limits are measured from the window's own origin, so with GridCount
        // 12 a window at CellX 9 can be at most 3 cells wide. The floor of 1 keeps a window
        // already at or past the edge at one cell.
        int maxWide = Math.Max(1, gridCount - target.CellX);
        int maxHigh = Math.Max(1, gridCount - target.CellY);

        target.CellsWide = Math.Min(maxWide, wide);
        target.CellsHigh = Math.Min(maxHigh, high);

        // Cleanup runs after the cell counts are written, so live sizing ends with the snapped
        // size already in place and the window moves straight from pixel size to cell size.
        Cleanup();
        e.Handled = true;
    }

    private void OnDragDelta(object? sender, DragDeltaEventArgs e)
    {
        if (target is null || stageCanvas is null)
        {
            return;
        }

        if (cellW <= 0 || cellH <= 0)
        {
            return;
        }

        // if the target is pinned, don't allow resizing (v1 policy)
        var pinTarget = Target;
        if (pinTarget is { IsPinned: true })
        {
            pinTarget.PlayPinnedFeedback();
            return;
        }

        // Movement is measured against the stage canvas rather than taken from the Thumb's delta,
        // so the total offset is taken from one fixed start point and does not pile up while the
        // Thumb moves with the growing window.
        var currentMouse = Mouse.GetPosition(stageCanvas);
        var dx = currentMouse.X - startMousePos.X;
        var dy = currentMouse.Y - startMousePos.Y;

        var newWidthPx = startWidthPx + dx;
        var newHeightPx = startHeightPx + dy;

        // enforce minimum of one cell (and avoid negative)
        newWidthPx = Math.Max(cellW, newWidthPx);
        newHeightPx = Math.Max(cellH, newHeightPx);

        // clamp to stage bounds (don't exceed the canvas width/height)
        var existingX = target.CellX * cellW;
        var existingY = target.CellY * cellH;

        // The floor of one cell keeps the maximum from dropping below the minimum when the window
        // starts at or beyond the canvas edge.
        var maxWidth = Math.Max(cellW, stageCanvas.ActualWidth - existingX);
        var maxHeight = Math.Max(cellH, stageCanvas.ActualHeight - existingY);

        newWidthPx = Math.Min(maxWidth, newWidthPx);
        newHeightPx = Math.Min(maxHeight, newHeightPx);

        // publish live pixel sizes to target
        target.LiveWidthPx = newWidthPx;
        target.LiveHeightPx = newHeightPx;

        e.Handled = true;
    }

    private void OnDragStarted(object? sender, DragStartedEventArgs e)
    {
        // if the target is pinned, deny the drag and trigger pinned feedback
        var pinTarget = Target;
        if (pinTarget is { IsPinned: true })
        {
            pinTarget.PlayPinnedFeedback();

            // do not set Handled, do not proceed with resize
            return;
        }

        // snapshot target, stage and grid geometry
        target = Target;
        stageCanvas = StageCanvas;
        // At least 1 keeps the cell-size division below from dividing by zero when GridCount is
        // zero or negative.
        gridCount = Math.Max(1, GridCount);

        if (target is null || stageCanvas is null)
        {
            return;
        }

        // compute cell sizes (pixels)
        cellW = stageCanvas.ActualWidth / gridCount;
        cellH = stageCanvas.ActualHeight / gridCount;

        if (cellW <= 0 || cellH <= 0)
        {
            return;
        }

        // mouse postion relative to canvas
        startMousePos = Mouse.GetPosition(stageCanvas);

        // record starting sizes in pixels
        startWidthPx = Math.Max(cellW, target.CellsWide * cellW);
        startHeightPx = Math.Max(cellH, target.CellsHigh * cellH);

        // enable live sizing (so VideoWindow shows LiveWidthPx/LiveHeightPx)
        target.IsLiveSizing = true;
        target.LiveWidthPx = startWidthPx;
        target.LiveHeightPx = startHeightPx;

        e.Handled = true;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        ResolveStage();

        // if StageCanvas is still null, attempt again after layout (Dispatcher)
        if (StageCanvas is null)
        {
            AssociatedObject.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(ResolveStage));
        }
    }

    protected override void OnDetaching()
    {
        // The handlers are detached only when the behavior is, not on unload, so a Thumb that is
        // unloaded and loaded again (its view switched away and back) still resizes.
        AssociatedObject.Loaded -= OnLoaded;
        AssociatedObject.DragStarted -= OnDragStarted;
        AssociatedObject.DragDelta -= OnDragDelta;
        AssociatedObject.DragCompleted -= OnDragCompleted;
        base.OnDetaching();
    }

    /// <summary>
    /// This overwrites GridCount and StageCanvas, including values set in XAML. When there is no
    /// StageControl, it falls back to 12 cells and a null canvas.
    /// </summary>
    private void ResolveStage()
    {
        // find StageControl ancestor to fetch GridCount and Canvas
        var stage = UIHelpers.FindAncestor<StageControl>(AssociatedObject);

        if (stage is null)
        {
            // try templated parent (in case Thumb is inside a template)
            stage = AssociatedObject?.TemplatedParent as StageControl;
        }

        GridCount = stage?.GridCount ?? 12;
        StageCanvas = stage?.StageCanvasElement;
    }
}
