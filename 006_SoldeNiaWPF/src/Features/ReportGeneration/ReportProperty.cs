/*
 * Holds an observable key/value pair filled by its constructor. Both properties raise change
 * notifications through SetProperty when edited later.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldeNia.WPF.Features.ReportGeneration
{
    public class ReportProperty : ObservableObject
    {
        private string key;
        private string value;

        public ReportProperty(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get => key; set => SetProperty(ref key, value); }
        public string Value { get => value; set => SetProperty(ref this.value, value); }
    }
}
