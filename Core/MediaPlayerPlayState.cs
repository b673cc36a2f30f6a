namespace Core
{
    /// <summary>
    /// Play states of a media player, in the order and with the values of the Windows Media Player states
    /// </summary>
    public enum MediaPlayerPlayState
    {
        Undefined = 0,
        Stopped = 1,
        Paused = 2,
        Playing = 3,
        ScanForward = 4,
        ScanReverse = 5,
        Buffering = 6,
        Waiting = 7,
        Ended = 8,
        Transitioning = 9,
        Ready = 10,
        Reconnecting = 11,
        Last = 12
    }
}
