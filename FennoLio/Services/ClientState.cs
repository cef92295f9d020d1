/*
 * Classifies the local client as missing, damaged, outdated or ready to run.
 */
namespace FennoLio.Services
{
    public enum ClientState
    {
        NotInstalled,
        NeedsRepair,
        NeedsUpdate,
        Ready
    }
}
