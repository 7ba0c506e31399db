/*
 * Decides whether an installed program's version string falls inside a version range or matches a
 * single CPE version. Each input is parsed into its runs of digits and also into a NuGetVersion
 * when NuGet accepts the whole trimmed string. Comparisons use NuGet ordering only when both sides
 * have a NuGetVersion, and otherwise compare the digit lists. Strings with no digits fall back to
 * comparing only their lowercase letters and digits, and a blank, "*" or "-" CPE version matches
 * anything.
 */
using System.Text;
using System.Collections.Generic;
using NuGet.Versioning;

namespace AssetCollector.Services;

internal static class VersionRangeMatcher
{
    /// <summary>
    /// VersionRelease compares the version numbers and the prerelease label but ignores build
    /// metadata, so "1.0.0+a" equals "1.0.0+b".
    /// </summary>
    private static readonly IVersionComparer NuGetComparer = VersionComparer.VersionRelease;

    /// <summary>
    /// Without any bound, the result is equality with cpeVersion. With bounds, each non-blank bound
    /// is applied, a bound with no digits is ignored, and a software version with no digits fails.
    /// For example, "2.5" with startIncluding "2.0" and endExcluding "3.0" is in range, while "3.0"
    /// fails the exclusive end.
    /// </summary>
    public static bool IsSoftwareVersionInRange(
        string softwareVersion,
        string startIncluding,
        string startExcluding,
        string endIncluding,
        string endExcluding,
        string cpeVersion = "")
    {
        var hasRange = !string.IsNullOrWhiteSpace(startIncluding)
                       || !string.IsNullOrWhiteSpace(startExcluding)
                       || !string.IsNullOrWhiteSpace(endIncluding)
                       || !string.IsNullOrWhiteSpace(endExcluding);

        if (!hasRange)
        {
            if (string.IsNullOrWhiteSpace(cpeVersion) || cpeVersion == "*" || cpeVersion == "-")
            {
                return true;
            }

            return IsEquivalentVersion(softwareVersion, cpeVersion);
        }

        var value = ParseVersionValue(softwareVersion);
        if (!value.HasValue)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(startIncluding))
        {
            var startInc = ParseVersionValue(startIncluding);
            if (startInc.HasValue && Compare(value, startInc) < 0)
            {
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(startExcluding))
        {
            var startExc = ParseVersionValue(startExcluding);
            if (startExc.HasValue && Compare(value, startExc) <= 0)
            {
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(endIncluding))
        {
            var endInc = ParseVersionValue(endIncluding);
            if (endInc.HasValue && Compare(value, endInc) > 0)
            {
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(endExcluding))
        {
            var endExc = ParseVersionValue(endExcluding);
            if (endExc.HasValue && Compare(value, endExc) >= 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Compares digit lists as prefixes in either direction and never uses NuGet ordering. For
    /// example, "10.2.1" and "10.2" match, while "10.3" does not match "10.2.1".
    /// </summary>
    public static bool IsLikelySameVersion(string softwareVersion, string cpeVersion)
    {
        if (string.IsNullOrWhiteSpace(cpeVersion) || cpeVersion == "*" || cpeVersion == "-")
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(softwareVersion))
        {
            return false;
        }

        var left = ParseVersionValue(softwareVersion);
        var right = ParseVersionValue(cpeVersion);
        if (left.HasValue && right.HasValue)
        {
            return StartsWith(left.NumericParts, right.NumericParts) || StartsWith(right.NumericParts, left.NumericParts);
        }

        // Used when either side has no digits. For example, "beta" and "Beta-2" become "beta" and
        // "beta2", and the first is a prefix of the second, so they match.
        var softwareLoose = NormalizeLoose(softwareVersion);
        var cpeLoose = NormalizeLoose(cpeVersion);
        return softwareLoose.StartsWith(cpeLoose, StringComparison.OrdinalIgnoreCase)
               || cpeLoose.StartsWith(softwareLoose, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses NuGet equality when both sides parse as NuGet versions. Otherwise it compares digit
    /// lists with trailing zeros dropped; for example, "v1.2.0" (rejected by NuGet) becomes [1,2]
    /// and equals "1.2". Strings with no digits compare by their letters and digits, ignoring case.
    /// </summary>
    public static bool IsEquivalentVersion(string softwareVersion, string cpeVersion)
    {
        if (string.IsNullOrWhiteSpace(cpeVersion) || cpeVersion == "*" || cpeVersion == "-")
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(softwareVersion))
        {
            return false;
        }

        var left = ParseVersionValue(softwareVersion);
        var right = ParseVersionValue(cpeVersion);

        if (left.HasValue && right.HasValue)
        {
            if (left.NuGet != null && right.NuGet != null)
            {
                return NuGetComparer.Compare(left.NuGet, right.NuGet) == 0;
            }

            var normalizedLeft = TrimTrailingZeros(left.NumericParts);
            var normalizedRight = TrimTrailingZeros(right.NumericParts);
            return CompareNumeric(normalizedLeft, normalizedRight) == 0;
        }

        var softwareLoose = NormalizeLoose(softwareVersion);
        var cpeLoose = NormalizeLoose(cpeVersion);
        return string.Equals(softwareLoose, cpeLoose, StringComparison.OrdinalIgnoreCase);
    }

    private static bool StartsWith(IReadOnlyList<int> version, IReadOnlyList<int> prefix)
    {
        if (prefix.Count > version.Count)
        {
            return false;
        }

        for (var index = 0; index < prefix.Count; index++)
        {
            if (version[index] != prefix[index])
            {
                return false;
            }
        }

        return true;
    }

    private static int Compare(VersionValue left, VersionValue right)
    {
        if (left.NuGet != null && right.NuGet != null)
        {
            return NuGetComparer.Compare(left.NuGet, right.NuGet);
        }

        return CompareNumeric(left.NumericParts, right.NumericParts);
    }

    /// <summary>
    /// Missing parts count as 0, so [1,2] equals [1,2,0] and [1,2] is less than [1,2,1].
    /// </summary>
    private static int CompareNumeric(IReadOnlyList<int> left, IReadOnlyList<int> right)
    {
        var max = Math.Max(left.Count, right.Count);
        for (var index = 0; index < max; index++)
        {
            var leftValue = index < left.Count ? left[index] : 0;
            var rightValue = index < right.Count ? right[index] : 0;
            if (leftValue != rightValue)
            {
                return leftValue < rightValue ? -1 : 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// For example, [1,0,3,0,0] becomes [1,0,3], and an all-zero list becomes empty.
    /// </summary>
    private static IReadOnlyList<int> TrimTrailingZeros(IReadOnlyList<int> parts)
    {
        var last = parts.Count - 1;
        while (last >= 0 && parts[last] == 0)
        {
            last--;
        }

        if (last < 0)
        {
            return Array.Empty<int>();
        }

        var trimmed = new int[last + 1];
        for (var index = 0; index <= last; index++)
        {
            trimmed[index] = parts[index];
        }

        return trimmed;
    }

    /// <summary>
    /// Input with no digits gives Empty, whose HasValue is false, so callers treat it as unparsed
    /// whatever NuGet would say.
    /// </summary>
    private static VersionValue ParseVersionValue(string value)
    {
        var numericParts = ParseVersion(value);
        if (numericParts.Count == 0)
        {
            return VersionValue.Empty;
        }

        if (NuGetVersion.TryParse(value?.Trim(), out var nugetVersion))
        {
            return new VersionValue(nugetVersion, numericParts);
        }

        return new VersionValue(null, numericParts);
    }

    /// <summary>
    /// Collects each run of digits and ignores everything else, so "1.2-beta3" gives [1,2,3]. A run
    /// too long for int is dropped.
    /// </summary>
    private static List<int> ParseVersion(string value)
    {
        var parts = new List<int>();
        if (string.IsNullOrWhiteSpace(value))
        {
            return parts;
        }

        var token = new StringBuilder();

        foreach (var character in value)
        {
            if (char.IsDigit(character))
            {
                token.Append(character);
                continue;
            }

            if (token.Length > 0)
            {
                if (int.TryParse(token.ToString(), out var tokenValue))
                {
                    parts.Add(tokenValue);
                }

                token.Clear();
            }
        }

        if (token.Length > 0 && int.TryParse(token.ToString(), out var finalValue))
        {
            parts.Add(finalValue);
        }

        return parts;
    }

    private static string NormalizeLoose(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Pairs the optional NuGet parse with the digit list; HasValue depends only on the digit list.
    /// </summary>
    private readonly struct VersionValue
    {
        public static readonly VersionValue Empty = new(null, Array.Empty<int>());

        public VersionValue(NuGetVersion? nuGet, IReadOnlyList<int> numericParts)
        {
            NuGet = nuGet;
            NumericParts = numericParts;
        }

        public NuGetVersion? NuGet { get; }

        public IReadOnlyList<int> NumericParts { get; }

        public bool HasValue => NumericParts.Count > 0;
    }
}
