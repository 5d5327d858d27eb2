namespace Valbenix.Desktop;

/// <summary>The genders offered in the profile's Gender list, grouped; "Other" lets the person type their own.</summary>
public static class GenderChoices
{
    /// <summary>
    /// Resolve skips the entry named "Other", so a saved "other" resolves to null like any typed-in
    /// gender. Names match case-insensitively after trimming.
    /// </summary>
    public static readonly IReadOnlyList<GenderChoice> All =
    [
        new("Woman", "Common"),
        new("Man", "Common"),
        new("Nonbinary", "Common"),
        new("Transgender Woman", "Transgender"),
        new("Transgender Man", "Transgender"),
        new("Genderqueer", "More Identities"),
        new("Genderfluid", "More Identities"),
        new("Agender", "More Identities"),
        new("Bigender", "More Identities"),
        new("Two-Spirit", "More Identities"),
        new("Questioning", "More Identities"),
        new("Other", "Other"),
    ];

    /// <summary>The listed choice whose name is the saved gender (ignoring case), or null for an empty or typed-in gender.</summary>
    public static GenderChoice? Resolve(string? gender) =>
        string.IsNullOrWhiteSpace(gender) ? null
        : All.FirstOrDefault(choice => choice.Name != "Other" && string.Equals(choice.Name, gender.Trim(), StringComparison.OrdinalIgnoreCase));
}
