/*
 * Adapts Core's MediaPlayer to an AxWindowsMediaPlayer. The class creates the control and wires
 * its events in the constructor, then hands it out through GetPlayerObject for the host to place
 * on a form. The getters and setters are thin reads and writes of the control's properties, each
 * routed through one of the two OnPlayerThread helpers. Web addresses pass through
 * ContentFetcher.RedirectUrl before loading. The control's error event becomes a MediaPlayerError
 * that tells a missing source apart from other failures.
 */
using System;
using System.IO;
using System.Windows.Forms;
using AxWMPLib;
using Core;

namespace LantaRel
{
    /// <summary>
    /// The Windows Media Player control behind Core's MediaPlayer. Calls may come from timer
    /// threads, so every call runs on the control's thread; the control's events arrive there and
    /// are passed on as MediaPlayer events.
    /// </summary>
    public class WinMediaPlayer : MediaPlayer
    {
        /// <summary>
        /// unchecked lets this hex value, which is above int.MaxValue, be stored as the negative
        /// int the control reports in errorCode.
        /// </summary>
        const int FileNotFound = unchecked((int)0x80070002);
        readonly AxWindowsMediaPlayer _player;

        public WinMediaPlayer(string name, int tabIndex)
        {
            _player = new AxWindowsMediaPlayer { Name = name, TabIndex = tabIndex };
            // The control's state number is cast straight to MediaPlayerPlayState, so that enum's
            // values must match the control's play-state numbers one for one.
            _player.PlayStateChange += (sender, e) => RaisePlayStateChangedEvent((MediaPlayerPlayState)e.newState);
            _player.PositionChange += (sender, e) => RaisePositionChangedEvent();
            _player.Buffering += PlayerBuffering;
            _player.MediaError += PlayerMediaError;
        }

        void PlayerBuffering(object sender, _WMPOCXEvents_BufferingEvent e)
        {
            if (e.start)
            {
                RaiseBufferingStartedEvent();
            }
            else
            {
                RaiseBufferingFinishedEvent();
            }
        }

        void PlayerMediaError(object sender, _WMPOCXEvents_MediaErrorEvent e)
        {
            var isLocal = !e.sourceURL.Contains("://") || e.sourceURL.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
            var notFound = e.errorCode == FileNotFound || (isLocal && !File.Exists(e.sourceURL));
            RaiseErrorEvent(new MediaPlayerError(notFound ? MediaPlayerCommonError.SourceNotFound : MediaPlayerCommonError.Unknown, e.sourceURL, e.errorDescription, e.errorCode));
        }

        void OnPlayerThread(MethodInvoker action)
        {
            if (_player.InvokeRequired)
            {
                // Invoke blocks until the action has run on the control's thread and rethrows any
                // exception from it here. That is what lets SetMediaUrl catch load failures from
                // either path.
                _player.Invoke(action);
            }
            else
            {
                action();
            }
        }

        T OnPlayerThread<T>(Func<T> read)
        {
            return _player.InvokeRequired ? (T)_player.Invoke(read) : read();
        }

        public override void Play()
        {
            OnPlayerThread(() => _player.Ctlcontrols.play());
        }

        public override void Stop()
        {
            OnPlayerThread(() => _player.Ctlcontrols.stop());
        }

        public override void SetMediaUrl(string url)
        {
            // Only http and https addresses are redirected; local paths and other schemes reach
            // the control unchanged.
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = ContentFetcher.RedirectUrl(url);
            }
            try
            {
                OnPlayerThread(() => _player.URL = url);
            }
            catch (Exception ex)
            {
                throw new MediaPlayerException("Failed loading [" + url + "]", ex);
            }
        }

        public override void UnloadMedia()
        {
            OnPlayerThread(() => _player.close());
        }

        public override double GetCurrentMediaPosition()
        {
            return OnPlayerThread(() => _player.Ctlcontrols.currentPosition);
        }

        public override void SetCurrentMediaPosition(double seconds)
        {
            OnPlayerThread(() => _player.Ctlcontrols.currentPosition = seconds);
        }

        public override double GetDurationOfCurrentMedia()
        {
            return OnPlayerThread(() => _player.currentMedia.duration);
        }

        public override int GetMediaVolume()
        {
            return OnPlayerThread(() => _player.settings.volume);
        }

        public override void SetMediaVolume(int volume)
        {
            OnPlayerThread(() => _player.settings.volume = volume);
        }

        public override MediaPlayerPlayState GetPlayState()
        {
            return OnPlayerThread(() => (MediaPlayerPlayState)_player.playState);
        }

        public override Control GetPlayerObject()
        {
            // The control is returned directly, without going through OnPlayerThread, so it must
            // be used from its own thread.
            return _player;
        }
    }
}
