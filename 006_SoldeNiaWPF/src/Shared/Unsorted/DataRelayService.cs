using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Notifications;
using System;
using System.Collections.Generic;

namespace SoldeNia.WPF.Shared.Unsorted
{
    /// <summary>
    /// Gathers the data of every source added to it and hands each text on, once through
    /// DataReceived with the source as sender and once as a Data notification.
    /// </summary>
    public class DataRelayService : INotifier
    {
        private readonly object sync = new object();
        private readonly List<ISenderReceiver<CommunicationData>> sources = new List<ISenderReceiver<CommunicationData>>();

        public event EventHandler<string> DataReceived;

        public event EventHandler<NotifyEventArgs> Notify;

        /// <summary>
        /// Relays the data of <paramref name="source"/> from now on; a source already added is
        /// not added twice.
        /// </summary>
        public void Add(ISenderReceiver<CommunicationData> source)
        {
            if (source == null)
            {
                return;
            }
            lock (sync)
            {
                if (sources.Contains(source))
                {
                    return;
                }
                sources.Add(source);
            }
            source.DataReceived += Source_DataReceived;
        }

        private void Source_DataReceived(object sender, string e)
        {
            DataReceived?.Invoke(sender, e);
            Notify?.Invoke(sender, new NotifyEventArgs(e, MessageTypes.Data));
        }
    }
}
