using System;
using System.Collections.Generic;

namespace Valbenix;

/// <summary>Whether the caller is notified of comments on posts they took part in.</summary>
public record PostNotificationSettings(bool NotifyParticipatedPosts);

/// <summary>Marks these post notifications read.</summary>
public record PersonalPostNotificationsRead(List<Guid> Ids);
