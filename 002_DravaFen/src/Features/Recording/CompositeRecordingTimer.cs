/*
 * Merges several recording timers into one. Whichever source timer reports last sets the shared
 * duration, and property-change notification and this timer's own event fire only when the value
 * actually differs.
 */
using GalaSoft.MvvmLight;
using SymeBex.Interfaces;
using System;

namespace DravaFen.Features.Recording;

public class CompositeRecordingTimer : ObservableObject, IRecordingTimer
{
	private TimeSpan recordingDuration;
	public CompositeRecordingTimer(params IRecordingTimer[] recordingTimers)
	{
		foreach (var recordingTimer in recordingTimers)
		{
			recordingTimer.RecordingDurationChanged += (s, e) => this.RecordingDuration = e;
		}
	}

	public event EventHandler<TimeSpan> RecordingDurationChanged;

	public TimeSpan RecordingDuration { get => this.recordingDuration; private set { if (!this.Set(ref this.recordingDuration, value)) return; this.RecordingDurationChanged?.Invoke(this, this.recordingDuration); } }
}
