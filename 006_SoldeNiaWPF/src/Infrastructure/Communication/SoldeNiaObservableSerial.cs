/*
 * Opens the serial port named by a SerialAddress and reads it line by line on a background loop
 * that passes each line to OnDataReceived. ConnectAsync closes any earlier port, opens a new one,
 * stores it under the sync lock, then starts Receive on that port object. Receive stops once the
 * stored port refers to a different object or a read throws. DisconnectAsync disposes and clears
 * the stored port. SendAsync writes to the current port and disconnects when the write fails.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A serial port connection (a <see cref="SerialAddress"/>). Received text is raised line by
    /// line; sent text is written with Prepend and Append around it.
    /// </summary>
    public class SoldeNiaObservableSerial : CommunicatorBase, ICommunicator
    {
        private SerialPort port;

        public CommunicatorAddress Address { get; set; } = new SerialAddress(string.Empty, 9600);

        public string Status => IsConnected ? $"Open on {PortName}" : "Disconnected";

        /// <summary>
        /// With a SerialAddress this is the COMn taken from its description; with another address
        /// type it is the raw "PortDescription" entry; it is null when Address is null.
        /// </summary>
        private string PortName => (Address as SerialAddress)?.PortName ?? Address?["PortDescription"];

        /// <summary>
        /// Opens the port; false when it is missing or in use.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            // Closing first means a repeated connect never leaves an earlier port open, and the
            // earlier receive loop ends because port no longer refers to its object.
            await DisconnectAsync();
            if (string.IsNullOrEmpty(PortName))
            {
                return false;
            }

            // The baud rate falls back to 9600 when Address is not a SerialAddress; NewLine "\n"
            // makes ReadLine split on LF only.
            var serial = new SerialPort(PortName, (Address as SerialAddress)?.BaudRate ?? 9600)
            {
                Encoding = Encoding.UTF8,
                NewLine = "\n",
            };
            try
            {
                serial.Open();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException)
            {
                // Any earlier port is already closed, so a failed open leaves the communicator
                // disconnected.
                serial.Dispose();
                return false;
            }

            lock (sync)
            {
                port = serial;
            }

            IsConnected = true;
            // Receive is handed this port object so it can tell when a later connect or disconnect
            // has replaced it.
            _ = Task.Run(() => Receive(serial));
            return true;
        }

        public Task<bool> ConnectAsync(CommunicatorAddress address)
        {
            // A null address keeps the current one.
            Address = address ?? Address;
            return ConnectAsync();
        }

        public Task DisconnectAsync()
        {
            lock (sync)
            {
                port?.Dispose();
                port = null;
            }

            IsConnected = false;
            return Task.CompletedTask;
        }

        public override async Task SendAsync(CommunicationData data)
        {
            var serial = port;
            if (serial == null || data == null)
            {
                return;
            }

            IsSending = true;
            try
            {
                // Write blocks, so it runs on the thread pool; with Prepend "<" and Append "\n",
                // data "GO" goes out as "<GO\n".
                await Task.Run(() => serial.Write(Prepend + data.Data + Append));
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is TimeoutException)
            {
                // A failed write is not rethrown; the connection is closed instead, so IsConnected
                // turns false.
                await DisconnectAsync();
            }
            finally
            {
                IsSending = false;
            }
        }

        public override string ToString() => Address?["PortDescription"] ?? string.Empty;

        private void Receive(SerialPort serial)
        {
            while (port == serial)
            {
                try
                {
                    // A device that ends lines with CRLF sends "A\r\n", and this is raised as "A".
                    OnDataReceived(serial.ReadLine().TrimEnd('\r'));
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException || e is OperationCanceledException)
                {
                    // Closed, or the device was unplugged.
                    break;
                }
            }
        }
    }
}
