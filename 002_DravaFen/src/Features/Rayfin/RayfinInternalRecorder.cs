/*
 * Drives recording on the camera over REST and mirrors its state locally. StartAsync needs a
 * started preview input, sends the chosen encoder and preset, asks the camera to start, and then
 * runs two one-second timers. One timer polls the camera for whether it is recording and for its
 * duration; the other adds a second to RecordingDuration between polls. The poll handler corrects
 * the local state and duration from the camera's answers and stops the local timer when recording
 * ends. StopAsync halts the local timer, tells the camera to stop and clears the started flag,
 * which StopIsRecordingTimer checks before it stops polling.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Net.Http;
using System.Timers;
using SoldeNia.WPF.Features.Recording;
using System.Collections.Generic;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Infrastructure.Communications.Cameras.Rayfin;
using SymeBex.FenreRia.Interfaces;
using SymeBex.Interfaces;
using static SoldeNia.WPF.Features.Recording.RecorderVM;
using DravaFen.Features.Rayfin.Cinema;
using System.Linq;
using SymeBex.FenreRia;


namespace DravaFen.Features.Rayfin
{
  public class RayfinInternalRecorder : ObservableObject, IRecordingTimer
  {
    public event EventHandler<TimeSpan> RecordingDurationChanged;
    public event EventHandler<RecordingStates> RecordingStateChanged;

    private readonly IDispatcher dispatcher;
    private readonly IEnumerable<IPreviewInput> inputs;
    private readonly RestHelper restHelper;

    private string encoderValue;
    /// <summary>
    /// Counts polls where the camera reports not recording while a started recording is expected; a
    /// stop is accepted only on the second such reading.
    /// </summary>
    private int isRecordingCounter = 0;
    /// <summary>
    /// Counts polls that got no response; the third resets it and forces the Stopped state. A
    /// successful poll does not clear it, so the failures need not be consecutive.
    /// </summary>
    private int responseCheckCounter = 0;
    /// <summary>
    /// True from a successful StartAsync until StopAsync or a poll the camera confirms as not
    /// recording; StopIsRecordingTimer keeps polling while it is set.
    /// </summary>
    private bool isRecordingStarted;

    /// <summary>
    /// Polls the camera once per second; System.Timers.Timer raises Elapsed on a thread-pool
    /// thread, which is why the poll handler passes state changes through the dispatcher.
    /// </summary>
    private System.Timers.Timer isRecordingTimer = new System.Timers.Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
    /// <summary>
    /// Moves the displayed duration forward once per second between the camera's own duration
    /// reports.
    /// </summary>
    private System.Timers.Timer recordingTimer = new System.Timers.Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
    private TimeSpan recordingDuration;

    private RecordingStates recordingState;
    private string resolution;

    public RayfinInternalRecorder(RestHelper restHelper, IEnumerable<IPreviewInput> inputs, IDispatcher dispatcher)
    {
      this.restHelper = restHelper;
      this.inputs = inputs;
      this.dispatcher = dispatcher;

      isRecordingTimer.Elapsed += IsRecordingTimer_Elapsed;
      recordingTimer.Elapsed += RecordingTimer_Elapsed;
    }

    /// <summary>
    /// The selected value is inserted into the recording/encoder request path in StartAsync.
    /// </summary>
    public IEnumerable<string> Encoders { get; } = new List<string>()
    {
      "H265",
      "H264"
    };

    public string Encoder
    {
      get => encoderValue;
      set
      {
        if (Set(ref encoderValue, value))
        {
          encoderValue = value;
        }
      }
    }

    [JsonIgnore]
    public IEnumerable<IPreviewInput> Inputs => inputs;

    [JsonIgnore]
    public TimeSpan RecordingDuration
    {
      get => recordingDuration;
      private set
      {
        if (recordingDuration == value)
          return;

        recordingDuration = value;

        RecordingDurationChanged?.Invoke(this, value);
        RaisePropertyChanged();
      }
    }

    [JsonIgnore]
    public RecordingStates RecordingState
    {
      get => recordingState;
      private set
      {
        if (recordingState == value)
          return;

        recordingState = value;

        RecordingStateChanged?.Invoke(this, value);
        RaisePropertyChanged();
      }
    }

    /// <summary>
    /// The selected value goes into the recording/preset request path in StartAsync.
    /// </summary>
    public IEnumerable<string> QualityPresets { get; } = new List<string>()
    {
      "4K",
      "HD"
    };

    public string Resolution
    {
      get => resolution;
      set
      {
        if (Set(ref resolution, value))
        {
          resolution = value;
        }
      }
    }

    /// <summary>
    /// Callers cannot await this async void method, and any failure is swallowed. The encoder is
    /// fetched before the resolution, so if the first request fails both keep their previous
    /// values.
    /// </summary>
    public async void LoadRecordingSettings()
    {
      try
      {
        Encoder = await restHelper.RestGetAsync<string>("recording/encoder", 10000);
        Resolution = await restHelper.RestGetAsync<string>("recording/resolution", 10000);
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Returns an empty string on success or when no input is started, and returns the camera's
    /// message or the exception text on failure, so callers can tell outcomes apart only by the
    /// text.
    /// </summary>
    public async Task<string> StartAsync()
    {
      var input = Inputs.FirstOrDefault(i => i.IsStarted.GetValueOrDefault());

      // If any inputs are still unknown (initializing), wait briefly up to ~2s for one to flip to true
      if (Inputs.Any(i => i.IsStarted == null) && input == null)
      {
        // Checks up to seven times, 250 ms apart; the loop ends as soon as any input reports
        // started.
        int attempts = 0;
        while ((input = Inputs.FirstOrDefault(i => i.IsStarted.GetValueOrDefault()))
                is null && attempts < 7) // ~7 * 250ms ≈ 1.75s
        {
          await Task.Delay(250);
          attempts++;
        }
      }

      if (input is null) // No started input, cannot start recording
      {
        return string.Empty;
      }

      RecordingState = RecordingStates.Stopping;

      try
      {
        await restHelper.RestGetAsync($"recording/encoder/{Encoder}", 10000);
        await restHelper.RestGetAsync($"recording/preset/{Resolution}", 10000);

        var httpResponseMessage = await restHelper.RestGetResponseAsync($"recording/startwithfeedback", 10000);

        var content = await httpResponseMessage.Content.ReadAsStringAsync();

        // The camera reports these refusals in the response body rather than through an exception,
        // so the text is checked before the timers start, and the content is passed back for
        // display.
        if (content.Contains("Storage is full. Cannot record any more videos") || content.Contains("Cannot start recording while RDI is in progress"))
        {
          RecordingState = RecordingStates.Stopped;

          return content;
        }

        // Both timers start only after the camera has accepted the start request.
        recordingTimer.Start();
        isRecordingTimer.Start();

        RecordingState = RecordingStates.Recording;

        isRecordingStarted = true;

        return string.Empty;
      }
      catch (Exception ex)
      {
        // Stops the recorder and hands the error text back to the caller to show.
        try
        {
          await StopAsync();
        }
        catch (Exception)
        {
          RecordingState = RecordingStates.Stopped;
        }

        return ex.Message;
      }
    }

    public void StartIsRecordingTimer()
    {
      isRecordingTimer.Start();
    }

    /// <summary>
    /// Clears the backing field rather than the property, so no duration event or notification
    /// fires here. If the stop request throws, the state stays Stopping and isRecordingStarted
    /// stays true.
    /// </summary>
    public async Task StopAsync()
    {
      RecordingState = RecordingStates.Stopping;

      recordingTimer.Stop();
      recordingDuration = TimeSpan.Zero;

      await restHelper.RestGetAsync("recording/stop", 10000);

      RecordingState = RecordingStates.Stopped;
      isRecordingStarted = false;
    }

    /// <summary>
    /// Stops polling only when no recording is marked as started, so an active recording keeps
    /// being watched.
    /// </summary>
    public async void StopIsRecordingTimer()
    {
      if(!isRecordingStarted)
        isRecordingTimer.Stop();
    }

    private async void IsRecordingTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      HttpResponseMessage response = null;

      try
      {
        response = await restHelper.RestGetResponseAsync("recording/isrecording", 10000);
      }
      catch (Exception) { };

      // Example: the third failed poll resets the counter, zeroes the duration field, stops the
      // local timer and marks the recorder Stopped.
      if (response == null)
      {
        responseCheckCounter++;

        if (responseCheckCounter >= 3)
        {
          responseCheckCounter = 0;
          recordingDuration = TimeSpan.Zero;
          recordingTimer.Stop();
          RecordingState = RecordingStates.Stopped;

          StopIsRecordingTimer();
        }

        return;
      }

      if (bool.TryParse(await response.Content.ReadAsStringAsync(), out var isRecordingBool))
      {
        // The first false reading while started waits 500 ms and leaves the state alone; the next
        // one resets the counter and lets the state change to Stopped.
        if (isRecordingStarted && !isRecordingBool)
        {
          isRecordingCounter++;

          await Task.Delay(500);

          if (isRecordingCounter > 1)
          {
            isRecordingCounter = 0;
          }
          else
          {
            return;
          }
        }

        isRecordingStarted = isRecordingBool;

        dispatcher.Invoke(() =>
        {
          RecordingState = isRecordingBool ? RecordingStates.Recording : RecordingStates.Stopped;
        });
      }

      // Also reached when the body does not parse as a boolean, in which case the current state
      // decides.
      if (RecordingState != RecordingStates.Recording)
      {
        recordingTimer.Stop();

        return;
      }

      HttpResponseMessage durationResponse = null;

      try
      {
        durationResponse = await restHelper.RestGetResponseAsync("recording/duration", 10000);
      }
      catch (Exception) { };

      // When there is no duration reply, the locally ticked value is kept.
      if (durationResponse is null)
        return;

      if (TimeSpan.TryParse(await durationResponse.Content.ReadAsStringAsync(), out var durationTimeSpan))
      {
        dispatcher.Invoke(() =>
        {
          RecordingDuration = durationTimeSpan;
        });
      }

      // Restarts local ticking if it was stopped, for example when polling started through
      // StartIsRecordingTimer finds a recording already running.
      if (!recordingTimer.Enabled)
      {
        recordingTimer.Start();
      }
    }

    private void RecordingTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      // Adds one second per tick; the next successful duration poll overwrites the total with the
      // camera's value.
      RecordingDuration = RecordingDuration.Add(TimeSpan.FromSeconds(1));
    }
  }
}
