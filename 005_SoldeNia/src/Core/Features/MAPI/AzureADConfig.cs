namespace SoldeNia.Core.Features.MAPI
{
    /// <summary>
    /// The Azure AD application the program signs users in with, and where the token cache is
    /// kept.
    /// </summary>
    public class AzureADConfig
    {
        public string Authority { get; set; }

        public string CacheDir { get; set; }

        public string CacheFileName { get; set; }

        public string ClientId { get; set; }

        public string RedirectURI { get; set; }

        public string TenantId { get; set; }
    }
}
