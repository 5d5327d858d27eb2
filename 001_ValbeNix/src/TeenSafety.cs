/*
 * Holds the fixed wording of a safety notice shown before chatting: a title, the body text, the
 * sentence a user accepts, and a version label. All of these are compile-time constants, so their
 * values are copied into every place that references them.
 */
namespace Valbenix;

public static class TeenSafety
{
    /// <summary>
    /// A plain string stored beside the wording. Nothing here links it to Text, so editing Text
    /// leaves this value unchanged.
    /// </summary>
    public const string Version = "2026-11-09.1";
    public const string Title = "Before You Start Chatting: Staying Safe With Other People";
    /// <summary>
    /// This is a raw string literal. Because the closing quotes sit at column zero, no indentation
    /// is removed, and the line breaks directly after the opening quotes and before the closing
    /// quotes are not part of the value. Paragraphs are separated by blank lines. The text contains
    /// typographic quotes and a dash, so it is not plain ASCII.
    /// </summary>
    public const string Text = """
Kine lets you talk with other teens and adults. Most people want a friendly chat, but someone can lie about their age or identity. A friendly profile, shared interests, gifts, or a long conversation do not prove that someone is safe.

You never owe someone attention, secrets, photos, a relationship, or a meeting. Someone may build your trust and then pressure you to do something uncomfortable. They might say “keep this between us,” threaten you, promise gifts, ask for intimate pictures, or tell you that nobody else understands you. That pressure is a warning sign—even if the person says they are your age.

Do not let an online contact pressure you to meet privately, get into a car, travel to them, leave home, or run away. Do not share your address, school, location, passwords, or other details that help someone find or control you. Never send intimate pictures. Kine does not allow uploaded-image exchanges in conversations involving anyone under 18.

If a conversation worries you, stop replying. You can leave the conversation, remove the friend, and report the message to moderation. Keep the message available for a report when you can do so safely. You do not have to confront the person or prove that they meant harm.

Tell a trusted adult, such as a safe parent or caregiver, teacher, school counselor, or another adult who takes you seriously. If home is unsafe, seek help from a trusted safeguarding professional rather than going to stay with someone you met online. If you are in immediate danger, contact your local emergency services.

If you already shared something or did what someone asked, it is not your fault that they pressured or manipulated you. You still deserve help. Threats and embarrassment should never stop you from asking for support.

Respect other people's boundaries, too. No bullying, harassment, pressure, or asking someone to keep harmful secrets. A yes to talking about a topic is not permission for every request, and anyone can change their mind.

Reports are reviewed by the Kine administrator, who can read server message history for moderation. Kine is not monitored constantly and cannot promise to detect every unsafe interaction. Reporting helps us respond, but it is not an emergency service.
""";

    /// <summary>
    /// A single sentence, kept separate from Text, stating what the reader confirms.
    /// </summary>
    public const string Acceptance = "I have read this safety guidance. I understand that I can say no, stop a conversation, report concerns, and ask a trusted adult for help.";
}
