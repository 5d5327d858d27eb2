/*
 * Tests ContentPolicy, whose pieces form one path. Text is normalized, matched against whole
 * terms, and expanded with parent categories. Each category's mode is then looked up in the
 * preferences, with a per-friend override. Evaluate combines these modes into allowed or held, and
 * blocked phrases refuse a message outright. Also tests RetainedHistoryPolicy.Narrow, which merges
 * an old snapshot with current preferences.
 */
namespace Valbenix.Tests.Core;

public class ContentPolicyTests
{
    /// <summary>
    /// One fixed id is shared by all tests. Prefs files the friend preferences under it, so a fresh
    /// Guid sees only the defaults.
    /// </summary>
    static readonly Guid FriendId = Guid.NewGuid();

    /// <summary>
    /// Builds preferences with an empty phrase list and an empty friend map when those are omitted.
    /// Defaults are unlocked unless asked.
    /// </summary>
    static ContentPreferences Prefs(Dictionary<string, string> categories, bool strict = false, List<string>? phrases = null,
        FriendContentPreferences? friend = null, bool locked = false) =>
        new(categories, strict, phrases ?? [], friend is null ? [] : new() { [FriendId] = friend }, LockedDefaults: locked);

    /// <summary>
    /// The friend's strict value stays null unless a test passes one.
    /// </summary>
    static FriendContentPreferences Friend(Dictionary<string, string> categories, bool? strict = null, List<string>? phrases = null) =>
        new(categories, false, phrases ?? [], strict);

    [Fact]
    public void Normalize_folds_case_width_and_spacing() =>
        Assert.Equal("GO ON A DATE", ContentPolicy.Normalize("  go\ton   a\nＤＡＴＥ "));

    [Fact]
    public void Expand_adds_parents_in_order_and_skips_deprecated_labels()
    {
        // Labels are trimmed and lowercased, and parents are added. The listed deprecated labels
        // drop out silently, while an unknown label such as "weather" throws.
        Assert.Equal(["frontal-nudity", "nsfw", "nudity"], ContentPolicy.Expand([" Frontal-Nudity ", "politics", "profanity"]));
        Assert.Throws<ArgumentException>(() => ContentPolicy.Expand(["weather"]));
    }

    [Fact]
    public void Detect_finds_whole_terms_with_their_parents()
    {
        Assert.Equal(["dating", "romance", "romantic-propositions"], ContentPolicy.Detect("Want to GO ON A  date?"));
        // Words that only begin with other words produce no categories.
        Assert.Empty(ContentPolicy.Detect("The goddess posted a goreless, godly update"));
    }

    [Fact]
    public void Evaluate_takes_the_strictest_mode_of_the_categories()
    {
        var prefs = Prefs(new() { ["romance"] = "show", ["dating"] = "show", ["romantic-propositions"] = "ask" });

        var result = ContentPolicy.Evaluate(prefs, FriendId, null, "Want to go on a date?");

        Assert.True(result.Allowed);
        Assert.True(result.Held);
        // Categories adds "general" to what was detected. The strictest of show, show and ask is
        // ask, so the message is allowed but held.
        Assert.Equal(["dating", "general", "romance", "romantic-propositions"], result.Categories);
        Assert.Equal(["dating", "romance", "romantic-propositions"], result.DetectedCategories);
    }

    [Fact]
    public void Evaluate_blocks_unset_categories_and_blocked_phrases()
    {
        // With no modes set at all, "general" is still allowed and not held.
        var general = ContentPolicy.Evaluate(Prefs([]), FriendId, ["general"], "hello");
        Assert.True(general.Allowed);
        Assert.False(general.Held);

        // A detected category that has no mode set blocks the message.
        Assert.False(ContentPolicy.Evaluate(Prefs([]), FriendId, null, "I went to church").Allowed);
        // Blocked phrases are normalized like the text, so "  Red   PANDA " still matches "a red
        // panda!". A friend's own phrase list blocks too.
        Assert.False(ContentPolicy.Evaluate(Prefs([], phrases: ["  Red   PANDA "]), FriendId, null, "a red panda!").Allowed);
        Assert.False(ContentPolicy.Evaluate(Prefs([], friend: Friend([], phrases: ["panda"])), FriendId, null, "a red panda!").Allowed);
    }

    [Fact]
    public void Friend_choices_override_defaults_except_a_locked_yes_or_ask()
    {
        var opened = Prefs([], friend: Friend(new() { ["religion"] = "show" }));
        // The friend's choice applies only under that friend's id. Any other id gets null.
        Assert.Equal("show", ContentPolicy.EffectiveMode(opened, FriendId, "religion"));
        Assert.Null(ContentPolicy.EffectiveMode(opened, Guid.NewGuid(), "religion"));

        var unlocked = Prefs(new() { ["religion"] = "ask" }, friend: Friend(new() { ["religion"] = "block" }));
        Assert.Equal("block", ContentPolicy.EffectiveMode(unlocked, FriendId, "religion"));
        // With LockedDefaults set, the default "ask" wins over the friend's "block".
        Assert.Equal("ask", ContentPolicy.EffectiveMode(unlocked with { LockedDefaults = true }, FriendId, "religion"));
    }

    [Fact]
    public void Strict_reveal_holds_even_general_content()
    {
        // Strict reveal from the defaults, or from the matched friend, holds even plain general
        // content. The same friend setting has no effect for another id.
        Assert.True(ContentPolicy.Evaluate(Prefs([], strict: true), FriendId, ["general"], "").Held);
        Assert.True(ContentPolicy.Evaluate(Prefs([], friend: Friend([], strict: true)), FriendId, ["general"], "").Held);
        Assert.False(ContentPolicy.Evaluate(Prefs([], friend: Friend([], strict: true)), Guid.NewGuid(), ["general"], "").Held);
    }

    [Fact]
    public void Restriction_and_mode_map_each_other()
    {
        // Any unknown mode, such as "anything", maps to 2, the most restrictive level.
        Assert.Equal([0, 1, 2, 2], new[] { "show", "ask", "block", "anything" }.Select(ContentPolicy.Restriction));
        Assert.Equal(["show", "ask", "block"], new[] { 0, 1, 2 }.Select(ContentPolicy.Mode));
    }

    [Fact]
    public void Retained_history_narrows_to_the_stricter_of_then_and_now()
    {
        // Tracing the merge: violence is ask then and show now, so it narrows to ask. Romance is
        // show then and ask now, so it becomes ask. General has no current entry yet stays show.
        // Harm-abuse only exists now, so it drops. Dating is show on both sides but still comes
        // out ask.
        var snapshot = new ContentSummary(new() { ["general"] = "show", ["romance"] = "show", ["dating"] = "show", ["violence"] = "ask", ["religion"] = "show" }, false);
        var current = Prefs(new() { ["romance"] = "ask", ["dating"] = "show", ["harm-abuse"] = "show", ["violence"] = "show", ["gore"] = "show" });

        var narrowed = RetainedHistoryPolicy.Narrow(snapshot, current);

        // religion is no longer allowed now, gore never was then: both drop out.
        Assert.Equal(new Dictionary<string, string> { ["general"] = "show", ["romance"] = "ask", ["dating"] = "ask", ["violence"] = "ask" }, narrowed.Categories);
        Assert.False(narrowed.StrictReveal);

        // Strict reveal now turns general from show to ask and carries StrictReveal into the
        // result.
        var strict = RetainedHistoryPolicy.Narrow(snapshot, current with { StrictReveal = true });
        Assert.Equal("ask", strict.Categories["general"]);
        Assert.True(strict.StrictReveal);
    }
}
