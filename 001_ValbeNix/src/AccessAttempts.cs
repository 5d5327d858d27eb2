using System;

namespace Valbenix;

/// <summary>One request in the operator's Access Attempts log.</summary>
public record AccessAttempt(
	DateTime AtUtc,
	int StatusCode,
	string Method,
	string Route,
	string? Username,
	bool AccountVerified,
	Guid? UserId,
	string PeerIp,
	string? ClientIp,
	string IpSource,
	Guid? InstallationId,
	string? ClientVersion);
