/*
 * Coordinates stills and RDI capture across several Rayfin cameras. Every command fans out to the
 * per-camera view models that report themselves started, and afterwards reads shared values back
 * from the first started camera. Handlers are attached to the cameras when the multi-camera
 * control switches between frame grab and Rayfin capture. They are detached when that control goes
 * inactive. Before stills or RDI start, the shared path templates are pointed at the recording
 * session directory or the grid template directory, and capture events are passed on as
 * StillTaken, StillTakenOnChannel or file-event strings.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DravaFen.Features.Grid;
using DravaFen.Features.RDI;
using DravaFen.Features.Stills;
using DravaFen.MediaCaptureWizard;
using DravaFen.Services;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Features.Eventing.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen.Features.Rayfin
{
	/// <summary>
	/// Serves as the image capture service that a new event calls, as well as the view model behind
	/// the multi-camera still and RDI controls.
	/// </summary>
	public class MultiRayfinStillVM : ObservableObject, IImageCaptureService
	{
		private readonly IDialogService dialog;
		private readonly IDispatcher dispatcher;
		private readonly GridPathSourceService gridPathSourceService;
		private readonly IEnumerable<MediaCaptureService> mediaCaptureServices;
		private readonly MultiRayfinControlVM multiRayfinControlVM;
		private readonly PathService pathService;
		private readonly List<PathService> picturePathServices;
		private readonly IEnumerable<PictureTakingVM> pictureTakingVMs;
		private readonly IEnumerable<RDIVM> rdivms;
		private readonly MultiChannelRecorder recorders;

		private bool isFrameGrabSelected;
		private bool isMultiRDI;
		private bool isMultiRDIing;
		private double multiRDIRate;
		private RelayCommand multiRDIRateDownCmd;
		private RelayCommand multiRDIRateUpCmd;
		private RelayCommand multiSelectCmd;
		/// <summary>
		/// Directory of the file path passed in by the recorder's SessionStarted event; it stays
		/// null until a session has started.
		/// </summary>
		private string sessionDirectory;
		private RelayCommand startInternalRDICmd;
		private RelayCommand startRDICmd;
		private RelayCommand stopInternalRDICmd;
		private RelayCommand stopRDICmd;
		private RelayCommand takeInternalPictureCmd;
		private RelayCommand takePictureCmd;

		/// <summary>
		/// Subscribes to the mode and property changes of the multi-camera control and to recorder
		/// session starts; per-camera handlers are wired later, when the mode changes.
		/// </summary>
		public MultiRayfinStillVM(IDispatcher dispatcher, IDialogService dialog, List<PathService> picturePathServices, IEnumerable<MediaCaptureService> mediaCaptureServices, IEnumerable<RDIVM> rdivms, IEnumerable<PictureTakingVM> pictureTakingVMs, MultiRayfinControlVM multiRayfinControlVM, PathService pathService, GridPathSourceService gridPathSourceService, MultiChannelRecorder recorders)
		{
			this.dispatcher = dispatcher;
			this.dialog = dialog;
			this.picturePathServices = picturePathServices;
			this.mediaCaptureServices = mediaCaptureServices;
			this.rdivms = rdivms;
			this.pictureTakingVMs = pictureTakingVMs;
			this.multiRayfinControlVM = multiRayfinControlVM;
			this.pathService = pathService;
			this.gridPathSourceService = gridPathSourceService;
			this.recorders = recorders;
			this.multiRayfinControlVM.IsAllRayfinsChanged += MultiRayfinControlVM_IsAllRayfinsChanged;
			this.multiRayfinControlVM.PropertyChanged += MultiRayfinControlVM_PropertyChanged;
			this.recorders.SessionStarted += Recorders_SessionStarted;
		}

		/// <summary>
		/// Raised only in frame grab mode when an RDI image is saved, with text such as
		/// "Channel,2,File Saved,&lt;path&gt;".
		/// </summary>
		public event EventHandler<string> OnFileEvent;

		/// <summary>
		/// StillTaken fires once per shot, because it is tied to one camera only;
		/// StillTakenOnChannel passes on each camera's own channel and file.
		/// </summary>
		public event EventHandler StillTaken;
		public event EventHandler<Tuple<int, string>> StillTakenOnChannel;

		public bool IsFrameGrabSelected
		{
			get
			{
				return isFrameGrabSelected;
			}

			set
			{
				Set(() => IsFrameGrabSelected, ref isFrameGrabSelected, value);
				isFrameGrabSelected = value;
			}
		}

		/// <summary>
		/// The setter pushes the value to every started camera in parallel, even when it is
		/// unchanged, so the cameras end up agreeing with this flag.
		/// </summary>
		public bool IsMultiRDI
		{
			get
			{
				return isMultiRDI;
			}

			set
			{
				Set(() => IsMultiRDI, ref isMultiRDI, value);
				Parallel.ForEach(GetRDIVMs(), r => r.IsRDI = value);
				isMultiRDI = value;
			}
		}

		public bool IsMultiRDIing
		{
			get
			{
				return isMultiRDIing;
			}

			set
			{
				Set(() => IsMultiRDIing, ref isMultiRDIing, value);
				isMultiRDIing = value;
			}
		}

		/// <summary>
		/// Setting the rate sends it to every started camera, then refreshes both step commands so
		/// they enable or disable against the new value.
		/// </summary>
		public double MultiRDIRate
		{
			get
			{
				return multiRDIRate;
			}

			set
			{
				Set(() => MultiRDIRate, ref multiRDIRate, value);
				Parallel.ForEach(GetRDIVMs(), r => r.RDIRate = value);
				multiRDIRate = value;
				MultiRDIRateDownCmd.RaiseCanExecuteChanged();
				MultiRDIRateUpCmd.RaiseCanExecuteChanged();
			}
		}

		/// <summary>
		/// Enabled only while the rate is above 0.5; at a rate of 0.5 the step down is disabled,
		/// and a click at 1.0 is still allowed.
		/// </summary>
		public RelayCommand MultiRDIRateDownCmd
		{
			get
			{
				return multiRDIRateDownCmd
				       ?? (multiRDIRateDownCmd = new RelayCommand(
					       async () =>
					       {
						       // Each camera steps its own rate, and the 200 ms wait lets those
						       // steps land before the first camera's value is read back as the
						       // shared rate. The first camera is assumed to be typical of all of
						       // them, and the current rate is kept when none is started.
						       Parallel.ForEach(GetRDIVMs(), r => r.RDIRateDownCmd.Execute(null));
						       await Task.Delay(200);
						       MultiRDIRate = GetRDIVMs().FirstOrDefault()?.RDIRate ?? multiRDIRate;
					       },
					       () => MultiRDIRate > 0.5));
			}
		}

		/// <summary>
		/// Enabled only while the rate is below 10; as with step down, the shared rate is then read
		/// back from the first started camera after 200 ms.
		/// </summary>
		public RelayCommand MultiRDIRateUpCmd
		{
			get
			{
				return multiRDIRateUpCmd
				       ?? (multiRDIRateUpCmd = new RelayCommand(
					       async () =>
					       {
						       Parallel.ForEach(GetRDIVMs(), r => r.RDIRateUpCmd.Execute(null));
						       await Task.Delay(200);
						       MultiRDIRate = GetRDIVMs().FirstOrDefault()?.RDIRate ?? multiRDIRate;
					       },
					       () => MultiRDIRate < 10));
			}
		}

		/// <summary>
		/// Each capture service steps its own picture source. After that, the rate and the RDI flag
		/// are copied from the first started camera. Frame grab counts as selected if any service
		/// has it.
		/// </summary>
		public RelayCommand MultiSelectCmd
		{
			get
			{
				return multiSelectCmd
				       ?? (multiSelectCmd = new RelayCommand(
					       () =>
					       {
						       Parallel.ForEach(mediaCaptureServices, p => p.PictureSourceSelectionService.SelectCmd.Execute(null));
						       MultiRDIRate = GetRDIVMs().FirstOrDefault()?.RDIRate ?? multiRDIRate;
						       IsMultiRDI = GetRDIVMs().FirstOrDefault()?.IsRDI ?? isMultiRDI;
						       IsFrameGrabSelected = mediaCaptureServices.Any(p => p.PictureSourceSelectionService.SelectedPictureTaker is FrameGrabService);
					       }));
			}
		}

		/// <summary>
		/// Starts the in-camera RDI on each started camera on a pool thread. Unlike StartRDICmd it
		/// does not check the path or rewrite the path templates.
		/// </summary>
		public RelayCommand StartInternalRDICmd
		{
			get
			{
				return startInternalRDICmd
				       ?? (startInternalRDICmd = new RelayCommand(
					       async () =>
					       {
						       await Task.Delay(200);
						       await Task.WhenAll(GetRDIVMs()
						                          .Select(vm => Task.Run(() =>
						                                                 {
							                                                 try
							                                                 {
								                                                 vm.StartInternalRDI();
							                                                 }
							                                                 catch (Exception ex)
							                                                 {
							                                                 }
						                                                 })));
					       }));
			}
		}

		public RelayCommand StartRDICmd
		{
			get
			{
				return startRDICmd
				       ?? (startRDICmd = new RelayCommand(
					       async () =>
					       {
						       // CheckPath runs first and shows its dialog whenever the path is
						       // invalid. The command stops only when the path is invalid and no
						       // recording is running; during a recording it goes on into the
						       // session directory.
						       if (!CheckPath() && !recorders.IsRecording)
						       {
							       return;
						       }

						       // The templates must be set before any camera starts, so that the
						       // first RDI images land in the chosen directory.
						       UpdatePathTemplate();
						       await Task.Delay(200);
						       await Task.WhenAll(GetRDIVMs()
						                          .Select(vm => Task.Run(() =>
						                                                 {
							                                                 try
							                                                 {
								                                                 vm.StartRDI();
							                                                 }
							                                                 catch (Exception ex)
							                                                 {
							                                                 }
						                                                 })));
						       // Set once every start call has returned, from the cameras that are
						       // capturing, so cameras that failed to start do not count. A camera
						       // that starts later, after its checks, is picked up by
						       // Rdivm_IsRDIingChanged, which follows the real per-camera state.
						       IsMultiRDIing = GetRDIVMs().Any(r => r.IsRDIing);
					       }));
			}
		}

		public RelayCommand StopInternalRDICmd
		{
			get
			{
				return stopInternalRDICmd
				       ?? (stopInternalRDICmd = new RelayCommand(
					       async () =>
					       {
						       await Task.WhenAll(GetRDIVMs()
						                          .Select(
							                          vm => Task.Run(() =>
							                                        {
								                                        try
								                                        {
									                                        // Each stop runs on a pool thread but is marshalled
									                                        // back onto the dispatcher thread, so the per-camera
									                                        // stop commands run one after another on that
									                                        // thread.
									                                        dispatcher.Invoke(() => vm.StopInternalRDICmd.Execute(null));
								                                        }
								                                        catch (Exception ex)
								                                        {
								                                        }
							                                        })));
					       }));
			}
		}

		public RelayCommand StopRDICmd
		{
			get
			{
				return stopRDICmd
				       ?? (stopRDICmd = new RelayCommand(
					       async () =>
					       {
						       await Task.WhenAll(GetRDIVMs()
						                          .Select(
							                          vm => Task.Run(() =>
							                                        {
								                                        try
								                                        {
									                                        dispatcher.Invoke(() => vm.StopRDICmd.Execute(null));
								                                        }
								                                        catch (Exception ex)
								                                        {
								                                        }
							                                        })));
						       // Cleared only after every camera's stop has returned.
						       IsMultiRDIing = false;
					       }));
			}
		}

		public RelayCommand TakeInternalPictureCmd
		{
			get
			{
				return takeInternalPictureCmd
				       ?? (takeInternalPictureCmd = new RelayCommand(
					       async () =>
					       {
						       // Triggers the in-camera still on every started picture taker at
						       // once, with no path check or template update.
						       await Task.WhenAll(GetPictureTakingVMs()
						                          .Select(vm => Task.Run(() =>
						                                                 {
							                                                 try
							                                                 {
								                                                 vm.RayfinInternalTakePictureAsync();
							                                                 }
							                                                 catch (Exception ex)
							                                                 {
							                                                 }
						                                                 })));
					       }));
			}
		}

		public RelayCommand TakePictureCmd
		{
			get
			{
				return takePictureCmd
				       ?? (takePictureCmd = new RelayCommand(
					       async () =>
					       {
						       // Same guard as StartRDICmd: the dialog appears on an invalid path,
						       // but a running recording still lets the shot go ahead.
						       if (!CheckPath() && !recorders.IsRecording)
						       {
							       return;
						       }

						       UpdatePathTemplate();
						       await Task.WhenAll(GetPictureTakingVMs()
						                          .Select(vm => Task.Run(() =>
						                                                 {
							                                                 try
							                                                 {
								                                                 vm.TakePictureAsync();
							                                                 }
							                                                 catch (Exception ex)
							                                                 {
							                                                 }
						                                                 })));
					       }));
			}
		}

		/// <summary>
		/// The still that goes with a new event: the same as the take picture command.
		/// </summary>
		public Task TakeImageAsync(CancellationToken cancellationToken = default)
		{
			// Returns a completed task at once, before the stills are taken, and does not use the
			// cancellation token.
			TakePictureCmd.Execute(null);
			return Task.CompletedTask;
		}

		private bool CheckPath()
		{
			// Only the validity result of the path service matters here; its out value is
			// discarded.
			if (!pathService.IsPathValid(out _))
			{
				dialog.Show("The directory configuration for Priority Mode and Sync Mode are independent. Please select a folder from the lower right Folder Settings button while in Sync Mode.", "SoldeNia", MessageBoxButton.OK);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Both helpers are lazy queries, so each call filters the services again by IsStarted, and
		/// cameras that start or stop between calls change the result.
		/// </summary>
		private IEnumerable<PictureTakingVM> GetPictureTakingVMs() => mediaCaptureServices.Where(r => r.PictureTakingVM.IsStarted).Select(m => m.PictureTakingVM);
		private IEnumerable<RDIVM> GetRDIVMs() => mediaCaptureServices.Where(r => r.RDIVM.IsStarted).Select(m => m.RDIVM);

		private void MultiRayfinControlVM_IsAllRayfinsChanged(object sender, bool e)
		{
			// Mode changes are ignored while the multi-camera control is inactive, so no handlers
			// are wired then.
			if (!multiRayfinControlVM.IsActive)
			{
				return;
			}

			// Handlers are removed before being added again, so repeated mode changes do not
			// stack duplicate handlers on the same cameras.
			foreach (RDIVM vm in GetRDIVMs())
			{
				vm.IsRDIChanged -= Rdivm_IsRDIChanged;
				vm.IsRDIingChanged -= Rdivm_IsRDIingChanged;
				vm.CaptureFailed -= Rdivm_CaptureFailed;
				vm.RDITaken -= MultiRDIVM_RDITaken;
				vm.RDITaken -= PhotoLogger_RDITaken;
				vm.IsRDIChanged += Rdivm_IsRDIChanged;
				vm.IsRDIingChanged += Rdivm_IsRDIingChanged;
				vm.CaptureFailed += Rdivm_CaptureFailed;
			}

			foreach (PictureTakingVM vm in GetPictureTakingVMs())
			{
				vm.PictureTaken -= MultiStillVM_PictureTaken;
				vm.PictureTaken -= PhotoLogger_PictureTaken;
			}

			// False selects frame grab on every service. First throws if a service offers no
			// picture taker of the wanted type.
			if (!e) // Frame Grab
			{
				Parallel.ForEach(mediaCaptureServices, p => p.PictureSourceSelectionService.SelectedPictureTaker = p.PictureSourceSelectionService.PictureTakers.First(a => a is FrameGrabService));
				IsFrameGrabSelected = mediaCaptureServices.Any(p => p.PictureSourceSelectionService.SelectedPictureTaker is FrameGrabService);
			}
			else
			{
				// True picks the in-camera still service when the control is in multi-internal
				// mode, and otherwise the standard Rayfin still service.
				Parallel.ForEach(
					mediaCaptureServices,
					p => p.PictureSourceSelectionService.SelectedPictureTaker = multiRayfinControlVM.IsMultiInternal
																				? p.PictureSourceSelectionService.PictureTakers.First(a => a is RayfinInternalStillService)
																				: p.PictureSourceSelectionService.PictureTakers.First(b => b is RayfinStillService));
			}

			IEnumerable<PictureTakingVM> vms = GetPictureTakingVMs();
			if (!vms.Any())
			{
				return;
			}

			// StillTaken is forwarded from the first camera only, so one multi-camera shot raises
			// it once rather than once per camera.
			vms.First().PictureTaken += MultiStillVM_PictureTaken;
			GetRDIVMs().First().RDITaken += MultiRDIVM_RDITaken;
			// The logging handlers go on every camera, so each channel reports its own file.
			foreach (RDIVM vm in GetRDIVMs())
			{
				vm.RDITaken += PhotoLogger_RDITaken;
			}

			foreach (PictureTakingVM vm in GetPictureTakingVMs())
			{
				vm.PictureTaken += PhotoLogger_PictureTaken;
			}
		}

		private void MultiRayfinControlVM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// On activation the shared rate and RDI flag are pulled from the first started camera;
			// with none started, the current values are kept.
			if (e.PropertyName == "IsActive" && multiRayfinControlVM.IsActive)
			{
				MultiRDIRate = GetRDIVMs().FirstOrDefault()?.RDIRate ?? multiRDIRate;
				IsMultiRDI = GetRDIVMs().FirstOrDefault()?.IsRDI ?? isMultiRDI;
			}
			else if (e.PropertyName == "IsActive" && !multiRayfinControlVM.IsActive)
			{
				// On deactivation the capture forwarding is removed, so an inactive multi-camera
				// mode raises no still or file events. The state handlers stay attached.
				foreach (RDIVM vm in GetRDIVMs())
				{
					vm.RDITaken -= MultiRDIVM_RDITaken;
					vm.RDITaken -= PhotoLogger_RDITaken;
				}

				foreach (PictureTakingVM vm in GetPictureTakingVMs())
				{
					vm.PictureTaken -= MultiStillVM_PictureTaken;
					vm.PictureTaken -= PhotoLogger_PictureTaken;
				}
			}
		}

		private void MultiRDIVM_RDITaken(object sender, Tuple<int, string> e)
		{
			StillTaken?.Invoke(this, null);
		}

		private void MultiStillVM_PictureTaken(object sender, Tuple<int, string> e)
		{
			StillTaken?.Invoke(this, null);
		}

		private void PhotoLogger_PictureTaken(object sender, Tuple<int, string> e)
		{
			// Per-channel stills are reported only in standard Rayfin mode; in internal or frame
			// grab mode nothing is forwarded.
			if (!multiRayfinControlVM.IsMultiInternal && !IsFrameGrabSelected)
			{
				StillTakenOnChannel.Invoke(sender, e);
			}
		}

		private void PhotoLogger_RDITaken(object sender, Tuple<int, string> e)
		{
			// Standard mode reports the channel still. Frame grab mode reports a file-saved line
			// instead. Internal mode reports nothing.
			if (!multiRayfinControlVM.IsMultiInternal && !IsFrameGrabSelected)
			{
				StillTakenOnChannel.Invoke(sender, e);
			}
			else if (!multiRayfinControlVM.IsMultiInternal && IsFrameGrabSelected)
			{
				OnFileEvent?.Invoke(this, $"Channel,{e.Item1},File Saved,{e.Item2}");
			}
		}

		private async void Rdivm_CaptureFailed(object sender, EventArgs e)
		{
			// StillTaken forwarding is removed from every camera before it is moved to a camera
			// that is still capturing.
			Parallel.ForEach(GetRDIVMs(), (r, _) => { r.RDITaken -= MultiRDIVM_RDITaken; });
			Parallel.ForEach(GetRDIVMs(), m => { m.RDITaken -= (s, c) => PhotoLogger_RDITaken(s, c); });

			// Gives the other cameras 500 ms to settle after the failure before their IsRDIing
			// state is read.
			await Task.Delay(500);
			// The first camera still capturing takes over StillTaken; if none is left, the shared
			// capturing flag is cleared.
			RDIVM vm = GetRDIVMs().FirstOrDefault(r => r.IsRDIing);
			if (vm == null)
			{
				IsMultiRDIing = false;
				return;
			}

			vm.RDITaken += MultiRDIVM_RDITaken;
			IsMultiRDIing = true;
		}

		private void Rdivm_IsRDIChanged(object sender, bool e)
		{
			// The inequality check stops the setter from running when the value already matches.
			// The setter pushes the value back to every camera.
			if (IsMultiRDI != e && multiRayfinControlVM.IsActive)
			{
				IsMultiRDI = e;
			}
		}

		private void Rdivm_IsRDIingChanged(object sender, bool e)
		{
			if (!multiRayfinControlVM.IsActive)
			{
				return;
			}

			// The shared flag is rebuilt from every started camera, not from the sender alone, so
			// it stays true while any one camera still captures.
			if (GetRDIVMs().Any(r => r.IsRDIing))
			{
				IsMultiRDIing = true;
			}
			else
			{
				IsMultiRDIing = false;
			}

			// A camera found running its in-camera RDI switches the control into internal mode,
			// which changes how later captures are reported.
			if (GetRDIVMs().Any(r => r.IsInternalRDIing) && !multiRayfinControlVM.IsMultiInternal)
			{
				multiRayfinControlVM.IsMultiInternal = true;
			}
		}

		private void Recorders_SessionStarted(object sender, string e)
		{
			// The recorder passes a file path, so only its folder is kept; for a session file at
			// E:\rec\s1\video.mp4 this stores E:\rec\s1.
			sessionDirectory = Path.GetDirectoryName(e);
		}

		private void UpdatePathTemplate()
		{
			if (picturePathServices == null)
			{
				return;
			}

			// Only the directory part is used from the template, parsed with the current time and
			// with "${type}" as the type.
			string templateDir = Path.GetDirectoryName(PathParsingService.Parse(gridPathSourceService.GetFullPathTemplate(), DateTime.Now, "${type}"));
			// The file name comes from the raw template without its extension and without parsing;
			// a template ending in still.jpg gives still.
			string filename = Path.GetFileNameWithoutExtension(gridPathSourceService.GetFullPathTemplate());
			string stillsPath = string.Empty;
			// While recording, stills go into the session folder under the template file name;
			// otherwise they go into the parsed template directory.
			if (recorders.IsRecording)
			{
				stillsPath = Path.Combine(sessionDirectory, filename);
			}
			else
			{
				stillsPath = Path.Combine(templateDir, filename);
			}

			// Every picture path service gets the same template, so all cameras write next to each
			// other.
			Parallel.ForEach(picturePathServices, p => p.PathTemplate = stillsPath);
		}
	}
}
