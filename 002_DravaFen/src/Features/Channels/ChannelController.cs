/*
 * Registers SignalR handlers that let remote clients list this machine's channels, apply settings,
 * start or stop streaming and rename channel inputs. Everything is wired in the constructor and no
 * state is kept. Replies go to the requesting connection id through `HubService.Post`, or through
 * `PostStreamAsync` for stream requests.
 */
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Features.Hub;
using SoldeNia.WPF.Shared.Dispatch;
using DravaFen.Features.Clients;
using DravaFen.Services;

namespace DravaFen.Features.Channels
{
    public class ChannelController
    {
        public ChannelController(
            ChannelService channelService, 
            HubConnection connection, 
            HubService hubService, 
            IDispatcher dispatcher,
            ChannelNameVM[] channelNameVMs)
        {
            // Replies with the channels keyed by this connection's id. Unlike the two list
            // handlers below, it ignores `ShowStreaming`, and errors go only to the console.
            connection.On<string>(
                "GetStreamChannels", 
                async c => 
                {
                    try
                    {
                        var channels = channelService.GetChannels();
                        await connection.SendAsync("PostStreamAsync", c, new KeyValuePair<string, IEnumerable<Channel>>(connection.ConnectionId!, channels));
                    }
                    catch(Exception ex) 
                    {
                        Console.WriteLine(ex);
                    }
                    });

            connection.On<string>(
                "GetChannels",
                async c =>
                {
                    // When streaming is hidden, an empty list is posted, so the requester still
                    // gets a reply.
                    IEnumerable<Channel> channels
                        = !SKUService.ShowStreaming
                        ? []
                        : channelService.GetChannels();

                    await hubService.Post(c, "Channels", channels);
                });

            connection.On<string>(
                "GetChannelsRefresh",
                async c =>
                {
                    IEnumerable<Channel> channels
                        = !SKUService.ShowStreaming
                        ? []
                        : channelService.GetChannels();

                    await hubService.Post(c, "ChannelsRefresh", channels);
                });                

            connection.On<Tuple<string, Channel>>(
                "PostApplySettings",
                async c => 
                {
                    // The requester id is deconstructed into a local named connection, which hides
                    // the `HubConnection` parameter inside this lambda.
                    var (connection, channel) = c;

                    var channelIndex = channel.Index;

                    try
                    {
                        // Failures are swallowed, and the channel index is posted back either way.
                        await channelService.ExecuteChannelAsync(channelIndex, channel, startStreaming: false);
                    }
                    catch (Exception) { }

                    await hubService.Post(connection, "Index", channelIndex);
                });
            connection.On<Tuple<string, Channel>>(
                "PostStartChannel",
                async c =>
                {
                    var (connection, channel) = c;

                    var channelIndex = channel.Index;

                    try
                    {
                        await channelService.ExecuteChannelAsync(channelIndex, channel, startStreaming: true);
                    }
                    catch (Exception) { }


                    // Waits one second after the start call before reading the nullable streaming
                    // state and posting it.
                    await Task.Delay(TimeSpan.FromSeconds(1));

                    var isStreaming = channelService.GetChannel(channelIndex).Output.IsStreaming;
                    await hubService.Post(connection, "IsStreaming", new Tuple<int, bool?>(channelIndex, isStreaming));
                });

            connection.On<Tuple<string, int>>(
                "PostStopChannel",
                async i =>
                {
                    // `Item1` is the requester and `Item2` the channel index. Exceptions from
                    // stopping are not caught here.
                    var index = i.Item2;
                    await channelService.StopAsync(index);
                    var isStreaming = channelService.GetChannel(index).Output.IsStreaming;
                    await hubService.Post(i.Item1, "IsStreaming", new Tuple<int, bool?>(index, isStreaming));
                });

            connection.On<string>(
                "GetStopAll",
                async c => 
                {
                    await channelService.StopAllAsync();

                    // Posts one `IsStreaming` message per channel after all have been stopped.
                    foreach (var ch in channelService.GetChannels())
                        await hubService.Post(c, "IsStreaming", new Tuple<int, bool?>(ch.Index, ch.Output.IsStreaming));
                });

            connection.On<Tuple<string, Tuple<int, string>>>(
                "PostUpdateInputName",
                n =>
                {
                    var (connectionId, nameIndex) = n;
                    var (index, name) = nameIndex;
                    // An out-of-range index is ignored; with three names, index 3 does nothing.
                    // The rename runs on the dispatcher because the property is bound to UI.
                    if (index < 0 || index >= channelNameVMs.Length)
                        return;
                    dispatcher.Invoke(() => channelNameVMs[index].ChannelName = name);
                });
        }
    }
}
