/*
 * Tracks which of a fixed set of preview inputs is selected. When an input reports that it has
 * started, the service forwards the change through IsStartedChanged, stops every other started
 * input and makes the started one the selection. SelectedInputTypeChanged fires whenever the
 * selection changes to a different input.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Services
{
    public class InputMonitorService : ObservableObject
    {
        private IPreviewInputVM selectedInput;
        private RelayCommand<IPreviewInputVM> selectInputCmd;

        public InputMonitorService(IEnumerable<IPreviewInputVM> inputs, IPreviewInputVM defaultSelected)
        {
            foreach (IPreviewInputVM item in inputs)
            {
                item.IsStartedChanged += Item_IsStartedChanged;
            }

            Inputs = inputs;

            // A null default leaves SelectedInput null until an input starts or is chosen.
            if (defaultSelected is IPreviewInputVM)
            {
                SelectedInput = defaultSelected;
            }
        }

        public event EventHandler<bool?> IsStartedChanged;
        public event EventHandler<IPreviewInputVM> SelectedInputTypeChanged;

        public IEnumerable<IPreviewInputVM> Inputs { get; }
        /// <summary>
        /// SelectedInputTypeChanged is raised only when Set reports that the value actually
        /// changed.
        /// </summary>
        public IPreviewInputVM SelectedInput { get => selectedInput; private set { if (Set(() => SelectedInput, ref selectedInput, value)) SelectedInputTypeChanged?.Invoke(this, value); } }

        public RelayCommand<IPreviewInputVM> SelectInputCmd => selectInputCmd ??= new RelayCommand<IPreviewInputVM>(async i => await SelectInput(i).ConfigureAwait(false));

        /// <summary>
        /// Other started inputs are stopped one at a time before the selection changes; the
        /// selected input itself is left running.
        /// </summary>
        public async Task SelectInput(IPreviewInputVM input)
        {
            foreach (IPreviewInputVM item in Inputs.Where(i => i.IsStarted == true && i != input))
            {
                await item.StopAsync().ConfigureAwait(false);
            }

            SelectedInput = input;
            RaisePropertyChanged("SelectedInput");
            SelectInputCmd.RaiseCanExecuteChanged();
        }

        private async void Item_IsStartedChanged(object sender, bool? e)
        {
            IsStartedChanged?.Invoke(this, e);

            if (e == true)
            {
                // The sender is cast with as, so a sender that is not an IPreviewInputVM becomes a
                // null selection.
                await SelectInput(sender as IPreviewInputVM).ConfigureAwait(false);
            }
        }
    }
}
