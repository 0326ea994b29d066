using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// The program's message, question and input boxes (shown with <see cref="FormMessage"/>), its
    /// help, and the window styles its forms share.
    /// </summary>
    internal static class UserInterface
    {
        private const int CS_NOCLOSE = 0x0200;
        private const int CS_DROPSHADOW = 0x00020000;

        public static void ShowMessage(string title, string message, MessageBoxIcon icon)
        {
            using (var form = new FormMessage(ConfigProgram.GetLocalizedString("ApplicationTitle"), title, message, icon, MessageBoxButtons.OK, MessageBoxDefaultButton.Button1))
            {
                form.ShowDialog();
            }
        }

        public static DialogResult AskQuestion(string title, string message, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
        {
            using (var form = new FormMessage(ConfigProgram.GetLocalizedString("ApplicationTitle"), title, message, MessageBoxIcon.Question, buttons, defaultButton))
            {
                form.ShowDialog();
                return form.Result;
            }
        }

        /// <summary>
        /// Asks for a line of text; on OK the text is handed back in input.
        /// </summary>
        public static DialogResult AskForInput(string title, string message, ref string input)
        {
            using (var form = new FormMessage(ConfigProgram.GetLocalizedString("ApplicationTitle"), title, message, input, MessageBoxIcon.Question, MessageBoxButtons.OKCancel, MessageBoxDefaultButton.Button2))
            {
                form.ShowDialog();
                if (form.Result == DialogResult.OK)
                {
                    input = form.InputResult;
                }

                return form.Result;
            }
        }

        /// <summary>
        /// Opens the help file beside the program, or says that there is none.
        /// </summary>
        public static void ShowHelp(Control parent)
        {
            string helpFile = Path.ChangeExtension(Application.ExecutablePath, ".chm");
            if (File.Exists(helpFile))
            {
                Help.ShowHelp(parent, helpFile);
            }
            else
            {
                ShowMessage(ConfigProgram.GetLocalizedString("NoHelp"), ConfigProgram.GetLocalizedString("NoHelpMessage"), MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Makes the colour of the bitmap's lower-left pixel transparent.
        /// </summary>
        public static Image MakeTransparent(Bitmap bitmap)
        {
            if (bitmap != null)
            {
                bitmap.MakeTransparent();
            }

            return bitmap;
        }

        public static void AddDropShadow(ref CreateParams createParams)
        {
            createParams.ClassStyle |= CS_DROPSHADOW;
        }

        public static void HideCloseButton(ref CreateParams createParams)
        {
            createParams.ClassStyle |= CS_NOCLOSE;
        }
    }
}
