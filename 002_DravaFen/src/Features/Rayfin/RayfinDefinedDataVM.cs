/*
 * Keeps a live dictionary of the latest Rayfin values for binding. It is filled from repository
 * DataUpdated events and aged by a 4-second timer. Updates are accepted only from a listener whose
 * IP matches the network view model's address, or its static address in static-IP mode. The time
 * each key arrives is recorded. The timer sets values not refreshed for 6 seconds to "N/A" and
 * removes entries older than 15 seconds. dataLock serialises the timer thread, the update handler
 * and the clear on IP change, because all of them touch Data and dataTimestamps.
 */
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Shared.Extensions;
using SymeBex.Extras;

namespace DravaFen.Features.Rayfin
{
    public class RayfinDefinedDataVM : ObservableObject
    {
        /// <summary>
        /// Elapsed runs on a thread-pool thread every 4000 ms, which is why every access to Data
        /// and dataTimestamps is wrapped in dataLock.
        /// </summary>
        private readonly System.Timers.Timer cleanupTimer = new(4000);
        private readonly Dictionary<string, DateTime> dataTimestamps = new();
        private readonly object dataLock = new();
        private readonly RayfinNetworkVM networkVM;

        /// <summary>
        /// ttl is the age after which an entry is removed; tts is the age after which its value
        /// shows "N/A". A key last received at 10:00:00 reads "N/A" from the first tick after
        /// 10:00:06 and is removed on the first tick after 10:00:15. Because ticks are 4 s apart,
        /// each change can lag by up to 4 s.
        /// </summary>
        private readonly TimeSpan ttl = TimeSpan.FromSeconds(15);
        private readonly TimeSpan tts = TimeSpan.FromSeconds(6);
        private bool hasRoll;
        private string roll;

        public RayfinDefinedDataVM(DefinedDataRepo repo, RayfinNetworkVM networkVM)
        {
            this.networkVM = networkVM;
            repo.DataUpdated += Repo_DataUpdated;
            networkVM.IPChanged += RayfinNetworkVM_IPChanged;

            cleanupTimer.Elapsed += CleanupTimer_Elapsed;
            cleanupTimer.Start();
        }

        public event EventHandler<IDictionary<string, string>>? DataChanged;


        public ObservableDictionary<string, string> Data { get; } = new();

        public string Roll
        {
            get => roll;
            private set => Set(ref roll, value);
        }

        public bool HasRoll
        {
            get => hasRoll;
            set => Set(ref hasRoll, value);
        }

        private void CleanupTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            lock (dataLock)
            {
            DateTime cleanupThreshold = DateTime.Now - tts;

            // Ensures any data unchanged for the time-to-stale is set to N/A.
            bool dataClearRequired = false;
            foreach (KeyValuePair<string, DateTime> pair in dataTimestamps)
            {
                if (pair.Value < cleanupThreshold)
                {
                    try
                    {
                        // Keys already removed from Data, for example by an IP change, are
                        // skipped, so their timestamps linger until the ttl pass removes them.
                        if (!Data.ContainsKey(pair.Key))
                        {
                            continue;
                        }
                    }
                    catch (ArgumentNullException)
                    {
                        // The observable dictionary can report a null-valued key while items are being removed.
                        dataClearRequired = true;
                        break;
                    }

                    Data[pair.Key] = "N/A";
                }
            }

            if (dataClearRequired)
            {
                // After this break, only the timestamps are cleared and Data keeps its values.
                // Those keys then neither go stale nor get removed until they arrive again.
                dataTimestamps.Clear();
                return;
            }

            // Only entries older than ttl are selected; these are also older than tts, so they
            // were set to "N/A" earlier in this same tick.
            IEnumerable<KeyValuePair<string, DateTime>> staleData =
                dataTimestamps.Where(d => d.Value < DateTime.Now - ttl);

            if (staleData.Any())
            {
                // If a removal throws, the catch abandons the rest of this pass; the remaining
                // stale entries are still in dataTimestamps, so the next tick retries them.
                try
                {
                    // Remove the stale data entries as observable dictionary can throw fast-invoke remove()
                    foreach (KeyValuePair<string, DateTime> stale in staleData)
                    {
                        if (stale.Key != null)
                        {
                            dataTimestamps.Remove(stale.Key);
                            Data.Remove(stale.Key);
                        }
                    }

                    // Raised once after all removals, rather than once per key.
                    RaisePropertyChanged(nameof(Data));
                }
                catch
                {
                    // remove() invoked before OnRemove() has finished executing. Wait until next cleanup cycle.
                }
            }
            }
        }

        /// <summary>
        /// Only Data is cleared; the old timestamps stay and expire through the ttl pass.
        /// </summary>
        private void RayfinNetworkVM_IPChanged(object? sender, EventArgs e)
        {
            lock (dataLock)
                Data.Clear();
        }

        private void Repo_DataUpdated(object? sender, Dictionary<string, string> e)
        {
            // The sender must be the listener itself, because its IPAddress decides whether the
            // update is accepted.
            if (sender is not RayfinDataListener dataListener || string.IsNullOrEmpty(dataListener.IPAddress))
            {
                return;
            }

            // Rayfin reports data to two sources while in static IP mode; 192.168.1.200 and the static IP we assigned to
            // it. Accept both sources.
            if (dataListener?.IPAddress == networkVM?.IPAddress ||
                (networkVM?.IsStaticIP ?? false) && dataListener?.IPAddress == networkVM?.StaticIPAddress)
            {
                lock (dataLock)
                {
                bool needToNotifyDataChanged = false;
                // Filter and insert Rayfin data
                foreach (string key in e.Keys)
                {
                    // Only new or changed values count as a change; unchanged values raise no
                    // notification.
                    if (!Data.ContainsKey(key) || Data[key] != e[key])
                    {
                        Data.Update(key, e[key]);
                        needToNotifyDataChanged = true;
                    }

                    // Roll is mirrored into its own property. HasRoll is set true here and is
                    // never reset by this class.
                    if (key == "Roll")
                    {
                        Roll = e[key];
                        HasRoll = true;
                    }

                    // The timestamp is refreshed even when the value is unchanged, so a steady
                    // value that keeps arriving never shows "N/A".
                    dataTimestamps.Update(key, DateTime.Now);
                }

                if (needToNotifyDataChanged)
                {
                    RaisePropertyChanged(nameof(Data));
                    // Handlers get the live Data dictionary itself and run while dataLock is still
                    // held.
                    DataChanged?.Invoke(sender, Data);
                }
                }
            }
        }
    }
}
