/*
 * Moves a slide-based view through the log-in stages. It starts at slide 0 and goes to slide 2 on
 * successful activation. On validation it goes to slide 0 for a server error, slide 1 for no
 * content, or slide 2 for any other success.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Standard.Models;
using DravaFen.Features.Cloud;
using System;
using System.Net;

namespace DravaFen.Services
{
    public class StreamTransitionerService : TransitionerService
    {
        public StreamTransitionerService(ValidationService validationService, ActivationService activationService, TimedSettingsService settingsService) 
        {
            if (validationService is null) throw new ArgumentNullException(nameof(validationService));
            if (settingsService is null) throw new ArgumentNullException(nameof(settingsService));

            validationService.Validated += ValidationService_Validated;
            activationService.Activated += ActivationService_Activated;

            ActiveSlideIndex = 0;
        }

        private void ActivationService_Activated(object sender, ActivationResult e)
        {
            if (e.IsSuccess)
                ActiveSlideIndex = 2;
        }

        private void ValidationService_Validated(object sender, ValidationResult e)
        {
            // Status codes are checked before IsSuccess, so a 204 result goes to slide 1 whatever
            // IsSuccess says; other failures leave the slide unchanged.
            if (e.ResultCode == HttpStatusCode.InternalServerError) ActiveSlideIndex = 0;
            else if (e.ResultCode == HttpStatusCode.NoContent) ActiveSlideIndex = 1;
            else if (e.IsSuccess) ActiveSlideIndex = 2;
        }
    }
}
