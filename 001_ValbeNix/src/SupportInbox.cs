/*
 * Bundles a support ticket list with a long Next value and HasMore flag.
 */
using System.Collections.Generic;

namespace Valbenix;

public record SupportInbox(List<SupportTicket> Items, long Next, bool HasMore);
