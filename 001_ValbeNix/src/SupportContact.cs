/*
 * Wraps one nullable Guid user id for a support contact.
 */
using System;

namespace Valbenix;

public record SupportContact(Guid? UserId);
