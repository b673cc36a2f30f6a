using System;

namespace Core
{
    /// <summary>
    /// Thrown by a media player when it cannot load or start media, wrapping the player's own exception
    /// </summary>
    public class MediaPlayerException : Exception
    {
        public MediaPlayerException(string message) : base(message)
        {
        }

        public MediaPlayerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
