// Stand-in for the Medialooks MPlatform SDK (MPLATFORMLib; not served by any registry): a video
// renderer and device layer, so this is a plain stand-in with only the members the program uses.
// Objects keep what they are given and hand it back: props by name, object and file names, device
// choices, video formats, state after start/stop/close, plug-ins, mixer streams and elements,
// playlist entries and writer settings. From their own calls they raise, on a worker in order, the
// events the SDK raises: "start" and "stop" when an object starts and stops (a writer's carry its
// file name), a writer's "file-close" and "file-close-info" (name='...' start='...' len='...') when
// a file ends on a split (then "switch" with the next file) or on close, and a started preview's
// "wpf_nextframe" once a frame. These are plain .NET objects, not COM objects, so
// Marshal.ReleaseComObject refuses them (ArgumentException; off Windows,
// PlatformNotSupportedException): the program releases only what Marshal.IsComObject accepts.
// Devices are listed from the environment variable MPLATFORM_STANDIN_DEVICES (none when unset):
// entries split by ';', each "type=name|input,input|format,format" (inputs and formats optional),
// e.g. "video=Capture 1|SDI,HDMI|1920x1080@25.00p,1280x720@50.00p;ext_audio=Microphone". A format
// gives its size and rate in its name (WxH@rate). A live object refuses (COMException) a video,
// audio, ext_audio or renderer name not listed ("<None>" chooses none; the SDK's own network
// receivers "NDI Receiver" and "WebRTC" are no devices and are always taken), and an input not
// listed for the chosen video device when that device lists inputs.
// No video, audio or codec is made: ObjectFrameGet gives a blank frame of the object's format (an
// object without one has the SDK's default 1920x1080 at 25 frames), a writer's statistics
// ("stat::...") are counted from the time since its start at its source's frame rate (nothing
// buffered, skipped or dropped), "writer.buffers" is 200 until set, there are no codecs or audio
// tracks to list (counts are 0), and out MItem handles are null.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MPLATFORMLib
{
    public enum eMState
    {
        eMS_Closed = 0,
        eMS_Stopped = 1,
        eMS_Running = 2,
        M_PLAY = eMS_Running,
    }

    public enum eMFormatType
    {
        eMFT_Input = 0,
        eMFT_Output = 1,
        eMFT_Convert = 2,
        mCurrentFormat = 3,
        mDefaultFormat = 4,
    }

    public enum eMVideoFormat
    {
        eMVF_Custom = 0,
        eMVF_HD1080_50i = 1,
    }

    public enum eMFCC
    {
        eMFCC_Default = 0,
        eMFCC_YV12,
        eMFCC_UYVY,
        eMFCC_YUY2,
        eMFCC_HDYC,
        eMFCC_ARGB32,
    }

    public struct M_VID_PROPS
    {
        public eMVideoFormat eVideoFormat;
        public int nWidth;
        public int nHeight;
        public int nRowBytes;
        public short nAspectX;
        public short nAspectY;
        public double dblRate;
    }

    public struct M_AV_PROPS
    {
        public M_VID_PROPS vidProps;
    }

    /// <summary>Audio levels of a track, one entry per channel.</summary>
    public struct M_AUDIO_LEVELS
    {
        public float[] arrVUMeter;
    }

    /// <summary>A value for IMAttributes.ValSet; it only holds what it was made from.</summary>
    public struct M_VARIANT
    {
        internal object Value;
    }

    public static class M_VARIANTExtensions
    {
        public static M_VARIANT ToM_VARIANT(this string value) => new M_VARIANT { Value = value };

        public static M_VARIANT ToM_VARIANT(this int value) => new M_VARIANT { Value = value };
    }

    public delegate void IMEvents_OnEventEventHandler(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject);

    public interface IMObject
    {
        void ObjectNameSet(string bsName);
        void ObjectNameGet(out string pbsName);
        void ObjectStateGet(out eMState peState);
        void ObjectStart(object pSource);
        void ObjectClose();
        void ObjectFrameGet(out MFrame ppFrame, string bsPropsList);
    }

    public interface IMProps
    {
        void PropsSet(string bsName, string bsValue);
        void PropsGet(string bsName, out string pbsValue);
        void PropsGetCount(string bsNodeName, out int pnCount);
        void PropsGetByIndex(string bsNodeName, int nIndex, ref string pbsName, ref string pbsValue, ref int pbNode);
    }

    public interface IMPlugins
    {
        void PluginsAdd(object pPlugin, int nUsage);
        void PluginsRemove(object pPlugin);
        void PluginsReorder(object pPlugin, int nMove);
    }

    public interface IMFormat
    {
        void FormatVideoGet(eMFormatType eType, out M_VID_PROPS pProps, out int pnIndex, out string pbsName);
        void FormatVideoSet(eMFormatType eType, ref M_VID_PROPS pProps);
        void FormatVideoSet(eMFormatType eType, M_VID_PROPS props);
        void FormatVideoGetCount(eMFormatType eType, out int pnCount);
        void FormatVideoGetByIndex(eMFormatType eType, int nIndex, out M_VID_PROPS pProps, out string pbsName);
    }

    public interface IMAudioTrack
    {
        void TrackLoudnessGet(out M_AUDIO_LEVELS pLoudness, out M_AUDIO_LEVELS pVU);
        void TrackChannelsGet(out int pnChannelsIn, out int pnChannelsOut, out int pnChannels);
    }

    public interface IMAudio
    {
        void AudioTracksGetCount(out int pnCount);
        void AudioTrackGetByIndex(int nIndex, out string pbsName, out IMAudioTrack ppTrack);
    }

    public interface IMFrame
    {
        void FrameVideoGetBytes(out int pnSize, out long ppbVideo);
        void FrameAVPropsGet(out M_AV_PROPS pProps);
        void FrameVideoGetHbitmap(out long phBitmap);
        void FrameVideoSaveToFile(string bsFileName);
        void FrameRelease();
    }

    /// <summary>A video frame.</summary>
    public interface MFrame : IMFrame
    {
    }

    /// <summary>A blank 32-bit frame (top row first) of the given format, in memory of its own until released.</summary>
    public class MFrameClass : MFrame
    {
        private readonly M_VID_PROPS props;
        private IntPtr bytes;

        public MFrameClass(M_VID_PROPS format)
        {
            props = format;
            props.nRowBytes = props.nWidth * 4;
            bytes = Marshal.AllocHGlobal(props.nRowBytes * props.nHeight);
            Marshal.Copy(new byte[props.nRowBytes * props.nHeight], 0, bytes, props.nRowBytes * props.nHeight);
        }

        ~MFrameClass() => FrameRelease();

        public void FrameVideoGetBytes(out int pnSize, out long ppbVideo)
        {
            pnSize = bytes == IntPtr.Zero ? 0 : props.nRowBytes * props.nHeight;
            ppbVideo = bytes;
        }

        public void FrameAVPropsGet(out M_AV_PROPS pProps)
        {
            pProps = new M_AV_PROPS { vidProps = props };
        }

        public void FrameVideoGetHbitmap(out long phBitmap)
        {
            using var bitmap = new System.Drawing.Bitmap(props.nWidth, props.nHeight);
            phBitmap = bitmap.GetHbitmap();
        }

        public void FrameVideoSaveToFile(string bsFileName)
        {
            using var bitmap = new System.Drawing.Bitmap(props.nWidth, props.nHeight);
            bitmap.Save(bsFileName);
        }

        public void FrameRelease()
        {
            var held = Interlocked.Exchange(ref bytes, IntPtr.Zero);
            if (held != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(held);
            }
        }
    }

    /// <summary>A playlist or mixer item handle. The stand-in hands back none (null).</summary>
    public interface MItem
    {
    }

    public interface IMElements
    {
        void ElementsAdd(string bsElementID, string bsType, string bsProps, out MElement ppElement, double dblTimeForChange = 0);
        void ElementsGetByIndex(int nIndex, out MElement ppElement);
    }

    public interface MElement : IMElements
    {
    }

    public interface IMAttributes
    {
        void ValSet(string bsName, M_VARIANT value);
    }

    /// <summary>An element of a mixer scene; keeps the child elements added to it.</summary>
    public class MElementClass : MElement
    {
        private readonly List<(string Id, string Type, string Props, MElement Element)> children = new();

        public MElementClass(string id, string type, string props)
        {
            Id = id;
            Type = type;
            Props = props;
        }

        internal string Id { get; }
        internal string Type { get; }
        internal string Props { get; }

        public void ElementsAdd(string bsElementID, string bsType, string bsProps, out MElement ppElement, double dblTimeForChange = 0)
        {
            var element = new MElementClass(bsElementID, bsType, bsProps);
            lock (children)
            {
                children.Add((bsElementID, bsType, bsProps, element));
            }

            ppElement = element;
        }

        public void ElementsGetByIndex(int nIndex, out MElement ppElement)
        {
            lock (children)
            {
                ppElement = nIndex >= 0 && nIndex < children.Count ? children[nIndex].Element : null;
            }
        }
    }

    /// <summary>Named values set on a writer configuration.</summary>
    public class MAttributesClass : IMAttributes
    {
        private readonly Dictionary<string, object> values = new();

        public void ValSet(string bsName, M_VARIANT value)
        {
            lock (values)
            {
                values[bsName] = value.Value;
            }
        }
    }

    /// <summary>
    /// The devices named in MPLATFORM_STANDIN_DEVICES (see the top of this file), read at each call.
    /// </summary>
    internal static class StandInDevices
    {
        internal static readonly string[] ListedTypes = { "video", "audio", "ext_audio", "renderer" };

        /// <summary>The SDK's own network receivers: no device, so always taken.</summary>
        internal static readonly string[] SoftwareReceivers = { "NDI Receiver", "WebRTC" };

        internal static List<(string Type, string Name, string[] Inputs, string[] Formats)> Read()
        {
            var list = new List<(string, string, string[], string[])>();
            foreach (var entry in (Environment.GetEnvironmentVariable("MPLATFORM_STANDIN_DEVICES") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var typeAndRest = entry.Split('=', 2);
                var parts = typeAndRest.Length == 2 ? typeAndRest[1].Split('|') : Array.Empty<string>();
                if (parts.Length > 0)
                {
                    list.Add((typeAndRest[0].Trim(), parts[0].Trim(), Items(parts, 1), Items(parts, 2)));
                }
            }

            return list;
        }

        /// <summary>Names listed for the type; "type::line-in" lists the inputs of the chosen device.</summary>
        internal static List<string> Names(string type, string chosenDevice)
        {
            var devices = Read();
            if (type.EndsWith("::line-in", StringComparison.Ordinal))
            {
                return devices.Where(d => d.Type == type[..^"::line-in".Length] && d.Name == chosenDevice).SelectMany(d => d.Inputs).ToList();
            }

            return devices.Where(d => d.Type == type).Select(d => d.Name).ToList();
        }

        internal static string[] Formats(string chosenDevice) =>
            Read().Where(d => d.Type == "video" && d.Name == chosenDevice).SelectMany(d => d.Formats).ToArray();

        /// <summary>The size and rate a format name gives ("1920x1080@25.00p").</summary>
        internal static M_VID_PROPS Props(string format)
        {
            var match = Regex.Match(format, @"(\d+)x(\d+)@(\d+(?:\.\d+)?)");
            return !match.Success ? default : new M_VID_PROPS
            {
                nWidth = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                nHeight = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
                nRowBytes = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 4,
                dblRate = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture),
            };
        }

        private static string[] Items(string[] parts, int index) =>
            parts.Length > index ? parts[index].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : Array.Empty<string>();
    }

    /// <summary>
    /// What every stand-in object shares: props, name, state and source, plug-ins, video formats,
    /// the event and (for devices and files) the chosen device and file name.
    /// </summary>
    public abstract class MObjectBase : IMObject, IMProps, IMPlugins, IMFormat, IMAudio
    {
        private readonly object sync = new();
        private readonly Dictionary<string, string> props = new();
        private readonly List<object> plugins = new();
        private readonly Dictionary<eMFormatType, M_VID_PROPS> videoFormats = new();
        private readonly Dictionary<string, (string Device, string Params)> devices = new();
        private string objectName = string.Empty;
        private string fileName = string.Empty;
        private string fileParams = string.Empty;
        private eMState state = eMState.eMS_Closed;
        private object startSource;
        private Task events = Task.CompletedTask;

        public event IMEvents_OnEventEventHandler OnEvent;

        /// <summary>The SDK's default format, for an object that has none: 1920x1080 at 25 frames.</summary>
        internal static readonly M_VID_PROPS DefaultFormat = new() { eVideoFormat = eMVideoFormat.eMVF_HD1080_50i, nWidth = 1920, nHeight = 1080, nRowBytes = 1920 * 4, dblRate = 25 };

        internal DateTime StartedAt { get; private set; }

        // IMObject

        public void ObjectNameSet(string bsName)
        {
            lock (sync) objectName = bsName;
        }

        public void ObjectNameGet(out string pbsName)
        {
            lock (sync) pbsName = objectName;
        }

        public void ObjectStateGet(out eMState peState)
        {
            lock (sync) peState = state;
        }

        public void ObjectStart(object pSource)
        {
            lock (sync) startSource = pSource;
            SetState(eMState.eMS_Running);
        }

        public void ObjectClose()
        {
            lock (sync) startSource = null;
            SetState(eMState.eMS_Closed);
        }

        /// <summary>A blank frame of the object's format.</summary>
        public void ObjectFrameGet(out MFrame ppFrame, string bsPropsList)
        {
            ppFrame = new MFrameClass(FrameFormat(this));
        }

        // IMProps

        public void PropsSet(string bsName, string bsValue)
        {
            lock (sync) props[bsName] = bsValue;
        }

        /// <summary>Gives the value last set under the name, or null when none was set (a writer counts its statistics).</summary>
        public void PropsGet(string bsName, out string pbsValue)
        {
            lock (sync) props.TryGetValue(bsName, out pbsValue);
            pbsValue ??= Counted(bsName);
        }

        internal virtual string Counted(string name) => null;

        /// <summary>Counts the props set directly under the node ("node::name").</summary>
        public void PropsGetCount(string bsNodeName, out int pnCount)
        {
            lock (sync) pnCount = PropsUnder(bsNodeName).Count;
        }

        public void PropsGetByIndex(string bsNodeName, int nIndex, ref string pbsName, ref string pbsValue, ref int pbNode)
        {
            lock (sync)
            {
                var list = PropsUnder(bsNodeName);
                if (nIndex < 0 || nIndex >= list.Count)
                {
                    throw new ArgumentException($"No prop {nIndex} under '{bsNodeName}'.");
                }

                pbsName = list[nIndex].Key;
                pbsValue = list[nIndex].Value;
                pbNode = 0;
            }
        }

        private List<KeyValuePair<string, string>> PropsUnder(string node)
        {
            var prefix = string.IsNullOrEmpty(node) ? string.Empty : node + "::";
            return props
                .Where(p => p.Key.StartsWith(prefix, StringComparison.Ordinal))
                .Select(p => new KeyValuePair<string, string>(p.Key.Substring(prefix.Length), p.Value))
                .ToList();
        }

        // IMPlugins

        public void PluginsAdd(object pPlugin, int nUsage)
        {
            lock (sync)
            {
                if (!plugins.Contains(pPlugin))
                {
                    plugins.Add(pPlugin);
                }
            }
        }

        public void PluginsRemove(object pPlugin)
        {
            lock (sync) plugins.Remove(pPlugin);
        }

        /// <summary>Moves the plug-in by nMove places; a move past either end stops there.</summary>
        public void PluginsReorder(object pPlugin, int nMove)
        {
            lock (sync)
            {
                int index = plugins.IndexOf(pPlugin);
                if (index < 0)
                {
                    return;
                }

                plugins.RemoveAt(index);
                plugins.Insert(Math.Clamp(index + nMove, 0, plugins.Count), pPlugin);
            }
        }

        // IMFormat

        /// <summary>Gives the props last set for the type (default when none), with the name and index of the listed format they are.</summary>
        public void FormatVideoGet(eMFormatType eType, out M_VID_PROPS pProps, out int pnIndex, out string pbsName)
        {
            lock (sync) videoFormats.TryGetValue(eType, out pProps);
            var props = pProps;
            var formats = StandInDevices.Formats(GetDevice("video").Device);
            pnIndex = Array.FindIndex(formats, f => StandInDevices.Props(f).Equals(props));
            pbsName = pnIndex < 0 ? string.Empty : formats[pnIndex];
        }

        public void FormatVideoSet(eMFormatType eType, ref M_VID_PROPS pProps)
        {
            lock (sync) videoFormats[eType] = pProps;
        }

        public void FormatVideoSet(eMFormatType eType, M_VID_PROPS props)
        {
            FormatVideoSet(eType, ref props);
        }

        /// <summary>Counts the formats listed for the chosen video device.</summary>
        public void FormatVideoGetCount(eMFormatType eType, out int pnCount)
        {
            pnCount = StandInDevices.Formats(GetDevice("video").Device).Length;
        }

        public void FormatVideoGetByIndex(eMFormatType eType, int nIndex, out M_VID_PROPS pProps, out string pbsName)
        {
            pbsName = StandInDevices.Formats(GetDevice("video").Device)[nIndex];
            pProps = StandInDevices.Props(pbsName);
        }

        // IMAudio

        /// <summary>No audio tracks are made: always 0.</summary>
        public void AudioTracksGetCount(out int pnCount)
        {
            pnCount = 0;
        }

        public void AudioTrackGetByIndex(int nIndex, out string pbsName, out IMAudioTrack ppTrack)
        {
            pbsName = null;
            ppTrack = null;
        }

        // Shared keeping for devices and files (used by the classes that have them).

        /// <summary>Sets the state; a start raises "start" and the end of a run "stop".</summary>
        internal void SetState(eMState newState)
        {
            eMState old;
            lock (sync)
            {
                old = state;
                state = newState;
                if (newState == eMState.eMS_Running && old != newState)
                {
                    StartedAt = DateTime.Now;
                }
            }

            if (newState == eMState.eMS_Running && old != newState)
            {
                Started();
            }
            else if (old == eMState.eMS_Running && newState != old)
            {
                Stopping();
            }
        }

        internal virtual void Started() => Raise("start", GetFileName());

        internal virtual void Stopping() => Raise("stop", GetFileName());

        /// <summary>Raises the event on a worker, after the events raised before it.</summary>
        internal void Raise(string name, string param, object eventObject = null)
        {
            lock (sync)
            {
                events = events.ContinueWith(_ => OnEvent?.Invoke(objectName, name, param, eventObject), TaskScheduler.Default);
            }
        }

        internal object GetSource()
        {
            lock (sync) return startSource;
        }

        /// <summary>The object's input format, else its source's, else the SDK's default.</summary>
        internal static M_VID_PROPS FrameFormat(object mObject)
        {
            for (var o = mObject as MObjectBase; o != null; o = o.GetSource() as MObjectBase)
            {
                M_VID_PROPS props;
                lock (o.sync) o.videoFormats.TryGetValue(eMFormatType.eMFT_Input, out props);
                if (props.nWidth > 0 && props.nHeight > 0)
                {
                    return props;
                }
            }

            return DefaultFormat;
        }

        internal void KeepDevice(string type, string device, string parameters)
        {
            lock (sync) devices[type] = (device, parameters);
        }

        internal (string Device, string Params) GetDevice(string type)
        {
            lock (sync)
            {
                return devices.TryGetValue(type, out var d) ? d : (string.Empty, string.Empty);
            }
        }

        internal void KeepFileName(string name, string parameters)
        {
            lock (sync)
            {
                fileName = name;
                fileParams = parameters;
            }
        }

        internal string GetFileName()
        {
            lock (sync) return fileName;
        }
    }

    public class MFileClass : MObjectBase
    {
        public void FileNameSet(string bsFileName, string bsProps)
        {
            KeepFileName(bsFileName, bsProps);
        }

        public void FileNameGet(out string pbsFileName)
        {
            pbsFileName = GetFileName();
        }

        public void FilePlayStart()
        {
            SetState(eMState.eMS_Running);
        }

        public void FilePlayStop(double dblTime)
        {
            SetState(eMState.eMS_Stopped);
        }

        public void FileStateGet(out eMState peState, out double pdblPos)
        {
            ObjectStateGet(out peState);
            pdblPos = 0;
        }
    }

    public class MLiveClass : MObjectBase
    {
        /// <summary>
        /// Keeps the device chosen for the type ("video", "ext_audio", "video::line-in", ...); a
        /// name that is not listed for a listed type is refused.
        /// </summary>
        public void DeviceSet(string bsDeviceType, string bsName, string bsParam)
        {
            var listed = StandInDevices.Names(bsDeviceType, GetDevice("video").Device);
            if (bsName != "<None>" && !listed.Contains(bsName) && !StandInDevices.SoftwareReceivers.Contains(bsName) && (StandInDevices.ListedTypes.Contains(bsDeviceType) || (bsDeviceType == "video::line-in" && listed.Count > 0)))
            {
                throw new COMException($"No {bsDeviceType} device '{bsName}'.");
            }

            KeepDevice(bsDeviceType, bsName, bsParam);
        }

        /// <summary>Gives the device last set for the type, or an empty name when none was.</summary>
        public void DeviceGet(string bsDeviceType, out string pbsName, out string pbsParam, out int pnIndex)
        {
            (pbsName, pbsParam) = GetDevice(bsDeviceType);
            pnIndex = -1;
        }

        /// <summary>Counts the devices listed for the type (the chosen video device's inputs for "video::line-in").</summary>
        public void DeviceGetCount(int nAdditionalData, string bsDeviceType, out int pnCount)
        {
            pnCount = StandInDevices.Names(bsDeviceType, GetDevice("video").Device).Count;
        }

        public void DeviceGetByIndex(int nAdditionalData, string bsDeviceType, int nIndex, out string pbsName, out string pbsDesc)
        {
            pbsName = StandInDevices.Names(bsDeviceType, GetDevice("video").Device)[nIndex];
            pbsDesc = pbsName;
        }
    }

    public class MRendererClass : MObjectBase
    {
        public void DeviceSet(string bsDeviceType, string bsName, string bsParam)
        {
            KeepDevice(bsDeviceType, bsName, bsParam);
        }
    }

    public class MPreviewClass : MObjectBase
    {
        private readonly Dictionary<(string, int), int> enabled = new();
        private Timer frames;

        /// <summary>While started, "wpf_nextframe" comes once a frame of the source's format; its event object (the SDK's DX surface) is the preview itself.</summary>
        internal override void Started()
        {
            base.Started();
            var format = FrameFormat(this);
            var period = TimeSpan.FromSeconds(1 / (format.dblRate > 0 ? format.dblRate : DefaultFormat.dblRate));
            Interlocked.Exchange(ref frames, new Timer(_ => Raise("wpf_nextframe", string.Empty, this), null, period, period))?.Dispose();
        }

        internal override void Stopping()
        {
            Interlocked.Exchange(ref frames, null)?.Dispose();
            base.Stopping();
        }

        /// <summary>Keeps the prop like every object; returns 0 because a caller takes a result from it.</summary>
        public new int PropsSet(string bsName, string bsValue)
        {
            base.PropsSet(bsName, bsValue);
            return 0;
        }

        public void PreviewEnable(string bsChannel, int nAudio, int nVideo)
        {
            lock (enabled) enabled[(bsChannel, nAudio)] = nVideo;
        }
    }

    public class MWriterClass : MObjectBase
    {
        private readonly Dictionary<string, (string Value, MAttributesClass Attributes)> configs = new();
        private readonly Dictionary<int, string> outputs = new();
        private string writerName = string.Empty;
        private string writerProps = string.Empty;
        private string file = string.Empty;
        private DateTime fileStart;
        private double lastFileLength;

        /// <summary>Starts writing the named file: "start" with its name.</summary>
        internal override void Started()
        {
            lock (configs)
            {
                file = writerName;
                fileStart = DateTime.Now;
            }

            Raise("start", file);
        }

        internal override void Stopping()
        {
            CloseFile();
            Raise("stop", file);
        }

        /// <summary>Ends the file being written: "file-close" and "file-close-info" with its name, start and length in seconds.</summary>
        private void CloseFile()
        {
            lock (configs)
            {
                lastFileLength = (DateTime.Now - fileStart).TotalSeconds;
                Raise("file-close", file);
                Raise("file-close-info", string.Format(CultureInfo.InvariantCulture, "name='{0}' start='{1:o}' len='{2:0.###}'", file, fileStart, lastFileLength));
            }
        }

        /// <summary>The writer's statistics, counted from its start at its source's frame rate.</summary>
        internal override string Counted(string name)
        {
            var format = FrameFormat(this);
            double total, current, last;
            lock (configs)
            {
                total = (DateTime.Now - StartedAt).TotalSeconds;
                current = (DateTime.Now - fileStart).TotalSeconds;
                last = lastFileLength;
            }

            ObjectStateGet(out var state);
            if (state != eMState.eMS_Running && name.StartsWith("stat::", StringComparison.Ordinal))
            {
                total = current = 0;
            }

            var frames = Math.Floor(total * format.dblRate);
            object value = name switch
            {
                "writer.buffers" => 200,
                "stat::writer_config" => writerProps,
                "stat::video_time" or "stat::video_len" => current,
                "stat::last::video_len" => last,
                "stat::total::video_time" or "stat::total::video_len" => total,
                "stat::total::fps" or "stat::fps_desired" => format.dblRate,
                "stat::fps_avg" => total > 0 ? frames / total : 0,
                "stat::total::frames" => frames,
                "stat::vt_sync" or "stat::skipped" or "stat::dups" or "stat::buffered" or "stat::breaks" => 0,
                _ => null,
            };
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public int TimeUpdateInterval { get; set; }

        /// <summary>Keeps the name; while writing, the file ends and the next ("switch") takes the name (an empty one keeps the file's).</summary>
        public void WriterNameSet(string bsName, string bsProps)
        {
            lock (configs)
            {
                writerName = bsName;
                writerProps = bsProps;
            }

            ObjectStateGet(out var state);
            if (state == eMState.eMS_Running)
            {
                CloseFile();
                lock (configs)
                {
                    file = string.IsNullOrEmpty(bsName) ? file : bsName;
                    fileStart = DateTime.Now;
                }

                Raise("switch", file);
            }
        }

        public void WriterNameGet(out string pbsName)
        {
            lock (configs) pbsName = writerName;
        }

        /// <summary>Keeps the value for the config name and hands back its attributes to set values in.</summary>
        public void ConfigSet(string bsName, string bsValue, out IMAttributes ppAttributes)
        {
            lock (configs)
            {
                var attributes = configs.TryGetValue(bsName, out var c) ? c.Attributes : new MAttributesClass();
                configs[bsName] = (bsValue, attributes);
                ppAttributes = attributes;
            }
        }

        /// <summary>No codecs or formats are listed: always 0.</summary>
        public void ConfigGetCount(string bsName, out int pnCount)
        {
            pnCount = 0;
        }

        public void ConfigGetByIndex(string bsName, int nIndex, out string pbsValue)
        {
            throw new ArgumentOutOfRangeException(nameof(nIndex), "No config values are listed.");
        }

        /// <summary>Hands the IP format string back as given.</summary>
        public string ConfigIPGetStr(string bsFormat)
        {
            return bsFormat;
        }

        public void OutputSet(int nIndex, string bsOutput)
        {
            lock (outputs) outputs[nIndex] = bsOutput;
        }

        public void ObjectStop(object pSource)
        {
            SetState(eMState.eMS_Stopped);
        }
    }

    public class MMixerClass : MObjectBase, IMElements
    {
        private readonly MElementClass scene = new MElementClass("Del_1", "scene", string.Empty);
        private readonly List<(string Id, object Source, string File, string Props)> streams = new();
        private readonly Dictionary<(string, int), int> previewEnabled = new();

        /// <summary>Reads the format with ref arguments, as the mixer's callers pass them.</summary>
        public void FormatVideoGet(eMFormatType eType, ref M_VID_PROPS pProps, ref int pnIndex, ref string pbsName)
        {
            ((IMFormat)this).FormatVideoGet(eType, out pProps, out pnIndex, out pbsName);
        }

        public void FilePlayStart()
        {
            SetState(eMState.eMS_Running);
        }

        public void FilePlayStop(double dblTime)
        {
            SetState(eMState.eMS_Stopped);
        }

        public void PreviewEnable(string bsChannel, int nAudio, int nVideo)
        {
            lock (previewEnabled) previewEnabled[(bsChannel, nAudio)] = nVideo;
        }

        /// <summary>Keeps the stream; the item handle given back is null.</summary>
        public void StreamsAdd(string bsStreamID, object pSource, string bsFileName, string bsProps, out MItem ppItem, double dblTimeForChange = 0)
        {
            lock (streams) streams.Add((bsStreamID, pSource, bsFileName, bsProps));
            ppItem = null;
        }

        public void StreamsGetCount(out int pnCount)
        {
            lock (streams) pnCount = streams.Count;
        }

        public void StreamsRemoveByIndex(int nIndex, int bStopObject, double dblTimeForChange)
        {
            lock (streams) streams.RemoveAt(nIndex);
        }

        /// <summary>Index 0 is the mixer's scene; elements added to it are kept there.</summary>
        public void ElementsGetByIndex(int nIndex, out MElement ppElement)
        {
            ppElement = nIndex == 0 ? scene : null;
        }

        public void ElementsAdd(string bsElementID, string bsType, string bsProps, out MElement ppElement, double dblTimeForChange = 0)
        {
            scene.ElementsAdd(bsElementID, bsType, bsProps, out ppElement, dblTimeForChange);
        }
    }

    public class MPlaylistClass : MObjectBase
    {
        private readonly List<(object Source, string Path, string Props)> entries = new();

        /// <summary>Inserts the entry at pnIndex (appended when out of range) and gives its index back; the item handle is null.</summary>
        public void PlaylistAdd(object pSource, string bsPath, string bsProps, ref int pnIndex, out MItem ppItem)
        {
            lock (entries)
            {
                int index = pnIndex >= 0 && pnIndex <= entries.Count ? pnIndex : entries.Count;
                entries.Insert(index, (pSource, bsPath, bsProps));
                pnIndex = index;
            }

            ppItem = null;
        }

        public void FilePlayStart()
        {
            SetState(eMState.eMS_Running);
        }

        public void FilePlayStop(double dblTime)
        {
            SetState(eMState.eMS_Stopped);
        }
    }

    public class MWebRTC_PluginClass : MObjectBase
    {
        private string loginAddress;

        /// <summary>Keeps the address logged in to; the token given back is empty.</summary>
        public void Login(string bsAddress, string bsProps, out string pbsToken)
        {
            loginAddress = bsAddress;
            pbsToken = string.Empty;
        }

        public void Logout()
        {
            loginAddress = null;
        }
    }

    /// <summary>The colour-correction plug-in; it is only attached to objects.</summary>
    public class CoMColorsClass : MObjectBase
    {
    }
}
