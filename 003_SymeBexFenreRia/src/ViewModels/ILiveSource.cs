/*
 * Adds live device control to preview input: counting devices and reading entries by index,
 * getting and setting the current device, enumerating and setting video formats, and string
 * property access.
 */
using MPLATFORMLib;
using SymeBex.FenreRia.Interfaces;

namespace SymeBex.FenreRia.ViewModels;

public interface ILiveSource : IPreviewInput
{
    void DeviceGet(string deviceType, out string device, out string parameters, out int index);
    void DeviceGetByIndex(int deviceTypeEnum, string deviceType, int index, out string devName, out string description);
    void DeviceGetCount(int deviceTypeEnum, string type, out int count);
    void DeviceSet(string deviceType, string device, string parameters);
    void FormatVideoGetByIndex(eMFormatType eMFT_Input, int formatIndex, out M_VID_PROPS props, out string name);
    /// <summary>
    /// Takes props by ref, so the callee can write back the format it applied.
    /// </summary>
    void FormatVideoSet(eMFormatType eMFT_Input, ref M_VID_PROPS props);
    void PropsGet(string name, out string value);
    void PropsSet(string name, string value);
}
