/*
 * Gathers one matched row, its CPE diagnosis and its CVE list into read-only properties for a
 * detail view. Row-level values come from SoftwareCveMatchRow, while detection results and
 * candidate statistics come from the diagnosis. MatchSummary combines the reason code and detail,
 * or reports MATCHED when there is no reason code.
 */
using AssetCollector.Services;

namespace AssetCollector.ViewModels;

internal sealed class SoftwareMatchDetailViewModel
{
    public SoftwareMatchDetailViewModel(SoftwareCveMatchRow row, SoftwareCveMatchRepository.SoftwareCpeDiagnosis diagnosis, IReadOnlyList<CveMatchDetailRow> cves)
    {
        SoftwareName = row.SoftwareName;
        SoftwareVersion = row.SoftwareVersion;
        Publisher = row.Publisher;
        MatchStatus = row.MatchStatus;
        VersionMatch = row.VersionMatch;
        CveCount = row.CveCount;
        DetectedVendor = diagnosis.DetectedVendor;
        DetectedProduct = diagnosis.DetectedProduct;
        DetectedVersion = diagnosis.DetectedVersion;
        MatchedCpe23Uri = diagnosis.MatchedCpe23Uri;
        MatchedScore = diagnosis.MatchedScore;
        ReasonCode = diagnosis.ReasonCode;
        ReasonDetail = diagnosis.ReasonDetail;
        CandidateCount = diagnosis.CandidateCount;
        CoreTokenCandidateCount = diagnosis.CoreTokenCandidateCount;
        VersionMismatchCandidateCount = diagnosis.VersionMismatchCandidateCount;
        WildcardVersionCandidateCount = diagnosis.WildcardVersionCandidateCount;
        CandidateRows = diagnosis.Candidates;
        // A null CVE list becomes an empty array so CveRows is never null; CandidateRows gets no
        // such fallback and holds whatever the diagnosis supplies.
        CveRows = cves ?? Array.Empty<CveMatchDetailRow>();
    }

    public string SoftwareName { get; }

    public string SoftwareVersion { get; }

    public string Publisher { get; }

    public string MatchStatus { get; }

    public string VersionMatch { get; }

    public int CveCount { get; }

    public string DetectedVendor { get; }

    public string DetectedProduct { get; }

    public string DetectedVersion { get; }

    public string MatchedCpe23Uri { get; }

    public int MatchedScore { get; }

    public string ReasonCode { get; }

    public string ReasonDetail { get; }

    public int CandidateCount { get; }

    public int CoreTokenCandidateCount { get; }

    public int VersionMismatchCandidateCount { get; }

    public int WildcardVersionCandidateCount { get; }

    public IReadOnlyList<SoftwareCveMatchRepository.SoftwareCpeDiagnosisCandidate> CandidateRows { get; }

    public IReadOnlyList<CveMatchDetailRow> CveRows { get; }

    /// <summary>
    /// For example, ReasonCode "X" with detail "Y" gives "X: Y". A whitespace-only code counts as
    /// absent and gives MATCHED.
    /// </summary>
    public string MatchSummary
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(ReasonCode))
            {
                return ReasonCode + ": " + ReasonDetail;
            }

            return "MATCHED";
        }
    }
}
