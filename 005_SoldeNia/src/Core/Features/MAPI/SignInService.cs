/*
 * Keeps a signed-in flag over MSALClientHelper and MSGraphHelper. Signing in fetches a token for
 * the Graph scopes and sets the flag; signing out removes every cached account and clears it. The
 * user and group queries ignore the flag, and each Graph request asks MSAL for its own token.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Identity.Client;

namespace SoldeNia.Core.Features.MAPI
{
    /// <summary>
    /// Whether a user is signed in through Azure AD, and the user's details and groups from
    /// Microsoft Graph.
    /// </summary>
    public class SignInService
    {
        private readonly MSALClientHelper msalClientHelper;
        private readonly MSGraphHelper msGraphHelper;
        /// <summary>
        /// Starts false even when the token cache holds an account from an earlier run, until
        /// SignInAsync is called.
        /// </summary>
        private bool isSignedIn;

        public SignInService(MSALClientHelper msalClientHelper, MSGraphHelper msGraphHelper)
        {
            this.msalClientHelper = msalClientHelper;
            this.msGraphHelper = msGraphHelper;
        }

        public event EventHandler<bool> IsSignedInChanged;

        public bool IsSignedIn
        {
            get => isSignedIn;
            private set
            {
                // The early return means IsSignedInChanged fires only on a real transition, not on
                // a repeated sign-in or sign-out.
                if (isSignedIn == value)
                    return;

                isSignedIn = value;
                IsSignedInChanged?.Invoke(this, value);
            }
        }

        public Task<IEnumerable<Tuple<string, string>>> GetGroupsAsync() => msGraphHelper.GetGroupsAsync();

        public Task<User> GetUserAsync() => msGraphHelper.GetMeAsync();

        /// <summary>
        /// A cancelled or failed sign-in leaves the user signed out.
        /// </summary>
        public async Task SignInAsync()
        {
            try
            {
                // The token itself is dropped; the call only makes MSAL hold an account for the
                // Graph scopes.
                await msalClientHelper.SignInUserAndAcquireAccessToken(msGraphHelper.Scopes);
                IsSignedIn = true;
            }
            catch (MsalException)
            {
                IsSignedIn = false;
            }
        }

        public async Task SignOutAsync()
        {
            await msalClientHelper.SignOutUserAsync();
            IsSignedIn = false;
        }
    }
}
