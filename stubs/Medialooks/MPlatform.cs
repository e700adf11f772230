// Stand-in for the Medialooks MPlatform SDK (MPLATFORMLib; not served by any registry): a video
// renderer and device layer, so this is a plain stand-in with only the members the program uses.
// Objects keep what they are given and hand it back: props by name, object and file names, device
// choices, video formats, state after start/stop/close, plug-ins, mixer streams and elements,
// playlist entries and writer settings. Events exist so handlers can attach; none is raised.
// No video, audio or frame data is made: there are no devices, codecs, formats or audio tracks to
// list (counts are 0), ObjectFrameGet gives no frame (null), and out MItem handles are null.
using System;
using System.Collections.Generic;
using System.Linq;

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

    /// <summary>A video frame. The stand-in never makes one.</summary>
    public interface MFrame : IMFrame
    {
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

#pragma warning disable CS0067 // the stand-in raises no events
        public event IMEvents_OnEventEventHandler OnEvent;
#pragma warning restore CS0067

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
            lock (sync)
            {
                startSource = pSource;
                state = eMState.eMS_Running;
            }
        }

        public void ObjectClose()
        {
            lock (sync)
            {
                startSource = null;
                state = eMState.eMS_Closed;
            }
        }

        /// <summary>No frame is made: always gives null.</summary>
        public void ObjectFrameGet(out MFrame ppFrame, string bsPropsList)
        {
            ppFrame = null;
        }

        // IMProps

        public void PropsSet(string bsName, string bsValue)
        {
            lock (sync) props[bsName] = bsValue;
        }

        /// <summary>Gives the value last set under the name, or null when none was set.</summary>
        public void PropsGet(string bsName, out string pbsValue)
        {
            lock (sync) props.TryGetValue(bsName, out pbsValue);
        }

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

        /// <summary>Gives the props last set for the type (default when none); no named formats exist.</summary>
        public void FormatVideoGet(eMFormatType eType, out M_VID_PROPS pProps, out int pnIndex, out string pbsName)
        {
            lock (sync) videoFormats.TryGetValue(eType, out pProps);
            pnIndex = -1;
            pbsName = string.Empty;
        }

        public void FormatVideoSet(eMFormatType eType, ref M_VID_PROPS pProps)
        {
            lock (sync) videoFormats[eType] = pProps;
        }

        public void FormatVideoSet(eMFormatType eType, M_VID_PROPS props)
        {
            FormatVideoSet(eType, ref props);
        }

        /// <summary>No device formats are listed: always 0.</summary>
        public void FormatVideoGetCount(eMFormatType eType, out int pnCount)
        {
            pnCount = 0;
        }

        public void FormatVideoGetByIndex(eMFormatType eType, int nIndex, out M_VID_PROPS pProps, out string pbsName)
        {
            throw new ArgumentOutOfRangeException(nameof(nIndex), "No video formats are listed.");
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

        internal void SetState(eMState newState)
        {
            lock (sync) state = newState;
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
        /// <summary>Keeps the device chosen for the type ("video", "ext_audio", "video::line-in", ...).</summary>
        public void DeviceSet(string bsDeviceType, string bsName, string bsParam)
        {
            KeepDevice(bsDeviceType, bsName, bsParam);
        }

        /// <summary>Gives the device last set for the type, or an empty name when none was.</summary>
        public void DeviceGet(string bsDeviceType, out string pbsName, out string pbsParam, out int pnIndex)
        {
            (pbsName, pbsParam) = GetDevice(bsDeviceType);
            pnIndex = -1;
        }

        /// <summary>No devices exist: always 0.</summary>
        public void DeviceGetCount(int nAdditionalData, string bsDeviceType, out int pnCount)
        {
            pnCount = 0;
        }

        public void DeviceGetByIndex(int nAdditionalData, string bsDeviceType, int nIndex, out string pbsName, out string pbsDesc)
        {
            throw new ArgumentOutOfRangeException(nameof(nIndex), "No devices are listed.");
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

        public int TimeUpdateInterval { get; set; }

        public void WriterNameSet(string bsName, string bsProps)
        {
            lock (configs)
            {
                writerName = bsName;
                writerProps = bsProps;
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
