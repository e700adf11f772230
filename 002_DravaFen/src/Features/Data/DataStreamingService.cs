/*
 * Forwards each string raised by DataRelayService to a SignalR hub under the current stream key.
 * It sends only while video is streaming, data is enabled on the presentation and the hub is
 * connected.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Views;
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.ViewModels;
using System;
using System.Windows;

namespace DravaFen.Features.Data
{
    public class DataStreamingService
    {
        private readonly HubConnection clientHub;
        private readonly SoldeNiaMultiStreamingVM videoStream;

        public DataStreamingService(SoldeNiaMultiStreamingVM videoStream, DataRelayService relayService, HubConnection clientHub)
        {
            relayService.DataReceived += RelayService_DataReceived;
            this.videoStream = videoStream;
            this.clientHub = clientHub;
        }

        /// <summary>
        /// Static, so every instance shares it: a string equal to the last one sent from any
        /// instance is dropped.
        /// </summary>
        static string lastSent = string.Empty;
        async void RelayService_DataReceived(object? sender, string e)
        {
            if (e == lastSent)
                return;

            if (videoStream.IsStreaming != true || videoStream.Presentation?.IsDataEnabled != true || clientHub.State != HubConnectionState.Connected)
                return;

            try
            {
                // Recorded before sending, so a failed send still suppresses the same value next
                // time.
                lastSent = e;
                // The sender's ToString text travels with the data as the first tuple item.
                await clientHub.SendAsync("StreamData", new Tuple<string, string>(sender.ToString(), e), videoStream.GetStreamKey());
            }
            catch (InvalidOperationException) { }
        }
    }
}
