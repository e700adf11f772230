/*
 * View model behind the still-capture commands. It checks the save location, asks the injected
 * picture taker for an image, and saves it through the picture saver, raising FramegrabTaken,
 * PictureTaken and PictureSaved. There are three capture paths: a Rayfin internal capture that
 * only reads the camera's text reply, a standard capture saved where the saver chooses, and a
 * capture saved to a path the caller supplies. IsTakingPicture is set after the path check passes
 * and is cleared at the end, including after a caught exception.
 */
using DravaFen.API.Interfaces;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using SoldeNia.WPF.Shared.Dialogs;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Abstractions;
using DravaFen.Features.Rayfin;

namespace DravaFen.Features.Stills;

[System.Reflection.Obfuscation(Exclude = true)]
public class PictureTakingVM : ObservableObject, IPictureSavedNotifier
{
	private readonly IDialogService dialogService;
	private readonly InputMonitorService inputMonitor;
	private readonly PathService picturePathService;
	private readonly IAsyncPictureSaver pictureSaver;
	private readonly IAsyncPictureTaker pictureTaker;
	private readonly PreviewVM previewVM;
	private readonly RayfinPathService rayfinPicturePathService;
	private bool isTakingPicture;
	private RelayCommand takeInternalPictureCmd;
	private RelayCommand takePictureCmd;
	public PictureTakingVM(
		PreviewVM previewVM,
		InputMonitorService inputMonitor,
		IAsyncPictureTaker pictureTaker,
		IAsyncPictureSaver pictureSaver,
		PathService picturePathService,
		RayfinPathService rayfinPicturePathService,
		IDialogService dialogService,
		int id)
	{
		this.previewVM = previewVM;
		this.inputMonitor = inputMonitor;
		this.pictureTaker = pictureTaker;
		this.pictureSaver = pictureSaver;
		this.picturePathService = picturePathService;
		this.rayfinPicturePathService = rayfinPicturePathService;
		this.dialogService = dialogService;
		this.Id = id;
		this.previewVM.IsStartedChanged += this.PreviewVM_IsStartedChanged;
	}
	public event EventHandler<string> FramegrabTaken;
	public event EventHandler<PictureSavedEventArgs> PictureSaved;
	public event EventHandler<Tuple<int, string>> PictureTaken;

	[SoldeNia.WPF.Infrastructure.Settings.PrimaryKey]
	public int Id { get; set; }
	public bool IsStarted { get; private set; }
	public bool IsTakingPicture { get => this.isTakingPicture; set => this.Set(ref this.isTakingPicture, value); }
	public RelayCommand TakeInternalPictureCmd =>
		this.takeInternalPictureCmd ??= new RelayCommand(async () => await this.RayfinInternalTakePictureAsync(), false);
	public RelayCommand TakePictureCmd => this.takePictureCmd ??= new RelayCommand(async ()
		=> await this.TakePictureAsync(), false);
	/// <summary>
	/// The returned stream is never saved. It is read as UTF-8 text and compared with two known
	/// refusal messages, which are shown in a dialog.
	/// </summary>
	public async Task RayfinInternalTakePictureAsync()
	{
		if (!this.rayfinPicturePathService.IsPathValid("Still", out var result))
		{
			this.dialogService.Show(result);
			return;
		}
		this.IsTakingPicture = true;

		try
		{
			// Item1 is the stream, and the reader disposes it when the try block ends.
			using var reader = new StreamReader((await this.pictureTaker.TakePictureAsync()).Item1, Encoding.UTF8);
			var str = await reader.ReadToEndAsync();
			if (str == "You cannot take a still while recording 4K" || str == "Storage is full. Cannot take any more stills")
			{
				this.dialogService.Show(str);
				this.IsTakingPicture = false;
				return;
			}
		}
		catch (Exception ex)
		{
			await Console.Out.WriteLineAsync(ex.Message);
			// Logged at Information level with the full exception text plus the inner exception's
			// message.
			EventLogService.WriteEntry(nameof(PictureTakingVM), nameof(TakePictureAsync), ex?.ToString() + "\n" + ex.InnerException?.Message, EventLogEntryType.Information, 1);
			this.dialogService.Show("There was an error taking a picture, please try again. If it continues to fail, please reboot the camera.");
		}

		// Reached after success and also after a caught exception, so PictureTaken fires with an
		// empty path in both cases. Only an invalid path or a refusal message skips it.
		this.PictureTaken?.Invoke(this, new Tuple<int, string>(this.Id, string.Empty));
		this.IsTakingPicture = false;
	}
	public async Task TakePictureAsync()
	{
		if (!this.picturePathService.IsPathValid(out var result))
		{
			this.dialogService.Show(result);
			return;
		}

		this.IsTakingPicture = true;

		try
		{
			var (stream, isJpeg) = await this.pictureTaker.TakePictureAsync();
			// isJpeg decides whether the bytes are saved as they are or with EXIF data added. Both
			// branches raise the same three events with the saved file's full path.
			if (isJpeg)
			{
				FileInfo fileInfo = await this.pictureSaver.SavePictureAsync(stream);
				this.FramegrabTaken?.Invoke(this, fileInfo.FullName);
				this.PictureTaken?.Invoke(this, new Tuple<int, string>(this.Id, fileInfo.FullName));
				this.PictureSaved?.Invoke(this, new PictureSavedEventArgs(fileInfo, this.Id));
			}
			else
			{
				FileInfo fileInfo = await this.pictureSaver.SavePictureAddExifAsync(stream);
				this.FramegrabTaken?.Invoke(this, fileInfo.FullName);
				this.PictureTaken?.Invoke(this, new Tuple<int, string>(this.Id, fileInfo.FullName));
				this.PictureSaved?.Invoke(this, new PictureSavedEventArgs(fileInfo, this.Id));
			}
		}
		catch (Exception ex)
		{
			await Console.Out.WriteLineAsync(ex.Message);
			EventLogService.WriteEntry(nameof(PictureTakingVM), nameof(TakePictureAsync), ex?.ToString() + "\n" + ex.InnerException?.Message, EventLogEntryType.Information, 1);
			this.dialogService.Show("There was an error taking a picture, please try again. If it continues to fail, please reboot the camera.");
		}

		this.IsTakingPicture = false;
	}
	/// <summary>
	/// Variant for a path the caller chooses. An invalid path returns silently with no dialog.
	/// FramegrabTaken carries the path, PictureTaken carries an empty string, and PictureSaved is
	/// not raised.
	/// </summary>
	public async Task TakePictureAsync(string path)
	{
		if (!PathService.IsPathValid(path, out var result))
		{
			return;
		}

		this.IsTakingPicture = true;

		try
		{
			var (stream, isJpeg) = await this.pictureTaker.TakePictureAsync();

			if (isJpeg)
			{
				await this.pictureSaver.SavePictureAsync(stream, path);
				this.FramegrabTaken?.Invoke(this, path);
			}
			else
			{
				await this.pictureSaver.SavePictureAddExifAsync(stream, path);
				this.FramegrabTaken?.Invoke(this, path);
			}

			this.PictureTaken?.Invoke(this, new Tuple<int, string>(this.Id, string.Empty));
		}
		catch (Exception ex)
		{
			EventLogService.WriteEntry(nameof(PictureTakingVM), nameof(TakePictureAsync), ex?.ToString() + "\n" + ex.InnerException?.Message, EventLogEntryType.Information, 1);
			this.dialogService.Show("There was an error taking a picture, please try again. If it continues to fail, please reboot the camera.");
		}

		this.IsTakingPicture = false;
	}
	/// <summary>
	/// IsStarted only turns true, and only when the selected input reports started. It raises no
	/// change notification and is never reset.
	/// </summary>
	private void PreviewVM_IsStartedChanged(object sender, bool? e)
	{
		if (this.inputMonitor.SelectedInput.IsStarted.GetValueOrDefault())
		{
			this.IsStarted = true;
		}
	}
}
