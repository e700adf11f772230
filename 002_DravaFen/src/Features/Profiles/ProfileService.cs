/*
 * Keeps profiles through an auto-increment CRUD store and runs them by starting each of their
 * channels through ChannelService. IsExecutingProfile and LastExecutedProfile are kept in memory
 * here and packed with the stored profiles by GetProfileState. StopAsync stops channels by index
 * from 0 to numberOfChannels minus one.
 */
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Features.Hub;
using SoldeNia.WPF.Infrastructure.Settings;
using DravaFen.Features.Clients;
using SymeBex.FenreRia.Services;
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace DravaFen.Features.Profiles
{
    public class ProfileService
    {
        private readonly ChannelService channelService;
        private readonly AutoIncrementCRUD<Profile> profileCRUD;
        private readonly int numberOfChannels;
        private readonly ProgressService progressService;

        public ProfileService(
            ChannelService channelService, 
            AutoIncrementCRUD<Profile> profileCRUD, 
            ProgressService progressService, 
            int numberOfChannels)
        {
            this.channelService = channelService;
            this.profileCRUD = profileCRUD;
            this.progressService = progressService;
            this.numberOfChannels = numberOfChannels;
        }

        /// <summary>
        /// True while ExecuteProfileAsync runs; it is also read by the progress trigger added
        /// there.
        /// </summary>
        public bool IsExecutingProfile { get; private set; }

        public Tuple<int, DateTime>? LastExecutedProfile { get; private set; }

        public void DeleteProfile(int id)
        {
            profileCRUD.Delete(id);
        }

        public async Task ExecuteProfileAsync(Profile p)
        {
            IsExecutingProfile = true;
            
            try
            {
                progressService.Triggers.Clear();
                // The trigger's condition is !IsExecutingProfile, so the progress message stays
                // until execution ends; failures in setting up progress are ignored and execution
                // goes on.
                progressService.Add(new(() => !IsExecutingProfile, "Profile is executing..."));
            }
            catch
            {
            }
            // Execute the channels
            
            List<int> failed = new ();
            // Channels start one after another; a failing channel is recorded and the rest are
            // still started.
            foreach(var channel in p.Channels)
            {
                try
                {
                    await channelService.ExecuteChannelAsync(channel.Index, channel, persisted: true);
                }
                catch
                {
                    IsExecutingProfile = false;
                    // Indexes are stored one-based for the message: if channels 0 and 2 fail, the
                    // error reads "Channels (1, 3) failed to start".
                    failed.Add(channel.Index + 1);
                }
            }
            IsExecutingProfile = false;
            // Recorded before any exception is thrown, so a partly failed run still counts as the
            // last executed profile.
            LastExecutedProfile = new (p.Id, DateTime.UtcNow);

            if (failed.Any())
            {
                throw new Exception($"Channels ({String.Join(", ", failed)}) failed to start, please check channel settings.");
            }
        }

        internal void Create(Profile profile)
        {
            profileCRUD.Create(profile);
        }

        public IEnumerable<Profile> GetProfiles()
        {
            return profileCRUD.ReadAll();
        }

        public ProfileState GetProfileState()
        {
            // Builds a new snapshot on each call from all stored profiles plus the in-memory
            // execution status.
            return new ProfileState(profileCRUD.ReadAll().ToList())
            {
                IsExecutingProfile = IsExecutingProfile,
                LastExecutedProfile = LastExecutedProfile
            };
        }

        public async Task StopAsync()
        {
            // Channels are stopped in order, each awaited before the next; a failure ends the loop
            // with the remaining channels not stopped.
            for (int i = 0; i < numberOfChannels; i++)
            {
                await channelService.StopAsync(i);
            }
        }

        internal void Update(Profile profile)
        {
            profileCRUD.Update(profile);
        }
    }
}
