/*
 * Code-behind for the grid view; DeselectAll clears the drag host's selection only when the mouse
 * is outside it.
 */
using System.Windows;
using System.Windows.Controls;
using SymeBex.SubCUI.Controls;

namespace DravaFen.Features.Grid;

/// <summary>
/// Interaction logic for GridView.xaml
/// </summary>
public partial class GridView : UserControl
{
	public GridView()
	{
		InitializeComponent();
	}

	public void DeselectAll()
	{
		if (!DragHost.IsMouseOver)
			DragHost.DeselectAll();
	}
}
