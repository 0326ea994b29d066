/*
 * Sends runtime manager diagnostics to the Windows Application event log and to the platform
 * Logger, and shows warning message boxes when those writes fail. Warnings shown this way are
 * queued and then shown by a single background thread, so the caller does not wait on the dialog;
 * ShowError, by contrast, blocks its caller until the box is closed. The constructor also stores
 * the log folder and the run mode as AppDomain data. Dispose stops the Logger and discards any
 * warnings still queued.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using Torleren.PelnoVik.RuntimeManager.Resources;
using Torleren.Platform.Logging;

namespace Torleren.PelnoVik.RuntimeManager
{
    public class ManagerEventLog
    {
        const string eventSource = "Torleren Runtime Manager";
        const string logName = "RuntimeManagerLog";

        EventLog applicationLog;
        Queue<string> nonModalMessages = new Queue<string>();
        Thread nonModalThread;

        public ManagerEventLog()
        {
            try
            {
                applicationLog = new EventLog("Application");
                // Entries go to the Application log under the eventSource name.
                applicationLog.Source = eventSource;

                // The capacity of 260 is passed along as the size limit that the folder lookup may
                // fill.
                System.Text.StringBuilder logPath = new System.Text.StringBuilder(260);
                DiskAid.GetTorlerenLogFolder(logPath, logPath.Capacity);

                // These are stored as AppDomain data so that other code in the domain can read the
                // log folder and the run mode by key.
                AppDomain.CurrentDomain.SetData("TorlerenLog", logPath.ToString());

                AppDomain.CurrentDomain.SetData("RunModeString", "RuntimeManager");
            }
            catch (Exception) 
            {
                // A setup failure is reported in a dialog rather than thrown, so construction
                // still completes.
                NonModalWarning(UIResources.strErrorEventLogSetup);
            }
        }

        public void StartLogging(LogOptions logOptions)
        {
            // A second call only replaces the options of the Logger that is already running.
            if (Logger.Started)
                Logger.SetLogOptions(logOptions);
            else
                Logger.Start(logOptions);
        }

        public void Dispose()
        {
            try
            {
                if (Logger.Started)
                {
                    Logger.Stop();
                }

                Thread t = null;
                // The queue is cleared under the worker's own lock, so a running worker finds
                // nothing more to show.
                lock (nonModalMessages)
                {
                    nonModalMessages.Clear();
                    t = nonModalThread;
                }

                if (t != null && t.IsAlive)
                {
                    t.Abort();
                }
            }
            catch (Exception)
            {
            }
        }

        ~ManagerEventLog()
        {
            this.Dispose();
        }

        public void Warning(string message)
        {
            try
            {
                // If the event log write throws, the Logger write is skipped, and the error text
                // and the original message go to a dialog instead.
                applicationLog.WriteEntry(message, EventLogEntryType.Warning);
                Logger.Write(message, 0, TraceEventType.Warning, "RuntimeManager");
            }
            catch (Exception ex)
            {
                NonModalWarning(string.Format("{0} [{1}]:\n{2}", UIResources.strErrorEventLogWrite, ex.Message, message));
            }
        }

        public void Error(string message)
        {
            try
            {
                applicationLog.WriteEntry(message, EventLogEntryType.Error);
                Torleren.Platform.Logging.Logger.Write(message, 0, TraceEventType.Error, "RuntimeManager");
            }
            catch (Exception ex)
            {
                NonModalWarning(string.Format("{0} [{1}]:\n{2}", UIResources.strErrorEventLogWrite, ex.Message, message));
            }
        }

        public void Information(string message)
        {
            // Information goes only to the Logger, not to the event log, and has no try/catch
            // around it.
            Torleren.Platform.Logging.Logger.Write(message, 0, TraceEventType.Information, "RuntimeManager");
        }

        public void NonModalWarning(string message)
        {
            Thread t = null;

            lock (nonModalMessages)
            {
                nonModalMessages.Enqueue(message);
                // A worker is started only when none is registered. The worker's empty check and
                // its reset of nonModalThread happen under this same lock, so a message queued
                // while a worker is finishing is picked up by a new thread.
                if (nonModalThread == null)
                {
                    t = new Thread(warningDialog);
                    nonModalThread = t;
                }
            }

            if (t != null)
            {
                try
                {
                    // The thread is started outside the lock, so the caller does not hold the lock
                    // while the thread launches.
                    t.Start();
                }
                catch (Exception)
                {
                }
            }
        }

        public void ShowError(string message)
        {
            MessageBox.Show(message, UIResources.strTitleText, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void warningDialog()
        {
            while (true)
            {
                string message = null;
                lock (nonModalMessages)
                {
                    if (nonModalMessages.Count > 0)
                    {
                        message = nonModalMessages.Dequeue();
                    }
                    else
                    {
                        nonModalThread = null;
                        break;
                    }
                }

                // The dialog is shown outside the lock, so callers can keep queueing messages
                // while a box is open; each Show blocks this thread until the user dismisses it,
                // so queued warnings appear one after another.
                if (message != null)
                {
                    MessageBox.Show(message, UIResources.strTitleText, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                }
            }
        }
    }
}
