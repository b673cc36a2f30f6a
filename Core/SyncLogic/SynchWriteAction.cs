/*
 * Names the two sync write actions; an unset value defaults to Overwrite, the first member.
 */
namespace Core.SyncLogic
{
    public enum SynchWriteAction
    {
        Overwrite,
        Merge
    }
}
