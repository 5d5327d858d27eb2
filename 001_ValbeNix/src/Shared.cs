using System;
using System.Collections.Generic;
namespace Valbenix
{
    /// <summary>Public-safe word shape for the native Profanity Filter page.</summary>
    public record SharedProfanityPage(List<SharedProfanityWord> Words, List<SharedProfanityAudit> Audit, long Next, bool HasMore)
    {
    }

    /// <summary>Public-safe container for list recipients' unread moderation alerts.</summary>
    public record SharedProfanityAlerts(List<SharedProfanityAudit> Items, int UnreadCount)
    {
    }

    /// <summary>One or more moderation alerts acknowledged by a list recipient.</summary>
    public record SharedProfanityAcknowledgement(List<long> Ids)
    {
    }

    /// <summary>Public-safe support report captured from the native help screen.</summary>
    public record SupportSubmission(Guid Id, string ReplyEmail, string Subject, string Message, string AccountIdentifier = null)
    {
    }

    /// <summary>Receipt returned after recording a support report.</summary>
    public record SupportReceipt(Guid Id, DateTime CreatedAtUtc, string DeliveryStatus)
    {
    }

    /// <summary>Full support-report record.</summary>
    public record SupportTicket(Guid Id, Guid? AccountId, string Username, string ReplyEmail, string Subject,
 string Message, DateTime CreatedAtUtc, string DeliveryStatus, int DeliveryAttempts, DateTime? LastAttemptAtUtc,
 string DeliveryError, long Sequence = 0, string ClaimedIdentifier = null)
    {
    }
}
