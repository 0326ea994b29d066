namespace Tests.TimeSync
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using Torleren.PelnoVik.TimeSynchronization.Configuration;
    using Torleren.PelnoVik.TimeSynchronization.Resources;
    using Xunit;

    public class FormConfigTests
    {
        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null, so the
        /// test fails with a NullReferenceException.
        /// </summary>
        private static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void ApplyStartsDisabledAndAnEditEnablesIt()
        {
            Display.Ensure();
            using (var standIns = new StandIns())
            {
                standIns.Install();
                var settings = new ServiceSettings();
                settings.LoadRegistrySettings();
                using (var form = new FormConfig(settings))
                {
                    form.Show();
                    Application.DoEvents();
                    var apply = Field<Button>(form, "btnApply");
                    Assert.False(apply.Enabled);
                    Field<TextBox>(form, "txtPort").Text = (standIns.Port + 1).ToString();
                    Assert.True(apply.Enabled);
                }
            }
        }

        [Fact]
        public void ApplySavesWithAManualStartupTypeAndTheOffClientsPollTimeCleared()
        {
            Display.Ensure();
            using (var standIns = new StandIns())
            {
                standIns.Install();
                // Set before the form is built so that Manual is the startup type the form loads
                // and then saves back.
                new ServiceProxy().StartupType = ServiceStartupType.Manual;
                var settings = new ServiceSettings();
                settings.LoadRegistrySettings();
                settings.ConfigFilePath = Path.Combine(standIns.Folder, "TimeSyncConfig.xml");
                using (var form = new FormConfig(settings))
                {
                    form.Show();
                    Application.DoEvents();
                    Field<TextBox>(form, "txtPollTime").Text = string.Empty;
                    Field<CheckBox>(form, "cbLogInformationEvents").Checked = true;
                    Field<Button>(form, "btnApply").PerformClick();
                }

                // A fresh ServiceSettings reads back what Apply wrote, first the registry and then
                // the file named there.
                var saved = new ServiceSettings();
                saved.LoadRegistrySettings();
                saved.LoadFileSettings(saved.ConfigFilePath);
                Assert.True(saved.LogInformationEvents);
                // 1440 is 24 × 60 minutes: clearing the poll time box saves a full day.
                Assert.Equal(1440, saved.PollTimeMinutes);
                Assert.Equal(ServiceStartupType.Manual, new ServiceProxy().StartupType);
            }
        }

        /// <summary>
        /// Starts a timer that closes the program's message boxes as the message loop runs, and hands on
        /// each one's "caption: text".
        /// </summary>
        private static Timer CloseMessages(Action<string> shown)
        {
            // A Windows Forms timer ticks on the thread's message loop, so boxes are closed only
            // while a loop runs, as in ShowDialog or a modal message box.
            var closer = new Timer { Interval = 50 };
            closer.Tick += (s, e) =>
            {
                // ToList copies the list first, because Close changes Application.OpenForms during
                // the loop.
                foreach (var message in Application.OpenForms.OfType<FormMessage>().ToList())
                {
                    shown(Field<Label>(message, "lblCaption").Text + ": " + Field<RichTextBox>(message, "richTxtMessage").Text);
                    message.Close();
                }
            };
            closer.Start();
            // The caller disposes the timer, which stops it.
            return closer;
        }

        [Fact]
        public void AFailureOfTheWorkInAProgressBoxIsShown()
        {
            Display.Ensure();
            string shown = null;
            using (var box = new FormProgressBox((s, e) => throw new InvalidOperationException("The service did not stop."), null, "Stopping", ProgressBarStyle.Marquee))
            using (CloseMessages(text => shown = text))
            {
                // ShowDialog runs the loop in which the closer ticks, so the error box has been
                // closed before this returns.
                box.ShowDialog();
                Assert.Equal("Error: The service did not stop.", shown);
            }
        }

        /// <summary>
        /// Native window calls from the library shipped with the tests, used to read the display's
        /// stacking order.
        /// </summary>
        [DllImport("libtorleren-user32.so")]
        private static extern IntPtr GetTopWindow(IntPtr window);

        [DllImport("libtorleren-user32.so")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        /// <summary>The process of the topmost window of the display.</summary>
        private static uint TopProcess()
        {
            // GetTopWindow with a zero window gives the topmost top-level window.
            GetWindowThreadProcessId(GetTopWindow(IntPtr.Zero), out uint process);
            return process;
        }

        [Fact]
        public void ASecondLaunchBringsTheFirstWindowForwardAndEnds()
        {
            Display.Ensure();
            using (var standIns = new StandIns())
            using (var cover = new Form())
            {
                standIns.Install();
                // The path is quoted so that a folder with spaces still reaches mono as one
                // argument.
                var launch = new ProcessStartInfo("mono", "\"" + typeof(FormConfig).Assembly.Location + "\"") { UseShellExecute = false };
                using (Process first = Process.Start(launch))
                {
                    try
                    {
                        // Waits until the first instance's window is on top.
                        StandIns.WaitFor(() => TopProcess() == first.Id);
                        // A window of this test process covers the first instance, so its coming
                        // forward can be observed.
                        cover.Show();
                        // The cover's window goes up as this thread handles its messages.
                        StandIns.WaitFor(() =>
                        {
                            Application.DoEvents();
                            return TopProcess() != first.Id;
                        });
                        // The second launch must end by itself within 20 seconds, not stay open.
                        using (Process second = Process.Start(launch))
                            Assert.True(second.WaitForExit(20000));
                        Assert.Equal((uint)first.Id, TopProcess());
                        Assert.False(first.HasExited);
                    }
                    finally
                    {
                        // In finally, so the first instance is killed even when an assertion
                        // fails.
                        first.Kill();
                    }
                }
            }
        }

        [Fact]
        public void PollTimeIsHoursAndMinutesOfAtMost168Hours59()
        {
            Display.Ensure();
            string shown = null;
            using (var standIns = new StandIns())
            using (var form = new FormConfig(new ServiceSettings { ConfigFilePath = Path.Combine(standIns.Folder, "TimeSyncConfig.xml") }))
            using (CloseMessages(text => shown = text))
            {
                // Client enabled, a valid port and one time source make the rest of the form
                // valid, so only the poll time decides the result.
                Field<CheckBox>(form, "cbEnableTimeClient").Checked = true;
                Field<TextBox>(form, "txtPort").Text = "6150";
                Field<ListView>(form, "listTimeSources").Items.Add(new TimeSourceListItem("nodeB"));
                var validate = typeof(FormConfig).GetMethod("ValidateFormData", BindingFlags.NonPublic | BindingFlags.Instance);
                string Check(string pollTime)
                {
                    shown = null;
                    Field<TextBox>(form, "txtPollTime").Text = pollTime;
                    bool valid = (bool)validate.Invoke(form, null);
                    // Valid exactly when no message was shown; this relies on any message being
                    // shown and closed during the call.
                    Assert.Equal(valid, shown == null);
                    return shown;
                }

                // 168:59 is the largest accepted value.
                Assert.Null(Check("168:59"));
                // A bare number without a colon is accepted.
                Assert.Null(Check("2"));
                Assert.Equal("Invalid poll time: The hours must be from 0 to 168.", Check("169:00"));
                Assert.Equal("Invalid poll time: The minutes must be from 0 to 59.", Check("1:60"));
                // Zero hours and zero minutes is within both ranges but too short.
                Assert.Equal("Invalid poll time: The poll time must be at least one minute.", Check("0:00"));
                // Four hour digits and a missing hour part both fail the hhh:mm format check
                // before any range check.
                Assert.Equal("Invalid poll time: Enter the poll time as hhh:mm.", Check("1000:00"));
                Assert.Equal("Invalid poll time: Enter the poll time as hhh:mm.", Check(":30"));
            }
        }
    }
}
