/*
 * Turns free-text interests into a tidy display label and an uppercase comparison key, then
 * compares two label sets. Display cleans the text, title-cases it and restores known or
 * user-typed capitals, and Key uppercases the cleaned text. Normalize, Shared and Other all
 * compare through Key, so labels differing only in case or spacing count as one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Valbenix;

public record MutualInterests(Guid FriendId, List<string> Labels, string Version, List<string>? OtherLabels = null);
public static class InterestLabels
{
    /// <summary>
    /// Matched ignoring case, so "DND" or "Dnd" both become "DnD"; these spellings override
    /// whatever capitals the user typed.
    /// </summary>
    static readonly Dictionary<string, string> KnownSpellings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["d&d"]="D&D",["dnd"]="DnD",["rpg"]="RPG",["rpgs"]="RPGs",["ttrpg"]="TTRPG",["ttrpgs"]="TTRPGs",
        ["mmorpg"]="MMORPG",["mmorpgs"]="MMORPGs",["jrpg"]="JRPG",["jrpgs"]="JRPGs",["fps"]="FPS",
        ["rts"]="RTS",["tcg"]="TCG",["tcgs"]="TCGs",["ccg"]="CCG",["ccgs"]="CCGs",["pvp"]="PvP",
        ["pve"]="PvE",["lgbt"]="LGBT",["lgbtq"]="LGBTQ",["lgbtq+"]="LGBTQ+",["lgbtqia"]="LGBTQIA",
        ["lgbtqia+"]="LGBTQIA+",["emdr"]="EMDR",["ffxiv"]="FFXIV",["ffxvi"]="FFXVI",["ai"]="AI",
        ["vr"]="VR",["ar"]="AR",["adhd"]="ADHD",["asd"]="ASD",["asmr"]="ASMR",["diy"]="DIY",
        ["pc"]="PC",["pcs"]="PCs",["3d"]="3D",["2d"]="2D",["sql"]="SQL",["html"]="HTML",["css"]="CSS",
        ["ui"]="UI",["ux"]="UX",["c#"]="C#",["c++"]="C++",[".net"]=".NET",["api"]="API",["apis"]="APIs",
        ["iphone"]="iPhone",["ipad"]="iPad",["ios"]="iOS",["macos"]="macOS",["youtube"]="YouTube",
        ["tiktok"]="TikTok",["playstation"]="PlayStation",["xbox"]="Xbox",["ps4"]="PS4",
        ["ps5"]="PS5",["3ds"]="3DS"
    };
    /// <summary>
    /// FormKC folds compatibility characters such as full-width letters, and every whitespace run
    /// becomes a single space.
    /// </summary>
    static string Clean(string value) => Regex.Replace((value ?? "").Normalize(NormalizationForm.FormKC).Trim(), @"\s+", " ");
    public static string Display(string value)
    {
        var input = Clean(value);
        // Collects tokens the user wrote in capitals: after dropping one trailing lowercase "s",
        // the token needs 2–10 letters, all uppercase, so "NASA" and "PCs" qualify but "A" does
        // not. Duplicates differing only in case are removed before ToDictionary, which would
        // otherwise throw.
        var acronyms = Regex.Matches(input, @"\.Net|[\p{L}\p{N}]+(?:[&+#.][\p{L}\p{N}]+)*[+#]*").Select(static match => match.Value)
            .Where(static token => (token.EndsWith("s", StringComparison.Ordinal) ? token[..^1] : token)
                .Count(char.IsLetter) is >= 2 and <= 10 && (token.EndsWith("s", StringComparison.Ordinal) ? token[..^1] : token)
                .Where(char.IsLetter).All(char.IsUpper)).Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static token => token, static token => token, StringComparer.OrdinalIgnoreCase);
        var title = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(input.ToLowerInvariant());
        // Each title-cased token is looked up ignoring case, so "i like dnd and NASA" becomes "I
        // Like DnD And NASA".
        var display = Regex.Replace(title, @"\.Net|[\p{L}\p{N}]+(?:[&+#.][\p{L}\p{N}]+)*[+#]*", match =>
            KnownSpellings.GetValueOrDefault(match.Value, acronyms.GetValueOrDefault(match.Value, match.Value)));
        // If the rewrite changed anything beyond letter case, or runs past 80 characters, the
        // cleaned input is returned instead.
        return display.Length <= 80 && Key(display) == Key(input) ? display : input;
    }
    public static string Key(string value) => Clean(value).ToUpperInvariant();
    public static List<string> Normalize(IEnumerable<string>? values)
    {
        // Keyed by Key, so a later duplicate replaces an earlier spelling, and values come out in
        // ordinal key order.
        var output = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var value in values ?? [])
        {
            var label = Display(value);
            if (label.Length == 0) continue;
            if (label.Length > 80 || label.Any(char.IsControl)) throw new ArgumentException("Each interest must be 1–80 characters.");
            output[Key(label)] = label;
            // Checked after insertion, so repeated labels never count twice; the 101st distinct
            // label throws.
            if (output.Count > 100) throw new ArgumentException("Choose up to 100 interests.");
        }
        return [.. output.Values];
    }
    public static List<string> Shared(IEnumerable<string> first, IEnumerable<string> second)
    {
        var other = second.Select(Key).ToHashSet(StringComparer.Ordinal);
        // Labels keep the first list's spelling and sorted order.
        return Normalize(first).Where(label => other.Contains(Key(label))).ToList();
    }
    public static List<string> Other(IEnumerable<string> friendLabels, IEnumerable<string> shared)
    {
        var matches = shared.Select(Key).ToHashSet(StringComparer.Ordinal);
        return Normalize(friendLabels).Where(label => !matches.Contains(Key(label))).ToList();
    }
}
public record InterestVocabularyPage(List<string> Labels, string Next, bool HasMore);
public record InvestigationPerson(Guid UserId, string Username, string DisplayName);
public record InvestigationMessage(Guid Id, Guid SenderId, string Username, string DisplayName, DateTime At, int Revision, bool Deleted,
    List<MessageVersion> Versions, MessageAttachment? Attachment = null, Guid? RoomId = null, List<Guid>? AttachmentIds = null);
