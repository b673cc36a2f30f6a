using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Core;
using LantaRel;
using StandInServer;

namespace LantaRel.Tests
{
    /// <summary>
    /// One installation of the program, built as MainGUI builds it: a WinMediaPlayer hosted on a
    /// form, then ApplicationLogic with its EnvironmentSettings and WinAudioConverter, all on the one
    /// UI thread of the test process (OnSharedUiThread). The data folder is its own (a new temporary .../LantaRel) unless
    /// one named LantaRel is given. Messages from the controller and from background jobs are
    /// recorded and answered with MessageResult (or AnswerByTitle). With prepareStandInData a
    /// private stand-in is started on a copy of the stand-in data folder (after the callback has
    /// changed the copy) for this installation only.
    /// </summary>
    public sealed class Installation : IDisposable
    {
        private readonly bool _ownsDataFolder;
        private static readonly object UiThreadLock = new object();
        private static Control _uiPump;
        private static readonly List<Form> LiveHosts = new List<Form>();
        private readonly StandIn _privateStandIn;
        private readonly string _previousOutboundBase;
        private readonly string _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private Form _host;

        public ApplicationLogic Logic { get; private set; }
        public WinMediaPlayer Player { get; private set; }
        public string DataFolder { get; private set; }
        public string StandInDataFolder { get; private set; }
        public MessageResult MessageResult { get; set; }
        /// <summary>
        /// When set, answers a message by its title instead of MessageResult.
        /// </summary>
        public Func<string, MessageResult> AnswerByTitle { get; set; }
        public List<string> Messages { get; private set; }
        public List<string> LoadMessages { get; private set; }
        /// <summary>
        /// Leaves the data folder in place at Dispose, for a next installation on it.
        /// </summary>
        public bool KeepDataFolder { get; set; }

        /// <summary>
        /// Points the next EnvironmentSettings at a data folder named LantaRel. Under mono, once
        /// System.Web's HttpUtility has run in the test domain (the in-process stand-in uses it)
        /// ConfigurationManager.AppSettings reads empty, and EnvironmentSettings then falls back to
        /// &lt;ApplicationData&gt;/LantaRel; XDG_CONFIG_HOME makes that the same folder.
        /// </summary>
        public static void UseDataFolder(string dataFolder)
        {
            Environment.SetEnvironmentVariable("LANTAREL_DATA", dataFolder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetDirectoryName(dataFolder));
        }

        public Installation(string dataFolder = null, Action<string> prepareStandInData = null)
        {
            MessageResult = MessageResult.Yes;
            Messages = new List<string>();
            LoadMessages = new List<string>();
            StandInDataFolder = Path.Combine(StandInHost.RepoRoot, "stubs", "StandInServer", "data");
            StandInHost.Server.ToString();
            _previousOutboundBase = ContentFetcher.OutboundRequestBase;
            if (prepareStandInData != null)
            {
                StandInDataFolder = StandInHost.NewTempFolder();
                CopyFolder(Path.Combine(StandInHost.RepoRoot, "stubs", "StandInServer", "data"), StandInDataFolder);
                prepareStandInData(StandInDataFolder);
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _privateStandIn = new StandIn();
                _privateStandIn.Start(port, StandInDataFolder);
                ContentFetcher.OutboundRequestBase = "http://127.0.0.1:" + port;
            }
            _ownsDataFolder = dataFolder == null;
            DataFolder = dataFolder ?? Path.Combine(StandInHost.NewTempFolder(), "LantaRel");
            UseDataFolder(DataFolder);
            BackgroundJobManager.ShowMessageEvent += Answer;

            Exception failure = null;
            OnSharedUiThread(() =>
            {
                try
                {
                    _host = new Form { ShowInTaskbar = false, Width = 400, Height = 300 };
                    LiveHosts.Add(_host);
                    Player = new WinMediaPlayer("MainWindowsMediaPlayer", 1);
                    Control control = Player.GetPlayerObject();
                    control.Dock = DockStyle.Fill;
                    _host.Controls.Add(control);
                    _host.Handle.ToInt64();
                    control.Handle.ToInt64();
                    EnvironmentSettings environment = new EnvironmentSettings();
                    if (Path.GetFullPath(environment.ApplicationDataPath).TrimEnd('/') != Path.GetFullPath(DataFolder).TrimEnd('/'))
                    {
                        throw new InvalidOperationException("EnvironmentSettings gave the data folder " + environment.ApplicationDataPath);
                    }
                    Logic = new ApplicationLogic((l, message) => { lock (LoadMessages) LoadMessages.Add(message); }, environment, Player, new WinAudioConverter());
                    Player.PositionChangedEvent += Logic.MediaPlayerPositionChangeHandler;
                    Player.ErrorEvent += Logic.MediaPlayerErrorHandler;
                    Logic.ShowMessageEvent += Answer;
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            if (failure != null)
            {
                Dispose();
                throw new InvalidOperationException("The installation did not start: " + failure.Message, failure);
            }
        }

        /// <summary>
        /// Runs an action on the one UI thread of the test process, which is started on first use.
        /// Under mono every thread that pumps messages handles the paint events of every window,
        /// racing with the thread that owns the window, so all windows of the tests (installations
        /// and the main window) live on this thread. A message loop ended by Application.Exit is
        /// started again. Without wait it returns at once (for a window that opens modal dialogs).
        /// </summary>
        public static void OnSharedUiThread(Action action, bool wait = true)
        {
            lock (UiThreadLock)
            {
                if (_uiPump == null)
                {
                    ManualResetEvent ready = new ManualResetEvent(false);
                    Thread thread = new Thread(() =>
                    {
                        _uiPump = new Control();
                        _uiPump.Handle.ToInt64();
                        ready.Set();
                        while (true)
                        {
                            Application.Run();
                        }
                    });
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.IsBackground = true;
                    thread.Start();
                    ready.WaitOne();
                }
            }
            if (wait)
            {
                _uiPump.Invoke(action);
            }
            else
            {
                _uiPump.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Runs an action on the installation's UI thread (as a menu click would).
        /// </summary>
        public void OnUiThread(Action action)
        {
            _host.Invoke(new MethodInvoker(() => action()));
        }

        /// <summary>
        /// Waits until no background job runs; false when it still runs after the timeout.
        /// </summary>
        public static bool WaitForJobs(int timeoutSeconds = 120)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (BackgroundJobManager.IsProcessing())
            {
                if (watch.Elapsed.TotalSeconds > timeoutSeconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Waits until a condition holds; false when it does not within the timeout.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutSeconds = 60)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > timeoutSeconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        private MessageResult Answer(string title, string message, MessageType messageType, MessageButtons buttons)
        {
            lock (Messages)
            {
                Messages.Add(title + ": " + message);
            }
            return AnswerByTitle != null ? AnswerByTitle(title) : MessageResult;
        }

        public void Dispose()
        {
            WaitForJobs(60);
            BackgroundJobManager.ShowMessageEvent -= Answer;
            if (Logic != null)
            {
                Logic.ShowMessageEvent -= Answer;
            }
            if (_host != null)
            {
                OnSharedUiThread(() =>
                {
                    LiveHosts.Remove(_host);
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => !LiveHosts.Contains(f)).ToList())
                    {
                        form.Dispose();
                    }
                    _host.Dispose();
                });
            }
            if (_privateStandIn != null)
            {
                _privateStandIn.Stop();
                ContentFetcher.OutboundRequestBase = _previousOutboundBase;
                TryDelete(StandInDataFolder);
            }
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
            if (_ownsDataFolder && !KeepDataFolder)
            {
                TryDelete(Path.GetDirectoryName(DataFolder));
            }
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string dir in Directory.GetDirectories(from))
            {
                CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
        }

        private static void TryDelete(string folder)
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
