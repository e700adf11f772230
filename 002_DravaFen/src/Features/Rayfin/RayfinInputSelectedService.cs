/*
 * Subscribes to the priority video service's PropertyChanged and to every input monitor's
 * SelectedInputTypeChanged and IsStartedChanged events; each handler only writes an empty line to
 * the console. GetIsRayfinInputSelected reports whether the priority video's selected input is the
 * Rayfin.
 */
using System.ComponentModel;
using DravaFen.Services;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Features.Rayfin
{
    public class RayfinInputSelectedService
    {
        private readonly PriorityVideoService priorityVideoService;
        private readonly RayfinDetectionService rayfinDetection;

        public RayfinInputSelectedService(
            IEnumerable<InputMonitorService> inputServices,
            RayfinDetectionService rayfinDetection,
            PriorityVideoService priorityVideoService)
        {
            this.rayfinDetection = rayfinDetection;
            this.priorityVideoService = priorityVideoService;

            priorityVideoService.PropertyChanged += PriorityVideoService_PropertyChanged;

            // Every service in the sequence gets both handlers; an empty sequence subscribes to
            // nothing.
            foreach (InputMonitorService ims in inputServices)
            {
                ims.SelectedInputTypeChanged += Ims_SelectedInputTypeChanged;
                ims.IsStartedChanged += InputService_IsStartedChanged;
            }
        }

        /// <summary>
        /// Returns true only when the selected input exists, its IsStarted is exactly false and its
        /// lower-cased ToString is "rayfin". IsStarted null gives null != false, which is true, so
        /// the method returns false.
        /// </summary>
        private bool GetIsRayfinInputSelected()
        {
            if (priorityVideoService.PriorityVideo.InputMonitorService.SelectedInput == null ||
                priorityVideoService.PriorityVideo.InputMonitorService.SelectedInput.IsStarted != false)
            {
                return false;
            }

            return priorityVideoService.PriorityVideo.InputMonitorService.SelectedInput
                       .ToString()?.ToLower() == "rayfin";
        }


        private void Ims_SelectedInputTypeChanged(object? sender, SymeBex.FenreRia.Interfaces.IPreviewInputVM? e)
        {
            Console.WriteLine();
        }

        private void InputService_IsStartedChanged(object? sender, bool? e)
        {
            Console.WriteLine();
        }


        private void PriorityVideoService_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            Console.WriteLine();
        }
    }
}
