/*
 * Tracks the latest captured picture and recording for one capture instance, with thumbnails, and
 * opens them or their folders on request. The constructor subscribes to the recorder's
 * FileCompleted event and the picture saver's PictureSaved event. Each handler polls until the
 * file can be read, builds a small thumbnail cropped to the center, and then sets the matching
 * Latest*Thumbnail and Latest*File properties. ReviewMediaCmd reads those latest files to choose a
 * folder. OpenAsync brings an already open window with a matching title to the front instead of
 * opening a new one. MediaFilename and ShowMediaCaptureWizard are copied in from another instance
 * by ApplySettingsAsync, and properties marked JsonIgnore stay out of JSON.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.Core.Desktop.Extensions;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Helpers;
using SoldeNia.WPF.Shared.Medialooks;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.AudioInput;
using DravaFen.Features.RDI;
using DravaFen.Features.Rayfin;
using DravaFen.Features.Recording;
using DravaFen.Features.Stills;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.DVR.ViewModels;
using SymeBex.Extensions;
using SymeBex.FenreRia.Services;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;

namespace DravaFen.MediaCaptureWizard;

[Obfuscation(Exclude = true)]
public class MediaCaptureService : ObservableObject, ISetting, IId
{
    private readonly IDispatcher dispatcher;
    private readonly Func<GlobalSettingsVM> globalSettings;
    private readonly ForegroundWindowService windowGrabber;
    private BitmapImage dataThumbnail;
    private IDialogService dialog;
    private int id;
    private string latestPictureFile;
    private BitmapImage latestPictureThumbnail;
    private string latestRecordingFile;
    private BitmapImage latestRecordingThumbnail;
    /// <summary>
    /// Default name template. It is exposed as MediaFilename and replaced by ApplySettingsAsync.
    /// </summary>
    private string mediaFilename = "${yyyy}${MM}${dd}-${HH}${mm}${ss}-${channelname}";
    private RelayCommand<string>? openFileCmd;
    private RelayCommand? resetMediaWizardCmd;
    private RelayCommand<string>? reviewInternalMediaCmd;
    private RelayCommand? reviewMediaCmd;
    private bool showMediaCaptureWizard = true;
    
    /// <summary>
    /// Used when deserializing. It stores no services and subscribes to no events, so such an
    /// instance only carries plain values such as MediaFilename and ShowMediaCaptureWizard.
    /// </summary>
    [JsonConstructor]
    public MediaCaptureService() { }

    /// <summary>
    /// Builds the working instance: it stores the services, subscribes both capture handlers and
    /// loads the static data thumbnail.
    /// </summary>
    [PreferredConstructor]
    public MediaCaptureService(RayfinControlVM rayfinControlVM, SoldeNiaRecorderVM soldeNiaRecordingVM,
        IDispatcher dispatcher, ForegroundWindowService windowGrabber, int numberOfChannels,
        PictureSavingService pictureSavingService, PictureTakingVM pictureTakingVM, PictureSourceSelectionService pictureSourceSelectionService,
        PicturePathVM picturePathVM, RDIVM rdiVM, HotKeyService hotKeyService, Func<GlobalSettingsVM> globalSettings,
        int id)
    {
        RayfinControlVM = rayfinControlVM;
        SoldeNiaRecordingVM = soldeNiaRecordingVM;
        this.dispatcher = dispatcher;
        this.windowGrabber = windowGrabber;
        PictureSavingService = pictureSavingService;
        PictureTakingVM = pictureTakingVM;
        PictureSourceSelectionService = pictureSourceSelectionService;
        PicturePathVM = picturePathVM;
        RDIVM = rdiVM;
        HotKeyService = hotKeyService;
        this.globalSettings = globalSettings;
        Id = id;

        SoldeNiaRecordingVM.FileCompleted += SoldeNiaRecordingVM_FileCompleted;
        // The handler is an async lambda, so the event returns before the thumbnail is built.
        pictureSavingService.PictureSaved += async (_, e) => await Image_Taken(e);

        // Add Data Thumbnail

        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "DataThumbnail.jpg");

        // If the resource is missing, only a log entry is written and DataThumbnail stays null.
        if (File.Exists(path))
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                using var img = System.Drawing.Image.FromStream(fs);
                // new Bitmap(img) copies the pixels, so the result no longer depends on fs and
                // img, which are disposed when the try block ends.
                var bmpSource = new System.Drawing.Bitmap(img);
                DataThumbnail = bmpSource.CropCenter(16.0 / 9.0).ToBitmapImage();
            }
            catch
            {
                // Any failure while decoding or cropping is only logged, and DataThumbnail stays
                // null.
                EventLogService.WriteEntry("Could not create data thumbnail.");
            }
        }
        else
        {
            EventLogService.WriteEntry("Could not find data thumbnail at " + path);
        }
    }

    [JsonIgnore]
    public AudioRecordingService AudioRecordingService {get;set;}

    [JsonIgnore] public BlackboxService? BlackboxService { get; set; }

    [JsonIgnore]
    public BitmapImage DataThumbnail { get => dataThumbnail; private set => Set(nameof(DataThumbnail), ref dataThumbnail, value); }

    [JsonIgnore]
    public IDialogService Dialog { get => dialog; set => Set(nameof(Dialog), ref dialog, value); }
    public HotKeyService HotKeyService { get; }
    [PrimaryKey]
    public int Id { get => id; set => Set(nameof(Id), ref id, value); }

    [JsonIgnore]
    public string LatestPictureFile { get => latestPictureFile; private set => Set(nameof(LatestPictureFile), ref latestPictureFile, value); }

    [JsonIgnore]
    public BitmapImage LatestPictureThumbnail { get => latestPictureThumbnail; private set => Set(nameof(LatestPictureThumbnail), ref latestPictureThumbnail, value); }

    [JsonIgnore]
    public string LatestRecordingFile { get => latestRecordingFile; private set => Set(nameof(LatestRecordingFile), ref latestRecordingFile, value); }

    [JsonIgnore]
    public BitmapImage LatestRecordingThumbnail { get => latestRecordingThumbnail; private set => Set(nameof(LatestRecordingThumbnail), ref latestRecordingThumbnail, value); }

    [JsonIgnore]
    public SoldeNia.Core.Desktop.Services.TransitionerService MediaCaptureTransitionerService {get;set;}

    /// <summary>
    /// Not marked JsonIgnore, so it is kept with the other serialized settings.
    /// </summary>
    public string MediaFilename { get => mediaFilename; set => Set(nameof(MediaFilename), ref mediaFilename, value); }

    /// <summary>
    /// Opens the path given as the parameter, matching window titles by substring rather than
    /// exactly.
    /// </summary>
    [JsonIgnore]
    public RelayCommand<string> OpenFileCmd => openFileCmd ??= new(async f => await OpenFileAsync(f), false);
    /// <summary>
    /// Source of the base directory for recordings, read by ReviewMediaCmd.
    /// </summary>
    public SCIPathSourceVM PathSourceVM { get; set; }
    public PicturePathVM PicturePathVM { get; }
    [JsonIgnore]
    public PictureSavingService PictureSavingService { get; }
    public PictureSourceSelectionService PictureSourceSelectionService { get; }
    [JsonIgnore]
    public PictureTakingVM PictureTakingVM { get; }
    [JsonIgnore]
    public RayfinControlVM RayfinControlVM { get; private set; }
    public RDIVM RDIVM { get; }

    [JsonIgnore]
    public RelayCommand ResetMediaWizardCmd => resetMediaWizardCmd ??= new(() =>
                                                {
                                                    // Index 0 is the transitioner's first slide.
                                                    MediaCaptureTransitionerService.ActiveSlideIndex = 0;
                                                }, false);

    [JsonIgnore]
    public RelayCommand<string> ReviewInternalMediaCmd => reviewInternalMediaCmd ??= new(ip =>
                                                {
                                                    var msg =
                                                    "The web interface is a simple and easy way to browse the contents of your Rayfin camera by interfacing through your web browser. " +
                                                    "However it does not have the capability to download multiple files at once. To manage large groups of files and folders you can use the SMB interface" +
                                                    " which requires you to enable the SMB protocol in windows. Please see the user manual for instructions on how to do this.\n";

                                                    var globalSettings = this.globalSettings();
                                                    // The question is asked only while the stored choice
                                                    // is null; after the first answer, every later call
                                                    // reuses it without asking.
                                                    if (globalSettings.RayfinBrowseContentsWeb == null)
                                                    {
                                                        var result = Dialog.ShowDialog(msg + "\nWould you like to browse the contents of this rayfin using the web interface?", "Browse Contents", SoldeNiaMessageBoxButtons.YesNo);

                                                        // Any answer other than Yes stores false, which
                                                        // selects the SMB path from then on.
                                                        globalSettings.RayfinBrowseContentsWeb = result == System.Windows.MessageBoxResult.Yes;
                                                    }

                                                    // Opens the camera's DCIM file listing on port 8080
                                                    // in the default browser.
                                                    if (globalSettings.RayfinBrowseContentsWeb!.Value)
                                                        SystemCommandHelper.OpenUrlInBrowser($"http://{ip}:8080/api/files/wlist/DCIM");
                                                    else
                                                    {
                                                        // The host goes into a cmd command line, so a value
                                                        // that is neither a valid host name nor an IP
                                                        // address, such as an empty string, returns without
                                                        // starting a process.
                                                        if (Uri.CheckHostName(ip) == UriHostNameType.Unknown)
                                                            return;

                                                        // "cmd /c start \\host" asks the shell to open the
                                                        // host's network root as a UNC path.
                                                        var psi = new ProcessStartInfo()
                                                        {
                                                            RedirectStandardOutput = true,
                                                            UseShellExecute = false,
                                                            CreateNoWindow = true,
                                                            FileName = "cmd.exe",
                                                            Arguments = $@"/c start \\{ip}"
                                                        };

                                                        var p = new Process
                                                        {
                                                            StartInfo = psi
                                                        };

                                                        // The process is started and not waited on.
                                                        p.Start();
                                                    }
                                                    
                                                }, false);

    [JsonIgnore]
    public RelayCommand ReviewMediaCmd => reviewMediaCmd ??= new RelayCommand(() =>
    {
        // The Blackbox application title switches to a separate path that only opens the blackbox
        // recording directory.
        if (SKUService.ApplicationTitle == "SoldeNia Blackbox")
        {
            if(BlackboxService?.BlackBoxDirectory == null)
            {
                Dialog.ShowDialog("Please select Menu → Blackbox Settings to select a directory for blackbox recording.", "SoldeNia");
                return;
            }
            
            // Not awaited, so the command returns before the window lookup finishes.
            OpenDirectoryAsync(BlackboxService.BlackBoxDirectory.FullName);
            return;
        }

        // Without a base directory there is nothing to fall back to, so the user is told where to
        // set one.
        if (PathSourceVM.BaseDirectory == null)
        {
            Dialog.ShowDialog("Please select a directory from the Folder/Filename Settings to review the media.", "SoldeNia");
            return;
        }

        var basedir = PathSourceVM.BaseDirectory?.FullName;
        // Each latest directory falls back to its own base directory when no file has been
        // captured yet.
        var latestrecordingdir = string.IsNullOrEmpty(LatestRecordingFile) ? PathSourceVM.BaseDirectory?.FullName : new FileInfo(LatestRecordingFile).Directory!.FullName;
        var latestpicturedir = string.IsNullOrEmpty(LatestPictureFile) ? PicturePathVM.BaseDirectory?.FullName : new FileInfo(LatestPictureFile).Directory!.FullName;
        
        // When both files exist, the picture's folder wins because it is assigned last.
        if (!string.IsNullOrEmpty(LatestRecordingFile))
            basedir = latestrecordingdir;

        if (!string.IsNullOrEmpty(LatestPictureFile))
            basedir = latestpicturedir;

        // if both the video and latest picture are different, then open the base folder
        // this means that when someone selects a single folder, it will open the latest folder set (either video or picture)
        // but if they set them to separate folders, it will respect this decision and open the basedir which is a union of the two
        // and ensures that any new media from either a video recording or photo capture is displayed.
        if(latestpicturedir != latestrecordingdir && !string.IsNullOrEmpty(LatestRecordingFile) && !string.IsNullOrEmpty(LatestPictureFile))
            basedir = PathSourceVM.BaseDirectory?.FullName;

        // basedir can still be empty when a fallback directory is null.
        if(!string.IsNullOrEmpty(basedir))
            OpenDirectoryAsync(basedir);
    });

    public bool ShowMediaCaptureWizard { get => showMediaCaptureWizard; set => Set(nameof(ShowMediaCaptureWizard), ref showMediaCaptureWizard, value); }
    [JsonIgnore]
    public SoldeNiaRecorderVM SoldeNiaRecordingVM { get; private set; }

    /// <summary>
    /// clone must be a MediaCaptureService; any other type makes the cast throw
    /// InvalidCastException.
    /// </summary>
    public Task ApplySettingsAsync(object clone)
    {
        var settings = (MediaCaptureService)clone;

        MediaFilename = settings.MediaFilename;
        ShowMediaCaptureWizard = settings.ShowMediaCaptureWizard;

        // Moves the wizard straight to slide index 2 after the settings are applied.
        MediaCaptureTransitionerService.ActiveSlideIndex = 2;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when the file never becomes available or decoding fails; callers then keep
    /// their previous thumbnail.
    /// </summary>
    private async Task<System.Drawing.Bitmap?> BitmapFromImageFileAsync(string path, double aspectRatio = 16d / 9d)
    {
        if (!await IsFileAvailable(path))
            return null;

        try
        {
            // Decoding runs on the thread pool so the caller's thread is not blocked.
            return await Task.Run(() =>
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                using var img = System.Drawing.Image.FromStream(fs);
                // Keeps the aspect ratio at a height of 50 px. Example: 4000×3000 gives a scale of
                // 1.333 and a width of (int)66.67 = 66, so 66×50 before CropCenter trims it to
                // aspectRatio.
                var scale = img.Width * 1.0 / img.Height;
                var thumbnail = new System.Drawing.Bitmap(img, (int)(50 * scale), 50);
                return thumbnail.CropCenter(aspectRatio);

            });
        }
        catch (Exception ex)
        {
            // Errors are logged and the method falls through to return null.
            EventLogService.WriteEntry("Image Thumbnail:" + ex.ToString());
        }

        return default;
    }

    /// <summary>
    /// Same contract as the image version: it waits for the file, then returns a 16:9 center crop,
    /// or null on timeout or error.
    /// </summary>
    private async Task<System.Drawing.Bitmap?> BitmapFromVideoFileAsync(string path)
    {
        if (!await IsFileAvailable(path))
            return null;

        try
        {
            var thumbnail = new MedialooksThumbnailService(new FileInfo(path));
            var bitmap = await thumbnail.GetThumbnailAsync();
            return bitmap.CropCenter(16d/9d);
        }
        catch (Exception ex)
        {
            EventLogService.WriteEntry("Video Thumbnail:" + ex.ToString());
        }

        return default;
    }
    /// <summary>
    /// The window query runs through the dispatcher. The keys are later passed to
    /// SetForegroundWindowAsync, and the values are compared with file or folder names.
    /// </summary>
    private async Task<IDictionary<nint, string>> GetWindowsAsync()
    {
        // Starts empty, so an empty dictionary is returned if the dispatched call does not replace
        // it.
        IDictionary<nint, string> windows = new Dictionary<nint, string>();

        await this.dispatcher.Invoke(async () =>
        {
            windows = await windowGrabber.GetWindowsAsync();
        });

        return windows;
    }

    private async Task Image_Taken(FileInfo path)
    {
        // Skips any path containing ".dng", a case-sensitive substring check: "shot.dng.jpg" is
        // skipped, but "shot.DNG" is not.
        if (path.FullName.Contains(".dng")) return;

        var s = Stopwatch.StartNew();

        var bmp = await BitmapFromImageFileAsync(path.FullName);

        s.Restart();

        // On a timeout or failure, the previous latest picture and thumbnail are kept.
        if (bmp is null)
            return;

        LatestPictureThumbnail = bmp.ToBitmapImage();
        LatestPictureFile = path.FullName;
    }

    /// <summary>
    /// Polls until the file exists and IsLocked reports it free. Waits grow by 50 ms: 50, 100, …
    /// 500, ten waits totalling 2750 ms. After the last wait the delay is 550, so the next failed
    /// check returns false.
    /// </summary>
    private async Task<bool> IsFileAvailable(string path)
    {
        int delay = 50;
        FileInfo f = new(path);

        while (!f.Exists || f.IsLocked())
        {
            if (delay > 500)
                return false;

            await Task.Delay(delay);

            delay += 50;
            // FileInfo caches Exists, so Refresh is needed for the next loop check to see the
            // file's current state.
            f.Refresh();
        }

        return true;
    }

    /// <summary>
    /// With searchExact, a title must equal the name: "Media" matches a window titled "Media" but
    /// not "Media - Copy". Otherwise a substring is enough: "clip.mp4 - Player" matches "clip.mp4".
    /// </summary>
    private async Task OpenAsync(FileSystemInfo path, bool searchExact = true)
    {
        var windows = await GetWindowsAsync();

        if (windows.Any(w => searchExact ? w.Value == path.Name : w.Value.Contains(path.Name)))
        {
            var first = windows.First(w => searchExact ? w.Value == path.Name : w.Value.Contains(path.Name));

            // The first matching window is brought to the front, and nothing new is opened.
            await windowGrabber.SetForegroundWindowAsync(first.Key);
            return;
        }

        // With no match, the path is handed to the system's default program.
        SystemCommandHelper.OpenWithDefaultProgram(path.FullName);
    }

    /// <summary>
    /// Directories are matched by exact title.
    /// </summary>
    private async Task OpenDirectoryAsync(string path)
    {
        await OpenAsync(new DirectoryInfo(path), true);
    }
    
    /// <summary>
    /// Files are matched by title substring.
    /// </summary>
    private async Task OpenFileAsync(string path)
    {
        await OpenAsync(new FileInfo(path), false);
    }

    /// <summary>
    /// An async void event handler, so the recorder does not wait for the thumbnail.
    /// </summary>
    private async void SoldeNiaRecordingVM_FileCompleted(object sender, string path)
    {
        // A fixed 250 ms wait comes before IsFileAvailable's own polling, so the first check
        // happens at least 250 ms after the event.
        await Task.Delay(250);

        var bmp = await BitmapFromVideoFileAsync(path);

        // If the file was unavailable or the thumbnail failed, the previous latest recording and
        // thumbnail are kept.
        if (bmp is null)
            return;

        LatestRecordingThumbnail = bmp.ToBitmapImage();

        LatestRecordingFile = path;
    }


}
