/*
 * Runs application startup on the view-model locator. Settings load and login each post progress
 * entries to ProgressService as a predicate plus a message, and each predicate reads a captured
 * flag or property that turns true once its step ends. LogInAsync starts the hub connection, fills
 * presentation sources, builds channels, registers streaming services and controllers in the
 * container, auto-starts streams and finally clears IsInitializing. The camera IsStartedChanged
 * handlers post a progress entry only while IsInitializing is true. OnCompleted shows the main
 * window and hooks save and cleanup to its closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Hub;
using SoldeNia.Standard.Models;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Helpers;
using SoldeNia.WPF.Shared.Toasts;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using DravaFen.Features.Channels;
using DravaFen.Features.ClientIO;
using DravaFen.Features.Clients;
using DravaFen.Features.CloudDVR;
using DravaFen.Features.EthernetInput;
using DravaFen.Features.Identity;
using DravaFen.Features.Location;
using DravaFen.Features.Output;
using DravaFen.Features.Rayfin;
using DravaFen.Features.VideoSync;
using DravaFen.Services;
using DravaFen.ViewModels;

namespace DravaFen
{
    public partial class ViewModelLocator : ObservableObject
    {
        /// <summary>
        /// Unsubscribes itself on the first event, so it runs once per input. During initialization
        /// it adds an entry that completes when IsStarted has any value, true or false.
        /// </summary>
        void EthVM_IsStartedChanged(object? sender, bool? e)
        {
            MPLinkInputVM ethVM = sender as MPLinkInputVM;

            if (IsInitializing)
                ProgressService.Add(new(() => ethVM.IsStarted.HasValue, $"Connecting to camera: {ethVM.IPAddress}"));

            ethVM.IsStartedChanged -= EthVM_IsStartedChanged;
        }

        async Task LoadSettingsAsync()
        {
            // Captured by the progress predicate below. It is reset after the try/catch, so the
            // entry completes whether LoadAsync succeeds or throws.
            bool loadingSettings = true;
            ProgressService.Add(new(() => !loadingSettings, $"Loading settings..."));

            // Each apply error adds its own entry whose flag a background task clears after 24
            // seconds, so the error message stays listed for about that long.
            settingsService.ApplySettingsError += (_, e) =>
            {
                bool applySettingsError = true;
                ProgressService.Add(new(() => !applySettingsError, $"ErrorCode:0004 {e} Please contact support@vendor.example"));
                _ = Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(24));
                    applySettingsError = false;
                });
            };

            try
            {
                await settingsService.LoadAsync();
            }
            catch (Exception e)
            {
                // Load failures are logged and swallowed, and startup goes on.
                _ = EventLogService.WriteEntry(nameof(LoadSettingsAsync), $"{e}\n{e.InnerException?.Message}");
            }

            loadingSettings = false;
        }

        async Task LogInAsync(string groupId)
        {
            _ = DateTime.Now;
            HasStartedLoggingIn = true;
            _ = ioc.CreateInstance<IdentityController>((SKUVM.Version.ToString(), groupId));

            // The predicate reads IsConnectedToHub, which is only assigned after StartAsync
            // returns. If the service reports no connection, the entry stays incomplete.
            ProgressService.Add(new(() => IsConnectedToHub, "Connecting to hub..."));
            await ClientHubConnectionService.StartAsync();
            IsConnectedToHub = ClientHubConnectionService.IsConnected;

            // Get Presentation Sources
            PresentationSourcesService presentationSourcesService = ioc.GetInstance<PresentationSourcesService>();
            presentationSourcesService.GroupId = groupId;

            IEnumerable<PresentationSources> sources = null;
            try
            {
                sources = await presentationSourcesService.GetPresentationSourcesAsync(groupId);
            }
            catch (System.ArgumentNullException ex)
            {
                Console.WriteLine(ex);
                // If fetching sources throws ArgumentNullException, startup continues with no
                // sources.
                sources = null;
            }

            // A null result and the caught exception both end up as an empty sequence. The
            // AddRange loop and the FirstOrDefault lookups below then work on an empty list.
            sources ??= Enumerable.Empty<PresentationSources>();

            // Every presentation input receives the same source list, added through
            // IDispatcher.Invoke.
            foreach (PresentationInputVM presentationInputVM in ioc.GetAllInstances<PresentationInputVM>().OrderBy(v => v.Id))
                ioc.GetInstance<IDispatcher>().Invoke(() => presentationInputVM.PresentationSources.AddRange(sources));

            List<StreamClientInfo> repo = ioc.GetInstance<List<StreamClientInfo>>();

            // Ordered by Id, so streams[0] is the lowest-Id stream. The CloudDVR service and the
            // Rayfin controller both use it, so streaming needs at least one stream.
            SoldeNiaMultiStreamingVM[] streams = ioc.GetAllCreatedInstances<SoldeNiaMultiStreamingVM>().OrderBy(v => v.Id).ToArray();
            if (SKUService.ShowStreaming)
            {
                _ = ioc.CreateInstance<CloudDVRService>(streams[0]);
            }

            ioc.Register<IStreamConfiguration[]>(() => streams);

            _ = ioc.GetInstance<ObservableCollection<PresentationSources>>();

            // Instances are keyed by 1-based channel number, so with two channels index 0 resolves
            // key "1" and index 1 resolves key "2".
            MPLink[] mplinks = new MPLink[SKUVM.NumberOfChannels];
            NetworkStatsService[] networkStatsServices = new NetworkStatsService[SKUVM.NumberOfChannels];

            for (int i = 0; i < SKUVM.NumberOfChannels; i++)
            {
                mplinks[i] = ioc.GetInstance<MPLink>((i + 1).ToString());
                networkStatsServices[i] = ioc.GetInstance<NetworkStatsService>((i + 1).ToString());
            }

            ChannelService channelService = ioc.CreateInstance<ChannelService>(SKUVM.NumberOfChannels, mplinks, networkStatsServices, ioc.GetAllCreatedInstances<ChannelNameVM>().OrderBy(c => c.Id).ToArray());
            ioc.Register(() => channelService);

            if (SKUService.ShowStreaming)
            {
                IDialogService dialogService = ioc.GetInstance<IDialogService>();

                // Flattens every streamer collection. Distinct makes sure a streamer found in
                // several collections gets only one Warning handler.
                foreach (IOutputStreamer stream in ioc.GetAllInstances<IEnumerable<IOutputStreamer>>().SelectMany(s => s).Distinct())
                {
                    ToasterService toaster = ioc.GetInstance<ToasterService>();
                    stream.Warning += (_, e) => toaster.ShowWarning(e);
                }

                // Startup client IO feature
                ClientIOService clientIoService = ioc.CreateInstance<ClientIOService>(ioc.GetAllInstances<IEnumerable<IOutputStreamer>>().First());
                ioc.Register(() => clientIoService);

                StreamSyncVM streamSyncVM = new(ioc.GetAllInstances<SoldeNiaPreview>(), ioc.GetAllInstances<IEnumerable<IOutputStreamer>>().First());
                ioc.Register(() => streamSyncVM);

                LocationService = ioc.CreateInstance<LocationService>();
                ioc.Register(() => LocationService);

                ioc.CreateInstance<ClientIOController>();

                // Registers a factory, so each resolve queries the created ChannelNameVM instances
                // again.
                ioc.Register(() => ioc.GetAllCreatedInstances<ChannelNameVM>().OrderBy(v => v.Id).ToArray());

                _ = new RayfinSignalRConnectionController(ioc.GetInstance<HubConnection>(),
                    ioc.GetInstance<HubService>(),
                    RayfinDetectionService,
                    ioc.GetInstance<RayfinRTSPInputVM>("1"),
                    streams[0]);

                _ = new StreamOutputController(ioc.GetInstance<HubConnection>(), ioc.GetInstance<StreamOutput>("1"));

                _ = ioc.CreateInstance<ChannelController>();
            }

            if (SKUService.UseProfiles)
            {
                ConfigureProfiles();
                StartProfileAPI();
            }

            //Get available presentations list for each stream output
            foreach (SoldeNiaMultiStreamingVM stream in streams)
                await stream.RefreshPresentationsAsync();

            // Pairs stored client entries with streams by index, up to the shorter count. For
            // example, three entries and two streams pair only the first two.
            for (int i = 0; i < Math.Min(repo.Count(), streams.Count()); i++)
            {
                streams[i].StreamClientInfo = repo[i];
                // Uses the source whose presentation Id matches the stream's saved PresentationId.
                // If none matches, it falls back to the first source, and it stays null when there
                // are no sources.
                streams[i].Presentation = sources.FirstOrDefault(s => s.Presentation.Id == streams[i].PresentationId)?.Presentation;
                streams[i].Presentation ??= sources.FirstOrDefault()?.Presentation;
                // Auto-start needs StreamOnStart, a presentation, and a presentation that is not
                // one-time. StartAsync is not awaited.
                if (streams[i].StreamOnStart && streams[i].Presentation != null &&
                    !streams[i].Presentation.IsOneTime)
                    streams[i].StartAsync(0);
            }
            MultiInputReconnectionService.Start();

            // Cleared last, so camera start events from here on add no progress entries.
            IsInitializing = false;
        }

        /// <summary>
        /// Runs on the dispatcher because it changes the main window. Closing the window saves
        /// settings and then kills all "node" processes.
        /// </summary>
        void OnCompleted()
        {
            ioc.GetInstance<IDispatcher>().Invoke(() =>
            {
                Application.Current.MainWindow.Visibility = Visibility.Visible;

                Application.Current.MainWindow.Closed += (_, __) =>
                {
                    settingsService.Save();
                    SystemCommandHelper.KillAllProcesses("node");
                };
            });
        }

        /// <summary>
        /// Same once-only pattern as the Ethernet handler, applied to the Rayfin RTSP input.
        /// </summary>
        void RayfinInputVM_IsStartedChanged(object? sender, bool? e)
        {
            RayfinRTSPInputVM rayfinInputVM = sender as RayfinRTSPInputVM;

            if (IsInitializing)
                ProgressService.Add(new(() => rayfinInputVM.IsStarted.HasValue, $"Connecting to camera: {rayfinInputVM.IPAddress}"));

            rayfinInputVM.IsStartedChanged -= RayfinInputVM_IsStartedChanged;
        }
    }
}
