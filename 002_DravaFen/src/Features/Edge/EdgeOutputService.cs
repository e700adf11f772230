/*
 * Streams the currently started preview input to an edge server through one of several
 * IOutputStreamer instances and publishes the address viewers use. A fixed Room comes from the
 * machine name and a fixed Key from a SHA-256 hash of the machine name, "channel" and the id.
 * StartAsync picks the streamer by transmission type: the Direct path pushes over SRT, while the
 * WebRTC path may scale the source, reads its frame rate, sets the Janus properties and starts the
 * data output. IsStreaming is tri-state (null while starting or stopping), follows the streamers'
 * own events, and any input that reports it has stopped stops the output.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using MPLATFORMLib;
using SoldeNia.Standard.Enum;
using SoldeNia.WPF.Infrastructure.Settings;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;

namespace DravaFen.Features.Edge;

public class EdgeOutputService
{
  private readonly EdgeDataOutputService dataOutput;
  /// <summary>
  /// The first input with IsStarted true is the source of a stream.
  /// </summary>
  private readonly IEnumerable<IPreviewInput> inputs;
  private readonly EdgeServerModel model;
  /// <summary>
  /// StartAsync() without an argument uses the first entry when no streamer has been selected;
  /// First throws if this is empty.
  /// </summary>
  private readonly IEnumerable<IOutputStreamer> outputs;
  private readonly VideoScalingService scaler;
  private string address;
  private int audioBitrate = 64;
  private int bitrate = 1024;
  private string encoder = "vp9";
  /// <summary>
  /// Zero keeps the source's rate, matching the first entry of FrameRates.
  /// </summary>
  private double framerate;
  private bool isAudioEnabled;
  private bool? isStreaming = false;
  /// <summary>
  /// default (0×0) means unscaled, matching the first entry of Resolutions.
  /// </summary>
  private Size resolution;
  private IOutputStreamer selectedStreamer;

  public EdgeOutputService(
    int id,
    IEnumerable<IPreviewInput> inputs,
    EdgeServerModel model,
    VideoScalingService scaler,
    IEnumerable<IOutputStreamer> outputs,
    EdgeDataOutputService dataOutput)
  {
    this.inputs = inputs;
    this.model = model;
    this.scaler = scaler;
    this.outputs = outputs;
    this.dataOutput = dataOutput;

    foreach (IOutputStreamer streamer in outputs)
    {
      // Every streamer's events write IsStreaming, not only the selected one's.
      streamer.Error += (_, _) => IsStreaming = streamer.IsStarted;
      streamer.IsStartedChanged += (_, e) => IsStreaming = e;
    }

    // Room is the URL-encoded machine name.
    Room = HttpUtility.UrlEncode(Environment.MachineName);
    // The upper-hex SHA-256 string has 64 characters; the first 16 are kept and "-id" appended,
    // e.g. id 3 gives sixteen hex characters then "-3", stable for a given machine and id.
    Key = GetHashString(Environment.MachineName + "channel" + id).Substring(0, 16) + $"-{id}";

    foreach (IPreviewInput input in inputs)
    {
      input.IsStartedChanged += Input_IsStartedChanged;
    }
  }

  public event EventHandler<string> AddressChanged;

  public event EventHandler<bool?> IsStreamingChanged;

  [System.Text.Json.Serialization.JsonIgnore]
  public IEnumerable<int> BitRates { get; } = new[] { 5120, 4096, 2048, 1024, 768, 512, 256, 128, 64, 32, 16 };

  /// <summary>
  /// Reset to 30 at each WebRTC start, then replaced by the source's rate when the source exposes
  /// IMFormat.
  /// </summary>
  public double FPS { get; private set; } = 30;

  [System.Text.Json.Serialization.JsonIgnore]
  public IEnumerable<double> FrameRates { get; } = new double[] { 0, 30, 29.97, 25, 20, 15, 5 };

  [System.Text.Json.Serialization.JsonIgnore]
  public virtual IEnumerable<Size> Resolutions { get; } =
  [
    default,
    new Size(1920, 1080),
    new Size(1280, 720),
    new Size(720, 480),
    new Size(320, 240)
  ];

  public string Address
  {
    get => address;
    private set
    {
      if (value == address)
      {
        return;
      }

      address = value;
      // AddressChanged fires only when the value actually changes.
      AddressChanged?.Invoke(this, address);
    }
  }

  public int AudioBitrate
  {
    get => audioBitrate;
    set => audioBitrate = value;
  }

  public int BitRate
  {
    get => bitrate;
    set => bitrate = value;
  }

  public string Encoder
  {
    get => encoder;
    set => encoder = value;
  }

  /// <summary>
  /// gpu_h264 is offered only when SKUService reports GPU H.264 support.
  /// </summary>
  [System.Text.Json.Serialization.JsonIgnore]
  public IEnumerable<string> Encoders =>
    Services.SKUService.HasGPU_h264
      ? ["vp9", "gpu_h264", "h264"]
      : ["vp9", "h264"];

  public double FrameRate
  {
    get => framerate;
    set => framerate = value;
  }

  /// <summary>
  /// Falls back to loopback when there is no model or model address.
  /// </summary>
  public string IP => model?.Address?.ToString() ?? "127.0.0.1";

  public bool IsAudioEnabled
  {
    get => isAudioEnabled;
    set => isAudioEnabled = value;
  }

  public bool IsInputStarted => inputs.Any(i => i.IsStarted == true);

  public bool? IsStreaming
  {
    get => isStreaming;
    private set
    {
      if (isStreaming == value)
      {
        return;
      }

      isStreaming = value;
      IsStreamingChanged?.Invoke(this, isStreaming);
    }
  }

  public string Key { get; }

  [System.Text.Json.Serialization.JsonConverter(typeof(SizeJsonConverter))]
  public Size Resolution
  {
    get => resolution;
    set => resolution = value;
  }

  [System.Text.Json.Serialization.JsonIgnore]
  public string Room { get; }

  /// <summary>
  /// Evaluated on each read, so it reflects whichever input is started at that moment.
  /// </summary>
  public IPreviewInput SelectedInput => inputs.FirstOrDefault(i => i.IsStarted == true);

  [System.Text.Json.Serialization.JsonIgnore]
  public IOutputStreamer SelectedStreamer
  {
    get => selectedStreamer;
    private set => selectedStreamer = value;
  }

  public int SRTPort => 1935;

  /// <summary>
  /// Defaults to 44301 when there is no model or port; SRT always uses 1935.
  /// </summary>
  public int WebRTCPort => model?.Port ?? 44301;

  /// <summary>
  /// Reuses the last streamer if one was selected.
  /// </summary>
  public async Task StartAsync()
  {
    if (SelectedStreamer != null)
    {
      await StartAsync(SelectedStreamer);

      return;
    }

    await StartAsync(outputs.First());
  }

  public async Task StartAsync(IOutputStreamer streamer)
  {
    if (streamer == null)
    {
      throw new ArgumentNullException("No streamer selected.");
    }

    // The streamer kept is the first output with the same TransmissionType, which can be a
    // different instance from the argument.
    SelectedStreamer = outputs.First(o => o.TransmissionType == streamer.TransmissionType);
    // The encoder is copied from the streamer only when none is set on Encoder, so a value set
    // before the start is kept and passed to the streamer.
    Encoder ??= streamer.Encoder;

    IsStreaming = null;

    // IsStreaming goes back to false before the throw, so it does not stay null.
    if (SelectedInput == null)
    {
      IsStreaming = false;
      throw new ArgumentNullException("No input selected.");
    }

    SelectedStreamer.PropsSet("soldenia:audio", $"{IsAudioEnabled}");

    switch (SelectedStreamer.TransmissionType)
    {
      case TransmissionTypes.Direct:
        var address = $"srt://{model.Address}:{SRTPort}?streamid=input/live/{Key}";
        Address = address.Replace("=input", "=output");
        SelectedStreamer.PropsSet("soldenia:address", address);

        try
        {
          await SelectedStreamer.StartAsync(SelectedInput.GetMObject() as IMPlugins);
          IsStreaming = true;
        }
        catch
        {
          // On the SRT path a failed start only sets IsStreaming false and returns; the WebRTC
          // path throws EdgeStreamingException instead.
          IsStreaming = false;
          return;
        }

        break;

      default:
        Address = $"https://{model.Address}:{WebRTCPort}/{Room}/{Key}";
        SelectedStreamer.PropsSet("multicast_type", "janus");
        // The WebSocket server is expected on port 8188 of the same host.
        SelectedStreamer.PropsSet("multicast_server", $"ws://{model.Address}:8188");
        SelectedStreamer.PropsSet("ice_transports", "all");
        SelectedStreamer.PropsSet("soldenia:address", Address);

        SelectedStreamer.BitRate = BitRate;
        SelectedStreamer.Encoder = Encoder;

        IMPlugins src;
        // The scaler runs when either value is set, e.g. 1280×720 with FrameRate 0 still goes
        // through it.
        if (Resolution != default || FrameRate != 0)
        {
          src = scaler.GetScaledSource(SelectedInput.GetMObject(), Resolution, FrameRate);
        }
        else
        {
          src = SelectedInput.GetMObject() as IMPlugins;
        }

        // Iniitialize Undefined FPS To 30
        FPS = 30;
        if (src is IMProps props)
        {
          props.PropsGet("stat::video", out var sourceString);
        }

        if (src is IMFormat format)
        {
          // Example: a 25 fps source sets FPS to 25, sent in both properties below.
          format.FormatVideoGet(
            eMFormatType.eMFT_Convert,
            out M_VID_PROPS videoProperties,
            out var _,
            out _);
          FPS = videoProperties.dblRate;
        }

        SelectedStreamer.PropsSet("constant_quality.min_fps", FPS.ToString());
        SelectedStreamer.PropsSet("receiver_fps", FPS.ToString());

        try
        {
          // A 15 second login timeout, sent as 15000 milliseconds.
          SelectedStreamer.PropsSet("login_timeout", TimeSpan.FromSeconds(15).TotalMilliseconds.ToString());
          await SelectedStreamer.StartAsync(src);
        }
        catch
        {
          IsStreaming = false;
          throw new EdgeStreamingException($"There was an error starting the stream. Please check that the Edge Server is running on port {model.Port} on {model.Address} and that {Address} is a valid address.");
        }

        // The data output starts only after a successful WebRTC start; IsStreaming then mirrors
        // the streamer's own IsStarted.
        dataOutput.Start();
        IsStreaming = SelectedStreamer.IsStarted;
        break;
    }
  }

  /// <summary>
  /// Does nothing before any start; otherwise IsStreaming is null during the stop, then takes the
  /// streamer's IsStarted.
  /// </summary>
  public async Task StopAsync()
  {
    if (SelectedStreamer == null)
    {
      return;
    }

    IsStreaming = null;

    await SelectedStreamer.StopAsync();

    dataOutput.Stop();
    IsStreaming = SelectedStreamer.IsStarted;
  }

  private byte[] GetHash(string inputString)
  {
    using HashAlgorithm algorithm = SHA256.Create();
    return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
  }

  /// <summary>
  /// Each hash byte becomes two uppercase hex characters.
  /// </summary>
  private string GetHashString(string inputString)
  {
    var builder = new StringBuilder();
    foreach (byte b in GetHash(inputString))
    {
      builder.Append(b.ToString("X2"));
    }

    return builder.ToString();
  }

  private void Input_IsStartedChanged(object sender, bool? e)
  {
    // Only an explicit false stops the output; null (starting) is ignored, and the stop is not
    // awaited.
    if (e == false)
    {
      _ = StopAsync();
    }
  }
}
