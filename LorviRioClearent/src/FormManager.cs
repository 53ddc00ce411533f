using System;
using System.Threading;
using System.Windows.Forms;

namespace LorviRio
{
    /// <summary>
    /// Runs the client's windows on a message loop of their own: an STA thread whose loop runs
    /// until its first form closes, so a POS without a message loop can still show them.
    /// </summary>
    public class FormManager
    {
        public delegate void MessageLoopExitEventHandler();

        /// <summary>Fires on the loop's thread when the loop ends.</summary>
        public event MessageLoopExitEventHandler MessageLoopExit;

        private readonly object sync = new object();
        private Form loopForm;
        private bool ended = true;

        public FormManager(Form form)
        {
            ShowForm(form);
        }

        /// <summary>
        /// Shows the form on the loop; once the loop's first form has closed, the form starts a new
        /// loop.
        /// </summary>
        public void ShowForm(Form form)
        {
            lock (sync)
            {
                if (!ended)
                {
                    loopForm.BeginInvoke(new MethodInvoker(form.Show));
                    return;
                }
                ended = false;
                loopForm = form;
            }
            form.FormClosed += (s, e) => { lock (sync) ended = true; };
            var started = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                IntPtr handle = form.Handle;
                started.Set();
                Application.Run(form);
                MessageLoopExit?.Invoke();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            started.WaitOne();
        }
    }
}
