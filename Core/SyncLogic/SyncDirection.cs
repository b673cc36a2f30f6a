/*
 * Names the two sync directions; an unset value defaults to Send, the first member.
 */
namespace Core.SyncLogic
{
    public enum SyncDirection
    {
        Send,
        Receive
    }
}
