using GalaSoft.MvvmLight;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.WPF.Infrastructure.Communication;

namespace SymeBex.SubCUI.ViewModels
{
    /// <summary>
    /// The list of communicator kinds (type, display name, optional instance) registered in the
    /// container under the given key, e.g. "communicationInputs", with the one the user picked.
    /// </summary>
    public class DataSelectionVM : ViewModelBase
    {
        private Tuple<Type, string, ICommunicator> selected;

        public DataSelectionVM(string key)
        {
            Key = key;
            Communications = SimpleIoc.Default.GetInstance<IEnumerable<Tuple<Type, string, ICommunicator>>>(key).ToList();
            selected = Communications.FirstOrDefault();
        }

        public IReadOnlyList<Tuple<Type, string, ICommunicator>> Communications { get; }

        public string Key { get; }

        public Tuple<Type, string, ICommunicator> Selected
        {
            get => selected;
            set => Set(ref selected, value);
        }
    }
}
