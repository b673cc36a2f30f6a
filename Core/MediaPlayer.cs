using System.Windows.Forms;

namespace Core
{
    /// <summary>
    /// The player the tracklists and the application drive; a platform player derives from this, wraps its own control
    /// and reports through the events here. Positions and durations are in seconds, volume is 0 to 100.
    /// </summary>
    public abstract class MediaPlayer
    {
        public delegate void PlayStateChangedEventHandler(MediaPlayerPlayState newState);

        public delegate void PositionChangedEventHandler();

        public delegate void ErrorEventHandler(MediaPlayerError error);

        public delegate void BufferingEventHandler();

        public event PlayStateChangedEventHandler PlayStateChangedEvent;
        public event PositionChangedEventHandler PositionChangedEvent;
        public event ErrorEventHandler ErrorEvent;
        public event BufferingEventHandler BufferingStartedEvent;
        public event BufferingEventHandler BufferingFinishedEvent;

        public abstract void Play();

        public abstract void Stop();

        /// <summary>
        /// Load the media at the url (remote address or local file), throws MediaPlayerException when the player refuses it
        /// </summary>
        public abstract void SetMediaUrl(string url);

        public abstract void UnloadMedia();

        public abstract double GetCurrentMediaPosition();

        public abstract void SetCurrentMediaPosition(double seconds);

        public abstract double GetDurationOfCurrentMedia();

        public abstract int GetMediaVolume();

        public abstract void SetMediaVolume(int volume);

        public abstract MediaPlayerPlayState GetPlayState();

        /// <summary>
        /// The control that shows the player, the same instance on every call
        /// </summary>
        public abstract Control GetPlayerObject();

        /// <summary>
        /// Move the position by a number of seconds (negative goes back), kept within the media
        /// </summary>
        public virtual void SkipForwardBySeconds(double seconds)
        {
            var newPosition = GetCurrentMediaPosition() + seconds;
            var duration = GetDurationOfCurrentMedia();
            if (duration > 0 && newPosition > duration)
            {
                newPosition = duration;
            }
            if (newPosition < 0)
            {
                newPosition = 0;
            }
            SetCurrentMediaPosition(newPosition);
        }

        /// <summary>
        /// Detach every handler of PlayStateChangedEvent
        /// </summary>
        public void RemovePlayStateChangeHandler()
        {
            PlayStateChangedEvent = null;
        }

        /// <summary>
        /// Detach every handler of PositionChangedEvent
        /// </summary>
        public void RemovePositionChangeHandler()
        {
            PositionChangedEvent = null;
        }

        protected void RaisePlayStateChangedEvent(MediaPlayerPlayState newState)
        {
            var handler = PlayStateChangedEvent;
            if (handler != null)
            {
                handler(newState);
            }
        }

        protected void RaisePositionChangedEvent()
        {
            var handler = PositionChangedEvent;
            if (handler != null)
            {
                handler();
            }
        }

        protected void RaiseErrorEvent(MediaPlayerError error)
        {
            var handler = ErrorEvent;
            if (handler != null)
            {
                handler(error);
            }
        }

        protected void RaiseBufferingStartedEvent()
        {
            var handler = BufferingStartedEvent;
            if (handler != null)
            {
                handler();
            }
        }

        protected void RaiseBufferingFinishedEvent()
        {
            var handler = BufferingFinishedEvent;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
