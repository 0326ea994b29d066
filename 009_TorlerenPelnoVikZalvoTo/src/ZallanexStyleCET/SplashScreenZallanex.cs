using System.Windows.Forms;

namespace ZallanexStyleCET
{
    /// <summary>
    /// The product's splash screen window. The one made last is the open splash screen until
    /// <see cref="CloseForm"/> closes it.
    /// </summary>
    public class SplashScreenZallanex : Form
    {
        private static SplashScreenZallanex _form;

        public SplashScreenZallanex()
        {
            _form = this;
        }

        /// <summary>Closes the open splash screen, on its own thread; without one it does nothing.</summary>
        public static void CloseForm()
        {
            SplashScreenZallanex form = _form;
            _form = null;
            if (form != null && !form.IsDisposed)
            {
                if (form.InvokeRequired)
                    form.Invoke((MethodInvoker)form.Close);
                else
                    form.Close();
            }
        }
    }
}
