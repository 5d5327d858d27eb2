using System.Collections.Generic;

namespace Valbenix;

/// <summary>One page of an operator list; <c>Next</c> is the cursor for the following page.</summary>
public record AdminPage<T>(List<T> Items, long Next, bool HasMore);
