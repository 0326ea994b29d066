using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// A background worker whose progress can be defined in terms of nested 'sequences'.
    /// </summary>
    public class ProgressWorker : BackgroundWorker
    {
        #region Private Data

        /// <summary>
        /// Used to track the current state of each nested sequence (each loop) in the work routine.
        /// </summary>
        private Stack<Sequence> _operationStack;

        /// <summary>
        /// Used to track multiple levels of messages in the work routine.
        /// </summary>
        private Stack<string> _messageStack;

        /// <summary>
        /// Should progress percentage be appended to the end of every message?
        /// </summary>
        private bool _appendProgressPercentage;

        /// <summary>
        /// Created signalled in the constructor, so waiting on Locker returns at once until some
        /// caller resets it.
        /// </summary>
        private ManualResetEvent _locker;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public ProgressWorker()
        {
            _operationStack = new Stack<Sequence>();
            _messageStack = new Stack<string>();
            _locker = new ManualResetEvent(true);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Should progress percentage be appended to the end of every message?
        /// </summary>
        public bool AppendProgressPercentage
        {
            get { return _appendProgressPercentage; }
            set { _appendProgressPercentage = value; }
        }

        public ManualResetEvent Locker
        {
            get { return _locker; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Call this to change the 'style' of the UI ProgressBar. This can be used to stop the Marquee animation
        /// after your code has finished retrieving the available number of steps for a task. Then you can change
        /// the style to progress bar and set a message to inform users that the progress is already.
        /// </summary>
        /// <param name="style">New ProgressBar style.</param>
        public void SetProgressStyle(ProgressBarStyle style)
        {
            // Call this to remove the Marquee style animation from the progress bar.
            ReportProgress(0, style);
        }

        /// <summary>
        /// Call this to begin tracking the progress for a new sequence of steps.
        /// </summary>
        /// <param name="totalSteps">The total number of steps to be completed before this sequence is complete.</param>
        public void StartSequence(long totalSteps)
        {
            // The new sequence becomes the innermost level, and all later steps count against it
            // until StopSequence pops it.
            _operationStack.Push(new Sequence(totalSteps));
            ReportSequencedProgress();
        }

        /// <summary>
        /// Call this to stop tracking a sequence of steps.
        /// </summary>
        public void StopSequence()
        {
            // Without a started sequence there is nothing to pop and nothing is reported.
            if (_operationStack.Count > 0)
            {
                _operationStack.Pop();

                // Following a sequence being popped off, sometimes the progress bar won't show 100% because the last
                // progress report happened within the sequence being popped. So now we need to alert the progress bar
                // if we just popped the last sequence.
                if (GetProgress() == 100)
                    ReportSequencedProgress();
            }
        }

        /// <summary>
        /// Call this each time a step has been completed. Note that some tasks may have numerous steps for
        /// each 'loop' - it is up to you to determine what constitutes a step in your code.
        /// </summary>
        public void StepCompleted()
        {
            StepsCompleted(1);
        }

        public void StepsCompleted(int numberOfStepsJustCompleted)
        {
            // Steps before any StartSequence are ignored. Only the innermost (top) sequence
            // advances, and outer levels move only through their own step calls.
            if (_operationStack.Count > 0)
            {
                // Pop
                Sequence sequence = _operationStack.Pop();

                // The int count is widened to long, and counts past the sequence total are clamped
                // to it.
                sequence.StepsCompleted(numberOfStepsJustCompleted);

                // Push
                _operationStack.Push(sequence);

                ReportSequencedProgress();
            }
        }

        /// <summary>
        /// Call this to add an appropriate message (e.g. "Preparing files...", then "Creating file 1 of 20",
        /// "Creating file 2 of 20"). Multiple levels can be used.
        /// </summary>
        /// <param name="message">A message to use at this particular stage.</param>
        public void PushMessage(string message)
        {
            _messageStack.Push(message);
            ReportSequencedProgress();
        }

        /// <summary>
        /// Call this once the work for the most recent message is complete but need to report a more general message.
        /// </summary>
        public void PopMessage()
        {
            if (_messageStack.Count > 0)
            {
                _messageStack.Pop();
                ReportSequencedProgress();
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reports the current progress for all tracked sequences. The ProgressWorker.Progress event handler
        /// will be called after calling this.
        /// </summary>
        private void ReportSequencedProgress()
        {
            // ReportProgress throws InvalidOperationException unless WorkerReportsProgress is
            // true, so every Start, Step and Push call needs it set.
            int progress = GetProgress();

            CultureInfo culture = CultureInfo.InvariantCulture;
            string message = GetMessage();

            // Invariant culture keeps the suffix as e.g. " 42%" regardless of the user's locale.
            if (_appendProgressPercentage)
                message += string.Format(culture, " {0}%", progress);

            // Report the process and the full message (including all nested messages, and perhaps the progress percentage).
            ReportProgress(progress, message);
        }

        /// <summary>
        /// Calculates and returns the current progress.
        /// </summary>
        /// <returns>The current progress represented as and int value (0 to 100).</returns>
        private int GetProgress()
        {
            float progress = 0.0F;

            // ToArray lists the stack top first, so index 0 is the innermost sequence and the last
            // index is the outermost.
            Sequence[] sequences = _operationStack.ToArray();

            if (sequences.Length > 0)
            {
                progress = sequences[sequences.Length - 1].Progress;

                for (int i = sequences.Length - 2; i >= 0; i--)
                {
                    // Each inner level adds its own percentage divided by its parent's step count,
                    // using integer division. Example: outer 4 steps with 1 done is 25, and inner
                    // 10 steps with 5 done adds 50 / 4 = 12, giving 37. An enclosing sequence with
                    // zero total steps makes this division throw DivideByZeroException.
                    progress += sequences[i].Progress / sequences[i + 1].TotalSteps;
                }
            }

            // Rounds the float to the nearest int.
            return System.Convert.ToInt32(progress);
        }

        /// <summary>
        /// Gets the current (multi-level) message.
        /// </summary>
        /// <returns>All messages (nested ones included), concatenated, with the root message at the start.</returns>
        private string GetMessage()
        {
            string result = "";

            string[] messages = _messageStack.ToArray();

            // Walks from the bottom of the stack so the root message comes first. No separator is
            // inserted, so each message must carry its own spacing.
            for (int i = messages.Length - 1; i >= 0; i--)
            {
                result += messages[i];
            }
            return result;
        }

        #endregion

        #region Nested Classes

        /// <summary>
        /// Keeps track of the state for a loop/sequence (of a task).
        /// </summary>
        private class Sequence
        {
            #region Private Data

            private long _totalSteps;
            private long _stepsComplete;

            #endregion

            #region Constructors

            /// <summary>
            /// Create a new sequence with the specified duration.
            /// </summary>
            /// <param name="totalSteps">The total number of steps expected in this sequence.</param>
            public Sequence(long totalSteps)
            {
                _totalSteps = totalSteps;
            }

            #endregion

            #region Properties

            /// <summary>
            /// How far the loop is progressed (as a percentage from 0 to 100).
            /// </summary>
            public int Progress
            {
                get
                {
                    int progress = 100;
                    // A sequence with zero or negative total steps, or with all steps done,
                    // reports 100.
                    if (_totalSteps > 0 && _stepsComplete < _totalSteps)
                        progress = (int)((100.0 / _totalSteps) * _stepsComplete);

                    return progress;
                }
            }

            /// <summary>
            /// Has this sequence reached its completion?
            /// </summary>
            public bool IsComplete
            {
                get { return _stepsComplete == _totalSteps; }
            }

            /// <summary>
            /// How many steps were defined for the total length of this sequence?
            /// </summary>
            public long TotalSteps
            {
                get { return _totalSteps; }
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// Call this when the loop has completed a step.
            /// </summary>
            public void StepCompleted()
            {
                StepsCompleted(1);
            }

            /// <summary>
            /// Request that the specified number of steps be marked as completed.
            /// </summary>
            /// <param name="numStepsJustCompleted">Number of steps complete.</param>
            public void StepsCompleted(long numStepsJustCompleted)
            {
                // Overshoot is clamped to the total, so Progress never reads above 100 because of
                // extra steps.
                if (_stepsComplete + numStepsJustCompleted <= _totalSteps)
                    _stepsComplete += numStepsJustCompleted;
                else if (_stepsComplete + numStepsJustCompleted > _totalSteps)
                    _stepsComplete = _totalSteps;
                else if (_stepsComplete + numStepsJustCompleted < 0)
                    _stepsComplete = 0;
            }

            #endregion
        }

        #endregion
    }
}
