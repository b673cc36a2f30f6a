namespace Core
{
    public interface IAudioConverter
    {
        /// <summary>
        /// Converts a WAV file to AIFF; throws when the conversion fails.
        /// </summary>
        void ConvertWavToAiff(string wavFilePath, string aiffFilePath);
    }
}
