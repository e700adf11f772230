/*
 * Keeps a single shared list of serial ports, found by querying WMI for plug-and-play devices
 * whose caption contains "(COM". Each new port description gets one serial communicator at 9600
 * baud, which is added to both observable lists and registered with the message router. WMI
 * creation and deletion watchers report plugged and unplugged devices, and those changes go
 * through the dispatcher. RefreshCmd re-scans and adds ports that are not yet listed. Removal is
 * matched by COM name, while adding is matched by the full description.
 */
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using SoldeNia.Standard.Helpers;
using SoldeNia.WPF.Infrastructure.Communication;
using SymeBex.Messaging.Models;

namespace SoldeNia.Core.Desktop.Communicators
{
    public class SerialLibrary
    {
        #region ManagementEvents

        //Need to know when someone plugs/unplugs one of the devices.

        //https://source.dot.net/#System.Management/System/Management/WqlEventQuery.cs
        private const string InstanceCreationEvent = "__InstanceCreationEvent";

        //https://source.dot.net/#System.Management/System/Management/WqlEventQuery.cs
        private const string InstanceDeletionEvent = "__InstanceDeletionEvent";

        private readonly ManagementEventWatcher addWatcher;
        private readonly ManagementEventWatcher removeWatcher;
        private readonly AppDispatcher dispatcher = new();
        /// <summary>
        /// Lazy defers construction, and with it the first WMI scan and the watcher start-up, until
        /// Instance is first read. Its default mode builds the object only once, even if several
        /// threads ask at the same time.
        /// </summary>
        private static readonly Lazy<SerialLibrary> instance = new(() => new SerialLibrary());
        private RelayCommand? refreshCmd;

        #endregion ManagementEvents

        /// <summary>
        /// The standard set has 4 baud rates (9600 through 115200). The full set has 10 rates, from
        /// 2400 to 921600.
        /// </summary>
        public static IList<int> BaudRates { get; set; } = GetBaudRates(true) as IList<int>;
        public static IList<int> BaudRatesFull { get; set; } = GetBaudRates(false) as IList<int>;
        /// <summary>
        /// AvailableSerial and AvailableSerialPorts are kept in step by AddSerial and RemoveSerial:
        /// one communicator per description, and one string per description.
        /// </summary>
        public ObservableCollection<ICommunicator> AvailableSerial { get; } = [];
        public ObservableCollection<string> AvailableSerialPorts { get; } = [];
        public static List<string> Standards { get; set; } = ["RS232", "RS485"];

        #region Private Constructors

        private SerialLibrary()
        {
            // The scan runs before the watchers start. A device plugged in during that gap only
            // appears after RefreshCmd runs.
            Populate();

            //Set up our management listeners for when someone connects/disconnects a device.
            var startQuery = $"SELECT * FROM {InstanceCreationEvent} WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'";
            // WITHIN 2 asks WMI to poll every 2 seconds, so a change can be reported up to about 2
            // seconds late. ISA Win32_PnPEntity matches every plug-and-play device, and non-COM
            // devices are filtered out in the handler.
            var endQuery = $"SELECT * FROM {InstanceDeletionEvent} WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'";

            var addQuery = new WqlEventQuery(startQuery);
            addWatcher = new ManagementEventWatcher(addQuery);
            addWatcher.EventArrived += WMI_DeviceChanged;
            addWatcher.Start();

            var removeQuery = new WqlEventQuery(endQuery);
            removeWatcher = new ManagementEventWatcher(removeQuery);
            removeWatcher.EventArrived += WMI_DeviceChanged;
            removeWatcher.Start();
        }

        #endregion Private Constructors

        #region Public Properties

        #region Singleton

        public static SerialLibrary Instance => instance.Value;

        #endregion Singleton

        public RelayCommand RefreshCmd => refreshCmd ??= new RelayCommand(() =>
        {
            //Bring it up to date. No event was potentially thrown at startup if the device
            //was already plugged in.
            foreach (var item in GetSerialPortDescriptions().Where(p => !AvailableSerialPorts.Contains(p)))
            {
                AddSerial(item);
            }
        });

        #endregion Public Properties

        #region Public Methods

        public static IEnumerable<int> GetBaudRates(bool standard = false) => standard ? [9600, 19200, 57600, 115200] : [2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600];

        public static string GetPortFromDescription(string portDescription)
        {
            if (portDescription == null)
            {
                return "";
            }

            // The description is upper-cased first, so "com3" also matches. "USB Serial Port
            // (COM3)" gives "COM3"; a description with no COM name gives an empty string.
            var match = Regex.Match(portDescription.ToUpper(), @"COM\d+");

            return !match.Success ? "" : match.Value;
        }

        public string GetDescriptionFromPort(string port)
        {
            if (string.IsNullOrWhiteSpace(port))
            {
                return "";
            }

            foreach (var item in AvailableSerialPorts)
            {
                // The word boundaries stop "COM1" from matching "(COM12)", because the "2" after
                // "COM1" is a word character and leaves no boundary. The port text is inserted
                // into the pattern as-is.
                if (Regex.Match(item, $"\\b{port}\\b").Success)
                {
                    return item;
                }
            }

            return "";
        }

        #endregion Public Methods

        #region Private Methods

        private void AddSerial(string portDescription)
        {
            // Duplicates are detected by the full description, so a second add of the same port is
            // skipped entirely.
            if (!AvailableSerial.Any(s => s.Address["PortDescription"] == portDescription))
            {
                var serial = new SoldeNiaObservableSerial()
                {
                    Address = new SerialAddress(portDescription, 9600)
                };

                AvailableSerial.Add(serial);

                // This check keeps the port-string list unique even if it has drifted from the
                // communicator list.
                if (!AvailableSerialPorts.Contains(portDescription))
                {
                    AvailableSerialPorts.Add(portDescription);
                }

                //Add a receiver.
                MessageRouter.Instance.Add(serial);
            }
        }

        private static IEnumerable<string> GetSerialPortDescriptions()
        {
            var list = new List<string>();

            try
            {
                // Only devices with a caption are returned. The "(COM" test then keeps the ones
                // whose caption names a COM port.
                using var ser = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE Caption IS NOT NULL");

                using var collection = ser.Get();

                foreach (var item in collection)
                {
                    // If any step throws, the empty catch below swallows it and whatever
                    // descriptions were gathered up to that point are returned.
                    var description = item["Caption"].ToString()!;

                    if (description.Contains("(COM"))
                    {
                        list.Add(description);
                    }
                }
            }
            catch { }

            return list;
        }

        /// <summary>
        /// Adds every serial port that is currently present.
        /// </summary>
        private void Populate()
        {
            foreach (var item in GetSerialPortDescriptions().ToList())
            {
                AddSerial(item);
            }
        }

        private void RemoveSerial(string comPort)
        {
            // Deletion events only supply the COM name, so the first communicator whose
            // description yields that name is the one removed. If no communicator matches, nothing
            // happens.
            if (AvailableSerial.FirstOrDefault(s => GetPortFromDescription(s.Address["PortDescription"]) == comPort) is ICommunicator communicator)
            {
                RemoveSerial(communicator);
            }
        }

        private void RemoveSerial(ICommunicator communicator)
        {
            MessageRouter.Instance.Remove(communicator);

            // The empty-string fallback makes the Contains check fail when the description is
            // missing, so only the communicator itself is removed.
            string serialPortDescription = AvailableSerialPorts.FirstOrDefault(s => s == communicator.Address["PortDescription"]) ?? string.Empty;

            if (AvailableSerialPorts.Contains(serialPortDescription))
            {
                AvailableSerialPorts.Remove(serialPortDescription);
            }

            AvailableSerial.Remove(communicator);
        }

        #endregion Private Methods

        #region Events

        /// <summary>
        /// WMI raises this on a worker thread, so the bound lists are changed through the UI
        /// thread's dispatcher.
        /// </summary>
        private void WMI_DeviceChanged(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // The device caption comes from the event's TargetInstance. This regex is
                // case-sensitive, unlike GetPortFromDescription.
                var description = ((e.NewEvent.Properties["TargetInstance"].Value as ManagementBaseObject)!.Properties["Caption"].Value.ToString()!);
                var match = Regex.Match(description, @"COM\d+");

                if (match.Success)
                {
                    string eventType = e.NewEvent.ClassPath.ClassName;
                    // Both watchers share this handler, so the event class name decides whether to
                    // add or remove.
                    if (eventType == InstanceCreationEvent)//__InstanceCreationEvent
                    {
                        // Adding takes the full caption, while removing below takes only the
                        // matched COM name.
                        dispatcher.Invoke(() => AddSerial(description));
                    }
                    else if (eventType == InstanceDeletionEvent)//__InstanceDeletionEvent
                    {
                        dispatcher.Invoke(() => RemoveSerial(match.Value));
                    }
                }
            }
            catch { }
        }

        #endregion Events
    }
}
