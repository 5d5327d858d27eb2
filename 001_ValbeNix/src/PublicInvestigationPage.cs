/*
 * One page of messages with long Oldest and Newest bounds and a HasMore flag.
 */
namespace Valbenix;

public record PublicInvestigationPage(List<PublicInvestigationMessage> Items, long Oldest, long Newest, bool HasMore);
