using GalaSoft.MvvmLight;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// One switched output of the expansion port, numbered "0" to "3"; its state key is
    /// "expansion.Output{output}".
    /// </summary>
    public class ExpansionOutputService : ObservableObject
    {
        private readonly string output;
        private bool isOn;

        public ExpansionOutputService(RestHelper restHelper, string output)
        {
            this.output = output;
        }

        public bool IsOn
        {
            get => isOn;
            private set => Set(ref isOn, value);
        }

        public Task ApplyStateAsync(RayfinState state)
        {
            state.TryGetValue($"expansion.Output{output}", out bool on);
            IsOn = on;
            return Task.CompletedTask;
        }
    }
}
