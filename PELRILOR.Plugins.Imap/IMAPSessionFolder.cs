/*
 * Holds the in-memory picture of an IMAP mailbox that the plugins expose as files. Each folder
 * keeps its ImapFolder, its last UIDVALIDITY, its subfolders and its messages, held both in a
 * name-keyed table and in an ordered list, plus an int-keyed table that is filled on demand. Each
 * message gets its file name and attributes once, from its summary, and keeps them when the
 * summary is replaced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using PELRILOR.Managed.Interfaces;
using MailKit.Security;
using MimeKit;

namespace PELRILOR.Plugins.Imap
{
    // Class that represents named message from the IMAP server
    // Contains a full IMessageSummary object to complete the UniqueId and a name
    internal class IMAPSessionMessage
    {
        public IMessageSummary MessageSummary { get; set; }
        // We can generate a name once on construct
        public string Name { get; private set; }
        // As well as attributes
        public FAttributes Attributes { get; private set; }

        /// <summary>
        /// A fixed en-US culture keeps month abbreviations the same on every machine, so file names
        /// don't change with system settings.
        /// </summary>
        private static readonly System.Globalization.CultureInfo dateCulture = new System.Globalization.CultureInfo("en-US");

        /// <summary>
        /// Names read "UID From sender day month year HHh MMm.eml"; the UID prefix keeps names
        /// distinct inside a folder, since UIDs are unique there.
        /// </summary>
        public IMAPSessionMessage(IMessageSummary messageSummary)
        {
            MessageSummary = messageSummary;

            // A summary fetched without a size gives 0.
            uint messageSize = messageSummary.Size ?? 0;
            // The envelope's Date header wins over the server's internal date; the summary must
            // carry an Envelope, and an InternalDate whenever Date is missing, or this line
            // throws.
            DateTimeOffset messageDate = messageSummary.Envelope.Date ?? messageSummary.InternalDate!.Value;

            StringBuilder nameBuilder = new StringBuilder();
            // D6 pads to six digits, so UID 42 becomes "000042"; larger UIDs simply grow longer.
            nameBuilder.Append(messageSummary.UniqueId.Id.ToString("D6"));
            nameBuilder.Append(" From ");
            // The first From mailbox is used, then the first Sender mailbox, and "Unknown" when
            // both are empty.
            var address = messageSummary.Envelope.From.Mailboxes.FirstOrDefault();
            if (address == null)
            {
                address = messageSummary.Envelope.Sender.Mailboxes.FirstOrDefault();
            }
            if (address != null)
            {
                nameBuilder.Append(address.Address);
            }
            else
            {
                nameBuilder.Append("Unknown");
            }
            nameBuilder.Append(' ');
            nameBuilder.Append(messageDate.ToString("dd MMM yyyy HH\\h mm\\m", IMAPSessionMessage.dateCulture));
            nameBuilder.Append(".eml");
            Name = nameBuilder.ToString();
            // Both creation and modification dates take the message date.
            Attributes = new FAttributes
            {
                Type = FileType.Normal,
                Size = messageSize,
                CreationDate = messageDate,
                LastModificationDate = messageDate
            };
        }

        /// <summary>
        /// Swaps in a newer summary but keeps the old name and attributes, so a message keeps the
        /// same file name even if its new summary would produce a different one.
        /// </summary>
        public IMAPSessionMessage(IMessageSummary messageSummary, IMAPSessionMessage oldMessage)
        {
            MessageSummary = messageSummary;
            Name = oldMessage.Name;
            Attributes = oldMessage.Attributes;
        }
    }

    // Class that represents an IMAP folder
    // Contains a full ImapFolder object, which can be null, but usually cannot
    internal class IMAPSessionFolder
    {
        public ImapFolder? InternalFolder { get; set; }
        // We have to store its UIDVALIDITY value as well
        public uint PreviousValidity { get; set; }

        public bool NeedsSynchronization { get; set; }

        public Dictionary<string, IMAPSessionMessage> MessagesTable { get; set; }
        public List<IMAPSessionMessage> MessagesList { get; set; }
        public Dictionary<string, IMAPSessionFolder> Subfolders { get; set; }

        public bool IsHashLookupTableFilled { get; set; }
        public Dictionary<int, List<IMAPSessionMessage>> HashLookupTable { get; set; }

        /// <summary>
        /// Every collection starts empty rather than null, so callers can add to them without
        /// checks.
        /// </summary>
        public IMAPSessionFolder()
        {
            PreviousValidity = UInt32.MaxValue;
            NeedsSynchronization = true;
            MessagesTable = new Dictionary<string, IMAPSessionMessage>();
            MessagesList = new List<IMAPSessionMessage>();
            Subfolders = new Dictionary<string, IMAPSessionFolder>();
            IsHashLookupTableFilled = false;
            HashLookupTable = new Dictionary<int, List<IMAPSessionMessage>>();
        }
    }
}
