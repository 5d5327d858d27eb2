/*
 * Holds the fixed community, consent, conduct and privacy texts the app displays, mostly as
 * compile-time string constants, plus a few members that assemble longer texts at run time.
 * Several constants are aliases of ConsentAgreement, and several longer notices repeat the same
 * sections word for word as separate literals rather than joining the shorter constants. The
 * composed path runs from CommunityStatements through CommunityValues into AboutCommunity, which
 * CommunityFor returns for adults. For minors, CommunityFor returns YouthCommunity plus a fixed
 * teen paragraph instead. Nothing changes after static initialization; the statement list is built
 * once and exposed read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valbenix;

/// <summary>Community, consent, and privacy texts shown in the app (short name Kine).</summary>
public static class Branding
{
    /// <summary>
    /// Single-paragraph disclaimer with no heading line. Like every const here, its value is copied
    /// into each referencing assembly at compile time, so a changed text only appears in callers
    /// that are rebuilt.
    /// </summary>
    public const string FanNotice = "Kine is an unofficial, fan-made app, not affiliated with or endorsed by The Pokémon Company, Nintendo, Game Freak, or Creatures. Pokémon names, characters, and artwork belong to their respective owners. Distribution will stop if a rights holder requests removal.";
    /// <summary>
    /// Version tag kept as its own literal. Nothing in this class derives it from ConsentAgreement,
    /// YouthCommunity or the other conduct texts, so editing those texts leaves this value as it
    /// was unless it is edited too.
    /// </summary>
    public const string ConductVersion = "2026-11-09.6";
    /// <summary>
    /// Youth-facing statement: a heading line ending in one newline, then a single paragraph.
    /// CommunityFor(false) appends a blank line and a fixed teen paragraph after it. Its wording
    /// resembles CommunityWelcome and CommunityIntroduction, but it is a separate literal, so edits
    /// to those never reach it.
    /// </summary>
    public const string YouthCommunity =
        "Here’s What We Stand For\n" +
        "Kine is a free-spirited, noncommercial Pokémon fan community. Built with neurodivergent people in mind, it welcomes everyone. "
        + "Our community includes neurodivergent people. We value honest discussion, clear communication, and respect for different ways of communicating. "
        + "Be kind. No bullying, harassment, or discrimination. "
        + "Respect people’s identities, privacy, and boundaries. You can say no, change your mind, leave a conversation, remove a friend, report a message, or ask for help. Never pressure anyone to share personal details or content. Serious or repeated harm can mean a permanent ban.";
    /// <summary>
    /// Source text for three aliases: YouthConduct, ConductText and ConsentText are consts set to
    /// this value. All four therefore always hold the same string, and editing this one literal
    /// changes every one of them.
    /// </summary>
    public const string ConsentAgreement =
        "Kine operates on mutual consent. I agree to respect the boundaries other people ask me to respect, including their choices about topics, images, and personal information. I will not pressure, bully, harass, or exploit anyone. I understand that violating these boundaries may result in a ban.";
    /// <summary>
    /// Three paragraphs separated by blank lines with no uppercase heading line, unlike the
    /// sectioned privacy notices further down. No other member here concatenates it, so it reaches
    /// the user only through direct references.
    /// </summary>
    public const string WhyConsentMatters =
        "Consent helps people feel comfortable and stay in control of their conversations. It must be freely given, specific to what is happening, and something either person can change.\n\n"
        + "Being friends, sharing an interest, or choosing a setting is not permission for everything. Silence, a delayed reply, or not saying no does not mean yes. Ask if you are unsure; accept no or a change of mind without pressure.\n\n"
        + "Ordinary conversation does not need a formal question before every sentence. Pay attention to the context and what someone tells you. If they ask you to stop, change the subject, or keep something private, respect that boundary. Settings help communicate choices; they do not replace listening to each other. You can still ask a trusted person or support for help if someone makes you feel unsafe.";
    /// <summary>
    /// Alias of ConsentAgreement, not a distinct youth text, so minors and adults read the same
    /// agreement through this name.
    /// </summary>
    public const string YouthConduct = ConsentAgreement;
    /// <summary>
    /// Another const alias of ConsentAgreement; because it is resolved at compile time it cannot
    /// drift from the source constant.
    /// </summary>
    public const string ConductText = ConsentAgreement;
    /// <summary>
    /// Combined privacy notice whose first sections repeat UsagePrivacyNotice,
    /// ContributionPrivacyNotice and NewCommunicationPrivacyNotice word for word, followed by a
    /// profiles and friend-request section found only here. For example, UsagePrivacyNotice plus a
    /// blank line plus ContributionPrivacyNotice plus a blank line plus
    /// NewCommunicationPrivacyNotice reproduces this text up to the PROFILES heading. That
    /// repetition is typed out, not built from those constants. A wording change in any of those
    /// sections therefore has to be made both here and in the standalone constant for the two to
    /// keep matching.
    /// </summary>
    public const string ProfilePrivacyNotice =
        "APP ACTIVITY\n" +
        "Kine records which tabs, subtabs, and dialogs you use, when you use them, and how long you are actively using them. "
        + "Activity events are linked to your signed-in account and an app session. Leaving a window open in the background or being idle is not counted as active use. "
        + "These events do not include your message text, typed input, conversation names, or the contents of dialogs. "
        + "Robin Vale and authorized moderators can view totals and charts over a selected time period to understand which features are used and improve the app. Analytics are not available to other users. "
        + "Individual activity events become eligible for deletion after 90 days and are removed by periodic cleanup. This activity collection does not monitor other applications.\n\n"
        + "OPTIONAL CONTRIBUTIONS\n"
        + "Kine records when you open Support Kine and choose a payment provider, including the time, provider, and amount selected when available. "
        + "These events use a random visit identifier; when you are signed in, they can be linked to your account. A click is not proof of a payment. "
        + "Where a configured provider sends a verified confirmation, the host can match the contribution to that visit and record its transaction reference, amount, currency, and payment status. "
        + "Some providers cannot confirm payments to Kine, so those clicks remain unconfirmed. Robin Vale can review this activity to understand support for the project. "
        + "Kine does not collect your card or bank credentials. Contributions are optional and do not change your access to the app.\n\n"
        + "PRIVATE CHOICES AND SHARING\n"
        + "Your gender is private. Sharing it with a particular friend in one-to-one Messages requires your explicit approval; general consent defaults do not publish it. Requests, approvals, declines, and withdrawals are stored for that relationship. Gender does not appear on public profiles, posts, group chats, or interest discovery. You can withdraw approval, but this cannot erase something already seen.\n\n"
        + "Basic Messages can be set to Yes, Ask Me First, or No. Ask Me First requires a request and your approval before that friend can start sending personal messages. Accepting a request does not send their saved draft automatically. The host stores these requests, decisions, and revisions. You can separately turn off new friend requests or group invitations in Setup. These account settings are stored on the host and do not remove existing friends, conversations, or pending requests.\n\n"
        + "MESSAGE DELIVERY AND READ RECEIPTS\n"
        + "The host records message delivery acknowledgements from recipient devices. Delivered means a message record reached encrypted client storage; it does not promise that every attachment has downloaded. "
        + "Read sharing is off by default. If you turn it on, senders can see read status for eligible new messages after their content is displayed. Room senders see counts. Turning read sharing off stops sharing and hides earlier read counts. "
        + "These indicators cannot prove that someone understood a message. Your private unread reminders are separate.\n\n"
        + "POSTS AND AUDIENCES\n"
        + "Personal posts, comments, replies, edits, image attachments, and their dates are stored on the host. The author chooses an audience for each new post: Public, Friends, Friends Except, or a named group of selected friends. Audience choices and named-group membership can change later; access is checked again as content loads. A public post can be visible to other signed-in members, including teens, subject to age restrictions. Private family labels, feed-mute choices, and named audience groups are not displayed as public profile information. Notifications are checked against current access and receiving choices. Offline clients and previously delivered operating-system notifications cannot be recalled immediately.\n\n"
        + "IMAGES, DOWNLOADS, AND CAPTURE\n"
        + "Uploaded personal images and normalized previews are encrypted on the host and in the app's local cache. Deleting an image or its post removes ordinary access after synchronization; retained encrypted moderation records remain available to the host administrator. Replaced and removed profile photos are also retained in an encrypted moderation archive. Downloading an image outside the app requires the image owner's permission as well as current viewing and age permissions. A saved download is a normal file outside Kine's protected cache. Withdrawing permission or deleting content cannot recall previously saved files.\n\n"
        + "Screenshots and recording use a separate mutual setting for each conversation. Kine displays a notice when capture is mutually allowed. Moderators may capture content they are already authorized to view; this exception grants no access to additional conversations. TEST windows allow capture. Windows protection applies only to supported capture methods and cannot prevent every recorder, a modified client, or an external camera. Consent changes take effect when clients receive them; content already captured cannot be recalled.\n\n"
        + "UPCOMING FEATURES\n"
        + "The host stores official upcoming-feature titles, descriptions, and each account's thumbs-up choices. Other users see vote totals, not a list of voters. Signed-in users can open public feature discussions and read comments and replies, including the author's display name and posting time. Comment reactions and the display names of people who reacted are also visible in that discussion. Comments are shared with adults and teens; follow community rules and do not post private information. Comment text is encrypted on the host. Deleted comments are hidden from ordinary discussion views, while retained encrypted records and reports remain available for moderation. Administrators and moderators manage official entries and can remove comments. New feature suggestions go directly to Robin Vale.\n\n"
        + "PROFILES AND FRIEND REQUEST CONTEXT\n"
        + "Your profile shows your display name. You choose who can see your introduction and About Me, profile photo, and interests separately: Only Me, Friends, or Kine Members. Kine Members means eligible signed-in members, not everyone on the internet. Within the audience you choose for interests, shared interests are highlighted and your other selected interests can also be seen. The interests audience applies to your profile, interest discovery, and interests shared in Messages; appearing in interest discovery also requires your discovery setting to be enabled. Profiles do not disclose your location, email address, or birth date. You can edit your biography and remove optional profile content. Adult accounts can upload a profile photo. Kine removes image metadata and keeps an encrypted, cleaned copy of your photo, plus a smaller preview. These copies display your current profile photo and its profile-update post. Replacing your profile photo keeps the cleaned copies used by earlier profile-photo posts, subject to their current audience and deletion settings. The unprocessed upload is discarded after these copies are created. Teen accounts cannot upload or view uploaded profile photos. Teens who enable Pokémon can choose catalog artwork as their profile avatar; its visibility follows their profile-photo audience. Pokémon avatars are hidden when Pokémon features are turned off. Other viewers’ image choices and age restrictions control whether a photo appears or can be deliberately revealed.\n\n"
        + "A friend request can show how someone found you, such as through an interest or a particular post. The host stores the source type and references needed for that context, not a quoted copy of the post. Context links are checked against current access and deletion rules; inaccessible or deleted content is not exposed through the request. Profile information and request context are available to Robin Vale, the host administrator, for operating and moderating Kine.";
    /// <summary>
    /// Standalone activity section: uppercase heading, one newline, then one paragraph with no
    /// trailing newline. Code that joins it with other sections must add the separating blank line
    /// itself, as the copy inside ProfilePrivacyNotice does.
    /// </summary>
    public const string UsagePrivacyNotice =
        "APP ACTIVITY\n" +
        "Kine records which tabs, subtabs, and dialogs you use, when you use them, and how long you are actively using them. "
        + "Activity events are linked to your signed-in account and an app session. Leaving a window open in the background or being idle is not counted as active use. "
        + "These events do not include your message text, typed input, conversation names, or the contents of dialogs. "
        + "Robin Vale and authorized moderators can view totals and charts over a selected time period to understand which features are used and improve the app. Analytics are not available to other users. "
        + "Individual activity events become eligible for deletion after 90 days and are removed by periodic cleanup. This activity collection does not monitor other applications.";
    /// <summary>
    /// Same layout as UsagePrivacyNotice: heading line, one paragraph, no trailing separator. Its
    /// text is also duplicated inside ProfilePrivacyNotice.
    /// </summary>
    public const string ContributionPrivacyNotice =
        "OPTIONAL CONTRIBUTIONS\n" +
        "Kine records when you open Support Kine and choose a payment provider, including the time, provider, and amount selected when available. "
        + "These events use a random visit identifier; when you are signed in, they can be linked to your account. A click is not proof of a payment. "
        + "Where a configured provider sends a verified confirmation, the host can match the contribution to that visit and record its transaction reference, amount, currency, and payment status. "
        + "Some providers cannot confirm payments to Kine, so those clicks remain unconfirmed. Robin Vale can review this activity to understand support for the project. "
        + "Kine does not collect your card or bank credentials. Contributions are optional and do not change your access to the app.";
    /// <summary>
    /// Multi-section notice in which each new section begins after a blank line with its own
    /// uppercase heading. Some headings cover two paragraphs, such as the private-choices and the
    /// images-and-capture sections. The whole text is duplicated inside ProfilePrivacyNotice,
    /// between the contributions section and the profiles section.
    /// </summary>
    public const string NewCommunicationPrivacyNotice =
        "PRIVATE CHOICES AND SHARING\n" +
        "Your gender is private. Sharing it with a particular friend in one-to-one Messages requires your explicit approval; general consent defaults do not publish it. Requests, approvals, declines, and withdrawals are stored for that relationship. Gender does not appear on public profiles, posts, group chats, or interest discovery. You can withdraw approval, but this cannot erase something already seen.\n\n"
        + "Basic Messages can be set to Yes, Ask Me First, or No. Ask Me First requires a request and your approval before that friend can start sending personal messages. Accepting a request does not send their saved draft automatically. The host stores these requests, decisions, and revisions. You can separately turn off new friend requests or group invitations in Setup. These account settings are stored on the host and do not remove existing friends, conversations, or pending requests.\n\n"
        + "MESSAGE DELIVERY AND READ RECEIPTS\n"
        + "The host records message delivery acknowledgements from recipient devices. Delivered means a message record reached encrypted client storage; it does not promise that every attachment has downloaded. "
        + "Read sharing is off by default. If you turn it on, senders can see read status for eligible new messages after their content is displayed. Room senders see counts. Turning read sharing off stops sharing and hides earlier read counts. "
        + "These indicators cannot prove that someone understood a message. Your private unread reminders are separate.\n\n"
        + "POSTS AND AUDIENCES\n"
        + "Personal posts, comments, replies, edits, image attachments, and their dates are stored on the host. The author chooses an audience for each new post: Public, Friends, Friends Except, or a named group of selected friends. Audience choices and named-group membership can change later; access is checked again as content loads. A public post can be visible to other signed-in members, including teens, subject to age restrictions. Private family labels, feed-mute choices, and named audience groups are not displayed as public profile information. Notifications are checked against current access and receiving choices. Offline clients and previously delivered operating-system notifications cannot be recalled immediately.\n\n"
        + "IMAGES, DOWNLOADS, AND CAPTURE\n"
        + "Uploaded personal images and normalized previews are encrypted on the host and in the app's local cache. Deleting an image or its post removes ordinary access after synchronization; retained encrypted moderation records remain available to the host administrator. Replaced and removed profile photos are also retained in an encrypted moderation archive. Downloading an image outside the app requires the image owner's permission as well as current viewing and age permissions. A saved download is a normal file outside Kine's protected cache. Withdrawing permission or deleting content cannot recall previously saved files.\n\n"
        + "Screenshots and recording use a separate mutual setting for each conversation. Kine displays a notice when capture is mutually allowed. Moderators may capture content they are already authorized to view; this exception grants no access to additional conversations. TEST windows allow capture. Windows protection applies only to supported capture methods and cannot prevent every recorder, a modified client, or an external camera. Consent changes take effect when clients receive them; content already captured cannot be recalled.\n\n"
        + "UPCOMING FEATURES\n"
        + "The host stores official upcoming-feature titles, descriptions, and each account's thumbs-up choices. Other users see vote totals, not a list of voters. Signed-in users can open public feature discussions and read comments and replies, including the author's display name and posting time. Comment reactions and the display names of people who reacted are also visible in that discussion. Comments are shared with adults and teens; follow community rules and do not post private information. Comment text is encrypted on the host. Deleted comments are hidden from ordinary discussion views, while retained encrypted records and reports remain available for moderation. Administrators and moderators manage official entries and can remove comments. New feature suggestions go directly to Robin Vale.";
    /// <summary>
    /// Version tag for the privacy texts, independent of ConductVersion. It is a plain literal, so
    /// changing any notice above or below does not change it automatically.
    /// </summary>
    public const string PrivacyVersion = "2026-11-11.2";
    /// <summary>
    /// Three paragraphs with no uppercase heading line of their own, unlike the sectioned notices.
    /// PrivacySummary restates parts of it in separate wording that is kept in step only by hand.
    /// </summary>
    public const string ModerationPrivacyNotice =
        "Robin Vale is the sole person working on this project and its host administrator. Private-message review is reserved for the administrator, not ordinary moderators. The access policy permits review only in response to a report, a message flagged by local safety screening when that screening is enabled, or account restoration. Report-based investigations are available now; separate investigation workflows for automated flags and account restoration are planned. Administrator access and moderation actions are recorded. Robin’s purpose is protecting people, identifying exploitation and child predators, and providing relevant evidence to the appropriate authorities, not intruding on your personal life.\n\n"
        + "Closed and Invite Only groups are not exempt from moderation: the administrator can review reported private-group content. Ordinary moderators currently review eligible public-origin content only; their role does not unlock private messages or private-group history.\n\n"
        + "The host holds the keys needed to decrypt history. These access rules do not make history end-to-end encrypted or make unauthorized host access technically impossible.";
    /// <summary>
    /// Two unheaded paragraphs. RoomsPrivacyNotice refers readers to this text by the title Planned
    /// Local Safety Screening, and that title occurs only in that reference, not here. Renaming how
    /// this notice is presented means updating that sentence as well.
    /// </summary>
    public const string PlannedSafetyScreeningPrivacyNotice =
        "Local AI safety screening across server communications is planned and is not active in this release. Once enabled, it is intended to examine communications stored or delivered through Kine, including one-to-one messages, public and private group messages, posts, comments, replies, edits, and supported image content, for potential abuse, exploitation, and other community-safety concerns. The model will run locally on the host; this screening path is intended not to send communication content to a cloud AI provider. A flag will prompt human review, not establish that someone has done anything wrong.\n\n"
        + "The host may retain screening results, reasons, relevant context, content and revision references, and model identifiers to support review. Automated screening can miss harmful material or flag harmless material. It is not a guarantee of safety, consent, or accurate judgment. Safety Signals and Community Guidance currently prepare the rules and context for that future work; they do not activate screening.";
    /// <summary>
    /// One-line summary of points from ModerationPrivacyNotice and
    /// PlannedSafetyScreeningPrivacyNotice. It is independent text, so consistency with those two
    /// depends on editing all three together.
    /// </summary>
    public const string PrivacySummary = "Privacy in brief: Private-message review is administrator-only. The access policy allows a report, a future local safety-screening flag, or account restoration to initiate review. Report-based investigations are available now; the other investigation workflows and all-communications AI screening are planned. Deleted messages and edits remain in an encrypted moderation archive. This is not end-to-end encryption.";

    /// <summary>
    /// Longest sectioned notice: uppercase headings each followed by one newline, with sections
    /// separated by blank lines. Some paragraphs carry no heading and continue under the previous
    /// one, such as interest discovery under PUBLIC MODERATION, and the screening pointer and the
    /// reveal paragraph under ROOM CONTENT. Splitting it by headings alone would attach those
    /// paragraphs to the preceding section.
    /// </summary>
    public const string RoomsPrivacyNotice =
        "PUBLIC ROOMS, GROUPS, AND DISCOVERY\n" +
        "Hashtag and Nearby Chats and Open groups are public within Kine: other signed-in users, including adults and teens, can enter and read permitted posts. Open groups appear in group discovery with their names and member counts. Posting there shares your display name, message, and its date with those readers. A room is not a private conversation just because you enter it from an interest or a place. Invite Only and Closed groups are not listed in public group discovery. Members can invite current friends to Invite Only groups. Nobody can invite someone into a Closed group until its access setting changes. Invitations disclose the group name, access mode, and inviter to the recipient, who can accept or decline. Current members can change access for Open and Invite Only groups. Only the current leader can change a Closed group’s access; contact Robin Vale if the group needs a new leader. New group members can read permitted messages from when they join. Access to earlier messages requires a request and approval from every other current member. Messages written by former members remain unavailable to the newcomer, even after approval. Until access is granted, the newcomer cannot scroll into the earlier history. Changing a group to Open lets new members join, but does not automatically give them earlier history. Copies already seen or retained by members cannot be recalled by changing access. The host stores room names, access modes, and revisions, topics or places, membership, invitations and responses, earlier-history requests and decisions, pins, read markers, messages, edits, attachments, and reports. Adult private groups show shared Group Consent and member acknowledgment status. Every member must acknowledge the current agreement before new messages or edits; changes to membership, access, or shared boundaries can require renewed agreement. Individual non-shared preferences are not displayed as part of Group Consent. The host stores shared agreement versions and acknowledgments. Groups involving teens keep mandatory age protections. Message and attachment content is encrypted on the host, but Robin Vale, the host administrator, can decrypt it for moderation. Room metadata is not all encrypted. Deleted room messages and edits remain in the host's encrypted moderation history under the same retention policy as other messages.\n\n"
        + "PUBLIC CHAT PRESENCE\n"
        + "Public chats show display names under Active when people are currently viewing the chat and marked Online. Elsewhere lists other joined members; location chats show only recent visitors. Away and Offline do not appear as Active. Offline visitors are omitted from location chat lists. The host temporarily keeps chat-view activity in memory to update these lists; changes may take a short time to appear. These lists do not reveal private pins or saved places.\n\n"
        + "VIDEO LINKS\n"
        + "Kine checks message links and redirects through the host to apply video receiving settings. The destination sites may receive requests from the host during these checks. Hovering over or focusing a permitted YouTube link asks the host to retrieve the video title, and your app requests its thumbnail directly from YouTube, which receives your network address and the requested thumbnail. Opening a link uses your browser and the destination website’s privacy practices. Kine has no way to know whether a video is safe or appropriate for your viewing. Use your own discretion.\n\n"
        + "PUBLIC MODERATION\n"
        + "Robin Vale, the administrator, can grant or revoke the Moderator role. Moderators can review eligible public-room reports and retained reported text, respond to reporters, and remove public messages. Their role does not grant access to private conversations, private group history, or private report details, including reasons that could quote private content. Public moderation access requires both current public-room access and public message origin; changing a private group to Open does not expose its earlier private-origin history to moderators. Administrator access remains separate. Role grants and revocations, public report reads, and moderation actions are audited with account identifiers and timestamps. Applicable age restrictions still apply to moderator views.\n\n"
        + "Interest discovery is optional and is selected by default. When enabled, other signed-in users can find your display name and selected interests and send a friend request. Discovery includes both adults and teens. Counts and popularity include eligible people whose discovery setting is enabled, excluding the person viewing the list. Turning discovery off removes you from subsequent discovery results and counts, but cannot erase something someone already saw. Your existing friends can still see your interests.\n\n"
        + "MANUALLY CHOSEN PLACES\n"
        + "Nearby Chats starts with an empty place search. Kine does not use GPS, your IP address, or a map provider to guess or prepopulate your location. Everyone can manually browse named places and neighborhoods. A place you browse or a room you pin is not a declaration that you live there. Adults can explicitly save one optional personal place privately; this choice is encrypted on the host, can be cleared, and is not displayed to other users. Teen accounts cannot save a personal location. Room pins, read markers, and posts can still associate an account with a place's public room. Avoid posting a home address, school, routine, or other identifying details. The host stores a shared open-data place catalog and cached distances for browsing; these are not device-location readings.\n\n"
        + "ROOM CONTENT AND YOUR CHOICES\n"
        + "Automatic topic screening is not active in this release. Messages in public rooms and private groups appear without automatic screening. Kine cannot automatically tell whether every post respects your topic preferences, and unwanted or upsetting content may be visible. Public rooms are shared by adults and teens. Mandatory age, profanity, and uploaded-image restrictions still apply, as do available content-category and receiving-setting controls. Extra permissions granted to an individual friend do not apply to public rooms. Reporting and moderation remain available.\n\n"
        + "See Planned Local Safety Screening for the intended future scope across server communications.\n\n"
        + "Where a post is hidden by an available content control, an age-permitted, deliberate one-time reveal offers a choice. Mandatory age restrictions cannot be bypassed by reveal. Respect other people's boundaries, avoid sharing identifying details, and report concerning posts. Robin Vale, the host administrator, can review retained reported content even when a reader cannot reveal it.";
    /// <summary>
    /// Single unheaded paragraph. The ages and rules it states are text only; nothing in this class
    /// checks or enforces them.
    /// </summary>
    public const string AgePrivacyNotice =
        "Chosen presence and the last interaction time inside Kine support optional automatic Away status; this does not record typing content or activity in other apps. Your self-reported birth date is encrypted on the host and is not shown to friends. It is used to enforce age limits, not to verify identity. Accounts require age 13 or older. People aged 13–17 can use basic chat, trusted Pokémon artwork, trading, and interests; adult topics and uploaded-image exchange are unavailable. Accounts with missing age information remain restricted until private age setup. Uploaded images require both people to be 18 or older. Messages containing profanity are rejected when either account is under 18 or awaiting age setup. Between adults, recipients can choose to mask profanity in their view with asterisks. Older stored content may be redacted when viewed. Adult choices remain off until selected, including after turning 18. Robin Vale, the host administrator, can decrypt this information to operate the service; contact support for a birth-date correction.";
    /// <summary>
    /// Uppercase heading, then two paragraphs separated by a blank line. The last paragraph ends
    /// with a space after its final sentence, which shows up in anything appended directly after
    /// this constant.
    /// </summary>
    public const string LocalVaultPrivacyNotice =
        "LOCAL HISTORY AND OPTIONAL SUPPORT ATTACHMENTS\n" +
        "Each signed-in account’s local history uses its own random encryption key and a separate random wrapping secret, protected locally with Windows user-bound data protection. Kine manages these secrets; they are not your sign-in password. The host stores an encrypted recovery package containing both vault secrets. Account sign-in passwords remain one-way hashes. This protects stored files, but software controlling your signed-in Windows account or an unlocked Kine process may still access content.\n\n"
        + "If you choose Attach Local History for a support request, Kine explains what will be included and asks for confirmation before sending an encrypted snapshot of that account’s local history. It can contain direct messages, their edit history, unsent drafts, and group drafts. It excludes image files, sign-in credentials, encryption credentials, filesystem paths, and other accounts. Only an administrator can recover the authorized attachment for its matching support request, with a recorded reason and audit trail. Authorization expires after 24 hours or when the attachment is removed. Expired attachment payloads are removed in bounded cleanup during support-attachment activity, so storage can outlast access. Encrypted recovery packages and audit records remain for recovery and accountability. ";
    /// <summary>
    /// Heading followed by five paragraphs separated by blank lines, only the first of which sits
    /// under a heading. The closing interests paragraph covers ground similar to the profiles
    /// section of ProfilePrivacyNotice but is a separate literal.
    /// </summary>
    public const string AccessPrivacyNotice =
        "SIGN-IN SECURITY\n" +
        "Kine records encrypted sign-in observations, including time, connection IP information, app installation identity, and the platform and running version reported by the client. These descriptions can be inaccurate and are not proof of a physical device or a successful installation. When a sign-in uses a device or IP address not previously recorded for your account, Kine queues a security email with a link to your authenticated Sessions page. That page shows open and closed sessions and lets you revoke access and block the associated installation and IP address from signing into your account. This account-specific block does not block another person from signing into their own account. Older sessions may have incomplete device or IP information. Version history records changes in the version reported by running clients; it does not prove that an update was installed. Security emails use the configured email provider and may be retried after delivery failures.\n\n"
        + "Robin Vale’s Kine host records requests that reach it, including failed sign-ins and registrations: UTC time, outcome, route category, known account, authentication status, client version, and the app installation identifier when supplied. Connection IP addresses are recorded; a forwarded visitor IP is accepted only from the explicitly configured trusted local Tailscale proxy. Otherwise the host records the observed connection address without claiming it identifies the visitor. Access metadata containing IP addresses is encrypted and available only to Robin Vale for security review. Access records are eligible for automatic deletion after 90 days, with hourly bounded cleanup while requests arrive; older records can remain until cleanup completes. Passwords, authentication tokens, message bodies, query strings, and raw download invitation codes are not included in these access records. Interrupted requests can have an unknown outcome.\n\n"
        + "A random app installation identity is stored using Windows user-bound encryption, or an HttpOnly browser cookie for web sign-up. The host stores a hash of its credential and links the identifier to successfully authenticated accounts. Robin Vale may block a known installation as well as an account; this can affect other accounts using that installation. Installation/account associations and moderation decisions are retained for ongoing enforcement unless the retention policy changes. This is not hardware fingerprinting: a new PC, cleared app data, or a client without an identity may not be linkable. Sharing an IP address alone does not cause an account or installation ban. No remote uninstall or device administration occurs.\n\n"
        + "To help fix connection and installation problems, Kine records the failure type, time, app version, installation identifier, and outcome. These records do not include your messages, reports, or other written content.\n\n"
        + "Optional interest selections are stored for your account. Your profile privacy choice controls who can see them: Only Me, Friends, or Kine Members. People within that audience can see your selected interests, with shared interests shown first; discovery also requires your discovery setting to be enabled. Matching ignores capitalization; existing interest labels use the spelling and capitalization in the shared catalog. Labels contributed to the shared interest-suggestion dictionary remain without attribution even after you remove your selection, so a disappearing suggestion does not identify who removed it.";

    /// <summary>
    /// Chooses the community text by the adult flag. True returns AboutCommunity, rebuilt on each
    /// call from CommunityValues, the image rules, the collection text and the AI statement. False
    /// returns YouthCommunity, a blank line, then a fixed teen paragraph, so the non-adult result
    /// never contains CommunityStatements or any other AboutCommunity section. For example,
    /// CommunityFor(false) starts with the youth heading line and ends with the sentence saying
    /// chat history is not end-to-end encrypted.
    /// </summary>
    public static string CommunityFor(bool adult) => adult
        ? AboutCommunity
        : YouthCommunity + "\n\n"
            + "Teens can chat, collect and trade Pokémon, and share interests. Uploaded-image exchanges and adult content are unavailable in conversations involving anyone under 18. Respect boundaries, never pressure anyone, and report worrying messages. Robin Vale, the host administrator, can review message history for moderation; chat history is not end-to-end encrypted.";

    /// <summary>A community statement with its heading, text, and icon path geometry.</summary>
    public sealed record CommunityStatement(string Heading, string Text, string Geometry);

    /// <summary>
    /// Built once during static initialization and wrapped with Array.AsReadOnly, so callers can
    /// enumerate and index the entries but cannot add, remove or replace them; the backing array is
    /// not exposed. The records are positional, so their properties are init-only and entries
    /// cannot be altered after construction. List order is display order, because CommunityValues
    /// emits the statements in exactly this sequence. The first and seventh entries carry the
    /// identical Geometry string.
    /// </summary>
    public static IReadOnlyList<CommunityStatement> CommunityStatements { get; } = Array.AsReadOnly(new[]
    {
        new CommunityStatement(
            "Honest Discussion",
            "We value honest discussion. Say what you mean, ask when something is unclear, and make room for different ways of communicating. You can disagree while respecting another person’s identity, privacy, and boundaries.",
            "M3,4 L36,4 36,29 21,29 11,37 11,29 3,29 Z M11,13 L28,13 M11,21 L28,21"),
        new CommunityStatement(
            "Against Patriarchy",
            "Men have dominated human history for far too long. We stand for equal voice, bodily autonomy, and freedom from patriarchal control. No gender is entitled to power over another.",
            "M4,12 L36,12 M4,28 L36,28"),
        new CommunityStatement(
            "Against War",
            "We oppose war and the military-industrial complex that profits from weapons and prolonged conflict while people pay with their lives, homes, and futures. War, capitalism, and fascism reinforce one another. We stand for peace, care, and human dignity over profit and domination.",
            "M20,2 A18,18 0 1 0 20,38 A18,18 0 1 0 20,2 M20,2 L20,38 M20,20 L6,32 M20,20 L34,32"),
        new CommunityStatement(
            "Anti-Capitalist",
            "People before profit. We reject concentrated corporate power and the idea that every community needs to become a business.",
            "M3,13 L18,3 33,13 M4,16 L32,16 M8,18 L8,32 M18,18 L18,32 M28,18 L28,32 M3,35 L33,35 M1,39 L37,1"),
        new CommunityStatement(
            "Critical Of AI. Honest About Using It.",
            "We are critical of AI and the concentrated power behind it. A human product manager designed Kine. AI tools assisted development; that use is disclosed, not hidden.",
            "M9,9 L29,9 29,29 9,29 Z M14,2 L14,9 M24,2 L24,9 M14,29 L14,36 M24,29 L24,36 M2,14 L9,14 M2,24 L9,24 M29,14 L36,14 M29,24 L36,24 M15,16 C15,10 25,10 24,17 C24,21 19,19 19,24 M19,27 L19,28"),
        new CommunityStatement(
            "Billionaires Aren’t Heroes",
            "Hoarding obscene wealth while other people struggle is nothing to celebrate. Billionaire ego trips can fuck off—this is a community app.",
            "M8,10 C8,3 31,3 31,10 C31,17 8,17 8,10 M8,10 L8,21 C8,28 31,28 31,21 L31,10 M8,21 L8,31 C8,38 31,38 31,31 L31,21 M2,39 L38,1"),
        new CommunityStatement(
            "Opposition To Israel And Zionism",
            "We oppose the existence of the State of Israel, its government's actions, Zionism, and the ongoing genocide of the Palestinian people. This opposition concerns the state, its ideology, and support for those actions—not Jewish identity, ethnicity, or religion. Jewish people who oppose Israel and Zionism are not the target of this statement.",
            "M3,4 L36,4 36,29 21,29 11,37 11,29 3,29 Z M11,13 L28,13 M11,21 L28,21"),
        new CommunityStatement(
            "No Fascism. No Master-Race Ideology.",
            "Nazis and other fascists: fuck off. We reject master-race ideology. No person is worth less because of their ethnicity or religion.",
            "M5,11 A5,5 0 1 0 15,11 A5,5 0 1 0 5,11 M25,11 A5,5 0 1 0 35,11 A5,5 0 1 0 25,11 M2,31 L2,25 C2,17 18,17 18,25 L18,31 M22,31 L22,25 C22,17 38,17 38,25 L38,31 M14,34 L26,34 M14,39 L26,39")
    });

    /// <summary>
    /// Recomputed on every read rather than cached, so it always reflects the current
    /// CommunityStatements. With the eight entries above it yields the introduction, a blank line,
    /// eight heading-and-text blocks separated by blank lines, another blank line, and then the
    /// host line.
    /// </summary>
    public static string CommunityValues
    {
        get
        {
            // Each statement becomes its heading, one newline, then its text; Geometry does not
            // appear in this text form. Select is lazy, so the projection actually runs inside the
            // string.Join below.
            var shared = CommunityStatements
                .Select(value => value.Heading + "\n" + value.Text);
            // Joins the blocks with blank lines and frames them with the introduction and host
            // text. If the statement list were empty, the result would be the introduction, four
            // newlines, then the host line, because both surrounding separators are still added.
            return
                CommunityIntroduction + "\n\n" +
                string.Join("\n\n", shared) + "\n\n" +
                CommunityHost;
        }
    }

    /// <summary>
    /// Same sentences as the first paragraph of CommunityIntroduction, typed twice rather than
    /// shared, so editing one leaves the other unchanged.
    /// </summary>
    public const string CommunityWelcome =
        "Built with neurodivergent people in mind. Everyone is welcome. Our community includes neurodivergent people, and we value honest discussion, clear communication, and respect for individual boundaries.";
    /// <summary>
    /// Identical to the text of the Honest Discussion entry in CommunityStatements. That entry has
    /// its own literal, so changing this constant does not change what CommunityValues or
    /// AboutCommunity output.
    /// </summary>
    public const string HonestDiscussion =
        "We value honest discussion. Say what you mean, ask when something is unclear, and make room for different ways of communicating. You can disagree while respecting another person’s identity, privacy, and boundaries.";
    /// <summary>
    /// Opening of CommunityValues, and so of the adult text from AboutCommunity. It holds two
    /// paragraphs and no heading, because AboutCommunity writes its own heading line just before
    /// it.
    /// </summary>
    public const string CommunityIntroduction =
        "Built with neurodivergent people in mind. Everyone is welcome. Our community includes neurodivergent people, and we value honest discussion, clear communication, and respect for individual boundaries.\n\n"
        + "A community, not a cash grab. Kine is a noncommercial fan project, not a money-making business. For people who grew up with Pokémon and still want a familiar face to bring a message from a friend.";
    /// <summary>
    /// Closing line of CommunityValues, appended after the last statement block with one blank line
    /// between them.
    /// </summary>
    public const string CommunityHost =
        "Hosted by Robin Vale, a neurodivergent product manager and developer, and a goth trans girl witch whose practice focuses on hope and love.";
    /// <summary>
    /// Placed in AboutCommunity directly after CommunityValues. It carries its own uppercase
    /// heading, whereas the heading for CommunityValues comes from AboutCommunity. It has three
    /// paragraphs separated by blank lines.
    /// </summary>
    public const string CommunityImageRules =
        "CHAT, IMAGES, AND YOUR CHOICES\n" +
        "Kine runs on mutual consent. Respect other people’s boundaries; bullying, pressure, exploitation, and repeated violations can lead to a permanent ban. Adults agree on conversation boundaries before messaging. Conversations involving teens use basic messaging with mandatory age protections; teens cannot exchange uploaded images or enable adult content.\n\n"
        + "Images you choose not to open stay inside a Poké Ball. An age-eligible adult can confirm a one-time reveal; closing the viewer returns the image to its closed placeholder. The app keeps private image data in its encrypted local cache, not a normal pictures folder. Encryption does not make screenshots or extraction by someone controlling the device impossible. Server history is encrypted but the host can decrypt it for recovery and moderation; this is not end-to-end encryption.\n\n"
        + "Topic choices communicate boundaries, not blanket permission. You can change your mind, and a shared interest never means you owe someone a conversation, image, relationship, or meeting.";
    /// <summary>
    /// Fourth name for ConsentAgreement, alongside YouthConduct and ConductText; all resolve to the
    /// same compile-time string.
    /// </summary>
    public const string ConsentText = ConsentAgreement;
    /// <summary>
    /// Last part of AboutCommunity. The heading above it is added by AboutCommunity, because this
    /// text has none.
    /// </summary>
    public const string CommunityAiStatement =
        "AI is a bane to humanity. But it exists, and we use the tools of our oppressors to crush evil in all forms.";
    /// <summary>
    /// Carries its own uppercase heading, and AboutCommunity places it between CommunityImageRules
    /// and the AI section.
    /// </summary>
    public const string CollectionFuture =
        "POKÉMON AND OUR FUTURE\n" +
        "Kine is an unofficial fan project and is not approved or endorsed by The Pokémon Company. If The Pokémon Company asks us to remove Pokémon content, we will remove it. Our intention is to continue Kine as a communication app and introduce another collection mechanic. That replacement is a plan, not a completed feature; its details are still to be decided.";

    /// <summary>
    /// Rebuilt on every read in a fixed order: a heading line, CommunityValues, the image rules,
    /// the collection text, then an AI heading and statement, with each part separated by a blank
    /// line. Because CommunityValues is also computed, each read enumerates CommunityStatements
    /// again, and repeated reads return equal but separately allocated strings.
    /// </summary>
    public static string AboutCommunity => "ABOUT Kine\n" + CommunityValues + "\n\n" + CommunityImageRules + "\n\n" + CollectionFuture + "\n\nABOUT AI\n" + CommunityAiStatement;

}
