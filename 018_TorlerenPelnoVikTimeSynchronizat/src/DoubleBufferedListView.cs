/*
 * A ListView that switches on double buffering when created, so each repaint is drawn off-screen
 * first.
 */
using System.Windows.Forms;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    internal class DoubleBufferedListView : ListView
    {
        public DoubleBufferedListView()
        {
            this.DoubleBuffered = true;
        }
    }
}
