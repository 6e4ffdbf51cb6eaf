/*
 * Turns the connection settings stored in a Link into the host, port, encryption mode and SASL
 * mechanism that ImplementationBase needs to reach any IMAP server. The Email factory wraps a new
 * EmailImplementation in PluginBaseAdapter for reading and for writing, and EmailInfo describes
 * the plugin to the UI. All settings are parsed once in the constructor and the overrides only
 * return the stored results, so later changes to the Link are not seen by an existing instance.
 * Unrecognised connection or sign-in types fall back to implicit TLS and PLAIN.
 */
using System;
using System.Threading;
using PELRILOR.Managed.Interfaces;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace PELRILOR.Plugins.Imap
{
    // This is a main plugin class for presets and UI
    public class Email : IPluginFactory
    {
        #region - IPluginFactory implementation -

        /// <summary>
        /// Reading and writing each get their own EmailImplementation, so the two share no fields.
        /// </summary>
        IBackupDataWrite IPluginFactory.GetBackupDataWrite(Log log, Link link) =>
            new PluginBaseAdapter(new EmailImplementation(log, link));

        IBackupDataRead IPluginFactory.GetBackupDataRead(Log log, Link link) =>
            new PluginBaseAdapter(new EmailImplementation(log, link));

        IPluginInfo IPluginFactory.GetPluginInfo() => new EmailInfo();

        #endregion
    }

    // This is an actual backup plugin for readind and writing functions
    internal class EmailImplementation : ImplementationBase
    {
        private readonly string host;
        private readonly int port;
        private readonly SecureSocketOptions sslMode;
        private readonly SaslMechanism credentials;

        /// <summary>
        /// The encryption mode is worked out before the port, because the default port depends on
        /// it.
        /// </summary>
        public EmailImplementation(Log log, Link link) : base(log, link) {
            host = link.GetValueOrDefault("ServerName");
            string portStr = link.GetValueOrDefault("ServerPort");
            string connectionTypeStr = link.GetValueOrDefault("ConnectionType");

            sslMode = ConnectionTypeToSecureSocketOptions(connectionTypeStr);

            // Strip "protocol" part from the server name
            // For example, translate "imap://imap.example.com" into "imap.example.com"
            int indexOfSubstring = host.IndexOf("://");
            // Only the text after the first "://" is kept, and a host without a scheme is left
            // unchanged; anything after the host, such as ":993", stays in the string.
            if (indexOfSubstring >= 0) {
                host = host.Substring(indexOfSubstring + 3);
            }

            // A parsed port is used as is; an empty or non-numeric one falls back by encryption
            // mode, so "TLS" or an unknown type yield 993 and "Clear" or "StartTLS" yield 143.
            if (!int.TryParse(portStr, out port)) {
                if (sslMode == SecureSocketOptions.SslOnConnect) {
                    port = 993;         // IMAPS server
                } else {
                    port =  143;        // Plaintext or STARTTLS IMAP server
                }
            }

            string user = link.GetValueOrDefault("UserName");
            string password = link.GetValueOrDefault("Password");
            string authTypeStr = link.GetValueOrDefault("AuthType");
            credentials = AuthTypeToSaslMechanism(authTypeStr, user, password);
        }

        protected override string GetServerHost() => host;

        protected override int GetServerPort() => port;

        protected override SecureSocketOptions GetServerSslMode() => sslMode;

        protected override SaslMechanism? GetServerCredentials() => credentials;

        /// <summary>
        /// Every branch builds its mechanism from the same user name and password; GSSAPI,
        /// KerberosV4 and any unrecognised or empty value all get PLAIN, and only the first two log
        /// a warning about it.
        /// </summary>
        private SaslMechanism AuthTypeToSaslMechanism(string authTypeStr, string user, string password) {
            switch (authTypeStr) {
                case "None":
                    return new FakeSaslMechanism(user, password);       // no or implicit authentication
                case "CRAM-MD5":
                    return new SaslMechanismCramMd5(user, password);    // CRAM-MD5, requires CRAM-MD5 support from the mail server
                case "Plain":
                    return new SaslMechanismPlain(user, password);      // Username and password are encoded with base64 and sent as plaintext
                case "GSSAPI":
                    log.Write(LogEvent.WARNING, "GSSAPI authorization is not supported. Using Plaint instead.");
                    return new SaslMechanismPlain(user, password);      // GSSAPI authorization is not supported
                case "Login":
                    return new SaslMechanismLogin(user, password);      // Obsolete authentication kind
                case "NTLM":
                    return new SaslMechanismNtlm(user, password);       // NTLM authentication
                case "KerberosV4":
                    log.Write(LogEvent.WARNING, "KerberosV4 authorization is not supported. Using Plaint instead.");
                    return new SaslMechanismPlain(user, password);      // KerberosV4 authorization is not supported
                default:
                    return new SaslMechanismPlain(user, password);      // A reasonable default
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "tls" or an empty value falls to the default,
        /// implicit TLS.
        /// </summary>
        private SecureSocketOptions ConnectionTypeToSecureSocketOptions(string connectionType) {
            switch (connectionType) {
                case "Clear":
                    return SecureSocketOptions.None;            // IMAP server with plaintext conection
                case "StartTLS":
                    return SecureSocketOptions.StartTls;        // Plaintext IMAP server that is upgraded to TLS
                case "TLS":
                    return SecureSocketOptions.SslOnConnect;    // Regular IMAPS server
                default:
                    return SecureSocketOptions.SslOnConnect;    // A reasonable default
            }
        }
    }

    // This is a class for application UI
    internal class EmailInfo : IPluginInfo
    {
        #region - IPluginInfo -

        /// <summary>
        /// No auth parameters are returned, unlike GmailInfo, which hands its OAuth settings to the
        /// host here.
        /// </summary>
        PluginAuthParams? IPluginInfo.GetAuthParams() => null;

        PluginCategory IPluginInfo.GetCategory() => PluginCategory.EMail;

        PluginFeatures IPluginInfo.GetFeatures() => new()
        {
            SupportsReadBatching = true,
            SupportsWriteBatching = false
        };

        FileSystemType IPluginInfo.GetFileSystemType() => FileSystemType.Source;

        string IPluginInfo.GetName() => "E-mail";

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

    // Fake object that represent "non autorized" or "implicitly authorized" connection
    internal sealed class FakeSaslMechanism : SaslMechanism
    {
        /// <summary>
        /// Keeps the user name and password like any SASL mechanism but is named FAKE, and
        /// Challenge throws NotSupportedException, so it can't answer a server challenge in a real
        /// SASL exchange.
        /// </summary>
        public FakeSaslMechanism(string userName, string password) : base(userName, password) { }

        public override string MechanismName => "FAKE";

        protected override byte[] Challenge(byte[] token, int startIndex, int length, CancellationToken cancellationToken) {
            throw new NotSupportedException();
        }
    }
}
