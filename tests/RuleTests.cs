/*
 * Tests for the E-mail plug-in and for PluginBaseAdapter, run one at a time because the assembly
 * attribute in Mailbox.cs turns off parallel runs. The settings tests open a Link on a temporary
 * copy of imap.settings and read the plug-in's protected getters through a subclass. The message
 * tests build MessageSummary and Envelope objects by hand and check file names and hash-table
 * matches without a server. The read-batch tests put fresh folders on the local IMAP server and
 * drive a Session. The adapter tests use a stub plug-in to check error codes and forwarding.
 */
using System.Globalization;
using MailKit;
using MailKit.Security;
using MimeKit;
using PELRILOR.Example;
using PELRILOR.Managed.Interfaces;
using PELRILOR.Plugins.Imap;
using Xunit;

namespace PELRILOR.Tests
{
    // The E-mail plug-in's reading of the Link's settings.
    public class EmailSettingsTests
    {
        /// <summary>
        /// Makes the protected server getters of EmailImplementation readable, so each setting can
        /// be checked without connecting.
        /// </summary>
        private sealed class Probe : EmailImplementation
        {
            /// <summary>
            /// Each pair replaces the line with that key in the temporary copy, or adds one. An
            /// empty value still replaces the key, as with ServerPort "" in the port test.
            /// </summary>
            public Probe(params (string Key, string Value)[] settings)
                : base(new Log(0), new Link(HBLib.Link_Open(Mailbox.Settings(settings)))) { }

            public string Host => GetServerHost();
            public int Port => GetServerPort();
            public SecureSocketOptions SslMode => GetServerSslMode();
            public SaslMechanism? Credentials => GetServerCredentials();
        }

        [Theory]
        [InlineData("imap://mail.example.org", "mail.example.org")]
        [InlineData("mail.example.org", "mail.example.org")]
        public void ServerNameLosesItsScheme(string serverName, string host)
        {
            Assert.Equal(host, new Probe(("ServerName", serverName)).Host);
        }

        /// <summary>
        /// An empty ServerPort leaves the default to the connection type: 143 for Clear and
        /// StartTLS, 993 for TLS. The "tls" row shows the type is read without regard to case, and
        /// the 1143 row shows an explicit port wins.
        /// </summary>
        [Theory]
        [InlineData("Clear", "", 143, SecureSocketOptions.None)]
        [InlineData("StartTLS", "", 143, SecureSocketOptions.StartTls)]
        [InlineData("TLS", "", 993, SecureSocketOptions.SslOnConnect)]
        [InlineData("tls", "", 993, SecureSocketOptions.SslOnConnect)]
        [InlineData("StartTLS", "1143", 1143, SecureSocketOptions.StartTls)]
        public void PortDefaultsByConnectionType(string connectionType, string serverPort, int port, SecureSocketOptions sslMode)
        {
            var probe = new Probe(("ConnectionType", connectionType), ("ServerPort", serverPort));
            Assert.Equal((port, sslMode), (probe.Port, probe.SslMode));
        }

        /// <summary>
        /// The last three rows show that GSSAPI, KerberosV4 and any unknown name all fall back to
        /// the Plain mechanism, while None still yields a FakeSaslMechanism.
        /// </summary>
        [Theory]
        [InlineData("None", typeof(FakeSaslMechanism))]
        [InlineData("CRAM-MD5", typeof(SaslMechanismCramMd5))]
        [InlineData("Plain", typeof(SaslMechanismPlain))]
        [InlineData("Login", typeof(SaslMechanismLogin))]
        [InlineData("NTLM", typeof(SaslMechanismNtlm))]
        [InlineData("GSSAPI", typeof(SaslMechanismPlain))]
        [InlineData("KerberosV4", typeof(SaslMechanismPlain))]
        [InlineData("Unknown", typeof(SaslMechanismPlain))]
        public void AuthTypeChoosesTheMechanism(string authType, Type mechanism)
        {
            // The null-forgiving operator relies on a mechanism being returned for every AuthType,
            // including None. The user name and password checked below come from the copied
            // settings file and match the account the local server accepts.
            var credentials = new Probe(("AuthType", authType)).Credentials!;
            Assert.IsType(mechanism, credentials);
            Assert.Equal(("tester", "secret"), (credentials.Credentials.UserName, credentials.Credentials.Password));
        }
    }

    // The file names of messages, and the votes that tell whether two messages are one.
    public class MessageTests
    {
        /// <summary>
        /// This is the same date that Mailbox.Message stamps. Names built from it therefore equal
        /// Mailbox.FileName.
        /// </summary>
        private static readonly DateTimeOffset Date = new DateTimeOffset(2026, 3, 5, 7, 9, 0, TimeSpan.Zero);

        /// <summary>
        /// Only the UID, envelope, internal date and size are filled. These are the fields the name
        /// and the hash tests vary.
        /// </summary>
        private static MessageSummary Summary(uint uid, Envelope envelope, DateTimeOffset? internalDate = null, uint size = 100) =>
            new MessageSummary(0) { UniqueId = new UniqueId(uid), Envelope = envelope, InternalDate = internalDate, Size = size };

        /// <summary>
        /// The date, subject and Message-ID are fixed, so envelopes built here differ only in their
        /// From list and whatever a test adds afterwards.
        /// </summary>
        private static Envelope Envelope(params MailboxAddress[] from)
        {
            var envelope = new Envelope { Date = Date, Subject = "Plain", MessageId = "plain@hash" };
            envelope.From.AddRange(from);
            return envelope;
        }

        [Fact]
        public void NamesPadTheUidAndWriteTheDateInEnglish()
        {
            var culture = CultureInfo.CurrentCulture;
            // German would write March as "März". Asserting the English "Mar" under de-DE shows
            // the name ignores the current culture. The finally block restores the culture so
            // later tests are unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var alice = new MailboxAddress("Alice", "alice@example.org");
                // UID 42 is padded to "000042". The next line shows that a seven-digit UID,
                // 1234567, is kept whole rather than cut to six digits.
                Assert.Equal(Mailbox.FileName(42), new IMAPSessionMessage(Summary(42, Envelope(alice))).Name);
                Assert.StartsWith("1234567 From ", new IMAPSessionMessage(Summary(1234567, Envelope(alice))).Name);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void NamesTakeFromThenSenderThenUnknown()
        {
            // With From and Sender both empty the sender part reads "Unknown". Adding a Sender
            // fills it, and adding a From then takes precedence over Sender.
            var envelope = Envelope();
            Assert.Equal("000001 From Unknown 05 Mar 2026 07h 09m.eml", new IMAPSessionMessage(Summary(1, envelope)).Name);
            envelope.Sender.Add(new MailboxAddress("Sender", "sender@example.org"));
            Assert.StartsWith("000001 From sender@example.org ", new IMAPSessionMessage(Summary(1, envelope)).Name);
            envelope.From.Add(new MailboxAddress("From", "from@example.org"));
            Assert.StartsWith("000001 From from@example.org ", new IMAPSessionMessage(Summary(1, envelope)).Name);

            // With no envelope date, the internal date is used instead, so 12:30 on 1 Jan 2026
            // gives "01 Jan 2026 12h 30m".
            envelope.Date = null;
            Assert.EndsWith(" 01 Jan 2026 12h 30m.eml", new IMAPSessionMessage(Summary(1, envelope, new DateTimeOffset(2026, 1, 1, 12, 30, 0, TimeSpan.Zero))).Name);
        }

        [Fact]
        public void ParsedMessageMatchesTheServersEnvelopeOfIt()
        {
            // As an IMAP server fills an ENVELOPE: reply-to and sender from From where the message has none.
            var parsed = Mailbox.Message("Plain", "plain@hash");
            // Sender, reply-to and To are copied in so that this envelope matches the one the
            // parsed message would get from a server.
            var envelope = Envelope(parsed.From.Mailboxes.ToArray());
            envelope.Sender.AddRange(parsed.From);
            envelope.ReplyTo.AddRange(parsed.From);
            envelope.To.AddRange(parsed.To);
            var table = new Dictionary<int, List<IMAPSessionMessage>>();
            // The table is keyed by an int hash, and each key holds a list of messages sharing it.
            // The lookup then takes a parsed MimeMessage, and a different Message-ID alone is
            // enough to miss.
            MessageHash.FillLookupTable(table, [new IMAPSessionMessage(Summary(1, envelope))]);

            Assert.True(table.CustomTryGetValue(parsed, out _));
            Assert.False(table.CustomTryGetValue(Mailbox.Message("Plain", "other@hash"), out _));
        }

        [Fact]
        public void SummariesMatchWithTheSameSizeAndEnvelope()
        {
            var alice = new MailboxAddress("Alice", "alice@example.org");
            var table = new Dictionary<int, List<IMAPSessionMessage>>();
            MessageHash.FillLookupTable(table, [new IMAPSessionMessage(Summary(1, Envelope(alice), Date))]);

            // UID 7 against 1, and an internal date a day later, still match. One byte more in
            // size does not. So size counts toward a match, while UID and internal date do not.
            Assert.True(table.CustomTryGetValue(Summary(7, Envelope(alice), Date.AddDays(1)), out _));
            Assert.False(table.CustomTryGetValue(Summary(7, Envelope(alice), Date, size: 101), out _));
        }
    }

    // The rules of read batches, against the local server.
    public class ReadBatchTests
    {
        private const int Email = 0;

        [Fact]
        public void MessageOfAnotherFolderEndsTheBatch()
        {
            // Each folder name gets a random suffix, so runs never collide. Each folder holds one
            // message, so FileName(1) names the only message in each.
            var first = Mailbox.Folder("First", Mailbox.Message("One", "one@first"));
            var second = Mailbox.Folder("Second", Mailbox.Message("One", "one@second"));
            // The using declarations dispose the Session before the Host, in reverse order of
            // creation.
            using var host = new Host();
            using var session = new Session(Email, Mailbox.SettingsFile, false);

            var paths = new[] { $"{first}\\{Mailbox.FileName(1)}", $"{second}\\{Mailbox.FileName(1)}" };
            // Paths take the form folder\file. One batch that reaches into a second folder returns
            // HANDLE_EOF instead of SUCCESS.
            Assert.Equal(ErrorCode.HANDLE_EOF, session.Batch(Directory.CreateTempSubdirectory().FullName, paths));
        }

        [Fact]
        public void MessageOver32MBIsNotSupported()
        {
            // The body is 76 x's followed by 440,000 lines of a newline plus 76 x's. That is 76 +
            // 440,000 × 77 = 33,880,076 characters, just over 32 MiB (33,554,432).
            var folder = Mailbox.Folder("Large", Mailbox.Message("Large", "large@batch", new string('x', 76) + string.Concat(Enumerable.Repeat("\n" + new string('x', 76), 440_000))));
            using var host = new Host();
            using var session = new Session(Email, Mailbox.SettingsFile, false);

            Assert.Equal(ErrorCode.NOT_SUPPORTED, session.Batch(Directory.CreateTempSubdirectory().FullName, [$"{folder}\\{Mailbox.FileName(1)}"]));
        }

        [Fact]
        public unsafe void BatchedMessageOpensOnlyAfterTheFlush()
        {
            var folder = Mailbox.Folder("Unflushed", Mailbox.Message("One", "one@unflushed"));
            using var host = new Host();
            using var session = new Session(Email, Mailbox.SettingsFile, false);

            // This calls the dispatcher directly rather than going through Session.Batch. The
            // batch can then be left unflushed while the file is opened.
            var batch = new IBackupDataRead_NewReadBatch_Args { Obj = session.Obj };
            Host.Must(DispatcherMethod.IBackupDataRead_NewReadBatch, ref batch);
            // fixed pins the string, so the char pointer passed as StrPath stays valid through
            // both dispatcher calls.
            fixed (char* path = $"{folder}\\{Mailbox.FileName(1)}")
            {
                var add = new IBackupDataRead_AddToReadBatch_Args { Obj = session.Obj, StrPath = (nint)path, Bh = batch.Bh };
                Host.Must(DispatcherMethod.IBackupDataRead_AddToReadBatch, ref add);
                var open = new IBackupDataRead_OpenFile_Args { Obj = session.Obj, StrPath = (nint)path, Mode = (int)FileAccessMode.Read };
                Host.Must(DispatcherMethod.IBackupDataRead_OpenFile, ref open);
                // Adding to the batch succeeds, but OpenFile fails because FlushReadBatch was
                // never called.
                Assert.Equal((ErrorCode.SUCCESS, ErrorCode.FAILED), ((ErrorCode)add.ErrorId, (ErrorCode)open.ErrorId));
            }
        }

        [Fact]
        public void UnknownBatchHandleFails()
        {
            // No batch was ever created here, so handle 7 is unknown. Add, flush and release each
            // throw a PluginException with FAILED.
            using var plugin = new EmailImplementation(new Log(0), new Link(HBLib.Link_Open(Mailbox.SettingsFile)));
            foreach (var call in new Action[] { () => plugin.AddToReadBatch("INBOX\\x.eml", 7), () => plugin.FlushReadBatch(7), () => plugin.ReleaseReadBatch(7) })
                Assert.Equal(ErrorCode.FAILED, Assert.Throws<PluginException>(call).ErrorCode);
        }
    }

    // How PluginBaseAdapter turns a plug-in's exceptions into error codes and hands calls on.
    public class AdapterTests
    {
        /// <summary>
        /// OpenFile throws whatever is set in Error, and GetElementAttributes reports size 3. The
        /// batch members succeed, with 5 as the write-batch handle. Every other member throws.
        /// </summary>
        private sealed class Plugin : PluginBase
        {
            public Exception? Error;

            public Plugin() : base(new Log(0), new Link(0)) { }

            public override uint OpenFile(string path, FileAccessMode mode) => throw Error!;
            public override uint ReadFile(Span<byte> buffer, uint size, uint fh) => throw new NotImplementedException();
            public override void CloseFile(uint fh) => throw new NotImplementedException();
            public override FAttributes GetElementAttributes(string path) => new FAttributes { Size = 3 };
            public override void GetListing(string path, FileList fileList) => throw new NotImplementedException();
            public override uint WriteFile(ReadOnlySpan<byte> buffer, uint size, uint fh) => throw new NotImplementedException();
            public override void SetElementAttributes(string path, FAttributes attributes) => throw new NotImplementedException();
            public override void CreateFolder(string path) => throw new NotImplementedException();
            public override void DeleteFolder(string path) => throw new NotImplementedException();
            public override void DeleteFile(string path) => throw new NotImplementedException();
            public override void AddToReadBatch(string path, uint bh) { }
            public override uint NewWriteBatch() => 5;
            public override void AddToWriteBatch(string path, uint bh) { }
        }

        /// <summary>
        /// A PluginException keeps its own code, even when it carries a message and an inner
        /// exception. Any other exception becomes FAILED.
        /// </summary>
        public static TheoryData<Exception, ErrorCode> Errors => new()
        {
            { new PluginException(ErrorCode.PATH_NOT_FOUND), ErrorCode.PATH_NOT_FOUND },
            { new PluginException(ErrorCode.ACCESS_DENIED, "Denied.", new IOException()), ErrorCode.ACCESS_DENIED },
            { new InvalidOperationException(), ErrorCode.FAILED },
        };

        [Theory]
        [MemberData(nameof(Errors))]
        public void MapsExceptionsToErrorCodes(Exception error, ErrorCode code)
        {
            using var adapter = new PluginBaseAdapter(new Plugin { Error = error });
            // The handle starts at 9 to show the adapter resets it to 0 when the call fails.
            uint fh = 9;
            Assert.Equal(code, adapter.OpenFile("x", FileAccessMode.Read, ref fh));
            Assert.Equal(0u, fh);
        }

        [Fact]
        public void HandsCallsOnToThePlugin()
        {
            using IBackupDataWrite adapter = new PluginBaseAdapter(new Plugin());
            // The calls go through the IBackupDataWrite interface, as a host would make them.
            // SeekFile, which the stub does not override, comes back as NOT_SUPPORTED.
            var attributes = new FAttributes();
            uint bh = 0;
            Assert.Equal(ErrorCode.SUCCESS, adapter.GetElementAttributes("x", ref attributes));
            Assert.Equal(3ul, attributes.Size);
            Assert.Equal(ErrorCode.SUCCESS, adapter.AddToReadBatch("x", 1));
            Assert.Equal(ErrorCode.SUCCESS, adapter.NewWriteBatch(ref bh));
            Assert.Equal(5u, bh);
            Assert.Equal(ErrorCode.SUCCESS, adapter.AddToWriteBatch("x", 5));
            Assert.Equal(ErrorCode.NOT_SUPPORTED, adapter.SeekFile(1, 0));
        }
    }
}
