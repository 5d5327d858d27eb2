/*
 * Positional records holding a reported-message conversation page, an optional removal note, a
 * contact submission and a contact notice.
 */
namespace Valbenix;
using System;
using System.Collections.Generic;

/// <summary>
/// Preparing defaults to false, so construction may omit it, and Oldest and Newest may be null.
/// </summary>
public record InvestigationConversationPage(MessageReport Report, InvestigationPerson Reporter, InvestigationPerson Reported, List<InvestigationMessage> Items, Guid? Oldest, Guid? Newest, bool HasEarlier, bool HasLater, bool Preparing = false);
public record InvestigationMessageRemoval(string? Note = null);
public record InvestigationContactSubmission(Guid Id, string Recipient, string Message);
public record ModerationContactNotice(Guid Id, long Sequence, string AdminName, string Message, DateTime CreatedAtUtc, bool Unread);
