/*
 * Logs this machine in to the streaming back end and, once validation or activation succeeds,
 * prepares one stream client record per returned client. LogIn sends the MAC address as both
 * username and password, together with the channel count. The Validated and Activated
 * subscriptions made in the constructor then take the success path. That path orders the clients
 * by Id to pick the group, fetches the group's presentations, appends a clone of each client to
 * the repository list, raises LoggedIn and finally sets IsValidated.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Core.Features.MAPI;
using SoldeNia.Core.Models;
using SoldeNia.Standard.Models;
using DravaFen.Features.Cloud;
using DravaFen.Misc;
using SoldeNia.WPF.Shared.EventLogs;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Services
{
    public class StreamLogInService : ObservableObject
    {
        private readonly ActivationService activationService;
        private readonly SoldeNia.Core.Desktop.IOC.SimpleIoc ioc;
        private readonly MAPIService managementService;
        private readonly int numberOfChannels;
        private readonly StreamCheck streamCheck;
        /// <summary>
        /// List passed in by the caller; this class only appends to it and never clears it, so each
        /// successful validation adds another set of entries.
        /// </summary>
        private readonly List<StreamClientInfo> streamClientRepo;
        private readonly ValidationService validationService;
        private string groupId;
        private bool isValidated, isValidationComplete;

        public StreamLogInService(
            ValidationService validationService, 
            ActivationService activationService, 
            SoldeNia.Core.Desktop.IOC.SimpleIoc ioc, 
            MAPIService managementService, 
            List<StreamClientInfo> streamClientRepo, 
            int numberOfChannels, 
            StreamCheck streamCheck)
        {
            this.validationService = validationService;
            this.activationService = activationService;
            this.ioc = ioc;
            this.managementService = managementService;
            this.streamClientRepo = streamClientRepo;
            this.numberOfChannels = numberOfChannels;
            this.streamCheck = streamCheck;

            validationService.Validated += ValidationService_Validated;
            activationService.Activated += ActivationService_Activated;
        }

        public event EventHandler<string> LoggedIn;

        public string GroupId { get => this.groupId; set => Set(ref groupId, value); }

        public bool IsValidated
        {
            get => isValidated;
            private set => Set(ref isValidated, value);
        }

        public bool IsValidationComplete
        {
            get => isValidationComplete;
            private set => Set(ref isValidationComplete, value);
        }


        /// <summary>
        /// The credentials and the version string are fixed here; the returned result is whatever
        /// the validation call yields.
        /// </summary>
        public Task<ValidationResult> LogIn()
            => validationService.ValidateAsync(new ValidationCredentials
            {
                Username = streamCheck.GetMACAddress,
                Password = streamCheck.GetMACAddress,
                NumberOfInputs = numberOfChannels
            }, "2.2");


        private async void ActivationService_Activated(object sender, ActivationResult e)
        {
            if (!e.IsSuccess) return;

            // Marks the validation service valid before the clients are processed, so it stays
            // valid even if that processing fails and is only logged.
            validationService.IsValid = true;

            await ValidatedOrLogAsync(e.ClientInfo.ToArray());
        }

        /// <summary>
        /// Logs what Validated throws: thrown out of the async void handlers it would end the
        /// program.
        /// </summary>
        private async Task ValidatedOrLogAsync(StreamClientInfo[] clientInfos)
        {
            try
            {
                await Validated(clientInfos);
            }
            catch (Exception ex)
            {
                EventLogService.WriteEntry(nameof(StreamLogInService), $"Stream log-in failed:\n{ex}", EventLogEntryType.Error);
            }
        }

        private async Task Validated(StreamClientInfo[] clientInfos)
        {

            // An empty client list throws; the event handlers await this task and log the
            // exception, and IsValidated stays false.
            if (!clientInfos.Any()) throw new Exception("There is no client infomation.");

            // The ordering only chooses GroupId, taken from the client with the lowest Id; the
            // loop below reads clientInfos in the order received.
            var infos = clientInfos.OrderBy(c => c.Id);

            GroupId = infos.First().GroupId;

            ///Add Presentations to MAPI presentation list when validation is returned
            await this.managementService.GetPresentationsAsync(GroupId);


            // Each clone gets its index appended to the signalling URL; for example, a URL of S
            // gives S0, S1 and S2 for three clients.
            for (int i = 0; i < infos.Count(); i++)
            {
                var toClone = clientInfos[i];

                var clone = new StreamClientInfo
                {
                    AccountId = toClone.AccountId,
                    Id = toClone.Id,
                    JanusAddress = toClone.JanusAddress,
                    LastOnline = toClone.LastOnline,
                    MAC = toClone.MAC,
                    PresentationId = toClone.PresentationId,
                    SignalingServerUrl = toClone.SignalingServerUrl + i,
                    SourceName = toClone.SourceName,
                    TurnAddress = toClone.TurnAddress,
                    GroupId = toClone.GroupId
                };

                this.streamClientRepo.Add(clone);
            }

            // LoggedIn fires before IsValidated is set, so its handlers still read IsValidated as
            // false.
            LoggedIn?.Invoke(this, GroupId);

            IsValidated = true;
        }
        private async void ValidationService_Validated(object sender, ValidationResult e)
        {
            // Set before the success check, so it also becomes true after a failed validation; the
            // activation path never sets it.
            IsValidationComplete = true;

            if (!e.IsSuccess) return;

            await ValidatedOrLogAsync(e.ClientInfo.ToArray());
        }
    }
}
