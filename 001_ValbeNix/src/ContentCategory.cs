using System.Collections.Generic;

namespace Valbenix;

/// <summary>
/// Where a message is categorised within the catalog, with the ids of its
/// parent categories.
/// </summary>
public record ContentCategory(string Id, string Name, List<string> Parents);
