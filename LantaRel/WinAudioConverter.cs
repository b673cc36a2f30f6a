using Core;
using NAudio.Wave;

namespace LantaRel
{
    /// <summary>
    /// Converts a PCM WAV file to an AIFF file with the same sample format; throws when the
    /// source cannot be read or the target cannot be written.
    /// </summary>
    public class WinAudioConverter : IAudioConverter
    {
        public void ConvertWavToAiff(string wavPath, string aiffPath)
        {
            using (var reader = new WaveFileReader(wavPath))
            {
                AiffFileWriter.CreateAiffFile(aiffPath, reader);
            }
        }
    }
}
