using System.Linq;

namespace ZenviTro.Core;

/// <summary>
/// A locally editable profile. The name and voice can be changed freely.
/// </summary>
public sealed record LearnerProfile(string Name = "", string Audio = "hi")
{
    public static LearnerProfile Clean(string? name, string audio)
    {
        // Null becomes empty; control characters are dropped before trimming.
        var cleaned = new string((name ?? string.Empty)
            .Where(c => !char.IsControl(c))
            .ToArray()).Trim();
        // Truncates after trimming, and trims again so a cut name never ends in a space.
        if (cleaned.Length > 40) cleaned = cleaned[..40].TrimEnd();

        // Any audio value besides "en" falls back to "hi".
        return new LearnerProfile(cleaned, audio == "en" ? "en" : "hi");
    }
}
