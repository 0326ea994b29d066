/*
 * Detects a managed process that stops sending messages. A one-shot timer is restarted by each
 * incoming instance message. Each expiry without a message either counts a retry or, once the
 * configured retry limit is reached, marks the process Hanging or Stopped through its
 * ProcessStatus. Start subscribes to the process's message event and arms the timer, and Stop
 * disarms it and unsubscribes; the monitoring flag stops repeated Start or Stop calls from adding
 * or removing the handlers twice. The state seen just before Hanging is kept so that a later
 * message can restore it.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    using System;
    using System.Timers;

    public class CrashMonitor
    {
        /// <summary>
        /// This is the default silence allowed between messages, in milliseconds; only the private
        /// two-argument constructor replaces it.
        /// </summary>
        readonly int MESSAGE_TIMEOUT = 30000;	// 30 seconds
        int retry;
        InstanceStateEnum previousState;
        TorlerenProcess process;
        Timer timer;

        /// <summary>
        /// The handlers are held in fields so that Start and Stop add and remove the same delegate
        /// instances.
        /// </summary>
        ElapsedEventHandler timeout;
        Torleren.PelnoVik.InterProcessComms.MessageReceivedEventHandler messageReceived;
        bool monitoring = false;

        public CrashMonitor(TorlerenProcess process)
            : this()
        {
            this.process = process;
        }

        private CrashMonitor()
        {
            this.retry = 0;

            // Create a timer with a specified interval.
            this.timer = new Timer();

            // Do not raise the Elapsed event repeatedly
            this.timer.AutoReset = false;

            // Specify the timeout period as the timer interval.
            this.timer.Interval = MESSAGE_TIMEOUT;

            // Hook up the Elapsed event for the timer. 
            this.timeout = new System.Timers.ElapsedEventHandler(timerElapsed);

            this.messageReceived = new Torleren.PelnoVik.InterProcessComms.MessageReceivedEventHandler(instanceMessageReceived);
        }

        private CrashMonitor(TorlerenProcess process, int messageTimeout)
            : this(process)
        {
            this.MESSAGE_TIMEOUT = messageTimeout;
            // The parameterless constructor already copied the default into the timer, so the
            // interval is set again with the new value.
            this.timer.Interval = MESSAGE_TIMEOUT;
        }

        public InstanceStateEnum PreviousState
        {
            get { return this.previousState; }
        }

        public int Retry
        {
            get { return this.retry; }
        }

        public int MessageTimeout
        {
            get { return MESSAGE_TIMEOUT; }
        }

        public void Start()
        {
            // Reset the retry count and the timeout interval
            this.retry = 0;
            this.timer.Interval = MESSAGE_TIMEOUT;

            if (!monitoring)
            {
                process.InstanceMessageReceived += messageReceived;
                timer.Elapsed += timeout;
                monitoring = true;
            }

            this.timer.Start();
        }

        public void Stop()
        {
            this.timer.Stop();

            if (monitoring)
            {
                process.InstanceMessageReceived -= messageReceived;
                timer.Elapsed -= timeout;
                monitoring = false;
            }
        }

        private void instanceMessageReceived(object sender, Torleren.PelnoVik.InterProcessComms.MessageReceivedEventArgs e)
        {
            // Reset the retry count
            this.retry = 0;
            // Each message restarts a full countdown, so Hanging needs an unbroken run of silent
            // intervals.
            this.timer.Interval = MESSAGE_TIMEOUT;
            this.timer.Start();
            // A message that arrives after Hanging puts back the state recorded just before it,
            // for example Running.
            if (process.ProcessStatus.State == InstanceStateEnum.Hanging)
                process.ProcessStatus.State = previousState;
        }

        /// <summary>
        /// This is raised on a thread-pool thread, since no SynchronizingObject is set on the
        /// timer.
        /// </summary>
        private void timerElapsed(object sender, ElapsedEventArgs e)
        {
            // While the process is in Exception the timer is not restarted, so the countdown stays
            // off until the next message or Start.
            if (process.ProcessStatus.State == InstanceStateEnum.Exception)
            {
                return;
            }

            // With NotRespondingRetries = 2 and the 30 s default, the expiries at 30 s and 60 s
            // raise retry to 1 and 2, and the expiry at 90 s reaches the limit, so the state
            // changes after (retries + 1) silent timeouts and the timer is not restarted.
            if (retry >= RuntimeManager.Instance.TorlerenConfiguration.NotRespondingRetries)
            {
                this.previousState = process.ProcessStatus.State;

                // Mark the state of the process
                if (process.ProcessRunning)
                    process.ProcessStatus.State = InstanceStateEnum.Hanging;
                else
                    process.ProcessStatus.State = InstanceStateEnum.Stopped;
            }
            else if (process.ProcessRunning)
            {
                // Process not responding (but yet) hasn't shut down
                retry++;
                timer.Start();
            }
            else // Process shut down
            {
                process.ProcessStatus.State = InstanceStateEnum.Stopped;
            }
        }
    }
} // namespace Torleren.PelnoVik.RuntimeManager
