using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// A form that functions with the ProgressWorker class to provide an automatic progress box that can be used
    /// for long-running tasks (e.g. where the process is unknown).
    /// </summary>
    internal partial class FormProgressBox : Form
    {
        private ProgressWorker _worker;
        /// <summary>
        /// Held until Load, when it is passed to the worker as DoWorkEventArgs.Argument.
        /// </summary>
        private object _args;

        /// <summary>
        /// A ProgressBox form that performs a long running task (in the specified workFn delegate) and always shows
        /// the 'Please wait' message on the form.
        /// </summary>
        /// <param name="workFn">The function that performs the actual work (fires the Progress event).</param>
        /// <param name="args">Optional arguments to pass to the worker thread.</param>
        public FormProgressBox(DoWorkEventHandler workFn, object args)
            :this(workFn, args, ConfigProgram.GetLocalizedString("PleaseWait") + "...")
        {
        }

        /// <summary>
        /// A ProgressBox form that performs a long running task (in the specified workFn delegate) and
        /// shows the specified text message to the user.
        /// </summary>
        /// <param name="workFn">The function that performs the actual work (fires the Progress event).</param>
        /// <param name="args">Optional arguments to pass to the worker thread.</param>
        /// <param name="waitText">The 'please wait' message to display.</param>
        public FormProgressBox(DoWorkEventHandler workFn, object args, string waitText)
            : this(workFn, args, waitText, ProgressBarStyle.Marquee)
        {
        }

        /// <summary>
        /// A ProgressBox form that performs a long running task (in the specified workFn delegate) and
        /// shows the specified text message to the user using the specified ProgressBarStyle.
        /// </summary>
        /// <param name="workFn">The function that performs the actual work (fires the Progress event).</param>
        /// <param name="args">Optional arguments to pass to the worker thread.</param>
        /// <param name="waitText">The 'please wait' message to display.</param>
        /// <param name="style">The progress bar style to use.</param>
        public FormProgressBox(DoWorkEventHandler workFn, object args, string waitText, ProgressBarStyle style)
            : this(workFn, args, waitText, style, 1.0)
        {
        }
        /// <summary>
        /// A ProgressBox form that performs a long running task (in the specified workFn delegate) and
        /// shows the specified text message to the user using the specified ProgressBarStyle and
        /// has the specified dialog width factor.
        /// </summary>
        /// <param name="workFn">The function that performs the actual work (fires the Progress event).</param>
        /// <param name="args">Optional arguments to pass to the worker thread.</param>
        /// <param name="waitText">The 'please wait' message to display.</param>
        /// <param name="style">The progress bar style to use.</param>
        /// <param name="dialogWidthFactor">The value at which to scale the width of the dialog.</param>
        public FormProgressBox(DoWorkEventHandler workFn, object args, string waitText, ProgressBarStyle style, double dialogWidthFactor)
            : this(workFn, args, waitText, style, dialogWidthFactor, false)
        {
        }
        /// <summary>
        /// A ProgressBox form that performs a long running task (in the specified workFn delegate) and
        /// shows the specified text message to the user using the specified ProgressBarStyle and
        /// has the specified dialog width factor. Optionally, the form has a cancel button that can
        /// raise a CancelAsync message on the background worker.
        /// </summary>
        /// <param name="workFn">The function that performs the actual work (fires the Progress event).</param>
        /// <param name="args">Optional arguments to pass to the worker thread.</param>
        /// <param name="waitText">The 'please wait' message to display.</param>
        /// <param name="style">The progress bar style to use.</param>
        /// <param name="dialogWidthFactor">The value at which to scale the width of the dialog.</param>
        /// <param name="showCancelButton">Wether to show a Cancel button on the dialog.</param>
        public FormProgressBox(DoWorkEventHandler workFn, object args, string waitText, ProgressBarStyle style, double dialogWidthFactor, bool showCancelButton)
        {
            InitializeComponent();

            lblWait.Text = waitText;
            progressBar.Style = style;
            // Scales the designer width. For example, 300 pixels with factor 1.5 becomes 450, with
            // fractions truncated.
            Width = (int)(Width * dialogWidthFactor);

            btnCancel.Visible = showCancelButton;

            // Without a Cancel button the client area is cut at the button's top edge, hiding the
            // empty button row.
            if (showCancelButton == false)
                ClientSize = new Size(ClientSize.Width, ClientSize.Height) { Height = btnCancel.Top };
            else
            {
                // Dynamically localise form.
                btnCancel.Text = ConfigProgram.GetLocalizedString("Cancel");
            }

            // Prepare the worker thread, with a callback defined to handle progress changes.
            _worker = new ProgressWorker();
            // BackgroundWorker throws InvalidOperationException from ReportProgress or CancelAsync
            // unless these two flags are set.
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;
            // workFn runs on a thread-pool thread and receives the ProgressWorker as sender, so it
            // must report through that object instead of touching controls.
            _worker.DoWork += workFn;
            // Both handlers run on the UI thread because RunWorkerAsync is called from Load, so
            // they may update controls directly.
            _worker.ProgressChanged += new ProgressChangedEventHandler(Work_ProgressChanged);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Work_Completed);
            _args = args;
        }

        /// <summary>
        /// The progress dialog has set a cancellation pending flag. You should check this during
        /// the progress callback and then break out of the loop if this value is true.
        /// </summary>
        public bool Cancelled
        {
            get
            {
                // Mirrors the button state that btnCancel_Click sets, so it is true only when the
                // Cancel button is shown and has been clicked.
                bool cancelled = false;

                if (_worker != null)
                {
                    // The cancel button has been clicked.
                    if (btnCancel.Visible == true && btnCancel.Enabled == false)
                        cancelled = true;
                }

                return cancelled;
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // Read whenever the window handle is created, so the drop shadow applies to every
                // handle the form gets.
                CreateParams createParams = base.CreateParams;
                UserInterface.AddDropShadow(ref createParams);
                return createParams;
            }
        }

        private void FormProgressBox_Load(object sender, EventArgs e)
        {
            // Work starts only once the form loads, so the dialog is on screen before any progress
            // or completion event tries to update or close it.
            _worker.RunWorkerAsync(_args);
        }

        private void Work_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // A string replaces the label text, and a ProgressBarStyle comes from
            // SetProgressStyle, whose percentage is always 0. The percentage must lie within the
            // bar's Minimum to Maximum, or the Value setter throws.
            if (e.UserState is string)
                lblWait.Text = e.UserState as string;
            else if (e.UserState is ProgressBarStyle)
                progressBar.Style = (ProgressBarStyle)e.UserState;

            // Update the progress bar.
            progressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Raised for success, failure and cancellation alike, and the dialog closes in every case.
        /// A failure of the work is shown to the user first.
        /// </summary>
        private void Work_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("Error"), e.Error.Message, MessageBoxIcon.Hand);

            // Close the window to clean up properly.
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Ensure the user can't click cancel several times.
            btnCancel.Enabled = false;
            // The disabled button is also what the Cancelled property reports.
            btnCancel.Text = ConfigProgram.GetLocalizedString("Cancelling") + "...";

            // Tell the bg worker to cancel. Note this does will not take effect immediately and
            // you'll still have to take the cancelled signal into account in your callback. Normally
            // you don't even bother with this but in some logns running tasks you'll need to check.
            _worker.CancelAsync();
        }
    }
}
