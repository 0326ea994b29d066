using System;
using System.Windows.Forms;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// Exposes edit-control line queries by sending messages straight to DefWndProc.
    /// </summary>
    public class LineRichTextBox : RichTextBox
    {
        private const int EM_GETLINECOUNT = 0xba;
        // Constants used for interop with the edit control
        private const int EM_LINEINDEX = 0x00BB;
        private const int EM_LINELENGTH = 0x00C1;

        public LineRichTextBox()
        {
            // set multiline so there can be multiple lines
            base.Multiline = true;

        }

        /// <summary>
        /// Counts displayed lines, including wrapped ones. Reading Handle creates the window if it
        /// does not exist yet. An empty control reports 1.
        /// </summary>
        public int LineCount
        {
            get
            {
                Message linesCountMessage = Message.Create(this.Handle, EM_GETLINECOUNT, IntPtr.Zero, IntPtr.Zero);
                DefWndProc(ref linesCountMessage);
                return (int)linesCountMessage.Result;
            }
        }

        /// <summary>
        /// Gets the char index of the beginning of the specified line
        /// </summary>
        /// <param name="lineNumber">The line to check</param>
        /// <returns>The character index of the first character on the line</returns>
        public int GetLineIndex(int lineNumber)
        {
            // Passing -1 returns the index of the line holding the caret.
            Message getIndexMessage = Message.Create(this.Handle, EM_LINEINDEX, new IntPtr(lineNumber), IntPtr.Zero);
            DefWndProc(ref getIndexMessage);
            return (int)getIndexMessage.Result;
        }

        /// <summary>
        /// Gets the length of a line
        /// </summary>
        /// <param name="characterIndex">A character index of the line</param>
        /// <returns>The number of characters on the line</returns>
        public int GetLineLength(int characterIndex)
        {
            // Takes a character index, not a line number.
            Message getLengthMessage = Message.Create(this.Handle, EM_LINELENGTH, new IntPtr(characterIndex), IntPtr.Zero);
            DefWndProc(ref getLengthMessage);
            return (int)getLengthMessage.Result;
        }
    }
}
