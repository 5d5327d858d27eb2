using System;

namespace Valbenix;

/// <summary>Publishes this device's message public key for the signed-in account.</summary>
public record KeyRequest(byte[] PublicKey, Guid DeviceId);
