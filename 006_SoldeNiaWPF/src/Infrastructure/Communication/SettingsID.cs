namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// The name of an object's element in a settings file. It converts to and from its text, so
    /// "A" + "\\" + name is the path of the object's entry named name.
    /// </summary>
    public class SettingsID
    {
        public SettingsID(string id)
        {
            ID = id ?? string.Empty;
        }

        public string ID { get; }

        public static implicit operator string(SettingsID id) => id?.ID;

        public static implicit operator SettingsID(string id) => id == null ? null : new SettingsID(id);

        public override string ToString() => ID;

        public override bool Equals(object obj) => obj is SettingsID other && other.ID == ID;

        public override int GetHashCode() => ID.GetHashCode();
    }
}
