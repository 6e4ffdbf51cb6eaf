/*
 * Checks both plug-ins end to end by driving them through Host and Session against mailbox content
 * built by the Mailbox helper. Each test makes its own Host, then any Sessions. Since using
 * variables dispose in reverse order, every Session is destroyed before the loader is finalized.
 * One theory instead starts the example program as a child process, so that its exit code,
 * standard output and error log can be checked.
 */
using System.Diagnostics;
using MimeKit;
using PELRILOR.Example;
using PELRILOR.Managed.Interfaces;
using Xunit;

namespace PELRILOR.Tests
{
    // What the plug-ins do, through the entry as the example host drives it, against the local server.
    public class JobTests
    {
        /// <summary>
        /// Plug-in indexes, in the order the first test asserts Host.Plugins has them.
        /// </summary>
        private const int Email = 0, Gmail = 1;

        private static List<(string Name, FAttributes Attributes)> List(Session session, string path)
        {
            var entries = new List<(string Name, FAttributes Attributes)>();
            Assert.Equal(ErrorCode.SUCCESS, session.List(path, entries));
            return entries;
        }

        /// <summary>
        /// The stream is rewound after writing so that Put reads the message from its first byte.
        /// </summary>
        private static MemoryStream Bytes(MimeMessage message)
        {
            var stream = new MemoryStream();
            message.WriteTo(stream);
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void PluginsDescribeThemselves()
        {
            using var host = new Host();
            // The order matters, because Email and Gmail above are used as indexes.
            Assert.Equal(new[] { Email, Gmail }, host.Plugins);

            var email = host.Describe(Email);
            Assert.Equal(("E-mail", "1.0", PluginCategory.EMail, FileSystemType.Source), (email.Name, email.Version, email.Category, email.FileSystemType));
            Assert.Equal((true, false, false, false, true), (email.ReadBatching, email.WriteBatching, email.SeekFile, email.MoveFile, email.Configurable));
            Assert.Null(email.AuthKey);
            Assert.Empty(email.Ports);

            var gmail = host.Describe(Gmail);
            Assert.Equal("Gmail", gmail.Name);
            Assert.Equal(("https://accounts.google.com/o/oauth2/auth", "https://accounts.google.com/o/oauth2/token", "https://mail.google.com"),
                (gmail.AuthEndpoint, gmail.TokenEndpoint, gmail.Scope));
            // i from 0 to 9 gives the ten ports "8090", "8100" up to "8180".
            Assert.Equal(Enumerable.Range(0, 10).Select(i => (8090 + 10 * i).ToString()), gmail.Ports);
        }

        // The example program itself, so that the log it writes to standard error is seen.
        [Theory]
        [InlineData("E-mail", "wrong", "FAILURE MailKit.Security.AuthenticationException")]
        [InlineData("Gmail", "", "FAILURE Cannot get listing of ''.")]
        public void FailedSignInAnswersFailedAndLogsWhy(string plugin, string password, string reason)
        {
            // Both streams are redirected so that the printed result and the log can each be
            // checked.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "PELRILOR.Example.dll"), plugin, Mailbox.Settings(("Password", password)), "ls", "" })
                start.ArgumentList.Add(arg);
            using var example = Process.Start(start)!;
            // Standard error is read asynchronously while standard output is read to its end. If
            // one pipe filled while the other was being read, the child would block.
            var error = example.StandardError.ReadToEndAsync();
            var output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();

            // Exit code 1 and the printed name FAILED mean the sign-in failure came back as a
            // plug-in error, not a usage error.
            Assert.Equal(1, example.ExitCode);
            Assert.Equal("FAILED", output.Trim());
            Assert.Contains(reason, error.Result);
        }

        [Theory]
        [InlineData("None")]
        [InlineData("CRAM-MD5")]
        [InlineData("Login")]
        public void SignsInWithTheServersMechanisms(string authType)
        {
            using var host = new Host();
            // Settings override only AuthType. A successful root listing that includes INBOX shows
            // the sign-in worked.
            using var session = new Session(Email, Mailbox.Settings(("AuthType", authType)), false);
            Assert.Contains(List(session, ""), e => e.Name == "INBOX");
        }

        [Fact]
        public void ListsFoldersAndMessages()
        {
            var folder = Mailbox.Folder("List", Mailbox.Message("One", "one@list"));
            using var host = new Host();
            using var session = new Session(Email, Mailbox.SettingsFile, false);

            // The name Mailbox.Folder returns is listed at the root as a directory.
            Assert.Contains(List(session, ""), e => e.Name == folder && e.Attributes.Type == FileType.Directory);
            var (name, attributes) = Assert.Single(List(session, folder));
            Assert.Equal(Mailbox.FileName(1), name);
            Assert.Equal(FileType.Normal, attributes.Type);
            // Asserts a plausible byte size for the single small message.
            Assert.InRange(attributes.Size!.Value, 100ul, 1000ul);
            Assert.Equal(new DateTimeOffset(2026, 3, 5, 7, 9, 0, TimeSpan.Zero), attributes.LastModificationDate);
        }

        [Fact]
        public void GivesAttributesOfFoldersAndMessages()
        {
            var folder = Mailbox.Folder("Attributes", Mailbox.Message("One", "one@attributes"));
            using var host = new Host();
            using var session = new Session(Email, Mailbox.SettingsFile, false);

            Assert.Equal(ErrorCode.SUCCESS, session.Attributes(folder, out var ofFolder));
            Assert.Equal(FileType.Directory, ofFolder.Type);
            Assert.Equal(ErrorCode.SUCCESS, session.Attributes($"{folder}\\{Mailbox.FileName(1)}", out var ofMessage));
            Assert.Equal(FileType.Normal, ofMessage.Type);
            Assert.True(ofMessage.Size > 0);
            // A missing message in a real folder and any path under a missing folder both answer
            // PATH_NOT_FOUND.
            Assert.Equal(ErrorCode.PATH_NOT_FOUND, session.Attributes($"{folder}\\{Mailbox.FileName(2)}", out _));
            Assert.Equal(ErrorCode.PATH_NOT_FOUND, session.Attributes($"No such folder\\{Mailbox.FileName(1)}", out _));
        }

        [Fact]
        public void DownloadsAMessage()
        {
            var folder = Mailbox.Folder("Download", Mailbox.Message("One", "one@download", "The body of the download."));
            using var host = new Host();
            using var session = new Session(Email, Mailbox.SettingsFile, false);

            var output = new MemoryStream();
            Assert.Equal(ErrorCode.SUCCESS, session.Get($"{folder}\\{Mailbox.FileName(1)}", output));
            // Loaded from a fresh stream over the bytes, because output has been left positioned
            // at its end.
            var message = MimeMessage.Load(new MemoryStream(output.ToArray()));
            Assert.Equal("one@download", message.MessageId);
            Assert.Equal("The body of the download.", message.TextBody.Trim());
        }

        [Fact]
        public unsafe void DownloadsAReadBatch()
        {
            var folder = Mailbox.Folder("Batch", Mailbox.Message("One", "one@batch", "First."), Mailbox.Message("Two", "two@batch", "Second."));
            using var host = new Host();
            using var session = new Session(Email, Mailbox.SettingsFile, false);

            var into = Directory.CreateTempSubdirectory().FullName;
            // Both message paths go through one batch. Each file lands in the folder under the
            // last part of its path.
            Assert.Equal(ErrorCode.SUCCESS, session.Batch(into, [$"{folder}\\{Mailbox.FileName(1)}", $"{folder}\\{Mailbox.FileName(2)}"]));
            Assert.Contains("First.", File.ReadAllText(Path.Combine(into, Mailbox.FileName(1))));
            Assert.Contains("Second.", File.ReadAllText(Path.Combine(into, Mailbox.FileName(2))));

            // A batched message opened a second time reads from its start again.
            var batch = new IBackupDataRead_NewReadBatch_Args { Obj = session.Obj };
            // The batch handle Bh returned here is passed to the add and flush calls below.
            Host.Must(DispatcherMethod.IBackupDataRead_NewReadBatch, ref batch);
            var first = $"{folder}\\{Mailbox.FileName(1)}";
            fixed (char* path = first)
            {
                var add = new IBackupDataRead_AddToReadBatch_Args { Obj = session.Obj, StrPath = (nint)path, Bh = batch.Bh };
                Host.Must(DispatcherMethod.IBackupDataRead_AddToReadBatch, ref add);
                var flush = new IBackupDataRead_FlushReadBatch_Args { Obj = session.Obj, Bh = batch.Bh };
                Host.Must(DispatcherMethod.IBackupDataRead_FlushReadBatch, ref flush);
            }
            foreach (var output in new[] { new MemoryStream(), new MemoryStream() })
            {
                Assert.Equal(ErrorCode.SUCCESS, session.Get(first, output));
                Assert.Contains("First.", System.Text.Encoding.ASCII.GetString(output.ToArray()));
            }
        }

        [Fact]
        public void UploadsAMessageOnce()
        {
            var folder = Mailbox.Folder("Upload");
            using var host = new Host();
            var plain = Mailbox.Message("Plain", "plain@upload");
            var sameSubjectAndDate = Mailbox.Message("Plain", "other@upload");
            // Each upload uses its own writer session. plain goes up twice, and sameSubjectAndDate
            // differs from it only in message id.
            foreach (var message in new[] { plain, plain, sameSubjectAndDate })
            {
                using var writer = new Session(Email, Mailbox.SettingsFile, true);
                Assert.Equal(ErrorCode.SUCCESS, writer.Put($"{folder}\\restored.eml", Bytes(message)));
            }

            // Within one session, an uploaded message is listed and not uploaded again.
            var another = Mailbox.Message("Another", "another@upload");
            using (var writer = new Session(Email, Mailbox.SettingsFile, true))
            {
                Assert.Equal(ErrorCode.SUCCESS, writer.Put($"{folder}\\restored.eml", Bytes(another)));
                // The folder holds 3 messages: plain once, the other message with the same
                // subject, and another. So the repeated plain was stored only once.
                Assert.Equal(3, List(writer, folder).Count);
                // A repeated upload in the same session still answers SUCCESS, and the count stays
                // at 3 when read again below.
                Assert.Equal(ErrorCode.SUCCESS, writer.Put($"{folder}\\restored.eml", Bytes(another)));
            }

            using var session = new Session(Email, Mailbox.SettingsFile, false);
            Assert.Equal(3, List(session, folder).Count);
        }

        [Fact]
        public void CreatesFoldersAtTheRootAndInside()
        {
            // Six hex characters from a new GUID make the folder name differ from one run to the
            // next.
            var folder = "Made-" + Guid.NewGuid().ToString("N")[..6];
            using var host = new Host();
            using (var writer = new Session(Email, Mailbox.SettingsFile, true))
            {
                Assert.Equal(ErrorCode.SUCCESS, writer.Mkdir(folder));
                // The nested folder uses the '\' separator and sits under the one just made.
                Assert.Equal(ErrorCode.SUCCESS, writer.Mkdir($"{folder}\\Inner"));
            }

            using var session = new Session(Email, Mailbox.SettingsFile, false);
            Assert.Contains(List(session, ""), e => e.Name == folder);
            Assert.Equal("Inner", Assert.Single(List(session, folder)).Name);
        }

        [Fact]
        public unsafe void AnswersWhatItDoesNotSupport()
        {
            var folder = Mailbox.Folder("Unsupported", Mailbox.Message("One", "one@unsupported"));
            var message = $"{folder}\\{Mailbox.FileName(1)}";
            using var host = new Host();
            // The writer object also takes the read-side calls here. Must only checks that each
            // call was taken, and the ErrorIds are asserted afterwards.
            using (var writer = new Session(Email, Mailbox.SettingsFile, true))
            fixed (char* path = message)
            {
                var seek = new IBackupDataRead_SeekFile_Args { Obj = writer.Obj };
                var space = new IBackupDataRead_GetDirectorySpaceInfo_Args { Obj = writer.Obj, StrPath = (nint)path };
                var move = new IBackupDataWrite_MoveFile_Args { Obj = writer.Obj, StrPathFrom = (nint)path, StrPathTo = (nint)path };
                var batch = new IBackupDataWrite_NewWriteBatch_Args { Obj = writer.Obj };
                var delete = new IBackupDataWrite_DeleteFile_Args { Obj = writer.Obj, StrPath = (nint)path };
                var attributes = new IBackupDataWrite_SetElementAttributes_Args { Obj = writer.Obj, StrPath = (nint)path };
                var begin = new IBackupDataWrite_BeginTransaction_Args { Obj = writer.Obj };
                var escape = new IBackupDataRead_EscapeIllegalSymbols_Args { Obj = writer.Obj, StrPath = (nint)path, Out = Native.String_Alloc("") };
                Host.Must(DispatcherMethod.IBackupDataRead_SeekFile, ref seek);
                Host.Must(DispatcherMethod.IBackupDataRead_GetDirectorySpaceInfo, ref space);
                Host.Must(DispatcherMethod.IBackupDataWrite_MoveFile, ref move);
                Host.Must(DispatcherMethod.IBackupDataWrite_NewWriteBatch, ref batch);
                Host.Must(DispatcherMethod.IBackupDataWrite_DeleteFile, ref delete);
                Host.Must(DispatcherMethod.IBackupDataWrite_SetElementAttributes, ref attributes);
                Host.Must(DispatcherMethod.IBackupDataWrite_BeginTransaction, ref begin);
                Host.Must(DispatcherMethod.IBackupDataRead_EscapeIllegalSymbols, ref escape);

                // Seeking, space info, moving and write batches are answered NOT_SUPPORTED.
                Assert.All(new[] { seek.ErrorId, space.ErrorId, move.ErrorId, batch.ErrorId }, e => Assert.Equal(ErrorCode.NOT_SUPPORTED, (ErrorCode)e));
                // Delete, setting attributes and beginning a transaction all answer SUCCESS.
                Assert.All(new[] { delete.ErrorId, attributes.ErrorId, begin.ErrorId }, e => Assert.Equal(ErrorCode.SUCCESS, (ErrorCode)e));
                // The escaped path comes back unchanged, and the host frees the string it
                // allocated for the answer.
                Assert.Equal(message, System.Runtime.InteropServices.Marshal.PtrToStringUni(Native.String_CStr(escape.Out)));
                Native.String_Free(escape.Out);
            }

            using var session = new Session(Email, Mailbox.SettingsFile, false);
            // The folder still lists its one message even though DeleteFile answered SUCCESS
            // above.
            Assert.Single(List(session, folder));
        }
    }
}
