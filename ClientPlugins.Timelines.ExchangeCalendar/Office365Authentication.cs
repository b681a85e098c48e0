/*
 * Gets Microsoft Graph calendar-read tokens through MSAL and passes each result, with the
 * serialized token cache, to the shared Office365Credentials. RefreshTokenSilentlyAsync loads the
 * stored cache into m_tokenCache. It then signs in interactively when asked. Otherwise it tries a
 * silent acquisition for the first cached account and falls back to interactive sign-in when MSAL
 * requires UI. The cache hooks move bytes between m_tokenCache and MSAL: the before hook
 * deserializes them, and the after hook reserializes them when the cache changed.
 */
using System.Diagnostics.CodeAnalysis;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
    private readonly Office365Credentials m_globalCredentials;
    /// <summary>
    /// Serialized cache bytes. They are filled from the credentials, rewritten by
    /// TokenCacheAfterAccess, and then handed to SetGlobalCredentials.
    /// </summary>
    private byte[]? m_tokenCache;
    
    private const string TestTokenCacheFormat = "MsalV3";

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        m_globalCredentials = globalCredentials;
    }

    /// <summary>
    /// Accepts both work or school and personal Microsoft accounts and prompts the user. No
    /// before-access hook is registered, so MSAL starts this flow with an empty in-memory cache.
    /// </summary>
    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        var client = PublicClientApplicationBuilder
            .Create(AuthenticationConstants.ClientId)
            .WithAuthority(Microsoft.Identity.Client.AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
            .Build();
        
        // Captures the cache written by the sign-in, so the cache passed on below reflects the new
        // token.
        client.UserTokenCache.SetAfterAccess(TokenCacheAfterAccess);
        
        var result= await client.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
            .ExecuteAsync(cancellationToken);
        
        // A null result leaves the stored credentials untouched.
        if (result != null)
        {
            m_globalCredentials.SetGlobalCredentials(result, m_tokenCache,  nameof(Office365Authentication));
        }
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        try
        {
            // Must run first, because both paths below, and TokenCacheBeforeAccess, read this
            // field.
            m_tokenCache = m_globalCredentials.SerializedTokenCache;

            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            
            var client = PublicClientApplicationBuilder
                .Create(AuthenticationConstants.ClientId)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();
            
            // Registered before GetAccountsAsync so the stored cache is loaded before accounts are
            // listed, and changes made by the silent call are serialized into m_tokenCache.
            client.UserTokenCache.SetBeforeAccess(TokenCacheBeforeAccess);
            client.UserTokenCache.SetAfterAccess(TokenCacheAfterAccess);
            var legacyCachedUsers = await client.GetAccountsAsync().ConfigureAwait(false);
            
            // When the cache holds no account, FirstOrDefault passes null. MSAL then throws
            // MsalUiRequiredException, which the catch turns into an interactive sign-in.
            var result = await client.AcquireTokenSilent(AuthenticationConstants.GraphScopes, legacyCachedUsers.FirstOrDefault())
                .ExecuteAsync().ConfigureAwait(false);
            
            m_globalCredentials.SetGlobalCredentials(result, m_tokenCache, nameof(Office365Authentication));
        }
        catch (Exception ex)
        {
            // Other failures are logged and swallowed, so the credentials keep their previous
            // values. Exceptions thrown by the interactive retry still propagate to the caller.
            if (ex is MsalUiRequiredException)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                ApplicationLog.WriteError(ex);
            }
        }
    }
    
    /// <summary>
    /// Does nothing when no stored cache exists. Otherwise it tries the MSAL v3 format first. If
    /// that fails, it logs the error and tries the ADAL v3 format, logging again if that also
    /// fails.
    /// </summary>
    private void TokenCacheBeforeAccess(TokenCacheNotificationArgs args)
    {
        if (m_tokenCache != null)
        {
            // This changed in v3 of MSAL.NET.
            // MSAL v2 & legacy ADAL.NET serialization by default does not have notifications enabled: https://aka.ms/msal-net-3-unified-cache
            // This means that MSAL V2 serialized caches need to be deserialized into V2 cache.
            // This also applies to ADAL.
            // https://learn.microsoft.com/en-us/entra/msal/dotnet/how-to/token-cache-serialization?tabs=msal#how-to-determine-serializer-version
            
            try
            {
                args.TokenCache.DeserializeMsalV3(m_tokenCache, false);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                
                try
                {
                    args.TokenCache.DeserializeAdalV3(m_tokenCache);
                }
                catch (Exception ex2)
                {
                    ApplicationLog.WriteError(ex2);
                }
            }
        }
    }

    /// <summary>
    /// Runs after each cache access. When nothing changed, m_tokenCache keeps its earlier bytes,
    /// which are still passed to SetGlobalCredentials.
    /// </summary>
    private void TokenCacheAfterAccess(TokenCacheNotificationArgs args)
    {
        // if the access operation resulted in a cache update
        if (args.HasStateChanged)
        {
            m_tokenCache = args.TokenCache.SerializeMsalV3();
        }
    }
}
