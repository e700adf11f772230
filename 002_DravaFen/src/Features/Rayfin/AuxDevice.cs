/*
 * Bindable holder for an auxiliary serial device's name, baud rate and serial standard, all kept
 * as strings.
 */
using GalaSoft.MvvmLight;

namespace DravaFen.Features.Rayfin
{
    public class AuxDevice : ObservableObject
    {
        private string baudRate;
        private string name;
        private string serialStandard;

        public string BaudRate { get => baudRate; set => Set(ref baudRate, value); }

        public string Name { get => name; set => Set(ref name, value); }

        public string SerialStandard { get => serialStandard; set => Set(ref serialStandard, value); }
    }
}
