/*
 * Holds an observable label, hint text and value for one free-text project field. Each setter goes
 * through SetProperty, so bound views are told about changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldeNia.WPF.Features.ProjectDetails
{
    public class ProjectDetail : ObservableObject
    {
        private string label;

        private string placeholderText;

        private string value;

        public string Label { get => label; set => SetProperty(ref label, value); }

        public string PlaceholderText { get => placeholderText; set => SetProperty(ref placeholderText, value); }

        public string Value { get => value; set => SetProperty(ref this.value, value); }
    }
}
