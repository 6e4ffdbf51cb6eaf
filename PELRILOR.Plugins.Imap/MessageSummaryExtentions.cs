/*
 * Gives MailKit message summaries a cheap identity: a hash folded from envelope fields and dates,
 * and an equality test on size and internal date. Hash values come from HashCode.Combine, which is
 * seeded per process, so compare them only within one run.
 */
using MailKit;
using System;
using System.Linq;

namespace PELRILOR.Plugins.Imap
{
    internal static class MessageSummaryExtentions
    {
        public static int ComputeHashFast(this IMessageSummary messageSummary)
        {
            // A null summary hashes to 0.
            var hashCode = 0;
            if (messageSummary == null)
            {
                return hashCode;
            }

            // Any exception, such as a missing envelope or subject, stops the folding and returns
            // the partial hash built so far, which is 0 if the subject itself fails.
            try
            {
                hashCode = messageSummary.Envelope.Subject.GetHashCode();

                // Each optional field is folded in only when present, so the same message hashes
                // the same way whenever its fields match.
                if (messageSummary.Envelope.Date.HasValue)
                {
                    hashCode = HashCode.Combine(hashCode, messageSummary.Envelope.Date.Value.GetHashCode());
                }

                if (messageSummary.InternalDate.HasValue)
                {
                    hashCode = HashCode.Combine(hashCode, messageSummary.InternalDate.Value.GetHashCode());
                }
                // Only the first address of each list contributes, so extra recipients do not
                // change the hash.
                var sender = messageSummary.Envelope.Sender.FirstOrDefault();
                if (sender is not null)
                {
                    hashCode = HashCode.Combine(hashCode, sender.ToString().GetHashCode());
                }

                var from = messageSummary.Envelope.From.FirstOrDefault();
                if (from is not null)
                {
                    hashCode = HashCode.Combine(hashCode, from.ToString().GetHashCode());

                }

                var to = messageSummary.Envelope.To.FirstOrDefault();
                if (to is not null)
                {
                    hashCode = HashCode.Combine(hashCode, to.ToString().GetHashCode());

                }
                var replyTo = messageSummary.Envelope.ReplyTo.FirstOrDefault();

                if (replyTo is not null)
                {
                    hashCode = HashCode.Combine(hashCode, replyTo.ToString().GetHashCode());
                }
            }
            catch
            {
            }
            return hashCode;
        }

        public static bool CompareToFast(this IMessageSummary messageSummary, IMessageSummary other)
        {

            // Size must match first. For example, sizes 100 and 100 with no internal date on
            // either side return true.
            if (messageSummary.Size == other.Size)
            {
                var date = messageSummary.InternalDate;
                var other_date = other.InternalDate;
                if (date.HasValue != other_date.HasValue)
                {
                    return false;
                }
                if (!date.HasValue)
                {
                    return true;
                }
                return date.Value == other_date.Value;
            }
            return false;
        }
    }
}
