/*
 * Exercises GameTrafficPhaseClassifier.Decide. It maps one snapshot of session state, destination
 * class, traffic volume, connections and quiet time to a decision: next phase, traffic class, a
 * boolean flag and a reason code. Each theory row changes the Gameplay baseline with `with` just
 * enough to reach one branch. Putting competing conditions in one row shows which branch is
 * checked first.
 */
using QuasaZo.Shared.Routing;

namespace QuasaZo.Tests.Shared;

public sealed class GameTrafficPhaseClassifierTests
{
    /// <summary>
    /// The baseline reaches the approved dynamic-game branch. The session is active, the
    /// destination is unprotected, the window of 0 bytes is under the 1000-byte threshold, the
    /// phase is not patching, the process is running, the policy is approved and a new connection
    /// is seen.
    /// </summary>
    private static readonly GameTrafficPhaseInput Gameplay = new(
        CurrentPhase: "gameplay_fixed",
        GameSessionActive: true,
        ProtectedFixedDestination: false,
        DestinationTrafficClass: "dynamic_game",
        WindowBytes: 0,
        PatchThresholdBytes: 1000,
        ActiveDestinationConnections: 0,
        QuietDuration: TimeSpan.Zero,
        RequiredQuietDuration: TimeSpan.Zero,
        GameProcessRunning: true,
        DestinationPolicyApproved: true,
        NewConnectionObserved: true);

    [Fact]
    public void ApprovedDynamicGameDestinationMaySwitchOnNewConnection()
    {
        var decision = GameTrafficPhaseClassifier.Decide(Gameplay);

        // Record equality compares all four decision fields at once.
        Assert.Equal(new GameTrafficPhaseDecision("gameplay_dynamic", "dynamic_game", true, "approved_game_new_connection"), decision);
    }

    /// <summary>
    /// Several rows show where the threshold and case rules fall. A window of exactly 1000 bytes
    /// reaches the 1000-byte threshold, so equality counts as a download. The class match ignores
    /// case, as "DYNAMIC_DOWNLOAD" shows. An unapproved download destination, or a class of
    /// "fixed", stops at patch_candidate. In the patching phase, draining waits on two conditions:
    /// 5 s of 10 s quiet is not enough, and one open connection still blocks after 30 s. Once 10 s
    /// of 10 s quiet passes with no connections, a stopped game process sends the seat back to
    /// launching. With no new connection, the approved game destination waits instead of switching.
    /// </summary>
    public static TheoryData<GameTrafficPhaseInput, GameTrafficPhaseDecision> Branches => new()
    {
        // An ended session wins even over a protected destination.
        { Gameplay with { GameSessionActive = false, ProtectedFixedDestination = true },
            new("exit", "fixed", false, "game_session_ended") },
        // A protected destination stays fixed however much it downloads.
        { Gameplay with { ProtectedFixedDestination = true, WindowBytes = 5000 },
            new("login", "fixed", true, "protected_fixed_destination") },
        { Gameplay with { WindowBytes = 1000, DestinationTrafficClass = "dynamic_download", DestinationPolicyApproved = false },
            new("patch_candidate", "fixed", false, "download_threshold_requires_approval") },
        { Gameplay with { WindowBytes = 1000, DestinationTrafficClass = "fixed" },
            new("patch_candidate", "fixed", false, "download_threshold_requires_approval") },
        { Gameplay with { WindowBytes = 1000, DestinationTrafficClass = "DYNAMIC_DOWNLOAD" },
            new("patching", "dynamic_download", true, "approved_patch_new_connection") },
        { Gameplay with { WindowBytes = 1000, DestinationTrafficClass = "dynamic_download", NewConnectionObserved = false },
            new("patching", "dynamic_download", false, "wait_for_new_patch_connection") },
        // Draining: no connections left, but 5 s of the required 10 s quiet.
        { Gameplay with { CurrentPhase = "patching", QuietDuration = TimeSpan.FromSeconds(5), RequiredQuietDuration = TimeSpan.FromSeconds(10) },
            new("patching", "dynamic_download", false, "wait_for_patch_connection_drain") },
        { Gameplay with { CurrentPhase = "patching", ActiveDestinationConnections = 1, QuietDuration = TimeSpan.FromSeconds(30), RequiredQuietDuration = TimeSpan.FromSeconds(10) },
            new("patching", "dynamic_download", false, "wait_for_patch_connection_drain") },
        { Gameplay with { CurrentPhase = "patching", QuietDuration = TimeSpan.FromSeconds(10), RequiredQuietDuration = TimeSpan.FromSeconds(10), GameProcessRunning = false },
            new("launching", "fixed", false, "waiting_for_game_process") },
        { Gameplay with { NewConnectionObserved = false },
            new("gameplay_dynamic", "dynamic_game", false, "wait_for_new_game_connection") },
        // A threshold of 0 is floored at 1, so an empty window is no download.
        { Gameplay with { PatchThresholdBytes = 0, DestinationPolicyApproved = false },
            new("gameplay_fixed", "fixed", true, "gameplay_default_fixed") },
    };

    /// <summary>
    /// MemberData supplies each row as its own test case.
    /// </summary>
    [Theory]
    [MemberData(nameof(Branches))]
    public void BranchesApplyInOrder(GameTrafficPhaseInput input, GameTrafficPhaseDecision expected)
        => Assert.Equal(expected, GameTrafficPhaseClassifier.Decide(input));
}
