namespace Core.TrackDatasourceConfiguration
{
    /// <summary>
    /// Declaration order is not bitrate order, so don't compare numeric values.
    /// The mixes price as the lossy format, OriginalMixLossless as the lossless one, and the stems
    /// under the stem keys; Unknown prices as the lossy format where the datasource reads JSON.
    /// </summary>
    public enum ValidMusicFormat
    {
        MpThree256,
        MpThree128,
        MpThree512,
        Wav,
        Aiff,
        Stem,
        OriginalMix,
        ExtendedMix,
        Intro,
        OriginalMixLossless,
        Stems,
        StemsLossless,
        Unknown
    }
}
