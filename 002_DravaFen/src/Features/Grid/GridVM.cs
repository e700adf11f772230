/*
 * Keeps SnapItems, the grid layout of every started preview, in step with SnapPreviewVMs, and
 * places tiles on a 12-unit grid. The list is rebuilt when the preview collection changes or a
 * constructor-supplied preview starts or stops. Newly started tiles without a position get a
 * default slot. A user edit to a tile turns auto-align off, and turning it back on lays out every
 * tile again.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Windows;
using SoldeNia.WPF.Converters;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using SymeBex.SubCUI.Controls;

namespace DravaFen.Features.Grid;

public class GridVM : ObservableObject
{
	private readonly IDispatcher dispatcher;

	private bool isAutoAlign = true;

	public GridVM(IEnumerable<SnapPreviewVM> items, IDispatcher dispatcher)
	{
		this.dispatcher = dispatcher;
		// Subscribed before AddRange so that adding the initial items already fills SnapItems.
		SnapPreviewVMs.CollectionChanged += (_, __) => SnapPreviewVMs_CollectionChanged();
		SnapPreviewVMs.AddRange(items);

		foreach (var item in items)
		{
			// These handlers are attached only to the items passed here.
			item.IsStartedChanged += (_, __) => SnapPreviewVMs_CollectionChanged();
			item.SnapItem.UserModified += (_, __) => IsAutoAlign = false;
		}

		// Only a change to true triggers a layout; setting false leaves positions as they are.
		PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == nameof(IsAutoAlign) && IsAutoAlign)
				AutoAlign();
		};
	}

	public ObservableCollection<SnapItem> SnapItems { get; private set; } = new();

	[JsonIgnore]
	public ObservableCollection<SnapPreviewVM> SnapPreviewVMs { get; } = new();

	public bool IsAutoAlign
	{
		get => isAutoAlign;
		set => Set(ref isAutoAlign, value);
	}

	/// <summary>
	/// Lays out every item by its index and copies the result to the matching preview's
	/// GridPosition, then raises a single change for SnapItems.
	/// </summary>
	public void AutoAlign()
	{
		foreach (var si in SnapItems)
		{
			SetDefaultPosition(si);
			var svm = SnapPreviewVMs.FirstOrDefault(v => v.SnapItem == si);
			if (svm != null)
				svm.GridPosition = new(si.Column, si.Row, si.ColumnSpan, si.RowSpan);
		}

		RaisePropertyChanged(nameof(SnapItems));
	}

	/// <summary>
	/// A tile at row 0, column 0 with 1x1 spans counts as unplaced, so it gets a default slot.
	/// </summary>
	private bool HasPosition(SnapItem i)
	{
		return i.Row != 0 || i.Column != 0 || i.RowSpan > 1 || i.ColumnSpan > 1;
	}

	/// <summary>
	/// Columns and rows split the 12 units evenly using integer division. If the converters give 3
	/// columns and 2 rows, width is 4 and height is 6, so index 4 lands at row 6 (6 * (4 / 3)),
	/// column 4 (16 % 12).
	/// </summary>
	private void SetDefaultPosition(SnapItem item)
	{
		var indexOf = Array.IndexOf(SnapItems.ToArray(), item);
		var c2rConverter = new CountToRows();
		var c2cConverter = new CountToColumns();
		var rows = (int)c2rConverter.Convert(SnapItems.Count(), null, null, null);
		var cols = (int)c2cConverter.Convert(SnapItems.Count(), null, null, null);
		var gridColWidth = 12 / cols;
		var gridRowHeight = 12 / rows;
		item.Row = gridRowHeight * (indexOf / cols);
		item.Column = indexOf * gridColWidth % 12;
		item.RowSpan = gridRowHeight;
		item.ColumnSpan = gridColWidth;
	}

	private void SnapPreviewVMs_CollectionChanged()
	{
		// Computed before the rebuild, so it holds started items missing from the previous
		// SnapItems.
		var removedSnapItems = SnapPreviewVMs.Where(p => p.Preview.IsStarted).Select(p => p.SnapItem)
			.Except(SnapItems).ToList();

		try
		{
			// The collection is rebuilt through the dispatcher, and any exception is printed and
			// ignored.
			dispatcher.Invoke(() =>
			{
				SnapItems.Clear();
				SnapItems.AddRange(SnapPreviewVMs.Where(p => p.Preview?.IsStarted ?? false).Select(p => p.SnapItem));
			});
		}
		catch (Exception ex)
		{
			Console.WriteLine(ex);
		}

		var useAutoGrid = false;
		// Only newly started items that have no position yet get the default layout; placed ones
		// keep theirs unless auto-align is on, which then lays out every tile for the new count.
		foreach (var item in removedSnapItems.Where(i => !HasPosition(i)))
		{
			SetDefaultPosition(item);
			useAutoGrid = true;
		}

		if (useAutoGrid && IsAutoAlign)
			AutoAlign();
		else if (useAutoGrid)
			RaisePropertyChanged(nameof(SnapItems));
	}
}
