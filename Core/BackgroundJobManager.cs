using System;
using System.Reflection;
using System.Threading;
using log4net;

namespace Core
{
    /// <summary>
    /// Runs one background job at a time on a worker thread and reports its label, progress and cancel button to the GUI.
    /// A job polls StopIsPending() to honour a cancel, and ends with ShowJobFinished(), Pause() and CleanupJob().
    /// </summary>
    public static class BackgroundJobManager
    {
        public delegate void UpdateGUIEventHandler(string message, int progress, bool showCancelButton);

        public delegate MessageResult ShowMessageEventHandler(string title, string message, MessageType messageType, MessageButtons buttons);

        public static event UpdateGUIEventHandler UpdateGUIEvent;
        public static event ShowMessageEventHandler ShowMessageEvent;

        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const int DefaultPauseMilliseconds = 500;
        private static readonly object JobLock = new object();
        private static volatile bool _processing;
        private static volatile bool _stopPending;
        private static bool _showCancelButton;
        private static string _jobName = "";
        private static string _jobLabel = "";
        private static int _jobNumber;

        /// <summary>
        /// Name given to the running job ("" for an unnamed job)
        /// </summary>
        public static string JobName
        {
            get { return _jobName; }
        }

        public static bool IsProcessing()
        {
            return IsProcessing(false);
        }

        /// <summary>
        /// True while a job runs; with notifyUserIfBusy the user is also told that a job is running
        /// </summary>
        public static bool IsProcessing(bool notifyUserIfBusy)
        {
            var processing = _processing;
            if (processing && notifyUserIfBusy)
            {
                RaiseShowMessageEvent("Please wait", "Another job is running [" + _jobLabel + "], please wait until it has finished or cancel it.", MessageType.Information, MessageButtons.Ok);
            }
            return processing;
        }

        public static void StartJob(ThreadStart job, string jobLabel)
        {
            StartJob(job, "", jobLabel, false);
        }

        public static void StartJob(ThreadStart job, string jobLabel, bool showCancelButton)
        {
            StartJob(job, "", jobLabel, showCancelButton);
        }

        /// <summary>
        /// Start a job on a new worker thread, unless another job is still running
        /// </summary>
        public static void StartJob(ThreadStart job, string jobName, string jobLabel, bool showCancelButton)
        {
            int jobNumber;
            lock (JobLock)
            {
                if (_processing)
                {
                    LogWriter.Warn("Job [" + jobLabel + "] not started, job [" + _jobLabel + "] is still running");
                    return;
                }
                _processing = true;
                _stopPending = false;
                _jobName = jobName ?? "";
                _jobLabel = jobLabel ?? "";
                _showCancelButton = showCancelButton;
                jobNumber = ++_jobNumber;
            }
            LogWriter.Debug("Starting job [" + _jobName + "][" + _jobLabel + "]");
            UpdateGUIForJobState(_jobLabel, 0, showCancelButton);
            var worker = new Thread(() => RunJob(job, jobNumber));
            worker.IsBackground = true;
            worker.Name = "BackgroundJob" + jobNumber;
            worker.Start();
        }

        private static void RunJob(ThreadStart job, int jobNumber)
        {
            try
            {
                job();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Background job [" + _jobLabel + "] failed " + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex));
                if (_jobNumber == jobNumber && _processing)
                {
                    UpdateGUIForJobState("Failed", 100, false);
                }
            }
            finally
            {
                // A job that ended without cleaning up (for example by an exception) must not keep the manager busy; a job
                // started from inside this one has another number and is left alone.
                if (_jobNumber == jobNumber && _processing)
                {
                    CleanupJob();
                }
            }
        }

        public static void UpdateGUIForJobState(string message)
        {
            UpdateGUIForJobState(message, 0, _processing && _showCancelButton);
        }

        public static void UpdateGUIForJobState(string message, int progress)
        {
            UpdateGUIForJobState(message, progress, _processing && _showCancelButton);
        }

        public static void UpdateGUIForJobState(string message, int progress, bool showCancelButton)
        {
            if (progress < 0)
            {
                progress = 0;
            }
            if (progress > 100)
            {
                progress = 100;
            }
            var handler = UpdateGUIEvent;
            if (handler != null)
            {
                handler(message ?? "", progress, showCancelButton);
            }
        }

        /// <summary>
        /// True once the running job has been asked to stop
        /// </summary>
        public static bool StopIsPending()
        {
            return _stopPending;
        }

        /// <summary>
        /// Ask the running job to stop at its next check
        /// </summary>
        public static void MarkToStop()
        {
            if (_processing)
            {
                LogWriter.Debug("Job [" + _jobLabel + "] marked to stop");
                _stopPending = true;
            }
        }

        public static void ShowJobFinished()
        {
            UpdateGUIForJobState("Finished", 100, false);
        }

        /// <summary>
        /// Wait a moment, so that the state just shown stays visible
        /// </summary>
        public static void Pause()
        {
            Pause(DefaultPauseMilliseconds);
        }

        public static void Pause(int milliseconds)
        {
            if (milliseconds > 0)
            {
                Thread.Sleep(milliseconds);
            }
        }

        /// <summary>
        /// End the job: the label, progress and cancel button are cleared and another job may start
        /// </summary>
        public static void CleanupJob()
        {
            lock (JobLock)
            {
                _processing = false;
                _stopPending = false;
                _showCancelButton = false;
                _jobName = "";
                _jobLabel = "";
            }
            UpdateGUIForJobState("", 0, false);
        }

        private static MessageResult RaiseShowMessageEvent(string title, string message, MessageType messageType, MessageButtons buttons)
        {
            var handler = ShowMessageEvent;
            if (handler != null)
            {
                return handler(title, message, messageType, buttons);
            }
            return MessageResult.Default;
        }
    }
}
