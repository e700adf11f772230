using System;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.Core.Desktop.Communicators
{
    /// <summary>
    /// A serial port communicator: each line received is raised as text, and sent text is
    /// written with Prepend and Append around it. The port and baud rate come from Address
    /// ("ComPort", "BaudRate").
    /// </summary>
    public class SoldeNiaObservableSerial : ObservableObject, ICommunicator
    {
        private SerialPort port;
        private bool isConnected;
        private bool isSending;

        public event EventHandler<string> DataReceived;

        public event EventHandler<bool> IsConnectedChanged;

        public event EventHandler<bool> IsSendingChanged;

#pragma warning disable CS0067 // nothing to notify yet; the interface asks for the event
        public event EventHandler<NotifyEventArgs> Notify;
#pragma warning restore CS0067

        public CommunicatorAddress Address { get; set; } = new();

        public string Append { get; set; } = string.Empty;

        public bool IsConnected
        {
            get => isConnected;
            private set
            {
                if (Set(ref isConnected, value))
                {
                    RaisePropertyChanged(nameof(Status));
                    IsConnectedChanged?.Invoke(this, value);
                }
            }
        }

        public bool IsSending
        {
            get => isSending;
            private set
            {
                if (Set(ref isSending, value))
                {
                    IsSendingChanged?.Invoke(this, value);
                }
            }
        }

        public Func<string, string> Output { get; set; } = s => s;

        public string Prepend { get; set; } = string.Empty;

        public string Status => IsConnected ? $"Open on {Address["ComPort"]}" : "Disconnected";

        /// <summary>
        /// False when the address names no port or the port cannot be opened.
        /// </summary>
        public Task<bool> ConnectAsync()
        {
            if (port != null)
            {
                return Task.FromResult(true);
            }

            if (string.IsNullOrEmpty(Address["ComPort"]))
            {
                return Task.FromResult(false);
            }

            var serial = new SerialPort(Address["ComPort"], int.TryParse(Address["BaudRate"], out var baud) ? baud : 9600) { ReadTimeout = 1000 };
            try
            {
                serial.Open();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException)
            {
                serial.Dispose();
                return Task.FromResult(false);
            }

            serial.DataReceived += Serial_DataReceived;
            port = serial;
            IsConnected = true;
            return Task.FromResult(true);
        }

        public Task<bool> ConnectAsync(CommunicatorAddress address)
        {
            Address = address ?? new CommunicatorAddress();
            return ConnectAsync();
        }

        public Task DisconnectAsync()
        {
            port?.Dispose();
            port = null;
            IsConnected = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing is sent while the port is closed.
        /// </summary>
        public async Task SendAsync(CommunicationData data)
        {
            var serial = port;
            if (serial == null || data == null)
            {
                return;
            }

            IsSending = true;
            try
            {
                await Task.Run(() => serial.Write(Prepend + data.Data + Append));
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is TimeoutException)
            {
            }
            finally
            {
                IsSending = false;
            }
        }

        /// <summary>
        /// Sends and returns the next line received, or an empty string after five seconds.
        /// </summary>
        public async Task<string> SendSyncAsync(CommunicationData data)
        {
            var reply = new TaskCompletionSource<string>();
            void Handler(object sender, string e) => reply.TrySetResult(e);
            DataReceived += Handler;
            try
            {
                await SendAsync(data);
                var done = await Task.WhenAny(reply.Task, Task.Delay(TimeSpan.FromSeconds(5)));
                return done == reply.Task ? reply.Task.Result : string.Empty;
            }
            finally
            {
                DataReceived -= Handler;
            }
        }

        public override string ToString() => Address["PortDescription"];

        private void Serial_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var serial = (SerialPort)sender;
            try
            {
                while (serial.BytesToRead > 0)
                {
                    DataReceived?.Invoke(this, (Output ?? (s => s))(serial.ReadLine()));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is TimeoutException)
            {
            }
        }
    }
}
