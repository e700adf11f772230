/*
 * Wraps an encoder to start and stop one SRT transmission from a preview input. It keeps the
 * returned transport for stopping and tracks whether a start has completed.
 */
using System.Text.Json.Serialization;

using SoldeNia.Standard.Enum;

using SymeBex.DVR.Models;
using SymeBex.FenreRia.Interfaces;

namespace DravaFen.Features.Output;

public class InspectorSRTOutput
{
    private readonly IEncoder srt;

    private string address;
    private bool isStarted;
    private ITransport transport;

    public InspectorSRTOutput(IEncoder srt)
    {
        this.srt = srt;
    }

    public string Address
    {
        get => address;
        set
        {
            if (address == value)
            {
                return;
            }

            address = value;
        }
    }

    public bool IsStarted
    {
        get => isStarted;
        private set
        {
            if (isStarted == value)
            {
                return;
            }

            isStarted = value;
        }
    }

    /// <summary>
    /// Left out of JSON serialization. ToString returns its name, Srt.
    /// </summary>
    [JsonIgnore]
    public TransmissionTypes TransmissionType => TransmissionTypes.Srt;

    public async Task StartAsync(IPreviewInput input)
    {
        if (input == null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        // Passes a delegate rather than the current Address string, so the encoder reads Address
        // whenever it invokes it. IsStarted is set only after this await succeeds.
        transport = await srt.StartAsync(() => Address, input.GetMObject());
        IsStarted = true;
    }

    public async Task StopAsync()
    {
        // transport is assigned only by StartAsync, so StartAsync must have completed before this
        // is called.
        await transport.StopAsync();
        IsStarted = false;
    }

    public override string ToString()
    {
        return TransmissionType.ToString();
    }
}
