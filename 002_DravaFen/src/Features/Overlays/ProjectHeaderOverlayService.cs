/*
 * Toggles the project header overlays across every overlay view model given to the constructor;
 * one command goes through all their overlays and flips each ProjectHeaderOverlayVM it finds.
 */
using CommunityToolkit.Mvvm.Input;
using SoldeNia.WPF.Infrastructure.Overlays;
using SymeBex.Overlay.ViewModels;
using SymeBex.Overlay.ViewModels.Overlays;
using System.Windows.Input;

namespace DravaFen.Features.Overlays
{
    public class ProjectHeaderOverlayService : IProjectHeaderOverlayService
    {
        private readonly SoldeNiaOverlayVM[] overlayVMs;

        public ProjectHeaderOverlayService(
            params SoldeNiaOverlayVM[] overlayVMs
            )
        {
            this.overlayVMs = overlayVMs;
        }

        /// <summary>
        /// Built on first use and then reused, so bindings always get the same command instance.
        /// </summary>
        public ICommand ToggleProjectHeaderOverlayCommand => toggleProjectHeaderOverlayCommand ??= new(ToggleShowProjectHeaderOverlay);

        private RelayCommand? toggleProjectHeaderOverlayCommand;

        private void ToggleShowProjectHeaderOverlay()
        {
            if (!overlayVMs.Any()) return;

            // The list is materialised before ForEach, so each matching overlay is toggled once
            // per command run.
            overlayVMs.SelectMany(_ => _.Overlays)
                .OfType<ProjectHeaderOverlayVM>()
                .ToList()
                .ForEach(_ => _.ToggleShow());
        }
    }
}
