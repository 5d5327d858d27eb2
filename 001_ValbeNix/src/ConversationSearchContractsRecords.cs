using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Valbenix
{
  /// <summary>
  /// Search input for one page. Before takes the cursor a previous ConversationSearchPage returned
  /// as NextBefore. When a caller leaves them out, Before defaults to 0 and MessageIds to null.
  /// </summary>
  public record ConversationSearchRequest(string Query, long Before = 0, List<Guid>? MessageIds = null);

  /// <summary>
  /// Matching message plus its revision.
  /// </summary>
  public record ConversationSearchHit(Guid Id, Guid AuthorId, string Author,
    DateTime At, string Text, int Revision);

  /// <summary>
  /// One page of search results. NextBefore is the cursor for the following page.
  /// </summary>
  public record ConversationSearchPage(List<ConversationSearchHit> Items, long NextBefore,
    bool HasMore, int Examined,
    long PolicyRevision,
    string VisibilityRevision = "",
    string ProfanityStamp = "");

  /// <summary>Send and receive permissions between the caller and a friend.</summary>
  public record DirectConversationPermission(
    Guid FriendUserId,
    string ReceivingMode,
    string SendingMode,
    string IncomingState,
    string OutgoingState,
    Guid? IncomingRequestId,
    Guid? OutgoingRequestId,
    long IncomingRevision,
    long OutgoingRevision,
    bool CanSend);
}
