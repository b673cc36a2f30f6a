/*
 * Names the two ways sync data moves; an unset value defaults to Filesystem.
 */
namespace Core.SyncLogic
{
    public enum SyncTransferMethod
    {
        Filesystem,
        Network
    }
}
