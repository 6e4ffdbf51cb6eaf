using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PELRILOR.Tests
{
    // The local IMAP server of tests/imap-server.sh, seen from the tests' side.
    internal static class Mailbox
    {
        public static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "imap.settings");

        // A copy of the example's settings file with some values changed.
        public static string Settings(params (string Key, string Value)[] changes)
        {
            var lines = File.ReadAllLines(SettingsFile).Where(l => !changes.Any(c => l.StartsWith(c.Key + "=")));
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, lines.Concat(changes.Select(c => $"{c.Key}={c.Value}")));
            return file;
        }

        public static MimeMessage Message(string subject, string messageId, string body = "Hello.")
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress("Alice", "alice@example.org"));
            message.To.Add(new MailboxAddress("Bob", "bob@example.org"));
            message.Subject = subject;
            message.Date = new DateTimeOffset(2026, 3, 5, 7, 9, 0, TimeSpan.Zero);
            message.MessageId = messageId;
            message.Body = new TextPart("plain") { Text = body };
            return message;
        }

        // Makes a new folder on the server, holding the messages; returns its name.
        public static string Folder(string name, params MimeMessage[] messages)
        {
            name += "-" + Guid.NewGuid().ToString("N")[..6];
            using var client = new ImapClient();
            client.Connect("127.0.0.1", 10143, SecureSocketOptions.None);
            client.Authenticate("tester", "secret");
            var folder = client.GetFolder(client.PersonalNamespaces[0]).Create(name, true);
            foreach (var message in messages)
                folder.Append(message);
            return name;
        }

        // The file name that the plug-in gives the n-th message of a folder from Message().
        public static string FileName(int uid) => $"{uid:D6} From alice@example.org 05 Mar 2026 07h 09m.eml";
    }
}
