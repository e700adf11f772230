/*
 * Shows a progress indicator while any registered trigger is still pending. Each trigger pairs a
 * completion test with a message. Run polls once a second, drops triggers whose test returns true,
 * and sets ShowProgress when triggers remain and the user has not hidden the indicator. Collection
 * and property changes go through the dispatcher, and the loop ends when the main window closes or
 * the application is gone.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Review.Reporters;
using SoldeNia.WPF.Shared.Dispatch;

namespace SymeBex.FenreRia.Services;

public class ProgressService : ObservableObject
{
	private readonly IDispatcher dispatcher;
	private bool hide;
	private RelayCommand? hideCmd;
	private bool showProgress;
	private CancellationToken token;
	private CancellationTokenSource cts = new();

	public ProgressService(IDispatcher dispatcher)
	{
		// Application.Current.MainWindow must already exist when the service is built.
		dispatcher.Invoke(() => { Application.Current.MainWindow.Closed += MainWindow_Closed; });
		this.dispatcher = dispatcher;
		token = cts.Token;
	}

	public ObservableCollection<Tuple<Func<bool>, string>> Triggers { get; } = new();

	public RelayCommand HideCmd => hideCmd ?? (hideCmd =
		new RelayCommand(() =>
		{
			hide = true;
		}, false));

	public bool ShowProgress
	{
		get => showProgress;
		private set => Set(ref showProgress, value);
	}

	public void Add(Tuple<Func<bool>, string> trigger)
	{
		hide = false;
		dispatcher.Invoke(() => { Triggers.Add(trigger); });
	}

	public void EvaluateTriggers()
	{
		// Iterates a copy so that removals on the dispatcher thread do not disturb the loop; the
		// tests themselves run on the polling thread.
		foreach (var t in Triggers.ToList())
		{
			if (t.Item1())
			{
				dispatcher.Invoke(() => Triggers.Remove(t));
			}
		}
	}

	public async Task Run()
	{
		await Task.Run(async () =>
		{
			while (!token.IsCancellationRequested)
			{
				EvaluateTriggers();
				try
				{
					if (Application.Current == null)
					{
						cts.Cancel();
						break;
					}
					
					dispatcher.Invoke(() => ShowProgress = !hide && Triggers?.Any() == true);
				}
				catch
				{
					cts.Cancel();
				}
				
				try
				{
					await Task.Delay(TimeSpan.FromSeconds(1), token);
				}
				catch
				{
					break;
				}
			}
		}).ConfigureAwait(false);
	}

	private void MainWindow_Closed(object sender, EventArgs e)
	{
		cts.Cancel();
	}
}
