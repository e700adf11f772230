/*
 * Shows a media preview inside WPF by binding the preview's DirectX surface as the back buffer of
 * a D3DImage and marking the image dirty on each frame event. The constructor prepares the preview
 * for WPF output, hooks its events, enables previewing and subscribes to each non-null input,
 * previewing any input that has already started. When an input starts, StartPreview records it in
 * previewObject and starts the preview on that input's media object. StartAsync restarts that
 * recorded input, framegrabs read from it, and its stop ends the preview. Frame events keep one
 * counted reference to the current surface in pSavedSurfaceIUnk and rebind through RefreshPreview
 * when the surface changes.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using SoldeNia.Core.Enums;
using SoldeNia.WPF.Shared.Medialooks;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using SymeBex.FenreRia.Controls;
using SymeBex.FenreRia.Helpers;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace SymeBex.FenreRia.ViewModels
{
    public class PreviewVM : ObservableObject, IFramegrabbable, INexusPreview
    {
        private readonly IDispatcher dispatcher;
        /// <summary>
        /// Frame events lock, bind and mark this image dirty; the enhancement service is built over
        /// this same instance.
        /// </summary>
        private readonly SoldeNiaImage previewImage = new SoldeNiaImage();

        private RelayCommand fullScreenCmd;
        private OutputWindow fullScreenWindow;
        private int id;
        /// <summary>
        /// Wanted enable state of the preview; the toggle command flips it, and frame events apply
        /// it again while it is false.
        /// </summary>
        private bool isPreviewing;
        /// <summary>
        /// Passed as the software-fallback argument of every SetBackBuffer call.
        /// </summary>
        private bool isSoftwareFallbackEnabled = true;
        private bool isStarted;
        private Thickness previewButtonMargin;
        private Thickness previewEnhanceMargin;
        /// <summary>
        /// Last input handed to StartPreview; null until one starts, and not cleared when it stops.
        /// </summary>
        private IPreviewInput previewObject;
        /// <summary>
        /// Separate empty image until RefreshPreview replaces it with previewImage and notifies
        /// bindings.
        /// </summary>
        private SoldeNiaImage previewSource = new SoldeNiaImage();
        private Thickness previewPopoutMargin;
        /// <summary>
        /// Holds its own COM reference to the surface currently bound, or zero when no surface is
        /// held; replacing it releases the old reference first.
        /// </summary>
        private IntPtr pSavedSurfaceIUnk;
        private RelayCommand<bool> setIsPreviewingCmd;
        private RelayCommand startEnhanceCmd;
        private RelayCommand stopCmd;
        private RelayCommand stopEnhanceCmd;
        private RelayCommand toggleIsPreviewingCmd;

        public PreviewVM(SoldeNiaPreview preview, IEnumerable<IPreviewInput> inputs, IDispatcher dispatcher, int id)
        {
            Id = id;
            Preview = preview ?? throw new ArgumentNullException(nameof(preview));
            Inputs = inputs ?? throw new ArgumentNullException(nameof(inputs));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            ImageEnhancementService = new ImageEnhancementService(previewImage, dispatcher);

            preview.PropsSet("wpf_preview", true.ToString());
            preview.PropsSet("wpf_preview.update", "0");
            preview.OnEvent += MPreview_OnEvent;
            SetPreviewIsEnabled(true);

            // Previewing is enabled before the inputs are walked, so an input that has already
            // started is previewed at once; if several have started, the last one in the sequence
            // ends up in previewObject.
            foreach (var input in Inputs)
            {
                if (input != null)
                {
                    input.IsStartedChanged += Input_IsStartedChanged;
                    if (input.IsStarted == true)
                    {
                        StartPreview(input);
                    }
                }
            }

            preview.IsStartedChanged += Preview_IsStartedChanged;
            // Lets the image be bound again when its front buffer returns, for example after the
            // Direct3D device was lost.
            previewImage.IsFrontBufferAvailableChanged += PreviewSource_IsFrontBufferAvailableChanged;
        }

        /// <summary>
        /// Detaches from the start notifications of each non-null input.
        /// </summary>
        ~PreviewVM()
        {
            foreach (var input in Inputs)
            {
                if (input != null)
                {
                    input.IsStartedChanged -= Input_IsStartedChanged;
                }
            }
        }

        public event EventHandler<IMPlugins>? IMPluginsChanged;
        public event EventHandler<bool?>? InputIsStartedChanged;
        public event EventHandler<bool>? IsFullScreenChanged;
        public event EventHandler<bool?>? IsStartedChanged;

        public RelayCommand FullScreenCommand =>
            fullScreenCmd ?? (fullScreenCmd = new RelayCommand(() => FullScreen()));

        public int Id 
        { 
            get => id; 
            set 
            {
                id = value;
                RaisePropertyChanged(nameof(Id));
            }
        }
        public ImageEnhancementService ImageEnhancementService { get; private set; }
        public IMPlugins? IMPlugins => Preview;
        public IEnumerable<IPreviewInput> Inputs { get; }
        public bool IsFullScreen { get; set; }
        public bool IsSoftwareFallbackEnabled 
        { 
            get => isSoftwareFallbackEnabled;
            set => Set(nameof(IsSoftwareFallbackEnabled), ref isSoftwareFallbackEnabled, value);
        }
        public bool IsStarted
        {
            get => isStarted;
            set
            {
                // The event fires only on a real change, because Set returns false for an equal
                // value.
                if (Set<bool>(nameof(IsStarted), ref isStarted, value))
                {
                    IsStartedChanged?.Invoke(this, value);
                }
            }
        }
        public SoldeNiaPreview Preview { get; }
        public Thickness PreviewButtonMargin
        {
            get => previewButtonMargin;
            set => Set(nameof(PreviewButtonMargin), ref previewButtonMargin, value);
        }
        public Thickness PreviewEnhanceMargin
        {
            get => previewEnhanceMargin;
            set => Set(nameof(PreviewEnhanceMargin), ref previewEnhanceMargin, value);
        }
        public Thickness PreviewPopoutMargin
        {
            get => previewPopoutMargin;
            set => Set(nameof(PreviewPopoutMargin), ref previewPopoutMargin, value);
        }
        public SoldeNiaImage PreviewSource => previewSource;

        public RelayCommand<bool> SetIsPreviewingCmd =>
            setIsPreviewingCmd ??
                (setIsPreviewingCmd = new RelayCommand<bool>(b => SetPreviewIsEnabled(b)));

        public RelayCommand StartEnhanceCmd =>
            startEnhanceCmd ?? (startEnhanceCmd = new RelayCommand(() => ImageEnhancementService.EnhanceImage()));

        public RelayCommand StopCmd =>
            stopCmd ?? (stopCmd = new RelayCommand(() =>
            {
                // StopAsync does its work synchronously, so the stop request is issued before the
                // command returns.
                StopAsync().ConfigureAwait(false);
            }));

        public RelayCommand StopEnhanceCmd =>
            stopEnhanceCmd ?? (stopEnhanceCmd = new RelayCommand(() => ImageEnhancementService.StopEnhance()));

        /// <summary>
        /// Flips the stored enable state and sends it to the preview object.
        /// </summary>
        public RelayCommand ToggleIsPreviewingCmd =>
            toggleIsPreviewingCmd ?? (toggleIsPreviewingCmd = new RelayCommand(() => SetPreviewIsEnabled(!isPreviewing)));

        public void FullScreen()
        {
            FullScreen(new OutputWindow());
        }

        /// <summary>
        /// A new window is shown maximized first and only then moved to the named screen.
        /// </summary>
        public void FullScreen(string screenName)
        {
            FullScreen(new OutputWindow());
            fullScreenWindow.MoveToScreen(screenName);
        }

        /// <summary>
        /// Empty until full screen has been entered once.
        /// </summary>
        public string GetFullScreenDisplayName() => fullScreenWindow?.MyScreen ?? string.Empty;
        public IMObject GetMObject () => previewObject.GetMObject();
        /// <summary>
        /// An input whose IsStarted is null, still starting, does not count; the result is null
        /// when no input has started.
        /// </summary>
        public IPreviewInput? GetStartedInput() => Inputs.FirstOrDefault(i => i.IsStarted == true);
        /// <summary>
        /// Clears the back buffer and sets it again to the saved surface inside one Lock/Unlock
        /// pair, so the image is bound afresh even when the pointer has not changed. Unlock runs in
        /// finally, so a throwing SetBackBuffer does not leave the image locked; the exception
        /// still reaches the caller. With pSavedSurfaceIUnk at zero, the image is left without a
        /// back buffer.
        /// </summary>
        public void RefreshPreview()
        {
            previewImage.Lock();
            try
            {
                previewImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero, IsSoftwareFallbackEnabled);
                previewImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, pSavedSurfaceIUnk, IsSoftwareFallbackEnabled);
            }
            finally
            {
                previewImage.Unlock();
            }

            // The first call publishes the bound image; later calls assign the same instance and
            // only raise the notification again.
            previewSource = previewImage;
            RaisePropertyChanged(nameof(PreviewSource));
        }

        public Task StartAsync()
        {
            // Restarts the last input that was previewed; before any input has started there is
            // none, and nothing is started.
            if (previewObject != null)
                StartPreview(previewObject);
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            Stop();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Jpg gives JPEG and every other value gives PNG. An input must already have been
        /// previewed, because the frame is taken from previewObject's media object.
        /// </summary>
        public byte[] TakeFramegrab(ImageFileTypes type = ImageFileTypes.Png)
        {
            ImageFormat format = type == ImageFileTypes.Jpg ? ImageFormat.Jpeg : ImageFormat.Png;
            previewObject.GetMObject().ObjectFrameGet(out MFrame frame, string.Empty);

            using(Bitmap bitmap = MedialooksFrameConverter.MFrame2Bitmap(ref frame))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    bitmap.Save(ms, format);
                    byte[] bytes = ms.ToArray();
                    // release frame object before returning the output
                    frame.FrameRelease();
                    MedialooksFrameConverter.ReleaseComObj(frame);
                    return bytes;
                }
            }
        }

        /// <summary>
        /// Runs the blocking grab on the thread pool with the default PNG format.
        /// </summary>
        public Task<byte[]> TakeFramegrabAsync()
        {
            return Task.Run(() => TakeFramegrab());
        }

        public Task<byte[]> TakeFramegrabAsync(ImageFileTypes type)
        {
            return Task.Run(() => TakeFramegrab(type));
        }

        public async Task<bool> TakeFramegrabAsync(string path)
        {
            // Grabs from the previewed input's object; before any input has started there is none,
            // the call inside Task.Run fails, and false is returned.
            return await TakeFramegrabAsync(path, previewObject?.GetMObject());
        }

        /// <summary>
        /// Any failure, including a null capture object, returns false instead of throwing; on
        /// success the frame is released after it is saved.
        /// </summary>
        public async Task<bool> TakeFramegrabAsync(string path, IMObject captureObject)
        {
            return await Task.Run(() =>
            {
                try
                {
                    captureObject.ObjectFrameGet(out MFrame frame, string.Empty);
                    frame.FrameVideoSaveToFile(path);
                    frame.FrameRelease();
                    MedialooksFrameConverter.ReleaseComObj(frame);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// All window work runs through the dispatcher, and DataContext is this view model so the
        /// window binds to the same PreviewSource. IsFullScreen raises no notification of its own,
        /// so IsFullScreenChanged reports each change, both on opening and when the user closes the
        /// window.
        /// </summary>
        private void FullScreen(OutputWindow window)
        {
            dispatcher.Invoke(() =>
            {
                fullScreenWindow = window;
                fullScreenWindow.DataContext = this;
                fullScreenWindow.Show();
                fullScreenWindow.WindowState = WindowState.Maximized;
                fullScreenWindow.UserClosed += (s, e) =>
                {
                    IsFullScreen = false;
                    IsFullScreenChanged?.Invoke(this, IsFullScreen);
                };
                IsFullScreen = true;
                IsFullScreenChanged?.Invoke(this, IsFullScreen);
            });
        }

        /// <summary>
        /// A start switches the preview to the input that started, even while another input is
        /// being previewed. False or null stops the preview only when it comes from the input held
        /// in previewObject: input B stopping while A is previewed is ignored.
        /// </summary>
        private void Input_IsStartedChanged(object? sender, bool? e)
        {
            IPreviewInput? input = sender as IPreviewInput;
            if (e == true)
            {
                StartPreview(input);
                return;
            }
            if (input == previewObject)
            {
                Stop();
                InputIsStartedChanged?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Only wpf_nextframe events are handled. Each may carry a new DirectX surface, which is
        /// bound when its pointer differs from the saved one; after that the whole image is marked
        /// dirty so WPF redraws it.
        /// </summary>
        private void MPreview_OnEvent(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject)
        {
            if (bsEventName == "wpf_nextframe")
            {
                bool releaseInterface = true;

                // This code handle IPreview.OnEvent and update IMPreviewerSurface object 
                // when preview's back DX surface is changed.
                IntPtr pPreviewSurfaceIUnk = Marshal.GetIUnknownForObject(pEventObject);
                // GetIUnknownForObject adds a reference, and the Release below gives it back on
                // every path through this block.
                if (pPreviewSurfaceIUnk != IntPtr.Zero)
                {
                    // A pointer equal to the saved one means the surface is already bound, so only
                    // the redraw below is needed.
                    if (pPreviewSurfaceIUnk != pSavedSurfaceIUnk)
                    {
                        // Release old dx surface
                        if (pSavedSurfaceIUnk != 0)
                        {
                            Marshal.Release(pSavedSurfaceIUnk);
                            pSavedSurfaceIUnk = new IntPtr(0);
                        }
                        // We have new DX surface in the IMPreview's pEventObject argument
                        pSavedSurfaceIUnk = pPreviewSurfaceIUnk;
                        // We need call AddRef as the DX surface object will be used after the method return
                        Marshal.AddRef(pSavedSurfaceIUnk);

                        try
                        {
                            // Bind new DX surface from the IPreview to IMPreviewerSurface
                            RefreshPreview();
                        }
                        catch (Exception) // catch exeption if the format of new surface is not compatible with WPF (only ARGB supported)
                        {
                            // The surface could not be bound, so the saved pointer is cleared and
                            // this frame skips the redraw.
                            pSavedSurfaceIUnk = 0;
                            releaseInterface = false;
                        }
                    }
                    Marshal.Release(pPreviewSurfaceIUnk);
                }
                

                // We need release IMPreview's interface, because we don't respect any conventions in the WPF sample :)
                MedialooksFrameConverter.ReleaseComObj(pEventObject);

                // Reached only after a failed bind; the frame is not drawn.
                if (!releaseInterface)
                    return;


                // Copy preview frame from the IExPreviewSurface_DX9 back buffer to the IRenderSurface_DX9 (that actually IMPreviewerSurface object) front buffer
                try
                {
                    previewImage.Lock();
                }
                catch (Exception ex)
                {
                    // The lock was not taken, so the error is logged and the frame is skipped
                    // without an Unlock.
                    EventLogService.WriteEntry(nameof(PreviewVM), ex.ToString(), EventLogEntryType.Error, 1);
                    return;
                }


                // We also could use SetBackBuffer method instead of using AddDirtyRect, by design the IMPreviewerSurface could be used in both ways - draw frame manually or use EXPreview surface.
                // In this case the application is set ARGB preview display format and the preview surface is used in WPF
                try
                {
                    previewImage.AddDirtyRect(new Int32Rect(0, 0, previewImage.PixelWidth, previewImage.PixelHeight)); // Tell WPF to refresh all the image
                }
                catch // Catch exception in case the back dx surface has been changed, for example because application has changed top level owner window
                {
                    // re-bind back buffer
                    // additional workaround for bug in IMPreviewerSurface that does not napply display filter immediately
                    try
                    {
                        previewImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, pSavedSurfaceIUnk, IsSoftwareFallbackEnabled);
                    }
                    catch (Exception ex)
                    {
                        EventLogService.WriteEntry(nameof(PreviewVM), ex.ToString(), EventLogEntryType.Error, 1);
                        // The image is unlocked on this early return too, so the lock taken above
                        // is released on both exits.
                        previewImage.Unlock(); 
                        return;
                    }
                }
                previewImage.Unlock();

                // While previewing is switched off, the disabled state is sent to the preview
                // object again after each drawn frame.
                if (!isPreviewing)
                    SetPreviewIsEnabledOnMObject();
            }

        }

        /// <summary>
        /// A null start state counts as stopped. Listeners of InputIsStartedChanged get the
        /// preview's state here as well as from input stops, and the shared preview margin resource
        /// is switched between its static and animated values on the dispatcher.
        /// </summary>
        private void Preview_IsStartedChanged(object? sender, bool? e)
        {
            IsStarted = e == true;
            InputIsStartedChanged?.Invoke(this, IsStarted);
            if (IsStarted)
            {
                dispatcher.Invoke(() => Resources.ResourcesStore.PreviewMargin = Resources.ResourcesStore.PreviewMarginStatic);
            }
            else
            {
                dispatcher.Invoke(() => Resources.ResourcesStore.PreviewMargin = Resources.ResourcesStore.PreviewMarginAnim);
            }
        }

        /// <summary>
        /// Binds again only when the front buffer becomes available; losing it needs no action
        /// here.
        /// </summary>
        private void PreviewSource_IsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                dispatcher.Invoke(() => RefreshPreview());
            }
        }

        private void SetPreviewIsEnabled(bool value)
        {
            isPreviewing = value;
            SetPreviewIsEnabledOnMObject();
        }

        /// <summary>
        /// Sends 1 or 0 to the preview object, with an empty string and 0 as the first two
        /// arguments.
        /// </summary>
        private void SetPreviewIsEnabledOnMObject()
        {
            int enable = isPreviewing ? 1 : 0;
            Preview.PreviewEnable(string.Empty, 0, enable);
        }

        /// <summary>
        /// previewObject is set before the start so that stop events from this input are
        /// recognised; the input must not be null, and the start is not awaited.
        /// </summary>
        private void StartPreview(IPreviewInput? preview)
        {
            previewObject = preview;
            Preview.StartAsync(preview.GetMObject());
        }

        /// <summary>
        /// The preview's stop is not awaited.
        /// </summary>
        private void Stop()
        {
            Preview.StopAsync();
        }
    }
}
