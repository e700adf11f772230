/*
 * Gives the view the toggle command of the injected overlay service, reading it through on each
 * access so the view always gets the command the service holds now.
 */
using System;
using System.Windows.Input;

namespace SoldeNia.WPF.Infrastructure.Overlays
{
    /// <summary>
    /// The view's access to the project header toggle.
    /// </summary>
    public class ShowProjectHeaderOverlayVM
    {
        private readonly IProjectHeaderOverlayService service;

        public ShowProjectHeaderOverlayVM(IProjectHeaderOverlayService service)
        {
            this.service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public ICommand ToggleProjectHeaderOverlayCommand => service.ToggleProjectHeaderOverlayCommand;
    }
}
