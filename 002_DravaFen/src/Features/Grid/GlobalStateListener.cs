#pragma warning disable CA2252
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Features.Recording;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.RDI;
using DravaFen.Features.Recording;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Features.Grid;

/// <summary>
/// Tracks application-wide preview, recording and RDI states across multiple input sources and services.
/// </summary>
/// <remarks>
/// <para>
/// The GlobalStateListener class observes state changes of FenreRia video sources (PreviewVM),
/// topside recorders, RDI services and Rayfin recording services, and aggregates them into
/// system-wide status properties.
/// </para>
/// <para>
/// Whenever one of the observed components changes its state, the matching aggregate
/// properties raise a property change notification so that bound UI elements update.
/// </para>
/// </remarks>
public class GlobalStateListener : ObservableObject
{
	/// <summary>
	/// The four collections are kept as passed and enumerated again on every property read, so each
	/// aggregate reflects the current state of the same sequences.
	/// </summary>
	private readonly IEnumerable<PreviewVM> previewVMs;
	private readonly IEnumerable<RecordingSelectionService> rayfinRecordings;
	private readonly IEnumerable<RDIService> rdiServices;
	private readonly IEnumerable<IRecorder> recorders;

	/// <summary>
	/// Initializes a new instance of the <see cref="GlobalStateListener"/> class.
	/// </summary>
	/// <param name="previewVMs">The collection of FenreRia video preview view models to monitor for state changes.</param>
	/// <param name="recorders">The collection of topside recorder interfaces to monitor for recording state changes.</param>
	/// <param name="rdiServices">The collection of RDI services to monitor for state changes.</param>
	/// <param name="rayfinRecordings">The collection of Rayfin recording services to monitor for recording state changes.</param>
	/// <exception cref="ArgumentException">Thrown when any of the required parameters are null.</exception>
	public GlobalStateListener(
		IEnumerable<PreviewVM> previewVMs,
		IEnumerable<IRecorder> recorders,
		IEnumerable<RDIService> rdiServices,
		IEnumerable<RecordingSelectionService> rayfinRecordings)
	{
		if (previewVMs == null)
		{
			throw new ArgumentException($"{nameof(previewVMs)} cannot be null");
		}

		if (recorders == null)
		{
			throw new ArgumentException($"{nameof(recorders)} cannot be null");
		}

		if (rdiServices == null)
		{
			throw new ArgumentException($"{nameof(rdiServices)} cannot be null");
		}

		if (rayfinRecordings == null)
		{
			throw new ArgumentException($"{nameof(rayfinRecordings)} cannot be null");
		}

		// Handlers are attached only to the items present at construction; anything added to a
		// source collection later raises no notifications here.
		foreach (PreviewVM p in previewVMs)
		{
			// A preview start or stop changes both the any-started flag and the started count, so
			// both are raised together.
			p.IsStartedChanged += (_, __) =>
			{
				RaisePropertyChanged(nameof(this.IsAnyPreviewStarted));
				RaisePropertyChanged(nameof(this.NumberOfStartedInputs));
			};
		}

		foreach (IRecorder r in recorders)
		{
			r.IsRecordingChanged += (_, __) =>
			{
				this.RaisePropertyChanged(nameof(this.IsAnyTopsideRecordingStarted));
			};
		}

		foreach (RDIService r in rdiServices)
		{
			// One RDI change raises both the topside and the overall flag, since the topside flag
			// is the overall one restricted to non-internal services.
			r.IsRDIingChanged += (_, __) =>
			{
				this.RaisePropertyChanged(nameof(this.IsAnyTopsideRDIStarted));
				this.RaisePropertyChanged(nameof(this.IsAnyRDIStarted));
			};
		}

		foreach (RecordingSelectionService r in rayfinRecordings)
		{
			// Null Rayfin services are skipped here, and the matching property also skips them, so
			// a null entry never counts as recording.
			if (r != null)
			{
				r.RecordingStateChanged += (_, __) =>
				{
					this.RaisePropertyChanged(nameof(this.IsAnyRecordingStarted));
				};
			}
		}

		// Fields are assigned after subscribing; a handler fired during the loops would read a
		// null field and throw.
		this.previewVMs = previewVMs;
		this.recorders = recorders;
		this.rdiServices = rdiServices;
		this.rayfinRecordings = rayfinRecordings;
	}

	/// <summary>
	/// Gets a value indicating whether any FenreRia video preview is currently started.
	/// </summary>
	/// <value>true if any preview is started; otherwise, false.</value>
	public bool IsAnyPreviewStarted => previewVMs.Any(p => p.IsStarted);

	/// <summary>
	/// Gets a value indicating whether any RDI service is currently active, including internal ones.
	/// </summary>
	/// <value>true if any RDI operation is active; otherwise, false.</value>
	public bool IsAnyRDIStarted => rdiServices.Any(r => r?.IsRDIing ?? false);

	/// <summary>
	/// Gets a value indicating whether any Rayfin recording is currently in progress.
	/// </summary>
	/// <value>true if any Rayfin recording is in progress; otherwise, false.</value>
	public bool IsAnyRecordingStarted => rayfinRecordings.Any(r => r != null && r.RecordingState == RecordingStates.Recording);

	/// <summary>
	/// Gets a value indicating whether any topside (non-internal) RDI operation is currently active.
	/// </summary>
	/// <value>true if any topside RDI operation is active; otherwise, false.</value>
	public bool IsAnyTopsideRDIStarted => rdiServices.Any(r => r?.IsRDIing == true && r?.IsInternalRDI == false);

	/// <summary>
	/// Gets a value indicating whether any topside recorder is currently recording.
	/// </summary>
	/// <value>true if any topside recorder is actively recording; otherwise, false.</value>
	public bool IsAnyTopsideRecordingStarted => recorders.Any(r => r?.IsRecording ?? false);

	/// <summary>
	/// Gets the number of currently started video preview inputs.
	/// </summary>
	/// <value>The number of currently started preview inputs.</value>
	public int NumberOfStartedInputs => previewVMs.Where(p => p.IsStarted).ToList().Count;
}
#pragma warning restore CA2252
