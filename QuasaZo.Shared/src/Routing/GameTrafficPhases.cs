/*
 * Lists the string identifiers for the phases of game traffic, running from login through patching
 * and launch to gameplay and exit.
 */
namespace QuasaZo.Shared.Routing;

/// <summary>Lifecycle phases of game traffic.</summary>
public static class GameTrafficPhases
{
    public const string Login = "login";
    public const string PatchCandidate = "patch_candidate";
    public const string Patching = "patching";
    public const string Launching = "launching";
    public const string GameplayDynamic = "gameplay_dynamic";
    public const string GameplayFixed = "gameplay_fixed";
    public const string Exit = "exit";
}
