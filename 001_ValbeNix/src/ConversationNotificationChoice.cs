/*
 * Holds a conversation's notification mode as text, defaulting to "All" when omitted.
 */
namespace Valbenix;

public record ConversationNotificationChoice(
    string Mode = "All");
