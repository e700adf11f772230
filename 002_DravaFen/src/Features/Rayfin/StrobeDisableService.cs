/*
 * Watches picture-source changes. When the new picture taker is a FrameGrabService and the
 * monitored input is a RayfinRTSPInputVM that has started, it executes the LED settings'
 * SetStrobeCmd with false. Nothing happens for other sources, for other inputs, or while the input
 * is not started.
 */
using DravaFen.API.Interfaces;
using DravaFen.Features.Stills;
using DravaFen.Services;
using SymeBex.FenreRia.Services;

namespace DravaFen.Features.Rayfin
{
    public class StrobeDisableService
    {
        private readonly InputMonitorService inputMonitorService;
        private LEDSettingsVM ledSettings;

        public StrobeDisableService(PictureSourceSelectionService pictureSourceSelectionService, LEDSettingsVM ledSettings, InputMonitorService inputMonitorService)
        {
            this.ledSettings = ledSettings;
            this.inputMonitorService = inputMonitorService;
            // Nothing here unsubscribes, so the handler stays attached for as long as the
            // selection service raises the event.
            pictureSourceSelectionService.SelectedPictureTakerChanged += PictureSourceSelectionService_SelectedPictureTakerChanged;
        }

        private void PictureSourceSelectionService_SelectedPictureTakerChanged(object sender, IAsyncPictureTaker e)
        {
            if (e is FrameGrabService && inputMonitorService.SelectedInput is RayfinRTSPInputVM rtsp)
            {
                if (inputMonitorService.SelectedInput.IsStarted == true)
                {
                    ledSettings.SetStrobeCmd.Execute(false);
                }
            }
        }
    }
}
