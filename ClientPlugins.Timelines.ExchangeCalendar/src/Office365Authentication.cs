/*
 * Gets Microsoft Graph tokens with MSAL and hands each result, with the serialized token cache, to
 * the shared Office365Credentials. RefreshTokenSilentlyAsync first takes the stored cache bytes
 * and loads them into a new public client before it lists accounts. It then asks silently for a
 * token for the first account. When MSAL needs user interaction, or when the caller asks for it,
 * the method falls back to the interactive sign-in of AuthenticateAsync. The after-access hook
 * keeps _tokenCacheBytes equal to what MSAL last wrote, so the bytes that are passed on match the
 * cache after the token call.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System.Security.Cryptography;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private const string TokenCacheFormat = "MsalV3";

        private readonly Office365Credentials _globalCredentials;
        /// <summary>
        /// These bytes are shared by both cache hooks and by the calls to SetGlobalCredentials, and
        /// they are null until a cache is known.
        /// </summary>
        private byte[]? _tokenCacheBytes;

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        /// <summary>
        /// This method always shows the sign-in UI. No before-access hook is set, so the client
        /// starts with an empty cache, and only the after-access hook captures the result.
        /// </summary>
        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            // Authenticating 
            var client = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            client.UserTokenCache.SetAfterAccess(OnAfterTokenCacheAccess);

            var result = await client.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync(cancellationToken);

            _globalCredentials.SetGlobalCredentials(result, _tokenCacheBytes, "Successfully authenticated user! You can now add an Exchange calendar source.");
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // The bytes are re-read on every call, so that the before-access hook loads the
                // latest stored cache.
                _tokenCacheBytes = _globalCredentials.SerializedTokenCache;

                // Asking for authentication skips the silent attempt completely.
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                var client = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

                // This hook must be set before GetAccountsAsync reads the cache; without it, no
                // account is found and the silent call cannot succeed.
                client.UserTokenCache.SetBeforeAccess(OnBeforeTokenCacheAccess);

                var accounts = await client.GetAccountsAsync().ConfigureAwait(false);

                client.UserTokenCache.SetAfterAccess(OnAfterTokenCacheAccess);

                // With no cached account, FirstOrDefault gives null, and MSAL then throws
                // MsalUiRequiredException, which leads to the interactive sign-in below.
                var result = await client.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                    .ExecuteAsync();

                _globalCredentials.SetGlobalCredentials(result, _tokenCacheBytes, "Successfully authenticated user! You can now add an Exchange calendar source.");
            }
            catch (MsalUiRequiredException)
            {
                // Exceptions thrown by this interactive fallback are not caught here and reach the
                // caller.
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Any other failure is logged and swallowed, and the credentials are left as they
                // were.
                ApplicationLog.WriteError(exception);
            }
        }

        private void OnBeforeTokenCacheAccess(TokenCacheNotificationArgs args)
        {
            if (_tokenCacheBytes != null)
            {
                try
                {
                    // The cache is read as MSAL v3 first, without clearing what is already loaded.
                    // If that fails, it is read as ADAL v3. If both fail, each error is logged and
                    // the cache stays empty.
                    args.TokenCache.DeserializeMsalV3(_tokenCacheBytes, false);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);

                    try
                    {
                        args.TokenCache.DeserializeAdalV3(_tokenCacheBytes);
                    }
                    catch (Exception e)
                    {
                        ApplicationLog.WriteError(e);
                    }
                }
            }
        }

        private void OnAfterTokenCacheAccess(TokenCacheNotificationArgs args)
        {
            // The cache is serialized only when MSAL changed it, so the earlier bytes are kept
            // otherwise.
            if (args.HasStateChanged)
            {
                _tokenCacheBytes = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
