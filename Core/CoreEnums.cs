namespace Core
{
    public enum TrackListType
    {
        None,
        Playlist,
        Shortlist
    }

    /// <summary>
    /// Which tracks the lists show; All and JustTracksAndStems are the same view.
    /// </summary>
    public enum MusicFileTypes
    {
        All,
        JustTracks,
        JustStems,
        JustTracksAndStems = All
    }

    public enum JobActionResult
    {
        Success,
        Warning,
        Error
    }

    public enum MessageType
    {
        Error,
        Exclamation,
        Information,
        Question,
        Confirmation,
        Stop,
        Info = Information
    }

    public enum MessageButtons
    {
        Ok,
        YesNo,
        YesNoCancel,
        OK = Ok
    }

    public enum MessageResult
    {
        Default,
        Ok,
        Cancel,
        Yes,
        No
    }

    public enum NotificationMessage
    {
        General,
        TrackAddedToShortlist,
        PlaylistTracksSkipped
    }

    public enum FilterMode
    {
        Include,
        Exclude
    }

    /// <summary>
    /// A setting fixed by the installation: Key is a DLL_Settings field name, FixedValue a value of that field's type.
    /// </summary>
    public class LockedAppSetting
    {
        public string Key { get; set; }
        public object FixedValue { get; set; }

        public LockedAppSetting(string key, object fixedValue)
        {
            Key = key;
            FixedValue = fixedValue;
        }
    }
}
