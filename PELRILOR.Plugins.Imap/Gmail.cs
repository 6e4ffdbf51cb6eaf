/*
 * Signs in to the Gmail IMAP server over implicit TLS on port 993 with OAuth bearer tokens. The
 * refresh token stored in the Link's Password field is exchanged for an access token on first use,
 * and if Google returns a different refresh token it is written back to that field. A GmailService
 * profile request then supplies the account address used as the SASL user name. Both results are
 * cached for the object's lifetime; ShouldReconnect asks for a new connection once the cached
 * token is stale, and GmailInfo passes the OAuth endpoints, client values and port list to the
 * host.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using PELRILOR.Managed.Interfaces;
using MailKit.Net.Imap;
using MailKit.Security;
using System;
using System.Collections.Generic;
using System.Threading;

namespace PELRILOR.Plugins.Imap
{
    // This is a main plugin class for presets and UI
    public class Gmail : IPluginFactory
    {
        #region - IPluginFactory implementation -

        IBackupDataWrite IPluginFactory.GetBackupDataWrite(Log log, Link link) =>
            new PluginBaseAdapter(new GmailImplementation(log, link));

        IBackupDataRead IPluginFactory.GetBackupDataRead(Log log, Link link) =>
            new PluginBaseAdapter(new GmailImplementation(log, link));

        IPluginInfo IPluginFactory.GetPluginInfo() => new GmailInfo();

        #endregion
    }

    // This is an actual backup plugin for readind and writing functions
    internal class GmailImplementation : ImplementationBase
    {
        /// <summary>
        /// Built with a NullDataStore, so the library keeps no token of its own; the refresh token
        /// lives only in the Link.
        /// </summary>
        private GoogleAuthorizationCodeFlow authorizationCodeFlow;
        /// <summary>
        /// Null until UpdateAuthorizationDataIfNeeded first succeeds, then reused for every later
        /// connection.
        /// </summary>
        private UserCredential? userCredential;
        private string? gmailAddress;

        #region - Class initialization and finalization -

        /// <summary>
        /// Only configures the flow with the full-mail scope and GmailInfo's client values; no
        /// network call happens until credentials are first needed.
        /// </summary>
        public GmailImplementation(Log log, Link link) : base(log, link) {
            var initializer = new GoogleAuthorizationCodeFlow.Initializer {
                DataStore = new NullDataStore(),
                Scopes = new[] { "https://mail.google.com" },
                ClientSecrets = new ClientSecrets {
                    ClientId = GmailInfo.ClientId,
                    ClientSecret = GmailInfo.ClientSecret
                }
            };
            authorizationCodeFlow = new GoogleAuthorizationCodeFlow(initializer);
        }

        #region IDisposable Support
        private bool disposedValue = false;
        /// <summary>
        /// The flow is disposed at most once and only on an explicit Dispose, while the base class
        /// is always given its turn.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (!disposedValue) {
                if (disposing) {
                    authorizationCodeFlow.Dispose();
                }
                disposedValue = true;
            }
            base.Dispose(disposing);
        }
        #endregion

        #endregion

        #region - Server overrides -

        protected override string GetServerHost() => "imap.gmail.com";

        protected override int GetServerPort() => 993;      //!< IMAPS server port

        protected override SecureSocketOptions GetServerSslMode() => SecureSocketOptions.SslOnConnect;       //!< IMAPS requires SSL

        /// <summary>
        /// Runs the one-time sign-in if needed, then blocks on GetAccessTokenForRequestAsync, which
        /// refreshes an expired access token through the flow, so each new connection authenticates
        /// with a current token.
        /// </summary>
        protected override SaslMechanism? GetServerCredentials() {
            UpdateAuthorizationDataIfNeeded();
            return new SaslMechanismOAuthBearer(gmailAddress, userCredential!.GetAccessTokenForRequestAsync().GetAwaiter().GetResult());
        }

        /// <summary>
        /// A stale token forces a reconnect so the session is authenticated again; otherwise the
        /// base class decides.
        /// </summary>
        protected override bool ShouldReconnect() {
            UpdateAuthorizationDataIfNeeded();
            if (userCredential!.Token.IsStale) {
                log.Write(LogEvent.MESSAGE, "Current access token is stale. Reconnecting to the IMAP server is required.");
                return true;
            }
            return base.ShouldReconnect();
        }

        #endregion

        /// <summary>
        /// Does two network steps in order: the access token must exist first, because the
        /// GmailService signs its profile request with userCredential. Each step runs only while
        /// its field is null, so if a call throws the field stays null and the step is retried on
        /// the next call.
        /// </summary>
        private void UpdateAuthorizationDataIfNeeded() {
            if (userCredential is null) {

                string refreshToken = link.GetValueOrDefault("Password");

                // An empty token is only logged; the refresh request is still made with it.
                if (refreshToken.Length == 0) {
                    log.Write(LogEvent.FAILURE, "Refresh token is not set.");   //!< No refresh token?
                }

                // Obtain an access token using the refresh token
                TokenResponse tokenResponse = authorizationCodeFlow.RefreshTokenAsync("", refreshToken, CancellationToken.None).GetAwaiter().GetResult();

                // Also do the other way - Google might rotate refresh token
                if (tokenResponse.RefreshToken != refreshToken) {
                    // If saving fails, only an error is logged and the new token is still used for
                    // this session.
                    if (!link.SetValue("Password", tokenResponse.RefreshToken)) {
                        log.Write(LogEvent.FAILURE, "Cannot save the updated refresh token.");       //!< Cannot save refreshed token
                    }
                }

                // And create a new user credentials object with the tolen we've got
                userCredential = new UserCredential(authorizationCodeFlow, string.Empty, tokenResponse);
            }

            // The profile of "me" belongs to the account that owns the token, so the address
            // always matches the signed-in account.
            if (gmailAddress is null) {
                // Request email address from the OAuth2.0 authorization
                using (var gmailService = new GmailService(new BaseClientService.Initializer {
                    ApplicationName = "Handy Backup 8",
                    HttpClientInitializer = userCredential
                })) {
                    // Also need the email address
                    Profile profile = gmailService.Users.GetProfile("me").Execute();

                    gmailAddress = profile.EmailAddress;
                }
            }
        }
    }

    // This is a class for application UI
    internal class GmailInfo : IPluginInfo
    {
        /// <summary>
        /// These client values are shared by GmailImplementation's flow and the host's sign-in
        /// through GetAuthParams, so both sides use the same client.
        /// </summary>
        public const string ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        public const string ClientSecret = "YOUR_CLIENT_SECRET";
        public const string AuthEndpoint = "https://accounts.google.com/o/oauth2/auth";
        public const string TokenEndpoint = "https://accounts.google.com/o/oauth2/token";
        public const string Scope = "https://mail.google.com";
        /// <summary>
        /// Passed unchanged to the host inside PluginAuthParams.
        /// </summary>
        public static readonly List<string> Ports = new() { "8090", "8100", "8110", "8120", "8130", "8140", "8150", "8160", "8170", "8180" };

        #region - IPluginInfo -

        /// <summary>
        /// Returns the client values, endpoints, scope and ports together, so the host can run the
        /// OAuth sign-in for this plugin.
        /// </summary>
        PluginAuthParams? IPluginInfo.GetAuthParams() => new PluginAuthParams(ClientId, ClientSecret, AuthEndpoint, TokenEndpoint, Scope, Ports);

        PluginCategory IPluginInfo.GetCategory() => PluginCategory.EMail;

        PluginFeatures IPluginInfo.GetFeatures() => new()
        {
            SupportsReadBatching = true,
            SupportsWriteBatching = false
        };

        FileSystemType IPluginInfo.GetFileSystemType() => FileSystemType.Source;

        string IPluginInfo.GetName() => "Gmail";

        string IPluginInfo.GetVersion() => "1.0";

        bool IPluginInfo.IsConfigurable() => true;

        bool IPluginInfo.IsMoveFileSupported() => false;

        bool IPluginInfo.IsSeekFileSupported() => false;

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        void IDisposable.Dispose() { }

        #endregion
    }
}
