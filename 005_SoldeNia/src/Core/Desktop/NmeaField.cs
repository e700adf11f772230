using GalaSoft.MvvmLight;

namespace SoldeNia.Core.Desktop
{
    /// <summary>
    /// One comma separated field of an NMEA sentence: its position after the header and its name.
    /// </summary>
    public class NmeaField : ObservableObject
    {
        private int index;
        private string name = string.Empty;
        private string value = string.Empty;

        public NmeaField()
        {
        }

        public NmeaField(int index, string name)
        {
            this.index = index;
            this.name = name;
        }

        /// <summary>
        /// Position of the field after the header, starting at 1.
        /// </summary>
        public int Index
        {
            get => index;
            set => Set(ref index, value);
        }

        public string Name
        {
            get => name;
            set => Set(ref name, value);
        }

        /// <summary>
        /// The value of this field in the last sentence parsed.
        /// </summary>
        public string Value
        {
            get => value;
            set => Set(ref this.value, value);
        }

        public override string ToString() => $"{Name}={Value}";
    }
}
