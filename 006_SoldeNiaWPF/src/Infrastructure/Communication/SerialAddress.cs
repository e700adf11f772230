using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A serial port: "PortDescription" as the system lists it (e.g. "USB Serial Port (COM3)")
    /// and "BaudRate".
    /// </summary>
    public class SerialAddress : CommunicatorAddress
    {
        public SerialAddress(string portDescription, int baudRate)
        {
            this["PortDescription"] = portDescription ?? string.Empty;
            this["BaudRate"] = baudRate.ToString();
        }

        public int BaudRate => int.TryParse(this["BaudRate"], out var baud) ? baud : 9600;

        /// <summary>
        /// The port to open: the "COMn" named in the description, or the description itself
        /// (such as "/dev/ttyUSB0") when it names none.
        /// </summary>
        public string PortName
        {
            get
            {
                var match = Regex.Match(this["PortDescription"].ToUpperInvariant(), @"\bCOM\d+\b");
                return match.Success ? match.Value : this["PortDescription"];
            }
        }
    }
}
