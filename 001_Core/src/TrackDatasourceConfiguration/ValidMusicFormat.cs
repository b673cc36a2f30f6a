namespace Core.TrackDatasourceConfiguration
{
    /// <summary>
    /// Declaration order is not bitrate order, so don't compare numeric values.
    /// </summary>
    public enum ValidMusicFormat
    {
        MpThree256,
        MpThree128,
        MpThree512,
        Wav,
        Aiff,
        Stem
    }
}
