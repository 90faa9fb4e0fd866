/*
 * Holds a support level with a reason for each feature, plus an overall level, profile and
 * required actions.
 */
namespace QuasaZo.Shared.SystemInspection;

public enum InstallationSupportLevel
{
    Supported,
    Conditional,
    NotRecommended,
    Blocked,
}

public sealed record InstallationFeatureRecommendation(
    string Feature,
    InstallationSupportLevel Level,
    string Reason);

public sealed record InstallationRecommendation(
    InstallationSupportLevel OverallLevel,
    string Profile,
    IReadOnlyList<InstallationFeatureRecommendation> Features,
    IReadOnlyList<string> RequiredActions)
{
    /// <summary>
    /// Only Blocked prevents install; Conditional and NotRecommended still give true.
    /// </summary>
    public bool CanInstall => OverallLevel != InstallationSupportLevel.Blocked;
}
