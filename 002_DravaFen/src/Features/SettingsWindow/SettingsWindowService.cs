/*
 * Bindable visibility flag for a settings window; ShowSettingsCmd sets IsVisible to its boolean
 * parameter, so true makes it visible and false hides it.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace DravaFen.Features.SettingsWindow
{
    public class SettingsWindowService : ObservableObject
    {
        private bool isVisible;
        private RelayCommand<bool> showSettingsCmd;

        public bool IsVisible { get => this.isVisible; set => this.Set(ref isVisible, value); }

        public RelayCommand<bool> ShowSettingsCmd => this.showSettingsCmd ??= new RelayCommand<bool>(e => this.IsVisible = e, false);
    }
}
