namespace SoldeNia.Core.Features.MAPI
{
    /// <summary>
    /// Where Microsoft Graph is asked and which scopes are asked for, space-separated.
    /// </summary>
    public class MSGraphApiConfig
    {
        public string MSGraphBaseUrl { get; set; }

        public string Scopes { get; set; }
    }
}
