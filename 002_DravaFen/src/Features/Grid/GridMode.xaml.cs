using DravaFen.Features.Stills;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DravaFen.Features.Grid;

/// <summary>
/// Provides the grid view interface that displays multiple video streams.
/// </summary>
/// <remarks>
/// <para>
/// The GridMode class hosts the GridView component that renders the video inputs and plays
/// the "FrameGrabTaken" storyboard whenever a picture is saved by the grid's picture saving
/// service or a still is taken by the MultiRayfinStillVM.
/// </para>
/// <para>
/// Services are obtained through the ViewModelLocator stored in the application resources.
/// </para>
/// </remarks>
public partial class GridMode
{
	/// <summary>
	/// Initializes a new instance of the GridMode class.
	/// </summary>
	public GridMode()
	{
		this.InitializeComponent();
		// Subscriptions happen on data context change because the locator services may not exist
		// yet at construction time.
		this.DataContextChanged += GridMode_DataContextChanged;
	}

	#region Methods

	/// <summary>
	/// Deselects all video inputs in the grid view.
	/// </summary>
	public void DeselectAll()
	{
		this.GridView.DeselectAll();
	}

	/// <summary>
	/// Handles the DataContextChanged event to subscribe to the picture and still capture events.
	/// </summary>
	/// <param name="e">The event arguments.</param>
	private void GridMode_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		ViewModelLocator locator = (ViewModelLocator)Application.Current.Resources["Locator"];

		// Returns early when the locator or the control view model is missing, or when there is no
		// still view model and control is inactive.
		if (locator == null || locator.MultiRayfinControlVM == null || (locator.MultiRayfinStillVM == null && !locator.MultiRayfinControlVM.IsActive))
		{
			return;
		}

		// Unsubscribing first keeps repeated data context changes from attaching the same handler
		// twice and playing the animation twice.
		locator.GridService.PictureSavingService.PictureSaved -= GridPictureSavingService_PictureSaved;
		locator.GridService.PictureSavingService.PictureSaved += GridPictureSavingService_PictureSaved;

		if (locator.MultiRayfinStillVM != null)
		{
			locator.MultiRayfinStillVM.StillTaken -= MultiRayfinStillVM_StillTaken;
			locator.MultiRayfinStillVM.StillTaken += MultiRayfinStillVM_StillTaken;
		}
	}

	/// <summary>
	/// Event handler that triggers the frame grab animation when a still is saved.
	/// </summary>
	/// <param name="sender">The event source.</param>
	/// <param name="e">The file information of the saved still.</param>
	private void GridPictureSavingService_PictureSaved(object sender, FileInfo e)
	{
		// Saving may be reported off the UI thread, and the storyboard has to be started on the
		// dispatcher.
		Dispatcher.Invoke(() =>
		{
			_ = this.DataContext;
			_ = (ViewModelLocator)Application.Current.Resources["Locator"];

			// Only animate if the sender is a PictureSavingService instance
			if (sender.GetType() != typeof(PictureSavingService))
			{
				return;
			}

			(this.FindResource("FrameGrabTaken") as Storyboard).Begin(this);
		});
	}

	/// <summary>
	/// Event handler that triggers the frame grab animation when a still is taken by MultiRayfinStillVM.
	/// </summary>
	/// <param name="sender">The event source.</param>
	/// <param name="e">The event arguments.</param>
	private void MultiRayfinStillVM_StillTaken(object sender, EventArgs e)
	{
		Dispatcher.Invoke(() =>
		{
			ViewModelLocator locator = (ViewModelLocator)Application.Current.Resources["Locator"];

			// Events from a still view model other than the one the locator currently holds are
			// ignored.
			if (sender != locator.MultiRayfinStillVM)
			{
				return;
			}

			(this.FindResource("FrameGrabTaken") as Storyboard).Begin(this);
		});
	}

	/// <summary>
	/// Selects the associated video as the priority video.
	/// </summary>
	/// <param name="sender">The event source (button) that triggered the selection.</param>
	/// <param name="e">The event arguments.</param>
	private void SelectVideo_Click(object sender, RoutedEventArgs e)
	{
		var input = ((Button)sender).DataContext;
		(Application.Current.Resources["Locator"] as ViewModelLocator).PriorityVideoService.SetPriorityVideoCmd.Execute(input);

		Console.WriteLine();
	}

	#endregion
}
