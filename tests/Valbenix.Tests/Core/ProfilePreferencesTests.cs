/*
 * Tests ProfilePreferences: Validate trims the gender and custom pronouns and refuses bad values.
 * Selected lists the checked pronoun sets in a fixed order: He, She, They, then the custom set.
 * Also tests PronounSet.Example.
 */
namespace Valbenix.Tests.Core;

public class ProfilePreferencesTests
{
    /// <summary>
    /// The spaces around "xe" and "xemself" let the test show that Validate trims them.
    /// </summary>
    static readonly PronounSet Xe = new(" xe ", "xem", "xyr", "xyrs", "xemself ", false);

    [Fact]
    public void Validate_trims_and_Selected_lists_the_chosen_sets_in_order()
    {
        var prefs = new ProfilePreferences("  Nonbinary ", HeHim: false, SheHer: true, TheyThem: true, Other: true, Custom: Xe).Validate();

        Assert.Equal("Nonbinary", prefs.Gender);
        // HeHim is unchecked, so the list is She, They, then the trimmed custom set.
        Assert.Equal([PronounSet.She, PronounSet.They, new PronounSet("xe", "xem", "xyr", "xyrs", "xemself", false)], prefs.Selected());
    }

    [Fact]
    public void Unchecked_custom_pronouns_are_kept_but_not_selected()
    {
        // Blank custom pronouns pass while Other is unchecked, and are left out of Selected.
        var prefs = new ProfilePreferences("", HeHim: true, Custom: new PronounSet("", "", "", "", "", false)).Validate();
        Assert.Equal([PronounSet.He], prefs.Selected());
    }

    [Fact]
    public void Validate_refuses_bad_gender_or_custom_pronouns()
    {
        // Refused: a 101-character gender, a line break, Other without usable custom forms, a
        // blank form, and a 41-character form.
        Assert.Throws<ArgumentException>(() => new ProfilePreferences(new string('g', 101)).Validate());
        Assert.Throws<ArgumentException>(() => new ProfilePreferences("a\nb").Validate());
        Assert.Throws<ArgumentException>(() => new ProfilePreferences(Other: true).Validate());
        Assert.Throws<ArgumentException>(() => new ProfilePreferences(Other: true, Custom: Xe with { Reflexive = " " }).Validate());
        Assert.Throws<ArgumentException>(() => new ProfilePreferences(Other: true, Custom: Xe with { Object = new string('x', 41) }).Validate());
    }

    [Fact]
    public void Example_uses_each_form_and_the_verb_agreement()
    {
        // "They" takes "are" and the reflexive "themself".
        Assert.Equal("They are here. I greeted them. This is their Pokémon. It is theirs. They chose it for themself.", PronounSet.They.Example);
        Assert.Equal("She is here. I greeted her. This is her Pokémon. It is hers. She chose it for herself.", PronounSet.She.Example);
    }
}
