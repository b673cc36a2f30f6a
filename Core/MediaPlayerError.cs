/*
 * Holds what a media player reports when opening or playing media fails: a common kind the
 * application can act on, the source URL, the message and the player's own numeric code.
 */
namespace Core
{
    /// <summary>
    /// An error raised by a media player while opening or playing media
    /// </summary>
    public class MediaPlayerError
    {
        public MediaPlayerCommonError commonError;
        public string sourceURL;
        public string errorMessage;
        public int errorCode;

        public MediaPlayerError()
        {
            commonError = MediaPlayerCommonError.Unknown;
            sourceURL = "";
            errorMessage = "";
        }

        public MediaPlayerError(MediaPlayerCommonError setCommonError, string setSourceUrl, string setErrorMessage, int setErrorCode)
        {
            commonError = setCommonError;
            // Null text arguments become "" so these fields start non-null.
            sourceURL = setSourceUrl ?? "";
            errorMessage = setErrorMessage ?? "";
            errorCode = setErrorCode;
        }
    }
}
