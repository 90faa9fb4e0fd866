/*
 * Carries yes/no and count signals about how a process relates to a game; IdentityChanged is false
 * when the caller omits it.
 */
namespace QuasaZo.Shared.Routing;

public sealed record ProcessAssociationEvidence(
    bool ExactDbSuPath,
    bool DbSuFileName,
    bool InsideKnownInstallRoot,
    bool DirectChildOfVerifiedProcess,
    bool DescendantOfVerifiedProcess,
    bool SignerAndProductMatch,
    int DistinctSessionCount,
    int DistinctSeatCount,
    int OtherGameCount,
    bool IsSystemOrQuasaZoProcess,
    bool IsCommonLauncherBrowserOrSecurity,
    bool IdentityChanged = false);
