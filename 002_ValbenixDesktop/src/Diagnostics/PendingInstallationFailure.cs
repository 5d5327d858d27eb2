/*
 * Plain field holder for one failure record that Read returned, including the file it came from.
 */
using System;

namespace Valbenix.Diagnostics;

internal sealed class PendingInstallationFailure
{
    internal Guid Id;
    internal int OutcomeCode;
    internal DateTime OccurredAtUtc;
    internal string Kind = "";
    internal string ClientVersion = "";
    internal string File = "";
}
