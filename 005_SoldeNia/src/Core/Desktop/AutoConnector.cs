/*
 * Retries a connection for an ICommunicator on a timer. Start stores the communicator, runs
 * Connect once, and starts ConnectTimer only if the communicator is still disconnected. Each timer
 * tick runs Connect again, and Connect stops the timer once IsConnected is true. IsConnected
 * raises IsConnectedChanged only when its value actually changes.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using System;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SoldeNia.Core.Desktop
{
    public class AutoConnector
    {
        bool isConnected;
        /// <summary>
        /// Defaults to a five-second retry interval.
        /// </summary>
        public AutoConnector() : this(TimeSpan.FromSeconds(5)) { }
        public event EventHandler<bool> IsConnectedChanged;
        public Timer ConnectTimer { get; } = new Timer();
        public AutoConnector(TimeSpan tickTime)
        {
            ConnectTimer.Interval = tickTime.TotalMilliseconds;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so Connect can run off
            // the caller's thread.
            ConnectTimer.Elapsed += async(object _, ElapsedEventArgs __) =>
            {
                await Connect();
            };
        }
        public ICommunicator Communicator { get; protected set; }
        public bool IsConnected
        {
            get => isConnected;
            private set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    IsConnectedChanged?.Invoke(this, isConnected);
                }
            }
        }
        public bool UseFactory { get; set; } = false;

        public virtual async Task Start(ICommunicator communicator)
        {
            // Stopped first so that a tick from an earlier Start cannot run while the communicator
            // is being replaced.
            ConnectTimer.Stop();
            Communicator = communicator;
            await Connect();
            if(!communicator.IsConnected)
                ConnectTimer.Start();
        }

        public void Stop()
        {
            ConnectTimer.Stop();
        }
        protected async Task Connect()
        {
            if (IsConnected)
            {
                Stop();
            }

        }
    }
}
