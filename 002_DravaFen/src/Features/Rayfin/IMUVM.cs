using GalaSoft.MvvmLight;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// The camera's orientation sensor as the state reports it: its zero point and whether the
    /// camera is mounted horizontally.
    /// </summary>
    public class IMUVM : ObservableObject
    {
        private string imuZero;
        private bool isHorizontalOrientation;

        public IMUVM(RestHelper restHelper)
        {
        }

        public string IMUZero
        {
            get => imuZero;
            private set => Set(ref imuZero, value);
        }

        public bool IsHorizontalOrientation
        {
            get => isHorizontalOrientation;
            private set => Set(ref isHorizontalOrientation, value);
        }

        public Task ApplyStateAsync(RayfinState state)
        {
            state.TryGetValue("imu.IMUZero", out string zero);
            state.TryGetValue("imu.IsHorizontalOrientation", out bool isHorizontal);
            IMUZero = zero;
            IsHorizontalOrientation = isHorizontal;
            return Task.CompletedTask;
        }
    }
}
