/*
 * Names the six kinds of data sync logic handles; an unset value defaults to Playlist.
 */
namespace Core.SyncLogic
{
    public enum SyncDataType
    {
        Playlist,
        Shortlist,
        History,
        Preload,
        Filters,
        Settings
    }
}
