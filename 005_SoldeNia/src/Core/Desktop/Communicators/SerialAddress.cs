using System.Text.RegularExpressions;
using SoldeNia.WPF.Infrastructure.Communication;

namespace SoldeNia.Core.Desktop.Communicators
{
    /// <summary>
    /// A serial port as Windows describes it, e.g. "USB Serial Port (COM3)": the description, the
    /// short port name taken from it and the baud rate.
    /// </summary>
    public class SerialAddress : CommunicatorAddress
    {
        public SerialAddress(string portDescription, int baudRate)
        {
            this["PortDescription"] = portDescription;
            this["ComPort"] = Regex.Match(portDescription ?? string.Empty, @"COM\d+").Value;
            this["BaudRate"] = baudRate.ToString();
        }
    }
}
