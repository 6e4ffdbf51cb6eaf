/*
 * Recognises the same message across folders and fetches without relying on object identity. A
 * coarse hash built from date and subject sorts candidates into buckets, and a field-by-field vote
 * over envelope data decides whether two entries match. FillLookupTable builds the buckets from
 * known messages, and the CustomTryGetValue overloads look up a server summary or a parsed
 * MimeMessage in them. String hashes and HashCode.Combine are randomised per process, so a table
 * is only valid for lookups made in the same run that filled it.
 */
using MailKit;
using MimeKit;
using System.Diagnostics.CodeAnalysis;

namespace PELRILOR.Plugins.Imap
{
    static class MessageHash
    {
        /// <summary>
        /// Date and subject are hashed because both overloads can read them, so a summary and the
        /// parsed form of the same mail share a bucket. A null subject leaves the date hash
        /// unchanged.
        /// </summary>
        public static int CustomGetHashCode(this MimeMessage message)
        {
            ArgumentNullException.ThrowIfNull(message, nameof(message));

            int hash = message.Date.GetHashCode();

            if (message.Subject != null)
            {
                hash = HashCode.Combine(hash, message.Subject.GetHashCode());
            }

            return hash;
        }

        public static int CustomGetHashCode(this IMessageSummary message)
        {
            ArgumentNullException.ThrowIfNull(message, nameof(message));

            // Envelope.Date is nullable, and a nullable hashes like the value it holds, so this
            // matches the MimeMessage overload whenever both dates agree.
            int hash = message.Envelope.Date.GetHashCode();

            if (message.Envelope.Subject != null)
            {
                hash = HashCode.Combine(hash, message.Envelope.Subject.GetHashCode());
            }

            return hash;
        }

        public static bool CustomEquals(this IMessageSummary a, IMessageSummary b)
        {
            // The sizes must match exactly before any vote. Two summaries that both lack a size
            // pass this check.
            if (a.Size != b.Size)
            {
                return false;
            }

            // The default message constructor of mailkit is not equal between invokations, so only count equal parts in the envelop to get the same results.
            int equalParts = 0;

            // A scalar field scores only when it is present on both sides and equal, so a field
            // missing on both sides earns nothing. Address lists differ: two empty lists count as
            // equal.
            if (a.InternalDate != null && b.InternalDate != null && a.InternalDate == b.InternalDate)
            {
                equalParts++;
            }

            if (a.Envelope.Date != null && b.Envelope.Date != null && a.Envelope.Date == b.Envelope.Date)
            {
                equalParts++;
            }

            if (a.Envelope.Subject != null && b.Envelope.Subject != null && a.Envelope.Subject == b.Envelope.Subject)
            {
                equalParts++;
            }

            if (a.Envelope.InReplyTo != null && b.Envelope.InReplyTo != null && a.Envelope.InReplyTo == b.Envelope.InReplyTo)
            {
                equalParts++;
            }

            if (a.Envelope.MessageId != null && b.Envelope.MessageId != null && a.Envelope.MessageId == b.Envelope.MessageId)
            {
                equalParts++;
            }

            if (CustomEquals(a.Envelope.Bcc, b.Envelope.Bcc))
            {
                equalParts++;
            }

            if (CustomEquals(a.Envelope.Cc, b.Envelope.Cc))
            {
                equalParts++;
            }

            if (CustomEquals(a.Envelope.From, b.Envelope.From))
            {
                equalParts++;
            }

            if (CustomEquals(a.Envelope.ReplyTo, b.Envelope.ReplyTo))
            {
                equalParts++;
            }

            if (CustomEquals(a.Envelope.Sender, b.Envelope.Sender))
            {
                equalParts++;
            }

            if (CustomEquals(a.Envelope.To, b.Envelope.To))
            {
                equalParts++;
            }

            // Eight of the eleven parts must agree. For example, the same mail in two folders with
            // different InternalDate and no In-Reply-To scores Date, Subject, Message-Id and six
            // address lists, which is 9, so it matches.
            const int MIN_EQUAL_PARTS_TO_BE_CONSIDERED_SAME_MESSAGE = 8;

            return equalParts >= MIN_EQUAL_PARTS_TO_BE_CONSIDERED_SAME_MESSAGE;
        }

        /// <summary>
        /// Nine parts are voted on here, with no size check and no InternalDate or Sender
        /// comparison.
        /// </summary>
        public static bool CustomEquals(IMessageSummary a, MimeMessage b)
        {
            int equalParts = 0;

            // MimeMessage.Date is not nullable, so only the summary side needs a null check.
            if (a.Envelope.Date != null && a.Envelope.Date == b.Date)
            {
                equalParts++;
            }

            if (a.Envelope.Subject != null && b.Subject != null && a.Envelope.Subject == b.Subject)
            {
                equalParts++;
            }

            if (a.Envelope.InReplyTo != null && b.InReplyTo != null && a.Envelope.InReplyTo == b.InReplyTo)
            {
                equalParts++;
            }

            if (a.Envelope.MessageId != null && b.MessageId != null && a.Envelope.MessageId == b.MessageId)
            {
                equalParts++;
            }

            if (CustomEquals(a.Envelope.Bcc, b.Bcc))
            {
                equalParts++;
            }

            if (CustomEquals(a.Envelope.Cc, b.Cc))
            {
                equalParts++;
            }

            if (CustomEquals(a.Envelope.From, b.From))
            {
                equalParts++;
            }

            // A server fills the envelope's Reply-To from From where the message has none.
            if (CustomEquals(a.Envelope.ReplyTo, b.ReplyTo.Count > 0 ? b.ReplyTo : b.From))
            {
                equalParts++;
            }

            if (CustomEquals(a.Envelope.To, b.To))
            {
                equalParts++;
            }

            // Eight of nine must agree, so at most one field may differ or be missing on one side.
            const int MIN_EQUAL_PARTS_TO_BE_CONSIDERED_SAME_MESSAGE = 8;

            return equalParts >= MIN_EQUAL_PARTS_TO_BE_CONSIDERED_SAME_MESSAGE;
        }

        /// <summary>
        /// Messages whose hashes collide share one list, so a bucket can hold unrelated messages.
        /// The equality vote in CustomTryGetValue tells them apart.
        /// </summary>
        public static void FillLookupTable(Dictionary<int, List<IMAPSessionMessage>> table, IEnumerable<IMAPSessionMessage> messages)
        {
            foreach (IMAPSessionMessage m in messages)
            {
                int hash = m.MessageSummary.CustomGetHashCode();
                if (table.TryGetValue(hash, out var messagesWithSameHash))
                {
                    messagesWithSameHash.Add(m);
                }
                else
                {
                    table.Add(hash, [m]);
                }
            }
        }

        /// <summary>
        /// Finds the bucket by hash, then returns the first entry whose summary passes the
        /// summary-to-message vote. A hash miss ends the search without any comparison.
        /// </summary>
        public static bool CustomTryGetValue(this Dictionary<int, List<IMAPSessionMessage>> table, MimeMessage messageSummary, [NotNullWhen(true)] out IMAPSessionMessage? message)
        {
            int hash = messageSummary.CustomGetHashCode();
            if (!table.TryGetValue(hash, out var messages))
            {
                message = null;
                return false;
            }

            foreach (IMAPSessionMessage m in messages)
            {
                if (CustomEquals(m.MessageSummary, messageSummary))
                {
                    message = m;
                    return true;
                }
            }

            message = null;
            return false;
        }

        /// <summary>
        /// The same lookup for a summary, using the eleven-part vote with its size check.
        /// </summary>
        public static bool CustomTryGetValue(this Dictionary<int, List<IMAPSessionMessage>> table, IMessageSummary messageSummary, [NotNullWhen(true)] out IMAPSessionMessage? message)
        {
            int hash = messageSummary.CustomGetHashCode();
            if (!table.TryGetValue(hash, out var messages))
            {
                message = null;
                return false;
            }

            foreach (IMAPSessionMessage m in messages)
            {
                if (m.MessageSummary.CustomEquals(messageSummary))
                {
                    message = m;
                    return true;
                }
            }

            message = null;
            return false;
        }

        /// <summary>
        /// Order does not matter: lists of equal length match when each entry of a has an equal
        /// entry somewhere in b, found by scanning all of b.
        /// </summary>
        private static bool CustomEquals(InternetAddressList a, InternetAddressList b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }

            foreach (InternetAddress aEntry in a)
            {
                bool entryExistsInB = false;
                foreach (InternetAddress bEntry in b)
                {
                    if (CustomEquals(aEntry, bEntry))
                    {
                        entryExistsInB = true;
                    }
                }

                if (!entryExistsInB)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Mailboxes match on display name, treating null and empty alike, plus an exact,
        /// case-sensitive address. Groups match on name and, recursively, on their member lists.
        /// Any other pairing, such as a mailbox against a group, is unequal.
        /// </summary>
        public static bool CustomEquals(InternetAddress a, InternetAddress b)
        {
            if (a is MailboxAddress aMailbox
                && b is MailboxAddress bMailbox)
            {
                return CustomEquals(aMailbox.Name, bMailbox.Name) && aMailbox.Address == bMailbox.Address;
            }
            else if (a is GroupAddress aGroup
                    && b is GroupAddress bGroup)
            {
                if (!CustomEquals(aGroup.Name, bGroup.Name))
                {
                    return false;
                }

                return CustomEquals(aGroup.Members, bGroup.Members);
            }

            return false;
        }

        private static bool CustomEquals(string? a, string? b)
        {
            // Null and empty are treated as the same missing value, and anything else needs
            // ordinal equality.
            if (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b))
            {
                return true;
            }

            return a == b;
        }
    }
}
