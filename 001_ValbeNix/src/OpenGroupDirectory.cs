using System;
using System.Collections.Generic;

namespace Valbenix;

/// <summary>Staged room attachments that were never sent and may be discarded by the host.</summary>
public record AttachmentDiscard(IEnumerable<Guid> AttachmentIds);

/// <summary>An Open-group name search and the offset of the page wanted.</summary>
public record OpenGroupQuery(string Name, int Offset = 0);

/// <summary>
/// This wraps one OpenGroupQuery. Its Offset defaults to 0, so a request that leaves it out asks
/// for the first page.
/// </summary>
public record OpenGroupDirectoryRequest(OpenGroupQuery Query);

/// <summary>Quick name suggestions shown while the search is still short.</summary>
public record OpenGroupDirectoryResponse(List<RoomDiscoveryItem> Groups);

/// <summary>One page of safe Open groups matching a search.</summary>
public record OpenGroupDirectoryPage(List<RoomDiscoveryItem> Groups, int NextOffset, bool HasMore);
