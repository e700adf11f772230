/*
 * Requests data from other hub connections through the hub's "GetStreamAsync" stream. When the
 * connection is down or the call fails, it returns a default value or an empty list. Failures are
 * written to the event log as information entries.
 */
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Client;
using SoldeNia.WPF.Shared.EventLogs;
using System.Diagnostics;

namespace DravaFen.Features.Channels;

public class PeerService
{
    private readonly HubConnection hubConnection;

    public PeerService(HubConnection hubConnection)
    {
        this.hubConnection = hubConnection;
    }

    /// <summary>
    /// Wraps a single connection id in a one-item collection.
    /// </summary>
    public async Task<T?> GetAsync<T>(string connectionId, string request, int timeout = 5000)
    {
        return await GetAsync<T>([connectionId], request, timeout);
    }

    /// <summary>
    /// Reads only the first streamed item. If the stream ends empty, `ReadAsync` throws
    /// `ChannelClosedException`, which the catch turns into default. The timeout is passed to the
    /// hub as an argument.
    /// </summary>
    public async Task<T?> GetAsync<T>(IEnumerable<string> connectionIds, string request, int timeout = 5000)
    {
        if (hubConnection.State != HubConnectionState.Connected)
        {
            return default;
        }

        try
        {
            var reader = await hubConnection.StreamAsChannelAsync<T>("GetStreamAsync", connectionIds, request, timeout);

            await reader.WaitToReadAsync();

            return await reader.ReadAsync();
        }
        catch (Exception ex)
        {
            string message = ex.Message + "\n" + ex.InnerException;

            EventLogService.WriteEntry(
                GetType().Name,
                message,
                EventLogEntryType.Information,
                1
                );

            return default;
        }
    }

    /// <summary>
    /// Reads every item until the stream completes, dropping each peer's key and adding its
    /// channels. Channels read before an exception are still returned.
    /// </summary>
    public async Task<IEnumerable<Channel>> GetChannelsAsync(IEnumerable<string> connections)
    {
        var channels = new List<Channel>();

        if (hubConnection.State != HubConnectionState.Connected)
        {
            return channels;
        }

        try
        {
            var reader = await hubConnection.StreamAsChannelAsync<KeyValuePair<string, IEnumerable<Channel>>>("GetStreamAsync", connections, "Channels", 5000);

            while (await reader.WaitToReadAsync())
            {
                while (reader.TryRead(out var ch))
                    channels.AddRange(ch.Value);
            }
        }
        catch (Exception ex)
        {
            string message = ex.Message + "\n" + ex.InnerException;

            EventLogService.WriteEntry(
                GetType().Name, 
                message, 
                EventLogEntryType.Information, 
                1
                );
        }

        return channels;
    }
}
