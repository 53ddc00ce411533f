using System;
using System.Threading;
using System.Windows.Forms;

namespace LorviRio
{
    /// <summary>
    /// Runs the client's windows on a message loop of their own: an STA thread whose loop lasts
    /// while any form it shows is open, so a POS without a message loop can still show them.
    /// </summary>
    public class FormManager
    {
        public delegate void MessageLoopExitEventHandler();

        /// <summary>Fires on the loop's thread when the loop ends.</summary>
        public event MessageLoopExitEventHandler MessageLoopExit;

        private readonly object sync = new object();
        private Control marshal;
        private ApplicationContext context;
        private int openForms;
        private bool ended = true;

        public FormManager(Form form)
        {
            ShowForm(form);
        }

        /// <summary>
        /// Shows the form on the loop; once the loop has ended, the form starts a new one.
        /// </summary>
        public void ShowForm(Form form)
        {
            lock (sync)
            {
                openForms++;
                if (!ended)
                {
                    marshal.BeginInvoke(new MethodInvoker(() => Show(form)));
                    return;
                }
                ended = false;
            }
            var started = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                marshal = new Control();
                IntPtr handle = marshal.Handle;
                context = new ApplicationContext();
                Show(form);
                started.Set();
                Application.Run(context);
                marshal.Dispose();
                MessageLoopExit?.Invoke();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            started.WaitOne();
        }

        private void Show(Form form)
        {
            form.FormClosed += (s, e) =>
            {
                lock (sync)
                {
                    if (--openForms == 0)
                    {
                        ended = true;
                        context.ExitThread();
                    }
                }
            };
            form.Show();
        }
    }
}
