namespace Valbenix;

/// <summary>
/// A sealed letter, addressed to a single device of the recipient when
/// <see cref="DeviceId"/> is set.
/// </summary>
public record Envelope(Guid Id, Guid From, Guid To, Guid PokemonId,
                       byte[] Ciphertext, byte[] Nonce, byte[] EphemeralKey,
                       Guid? DeviceId = null, int Revision = 1);

/// <summary>One posting carrying the letter for each device the sender knows its friend by.</summary>
public record EnvelopeBatch(List<Envelope> Copies);

/// <summary>One incoming letter for this device, with its receipt, the sender's name and the Pokémon that carried it.</summary>
public record Delivery(Envelope Envelope, string Receipt, string FromName, PokemonCard Pokemon);
