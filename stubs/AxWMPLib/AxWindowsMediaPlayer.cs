/*
 * Stands in for the Windows Media Player ActiveX control (AxInterop.WMPLib), which exists only on
 * Windows. It is a plain Control that plays no sound: a timer drives the play states a real player
 * goes through (transitioning, buffering for remote media, playing with an advancing position,
 * media ended after the media's length, stopped, paused) and raises the same events. The length of
 * a local file or of a remote file (its Content-Length) is taken as 128 kbit/s audio. A local file
 * that does not exist, a remote file the server does not have, or a server that cannot be reached
 * raises MediaError.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace AxWMPLib
{
    public enum WMPPlayState
    {
        wmppsUndefined, wmppsStopped, wmppsPaused, wmppsPlaying, wmppsScanForward, wmppsScanReverse, wmppsBuffering,
        wmppsWaiting, wmppsMediaEnded, wmppsTransitioning, wmppsReady, wmppsReconnecting, wmppsLast
    }

    public class _WMPOCXEvents_PlayStateChangeEvent
    {
        public int newState;
        public _WMPOCXEvents_PlayStateChangeEvent(int newState) { this.newState = newState; }
    }

    public class _WMPOCXEvents_PositionChangeEvent
    {
        public double oldPosition, newPosition;
        public _WMPOCXEvents_PositionChangeEvent(double oldPosition, double newPosition) { this.oldPosition = oldPosition; this.newPosition = newPosition; }
    }

    public class _WMPOCXEvents_BufferingEvent
    {
        public bool start;
        public _WMPOCXEvents_BufferingEvent(bool start) { this.start = start; }
    }

    public class _WMPOCXEvents_MediaErrorEvent
    {
        public int errorCode;
        public string errorDescription;
        public string sourceURL;
        public _WMPOCXEvents_MediaErrorEvent(int errorCode, string errorDescription, string sourceURL) { this.errorCode = errorCode; this.errorDescription = errorDescription; this.sourceURL = sourceURL; }
    }

    public delegate void _WMPOCXEvents_PlayStateChangeEventHandler(object sender, _WMPOCXEvents_PlayStateChangeEvent e);
    public delegate void _WMPOCXEvents_PositionChangeEventHandler(object sender, _WMPOCXEvents_PositionChangeEvent e);
    public delegate void _WMPOCXEvents_BufferingEventHandler(object sender, _WMPOCXEvents_BufferingEvent e);
    public delegate void _WMPOCXEvents_MediaErrorEventHandler(object sender, _WMPOCXEvents_MediaErrorEvent e);

    public class AxWindowsMediaPlayer : Control, ISupportInitialize
    {
        const int BytesPerSecond = 16000;
        const int FileNotFound = unchecked((int)0x80070002);
        const int ServerNotFound = -1072885352;

        public event _WMPOCXEvents_PlayStateChangeEventHandler PlayStateChange;
        public event _WMPOCXEvents_PositionChangeEventHandler PositionChange;
        public event _WMPOCXEvents_BufferingEventHandler Buffering;
        public event _WMPOCXEvents_MediaErrorEventHandler MediaError;

        readonly System.Windows.Forms.Timer _clock = new System.Windows.Forms.Timer { Interval = 100 };
        readonly IWMPControls _controls;
        readonly IWMPSettings _settings = new IWMPSettings();
        readonly IWMPMedia _media = new IWMPMedia();
        string _url = "";
        WMPPlayState _state = WMPPlayState.wmppsUndefined;
        DateTime _playStartedAt;
        double _positionAtStart;
        int _openRequest;

        public AxWindowsMediaPlayer()
        {
            _controls = new IWMPControls(this);
            BackColor = Color.Black;
            _clock.Tick += ClockTick;
        }

        /// <summary>
        /// Both do nothing in this stub, whereas the real ActiveX host uses them around the
        /// designer's property setup.
        /// </summary>
        public void BeginInit() { }

        public void EndInit() { }

        public IWMPControls Ctlcontrols { get { return _controls; } }

        public IWMPSettings settings { get { return _settings; } }

        public IWMPMedia currentMedia { get { return _media; } }

        public WMPPlayState playState { get { return _state; } }

        /// <summary>
        /// Setting a new source stops the current one; an empty source closes the player.
        /// </summary>
        public string URL
        {
            get { return _url; }
            set
            {
                // Setting URL here only readies the media, and playback waits for
                // Ctlcontrols.play(). The real control, with autoStart on by default, begins
                // playing as soon as URL is set.
                _openRequest++;
                _clock.Enabled = false;
                _url = value ?? "";
                _media.duration = 0;
                _positionAtStart = 0;
                SetState(_url.Length == 0 ? WMPPlayState.wmppsUndefined : WMPPlayState.wmppsReady);
            }
        }

        public void close()
        {
            URL = "";
        }

        internal double Position
        {
            get
            {
                if (_state != WMPPlayState.wmppsPlaying) return _positionAtStart;
                return Math.Min(_media.duration, _positionAtStart + (DateTime.Now - _playStartedAt).TotalSeconds);
            }
            set
            {
                var old = Position;
                _positionAtStart = Math.Max(0, _media.duration > 0 ? Math.Min(value, _media.duration) : value);
                _playStartedAt = DateTime.Now;
                PositionChange?.Invoke(this, new _WMPOCXEvents_PositionChangeEvent(old, _positionAtStart));
            }
        }

        internal void Play()
        {
            if (_url.Length == 0 || _state == WMPPlayState.wmppsPlaying || _state == WMPPlayState.wmppsTransitioning || _state == WMPPlayState.wmppsBuffering) return;
            if (_state == WMPPlayState.wmppsPaused || (_state == WMPPlayState.wmppsStopped && _media.duration > 0))
            {
                StartPlaying();
                return;
            }
            SetState(WMPPlayState.wmppsTransitioning);
            var request = _openRequest;
            var url = _url;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var path = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
                if (File.Exists(path))
                {
                    Opened(new FileInfo(path).Length);
                }
                else
                {
                    Failed(FileNotFound, "Cannot find the file " + path);
                }
                return;
            }
            SetState(WMPPlayState.wmppsBuffering);
            Buffering?.Invoke(this, new _WMPOCXEvents_BufferingEvent(true));
            ThreadPool.QueueUserWorkItem(delegate
            {
                long length = -1;
                int errorCode = 0;
                string error = null;
                try
                {
                    // Only a HEAD request is made, to learn the length, whereas the real control
                    // fetches and decodes the media itself.
                    var head = (HttpWebRequest)WebRequest.Create(url);
                    head.Method = "HEAD";
                    head.Timeout = 15000;
                    using (var response = head.GetResponse())
                    {
                        length = response.ContentLength;
                    }
                }
                catch (Exception ex)
                {
                    var webException = ex as WebException;
                    errorCode = webException != null && webException.Response != null ? FileNotFound : ServerNotFound;
                    error = ex.Message;
                }
                if (!IsHandleCreated || IsDisposed) return;
                BeginInvoke(new MethodInvoker(delegate
                {
                    if (request != _openRequest) return;
                    Buffering?.Invoke(this, new _WMPOCXEvents_BufferingEvent(false));
                    if (error != null)
                    {
                        Failed(errorCode, error);
                    }
                    else
                    {
                        Opened(length);
                    }
                }));
            });
        }

        internal void Stop()
        {
            if (_state == WMPPlayState.wmppsUndefined || _state == WMPPlayState.wmppsReady && _media.duration == 0) return;
            _openRequest++;
            _clock.Enabled = false;
            _positionAtStart = 0;
            SetState(WMPPlayState.wmppsStopped);
        }

        internal void Pause()
        {
            if (_state != WMPPlayState.wmppsPlaying) return;
            _positionAtStart = Position;
            _clock.Enabled = false;
            SetState(WMPPlayState.wmppsPaused);
        }

        void Opened(long lengthInBytes)
        {
            // Duration is guessed from the byte count instead of read from the media. For example,
            // 4,000,000 bytes / 16000 gives 250 s, while 8000 bytes gives 0.5, which is raised to
            // 1 s. An unknown or zero length gives a fixed 10 s.
            _media.duration = lengthInBytes > 0 ? Math.Max(1d, (double)lengthInBytes / BytesPerSecond) : 10d;
            StartPlaying();
        }

        void Failed(int errorCode, string description)
        {
            SetState(WMPPlayState.wmppsReady);
            MediaError?.Invoke(this, new _WMPOCXEvents_MediaErrorEvent(errorCode, description, _url));
        }

        void StartPlaying()
        {
            _playStartedAt = DateTime.Now;
            _clock.Enabled = true;
            SetState(WMPPlayState.wmppsPlaying);
        }

        void ClockTick(object sender, EventArgs e)
        {
            if (_state != WMPPlayState.wmppsPlaying || Position < _media.duration) return;
            _clock.Enabled = false;
            _positionAtStart = 0;
            SetState(WMPPlayState.wmppsMediaEnded);
            SetState(WMPPlayState.wmppsStopped);
        }

        void SetState(WMPPlayState state)
        {
            if (_state == state) return;
            _state = state;
            PlayStateChange?.Invoke(this, new _WMPOCXEvents_PlayStateChangeEvent((int)state));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // In place of the real player's display, this paints the state name without its
            // "wmpps" prefix (for example "Playing") and the source's file name in white on black.
            TextRenderer.DrawText(e.Graphics, _state.ToString().Substring(5) + "  " + Path.GetFileName(_url), Font, ClientRectangle, Color.White,
                                  TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _clock.Dispose();
            base.Dispose(disposing);
        }
    }

    public class IWMPControls
    {
        readonly AxWindowsMediaPlayer _player;
        internal IWMPControls(AxWindowsMediaPlayer player) { _player = player; }
        public double currentPosition { get { return _player.Position; } set { _player.Position = value; } }
        public void play() { _player.Play(); }
        public void stop() { _player.Stop(); }
        public void pause() { _player.Pause(); }
    }

    public class IWMPSettings
    {
        int _volume = 50;
        public int volume { get { return _volume; } set { _volume = Math.Max(0, Math.Min(100, value)); } }
    }

    public class IWMPMedia
    {
        public double duration { get; internal set; }
    }
}
