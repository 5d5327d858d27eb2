using System;
using System.Collections.Generic;

namespace Valbenix;

/// <summary>Server message with its revision history, deletion state and optional attachment, as seen by an operator.</summary>
public record AdminMessage(
	Guid Id, Guid FromUserId, Guid ToUserId,
	string SenderUsername, string SenderDisplayName,
	string RecipientUsername, string RecipientDisplayName,
	DateTime? CreatedAtUtc,
	int Revision,
	List<MessageVersion> Versions,
	bool Deleted,
	DateTime? DeletedAtUtc,
	bool PayloadAvailable,
	MessageAttachment? Attachment = null);

/// <summary>One audited operator action.</summary>
public record AdminAudit(
	long Id,
	Guid ActorId,
	string ActorUsername,
	Guid? TargetId,
	string? TargetUsername,
	string Action,
	string? Reason,
	string? OldDisplayName,
	string? NewDisplayName,
	DateTime AtUtc);

/// <summary>One account as listed on the operator's Users page.</summary>
public record AdminUser(
	Guid UserId,
	string Username,
	string DisplayName,
	string Email,
	DateTime CreatedAtUtc,
	DateTime LastSeenAtUtc,
	bool Banned,
	string? BanReason,
	bool IsModerator,
	bool IsCopiedSnapshot,
	string? WelcomeState = null);

/// <summary>One known app installation as listed on the operator's App Installations page.</summary>
public record AppInstallation(
	Guid Id,
	DateTime CreatedAtUtc,
	DateTime LastSeenAtUtc,
	bool Banned,
	string? BanReason,
	List<string> Usernames,
	InstallationFailure? LastFailure);

/// <summary>Request to change a user's display name.</summary>
public record DisplayNameChange(string DisplayName);

/// <summary>Change a password by giving the current one and the new one.</summary>
public record PasswordChange(string CurrentPassword, string NewPassword);

/// <summary>Record why a user was banned and optionally block their installations.</summary>
public record BanRequest(string Reason, bool BlockInstallations = false, Guid? ReportId = null);
