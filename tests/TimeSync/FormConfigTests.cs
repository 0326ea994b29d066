namespace Tests.TimeSync
{
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using Torleren.PelnoVik.TimeSynchronization.Configuration;
    using Xunit;

    public class FormConfigTests
    {
        private static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void PollTimeIsHoursAndMinutesOfAtMost168Hours59()
        {
            Display.Ensure();
            using (var standIns = new StandIns())
            using (var form = new FormConfig(new ServiceSettings { ConfigFilePath = Path.Combine(standIns.Folder, "TimeSyncConfig.xml") }))
            using (var closer = new Timer { Interval = 50 })
            {
                string shown = null;
                closer.Tick += (s, e) =>
                {
                    foreach (var message in Application.OpenForms.OfType<FormMessage>().ToList())
                    {
                        shown = Field<Label>(message, "lblCaption").Text + ": " + Field<RichTextBox>(message, "richTxtMessage").Text;
                        message.Close();
                    }
                };
                closer.Start();
                Field<CheckBox>(form, "cbEnableTimeClient").Checked = true;
                Field<TextBox>(form, "txtPort").Text = "6150";
                Field<ListView>(form, "listTimeSources").Items.Add(new TimeSourceListItem("nodeB"));
                var validate = typeof(FormConfig).GetMethod("ValidateFormData", BindingFlags.NonPublic | BindingFlags.Instance);
                string Check(string pollTime)
                {
                    shown = null;
                    Field<TextBox>(form, "txtPollTime").Text = pollTime;
                    bool valid = (bool)validate.Invoke(form, null);
                    Assert.Equal(valid, shown == null);
                    return shown;
                }

                Assert.Null(Check("168:59"));
                Assert.Null(Check("2"));
                Assert.Equal("Invalid poll time: The hours must be from 0 to 168.", Check("169:00"));
                Assert.Equal("Invalid poll time: The minutes must be from 0 to 59.", Check("1:60"));
                Assert.Equal("Invalid poll time: The poll time must be at least one minute.", Check("0:00"));
                Assert.Equal("Invalid poll time: Enter the poll time as hhh:mm.", Check("1000:00"));
                Assert.Equal("Invalid poll time: Enter the poll time as hhh:mm.", Check(":30"));
            }
        }
    }
}
