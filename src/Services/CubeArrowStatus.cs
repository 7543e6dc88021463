/*
 * Maps a cube arrow state to localized status text by picking a language key and passing it to
 * Lang.L.
 */
namespace AionDropTracker.Services;
internal static class CubeArrowStatus
{
    /// <summary>
    /// Network-only mode overrides the state, and unlisted states such as Ready fall back to the
    /// unavailable key.
    /// </summary>
    internal static string Text(CubeArrowState state, bool networkOnly = false) => Lang.L(networkOnly ? "cubeArrowNetworkOnly"
        : state switch { CubeArrowState.WaitingPosition => "cubeArrowWaitingPosition",
            CubeArrowState.IdentityMismatch => "cubeArrowIdentityMismatch",
            CubeArrowState.UnvalidatedLayout => "cubeArrowUnvalidated",
            CubeArrowState.Confirming => "cubeArrowConfirming",
            CubeArrowState.NeedArrival => "cubeArrowNeedArrival",
            CubeArrowState.Unsupported => "cubeArrowUnsupported",
            _ => "cubeArrowUnavailable" });
}
