using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace SoldeNia.Core.Features.MAPI
{
    /// <summary>
    /// Signs the user in with MSAL against the configured authority; tokens are kept in the
    /// configured cache file, so a sign-in survives a restart.
    /// </summary>
    public class MSALClientHelper
    {
        private readonly IPublicClientApplication application;
        private readonly string cacheFile;

        public MSALClientHelper(AzureADConfig config)
        {
            cacheFile = Path.Combine(config.CacheDir, config.CacheFileName);

            application = PublicClientApplicationBuilder.Create(config.ClientId)
                .WithAuthority(config.Authority)
                .WithRedirectUri(config.RedirectURI)
                .Build();

            application.UserTokenCache.SetBeforeAccess(args =>
            {
                if (File.Exists(cacheFile))
                    args.TokenCache.DeserializeMsalV3(File.ReadAllBytes(cacheFile));
            });
            application.UserTokenCache.SetAfterAccess(args =>
            {
                if (!args.HasStateChanged)
                    return;

                Directory.CreateDirectory(config.CacheDir);
                File.WriteAllBytes(cacheFile, args.TokenCache.SerializeMsalV3());
            });
        }

        /// <summary>
        /// A cached account is used silently; without one, or when it needs the user again, the
        /// user signs in interactively.
        /// </summary>
        public async Task<string> SignInUserAndAcquireAccessToken(string[] scopes)
        {
            var account = (await application.GetAccountsAsync()).FirstOrDefault();

            try
            {
                return (await application.AcquireTokenSilent(scopes, account).ExecuteAsync()).AccessToken;
            }
            catch (MsalUiRequiredException)
            {
                return (await application.AcquireTokenInteractive(scopes).WithAccount(account).ExecuteAsync()).AccessToken;
            }
        }

        public async Task SignOutUserAsync()
        {
            foreach (var account in await application.GetAccountsAsync())
                await application.RemoveAsync(account);
        }
    }
}
