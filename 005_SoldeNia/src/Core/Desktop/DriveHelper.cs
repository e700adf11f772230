/*
 * Checks whether a drive path is usable for recording by comparing its remaining space with a
 * minimum fraction, and reports shortfalls through the Notify event. A single shared instance is
 * created lazily on first access to Instance. The string overload rejects null or empty input and
 * accepts UNC network paths without a space check. Any other path is wrapped in a DriveInfo and
 * passed to the private overload.
 */
using SoldeNia.WPF.Shared.Notifications;
using SymeBex.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop
{
    public class DriveHelper : INotifier
    {
        static readonly Lazy<DriveHelper> instance = new(() => new DriveHelper());

        readonly bool suppressNotify;
        readonly double minimumPercentage = 0.01;

        private DriveHelper()
        {
            OnNotify("Getting min % from document", MessageTypes.OK);
        }

        public event EventHandler<NotifyEventArgs> Notify;

        public static DriveHelper Instance => instance.Value;

        public double MinimumPercentage
        {
            get
            {
                OnNotify("Getting min %: " + minimumPercentage.ToString(), MessageTypes.OK);
                return minimumPercentage;
            }
        }

        #region Functions
        public async Task<bool> IsDriveValidAsync(string drive)
        {
            return await IsDriveValidAsync(drive, MinimumPercentage);
        }
        /// <summary>
        /// Any exception from building or checking the DriveInfo, such as an unrecognized drive
        /// name, is swallowed, and the result is false.
        /// </summary>
        public async Task<bool> IsDriveValidAsync(string drive, double minimumPercentage)
        {
            if (drive == null || drive == string.Empty)
            {
                return false;
            }
            else if (drive.StartsWith(@"\\")) // Drive is network path
            {
                return true;
            }
            try
            {
                return await IsDriveValidAsync(new DriveInfo(drive), minimumPercentage);
            }
            catch
            {
            }

            return false;
        }
        async Task<bool> IsDriveValidAsync(DriveInfo drive, double minimumPercentage)
        {
            // A drive whose root directory does not exist fails here, before its size is read.
            if (!Directory.Exists(drive.Name)) return false;

            var drivesAreGoodToGo = true;

            if (Drives.DrivePercentRemaining(drive) < minimumPercentage)
            {
                // Example: if BytesToGB gives 500 for the drive and minimumPercentage is 0.01, the
                // message asks for 5.00GB.
                var minGB = Numbers.BytesToGB(drive.TotalSize) * minimumPercentage;
                OnNotify(drive.Name + " doesn't contain the minimum space of " + minGB.ToString("0.00") + "GB required to record." + Environment.NewLine + "Please delete files off the drive to create more space.", MessageTypes.ERROR);
                drivesAreGoodToGo = false;
            }
            return drivesAreGoodToGo;
        }

        void OnNotify(string message, MessageTypes type)
        {
            // A message is raised only when a handler is attached and notifications are not
            // suppressed.
            if (Notify != null && !suppressNotify)
            {
                Notify(this, new NotifyEventArgs(message, type));
            }
        }
        #endregion
    }
}
