namespace DravaFen.Features.Grid;

/// <summary>
/// Provides a view of media folder files for the grid interface.
/// </summary>
public partial class GridMediaFolderFiles
{
	/// <summary>
	/// Initializes a new instance of the GridMediaFolderFiles class.
	/// </summary>
	public GridMediaFolderFiles()
	{
		// Loads the XAML-defined content; named elements are unset until this runs.
		InitializeComponent();
	}
}
