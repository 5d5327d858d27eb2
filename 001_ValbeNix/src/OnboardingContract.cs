/*
 * Onboarding and age-setup records plus age rules: whole-year age, registration only at 13 or
 * older, and adult content categories.
 */
namespace Valbenix;

public record OnboardingStatus(bool InterestsCompleted, bool ConsentsCompleted);
public record OnboardingStep(string Step);

public record AgeSetup(DateOnly BirthDate);
public record AgeStatus(bool SetupRequired, bool CanExchangeImages, bool IsAdult);

public static class AgeRules
{
    /// <summary>
    /// Subtracts one until this year's birthday arrives: born 15 June and checked 14 June fourteen
    /// years later gives 14 - 1 = 13.
    /// </summary>
    public static int Age(DateOnly birthDate, DateOnly today) =>
        today.Year - birthDate.Year - (birthDate.AddYears(today.Year - birthDate.Year) > today ? 1 : 0);

    /// <summary>
    /// A birth date after today fails before age is compared.
    /// </summary>
    public static bool CanRegister(DateOnly birthDate, DateOnly today) =>
        birthDate <= today && Age(birthDate, today) >= 13;

    public static readonly HashSet<string> AdultCategories = new()
    {
        "nsfw", "nudity", "waist-up-nudity", "frontal-nudity", "exposed-genitals",
        "sexual-discussion", "explicit-sex", "propositions", "sexual-propositions", "gore"
    };
}
