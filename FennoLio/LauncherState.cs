/*
 * Lists the launcher's modes, from installing and searching through patching to playing.
 */
namespace FennoLio
{
    public enum LauncherState
    {
        Install,
        Search,
        Update,
        Patching,
        Repair,
        Play
    }
}
