/*
 * Holds one page of comments with a long Next value, a HasMore flag and an int Total.
 */
using System.Collections.Generic;

namespace Valbenix;

public record OfficialFeatureCommentPage(
    List<OfficialFeatureComment> Items,
    long Next,
    bool HasMore,
    int Total);
