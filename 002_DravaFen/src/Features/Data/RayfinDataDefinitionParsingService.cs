/*
 * Filters the DataDefined events of another parsing service and raises the ones that pass under
 * its own DataDefined. A definition passes unchanged if its sender is not a RayfinDataListener or
 * if the listener's text lacks the checked marker. A definition from a marked listener passes only
 * when that text contains the IP address of the given RTSP input.
 */
using System.Collections.Generic;

using SoldeNia.WPF.Shared.DefinedData;
using DravaFen.Features.Rayfin;

namespace DravaFen.Features.Data
{
    internal class RayfinDataDefinitionParsingService : IDataDefinitionParsingService
    {
        public event EventHandler<Dictionary<string, string>>? DataDefined;

        private readonly RayfinRTSPInputVM rayfin;

        public RayfinDataDefinitionParsingService(RayfinRTSPInputVM rayfin, IDataDefinitionParsingService parsingService)
        {
            parsingService.DataDefined += ParsingService_DataDefinitionParsed;
            this.rayfin = rayfin;
        }

        private void ParsingService_DataDefinitionParsed(object? sender, Dictionary<string, string> e)
        {
            if (sender is not RayfinDataListener dataListener)
            {
                DataDefined?.Invoke(this, e);
                return;
            }

            if (!dataListener.ToString().Contains("Rayfin"))
            {
                DataDefined?.Invoke(this, e);
                return;
            }

            // With no address set, every definition from a marked listener is dropped.
            if (rayfin?.IPAddress is null || !dataListener.ToString().Contains(rayfin.IPAddress))
            {
                return;
            }

            DataDefined?.Invoke(this, e);
        }
    }
}
