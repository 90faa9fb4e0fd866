/*
 * Decides which phase a game session's traffic is in, which traffic class to use and whether a
 * route change is allowed now. Decide checks the input in a fixed order and returns at the first
 * case that matches: session ended, protected destination, download over threshold, patch still
 * draining, no game process, approved dynamic game destination, then a fixed gameplay default. The
 * drain case only holds when the caller passes "patching" as CurrentPhase.
 */
namespace QuasaZo.Shared.Routing;

public sealed record GameTrafficPhaseInput(
    string CurrentPhase,
    bool GameSessionActive,
    bool ProtectedFixedDestination,
    string DestinationTrafficClass,
    long WindowBytes,
    long PatchThresholdBytes,
    int ActiveDestinationConnections,
    TimeSpan QuietDuration,
    TimeSpan RequiredQuietDuration,
    bool GameProcessRunning,
    bool DestinationPolicyApproved,
    bool NewConnectionObserved);

public sealed record GameTrafficPhaseDecision(
    string Phase,
    string TrafficClass,
    bool RouteChangeAllowed,
    string Reason);

public static class GameTrafficPhaseClassifier
{
    public static GameTrafficPhaseDecision Decide(GameTrafficPhaseInput input)
    {
        if (!input.GameSessionActive)
        {
            return new GameTrafficPhaseDecision("exit", "fixed", false, "game_session_ended");
        }

        if (input.ProtectedFixedDestination)
        {
            return new GameTrafficPhaseDecision(
                "login",
                "fixed",
                input.NewConnectionObserved,
                "protected_fixed_destination");
        }

        // Math.Max(1, ...) stops a zero or negative threshold from counting an empty window as a
        // download; with threshold 0 and 0 window bytes, the test is 0 >= 1, which is false.
        var downloadObserved = input.WindowBytes >= Math.Max(1, input.PatchThresholdBytes);
        var dynamicDownload = input.DestinationTrafficClass.Equals("dynamic_download", StringComparison.OrdinalIgnoreCase);

        // A download over the threshold stays on the fixed route unless it is both approved and
        // classed dynamic_download; for example, an approved destination classed "dynamic_game"
        // still lands here.
        if (downloadObserved && (!input.DestinationPolicyApproved || !dynamicDownload))
        {
            return new GameTrafficPhaseDecision(
                "patch_candidate",
                "fixed",
                false,
                "download_threshold_requires_approval");
        }

        // Only approved dynamic_download traffic reaches this case, so the route may change only
        // on a new connection.
        if (downloadObserved && dynamicDownload)
        {
            return new GameTrafficPhaseDecision(
                "patching",
                "dynamic_download",
                input.NewConnectionObserved,
                input.NewConnectionObserved
                    ? "approved_patch_new_connection"
                    : "wait_for_new_patch_connection");
        }

        // Patching is held while connections remain or the quiet time is too short. This comes
        // before the game-process check, so a session still draining a patch does not drop to
        // launching.
        if (input.CurrentPhase.Equals("patching", StringComparison.OrdinalIgnoreCase) &&
            (input.ActiveDestinationConnections > 0 || input.QuietDuration < input.RequiredQuietDuration))
        {
            return new GameTrafficPhaseDecision(
                "patching",
                "dynamic_download",
                false,
                "wait_for_patch_connection_drain");
        }

        if (!input.GameProcessRunning)
        {
            return new GameTrafficPhaseDecision("launching", "fixed", false, "waiting_for_game_process");
        }

        if (input.DestinationPolicyApproved &&
            input.DestinationTrafficClass.Equals("dynamic_game", StringComparison.OrdinalIgnoreCase))
        {
            return new GameTrafficPhaseDecision(
                "gameplay_dynamic",
                "dynamic_game",
                input.NewConnectionObserved,
                input.NewConnectionObserved
                    ? "approved_game_new_connection"
                    : "wait_for_new_game_connection");
        }

        return new GameTrafficPhaseDecision(
            "gameplay_fixed",
            "fixed",
            input.NewConnectionObserved,
            "gameplay_default_fixed");
    }
}
