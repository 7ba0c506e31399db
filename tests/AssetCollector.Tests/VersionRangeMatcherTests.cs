using AssetCollector.Services;

namespace AssetCollector.Tests;

/// <summary>
/// The version rules that matching and the CVE lists rest on.
/// </summary>
public sealed class VersionRangeMatcherTests
{
    [Theory]
    // No bound: a blank or wildcard CPE version takes any version, else the versions must be equivalent.
    [InlineData("", "", "", "", "", "*", true)]
    [InlineData("5.0.0", "", "", "", "", "5.0", true)]
    [InlineData("5.1", "", "", "", "", "5.0", false)]
    // Including bounds take their own version, excluding bounds do not.
    [InlineData("2.0", "2.0", "", "", "", "", true)]
    [InlineData("1.9", "2.0", "", "", "", "", false)]
    [InlineData("2.0.0", "", "2.0", "", "", "", false)]
    [InlineData("2.0.1", "", "2.0", "", "", "", true)]
    [InlineData("3.1", "", "", "3.1", "", "", true)]
    [InlineData("3.1.1", "", "", "3.1", "", "", false)]
    [InlineData("3.1", "", "", "", "3.1", "", false)]
    [InlineData("3.0.9", "", "", "", "3.1", "", true)]
    // Parts compare as numbers, a prerelease comes before its release, and a bound ignores the CPE version.
    [InlineData("1.10", "1.9", "", "", "", "", true)]
    [InlineData("2.0.0-beta", "2.0", "", "", "", "", false)]
    [InlineData("1.2.3.4.5", "", "", "", "1.2.3.5", "", true)]
    [InlineData("4.0", "", "", "", "5.0", "1.0", true)]
    // A version without digits is outside every range; a bound without digits is no bound.
    [InlineData("", "", "", "", "5.0", "", false)]
    [InlineData("beta", "1.0", "", "", "", "", false)]
    [InlineData("1.0", "abc", "", "", "", "", true)]
    public void IsSoftwareVersionInRangeChecksEachBound(
        string version, string startIncluding, string startExcluding, string endIncluding, string endExcluding, string cpeVersion, bool expected)
    {
        Assert.Equal(expected, VersionRangeMatcher.IsSoftwareVersionInRange(version, startIncluding, startExcluding, endIncluding, endExcluding, cpeVersion));
    }

    [Theory]
    [InlineData("1.0", "-", true, true)]
    [InlineData("", "1.0", false, false)]
    // Trailing zeros do not count, also past the four parts a NuGet version holds.
    [InlineData("5", "5.0.0", true, true)]
    [InlineData("1.2.3.4.0.0", "1.2.3.4", true, true)]
    [InlineData("1.0.0-rc1", "1.0.0", false, true)]
    // Likely-same takes either side as a prefix of the other, part by part.
    [InlineData("10.2.5", "10.2", false, true)]
    [InlineData("10.2", "10.2.5", false, true)]
    [InlineData("1.10", "1.1", false, false)]
    // Versions without digits compare their letters, ignoring case and punctuation.
    [InlineData("Nightly-Build", "nightlybuild", true, true)]
    [InlineData("nightly", "night", false, true)]
    public void EquivalentAndLikelySameVersions(string version, string cpeVersion, bool equivalent, bool likelySame)
    {
        Assert.Equal(
            (equivalent, likelySame),
            (VersionRangeMatcher.IsEquivalentVersion(version, cpeVersion), VersionRangeMatcher.IsLikelySameVersion(version, cpeVersion)));
    }
}
