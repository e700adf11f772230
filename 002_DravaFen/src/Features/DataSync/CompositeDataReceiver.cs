/*
 * Merges several communicators into one. Each input's DataReceived text is raised again as this
 * object's DataReceived, and SendAsync raises its data the same way. A value equal to the last one
 * passed on is skipped.
 */
using SoldeNia.WPF.Infrastructure.Communication;

using System;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DravaFen.Features.DataSync
{
    [Obfuscation(Exclude = true)]
    public class CompositeDataReceiver : ISenderReceiver<CommunicationData>
    {
        private string? lastReceived;

        public CompositeDataReceiver(params ISenderReceiver<CommunicationData>[] inputs)
        {
            // A call with no arguments gives an empty params array, so this check only catches an
            // explicit null.
            if (inputs is null)
            {
                return;
            }

            foreach (var item in inputs)
            {
                item.DataReceived += Item_DataReceived;
            }
        }

        public event EventHandler<string>? DataReceived;

        public void Add(ISenderReceiver<CommunicationData> input)
        {
            input.DataReceived += Item_DataReceived;
        }

        public Task SendAsync(CommunicationData data)
        {
            DataReceived?.Invoke(this, data.ToString());

            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return "Presentation Data";
        }

        private void Item_DataReceived(object? sender, string e)
        {
            // Only repeats in a row are dropped: inputs sending "A", "A", "B", "A" pass on "A",
            // "B", "A".
            if (lastReceived == e)
            {
                return; // avoid re-sending to sender's with the same data
            }

            lastReceived = e;
            _ = SendAsync(e);
        }
    }
}
