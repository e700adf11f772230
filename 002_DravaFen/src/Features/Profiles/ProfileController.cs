/*
 * Wires SignalR hub messages to ProfileService. Each handler takes a string, or a tuple whose
 * Item1 is that string, and passes it to HubService.Post as the target of the reply. Read requests
 * reply with the current data, and create, update and delete requests change the profiles, then
 * reply with the new ProfileState so the caller sees the result.
 */
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Features.Hub;
using DravaFen.Features.Clients;
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.Profiles
{
    public class ProfileController
    {
        public ProfileController(
            ProfileService profileService, 
            HubConnection connection, 
            HubService hubService, 
            ChannelService channelService)
        {
            // Handlers are registered in the constructor, so they only take effect while this
            // instance is created on the connection it listens to.
            connection.On<string>("GetProfileState", async (c) =>
            {
                await hubService.Post(c, "ProfileState", profileService.GetProfileState());
            });
            connection.On<Tuple<string, int>>("PostDeleteProfile", async (id) =>
            {
                profileService.DeleteProfile(id.Item2);
                await hubService.Post(id.Item1, "ProfileState", profileService.GetProfileState());
            });
            connection.On<Tuple<string, Profile>>("PostCreateProfile", async (p) =>
            {
                profileService.Create(p.Item2);
                await hubService.Post(p.Item1, "ProfileState", profileService.GetProfileState());
            });
            connection.On<Tuple<string, Profile>>("PostUpdateProfile", async (p) =>
            {
                profileService.Update(p.Item2);
                await hubService.Post(p.Item1, "ProfileState", profileService.GetProfileState());
            });
            connection.On<string>("GetReadProfiles", async (c) =>
            {
                await hubService.Post(c, "ReadProfiles", profileService.GetProfiles());
            });
            // A failed execution posts its message as ProfileError, and the Channels and
            // ProfileState replies are still sent afterwards.
            connection.On<Tuple<string, Profile>>("PostExecuteProfile", async (p) =>
            {
                try{
                    await profileService.ExecuteProfileAsync(p.Item2);
                }
                catch(Exception e)
                {
                    await hubService.Post(p.Item1, "ProfileError", e.Message);
                }
                // The two-second pause happens before channel and profile state are read, so the
                // replies come after the executed channels have had time to settle.
                await Task.Delay(TimeSpan.FromSeconds(2));
                await hubService.Post(p.Item1, "Channels", channelService.GetChannels());
                await hubService.Post(p.Item1, "ProfileState", profileService.GetProfileState());
            });
        }
        
    }
}
