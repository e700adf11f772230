/*
 * Coordinates stills and RDI across several channels. Each command first checks the output path,
 * giving up after one second. When nothing is recording, it points the path at a fresh stills
 * folder. It then starts or stops RDI on every started RDIVM in parallel, or grabs a frame from
 * every started preview. RDI results from the VMs are re-raised as PictureSaved, except while any
 * VM is doing internal RDI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.Stills;
using DravaFen.Services;
using DravaFen.Features.RDI;

namespace DravaFen.Features.Grid;

public class MultiChannelFramegrabberVM : ObservableObject, IPictureSavedNotifier
{
	private readonly IDialogService dialogService;
	/// <summary>
	/// Pairs each grabber with the parser that turns the shared time-based name into that channel's
	/// own file path.
	/// </summary>
	private readonly IEnumerable<(FrameGrabService, IPathParsingService)> frameGrabServices;
	private readonly GridPathSourceService gridPathSourceService;
	private readonly PathService pathService;
	private readonly List<PathService> picturePathServices;
	private readonly PictureSavingService pictureSavingService;
	private readonly IEnumerable<RDIVM> rdiVMs;
	private readonly MultiChannelRecorder recorder;
	private readonly ITimeSourceService timeSource;
	/// <summary>
	/// The command fields are created on first access and then reused.
	/// </summary>
	private RelayCommand startRDICmd;

	private RelayCommand stopRDICmd;

	private RelayCommand takeFramegrabsCmd;

	public MultiChannelFramegrabberVM(IDialogService dialogService, MultiChannelRecorder recorder,
		PathService pathService, GridPathSourceService gridPathSourceService,
		IEnumerable<(FrameGrabService, IPathParsingService)> frameGrabServices, ITimeSourceService timeSource,
		PictureSavingService pictureSavingService, IEnumerable<RDIVM> rdiVMs, List<PathService> picturePathServices)
	{
		this.dialogService = dialogService;
		this.recorder = recorder;
		this.pathService = pathService;
		this.gridPathSourceService = gridPathSourceService;
		this.frameGrabServices = frameGrabServices;
		this.timeSource = timeSource;
		this.pictureSavingService = pictureSavingService;
		this.rdiVMs = rdiVMs;
		this.picturePathServices = picturePathServices;
		foreach (var vm in rdiVMs)
		{
			vm.RDITaken += RdiVM_RDITaken;
			vm.FramegrabRDITaken += RdiVM_RDITaken;
		}
	}

	public event EventHandler<string> FramegrabTaken;
	public event EventHandler<string> OnFileEvent;

	public string PathTemplate { get; set; }

	[JsonIgnore]
	public RelayCommand StartRDICmd =>
		startRDICmd ?? (startRDICmd = new RelayCommand(async () =>
		{
			if (!await IsPathValidAsync()) return;
			StartRDISetup();
		}));

	[JsonIgnore]
	public RelayCommand StopRDICmd =>
		stopRDICmd ?? (stopRDICmd = new RelayCommand(async () =>
		{
			await StopRDIAsync();
		}));

	[JsonIgnore]
	public RelayCommand TakeFramegrabsCmd =>
		takeFramegrabsCmd ?? (takeFramegrabsCmd = new RelayCommand(async () =>
		{
			if (!await IsPathValidAsync()) return;
			TakeFramegrabSetup();
		}));

	public event EventHandler<PictureSavedEventArgs> PictureSaved;

	public bool IsRDIRunning()
	{
		return rdiVMs.Any(r => r.IsRDIing);
	}

	public void SetStillsDirectory()
	{
		SetStillsDirectory(timeSource.Now());
	}

	/// <summary>
	/// Sets "${type}" to "Stills", parses the template at the given time, and keeps the parsed
	/// directory. It then appends the template's file name without extension, taken before parsing.
	/// For example, "${type}_cam.mp4" yields the subfolder "Stills_cam".
	/// </summary>
	public void SetStillsDirectory(DateTimeOffset time)
	{
		var type = "Stills";
		var fullPathTemplate = gridPathSourceService.GetFullPathTemplate();
		fullPathTemplate = fullPathTemplate.Replace("${type}", type);
		var subdirName = Path.GetFileNameWithoutExtension(fullPathTemplate);
		var parsedDir = Path.GetDirectoryName(pathService.PathParsingService.Parse(fullPathTemplate,
			true, time));

		var parsedStillPath = Path.Combine(parsedDir, subdirName);
		PathTemplate = parsedStillPath;
	}

    public async Task StartRDI()
    {
        // Every picture path service gets the current PathTemplate before RDI starts, then the
        // method waits 200 ms.
        Parallel.ForEach(picturePathServices, p => { p.PathTemplate = PathTemplate; });
        await Task.Delay(200);

        // Run RDI in parallel on the thread pool
        var rdiTasks = GetRDIVMs().Select(vm => Task.Run(async () =>
        {
            try
            {
                vm.StartRDI();
            }
            catch (Exception)
            {
            }
        }));

        // Wait for all RDI tasks to complete
        await Task.WhenAll(rdiTasks);
    }

    public async Task StopRDIAsync()
    {
        // Stops only VMs that are currently started, each through its own StopRDICmd on the thread
        // pool, with errors ignored.
        var rdiTasks = GetRDIVMs().Select(vm => Task.Run(async () =>
        {
            try
            {
                vm.StopRDICmd.Execute(null);
            }
            catch (Exception)
            {
            }
        }));

        await Task.WhenAll(rdiTasks);
    }

	public void TakeFramegrab()
	{
		// Parsed once with a single timestamp so every channel shares one base name; each
		// channel's parser then maps it to its own path.
		var parsedTimeFilename =
			PathParsingService.Parse(PathTemplate, timeSource.Now(), "${type}");
		// Saves run unawaited on the thread pool, so the method returns before any file is
		// written, and save failures are swallowed.
		foreach (var frameGrabService in frameGrabServices)
			if (frameGrabService.Item1.Preview.IsStarted)
				// Fireandforget screenshots to avoid sleeping the thread
				Task.Run(async () =>
				{
					var parsedPicturePath =
						frameGrabService.Item2.Parse(parsedTimeFilename) + ".jpg";
					try
					{
						var picture = (await frameGrabService.Item1.TakePictureAsync()).Item1;
						if (picture == null)
							return;
						var file = await pictureSavingService.SavePictureAddExifAsync(picture, parsedPicturePath);
						// A null result means the first save produced no file. The save is then
						// retried once with "_" plus local time to the millisecond inserted before
						// ".jpg".
						if (file == null)
							file = await pictureSavingService.SavePictureAddExifAsync(picture, parsedPicturePath.Replace(".jpg", DateTime.Now.ToString("_yyyyMMddhhmmssfff") + ".jpg"));
						// All three events fire on the thread-pool thread that saved the file.
						if (file != null)
						{
							FramegrabTaken?.Invoke(this, file.FullName);
							OnFileEvent?.Invoke(this, $"Channel,{frameGrabService.Item1.Id},File Saved,{file.FullName}");
							PictureSaved?.Invoke(this, new PictureSavedEventArgs(file, frameGrabService.Item1.Id));
						}
					}
					catch
					{
					}
				});
	}

	public async Task TakeFramegrabSetup()
	{
		try
		{
			if (!await IsPathValidAsync()) return;
			// While recording, the current PathTemplate is kept; otherwise the stills folder is
			// rebuilt from the current time.
			if (!recorder.IsRecording)
				SetStillsDirectory();
			TakeFramegrab();
		}
		catch
		{
		}
	}

	private IEnumerable<RDIVM> GetRDIVMs()
	{
		return rdiVMs.Where(r => r.IsStarted);
	}

	private bool IsPathValid()
	{
		if (!pathService.IsPathValid(out _))
		{
			dialogService.Show(
				"The directory configuration for Priority Mode and Sync Mode are independent. Please select a folder from the lower right Folder Settings button while in Sync Mode.",
				"SoldeNia", System.Windows.MessageBoxButton.OK);
			return false;
		}

		return true;
	}

	/// <summary>
	/// The check runs on the thread pool. If it takes over 1000 ms, a dialog is shown and false is
	/// returned while the check keeps running with its result discarded.
	/// </summary>
	private async Task<bool> IsPathValidAsync()
	{
		var isValid = false;
		// Fire-and-forget check, give max 1 second
		var checkTask = Task.Run(() =>
		{
			isValid = IsPathValid();
		});

		var completed = await Task.WhenAny(checkTask, Task.Delay(1000));
		if (completed != checkTask)
		{
			dialogService.ShowDialog("Path is inaccessible. Could be an offline network drive.", "SoldeNia",
				System.Windows.MessageBoxButton.OK);
			return false;
		}

		return isValid;
	}

	/// <summary>
	/// Handles both RDITaken and FramegrabRDITaken: Item1 is the channel id and Item2 the saved
	/// file's path. Exceptions are ignored.
	/// </summary>
	private void RdiVM_RDITaken(object sender, Tuple<int, string> e)
	{
		try
		{
			if (rdiVMs.Any(r => r.IsInternalRDIing)) return;
			PictureSaved?.Invoke(this, new PictureSavedEventArgs(new FileInfo(e.Item2), e.Item1));
		}
		catch
		{
		}
	}

	private void StartRDISetup()
	{
		try
		{
			// Repeats the path check synchronously, and shows no dialog on failure.
			if (!pathService.IsPathValid(out _)) return;
			if (!recorder.IsRecording)
				SetStillsDirectory();
			StartRDI();
		}
		catch
		{
		}
	}
}
