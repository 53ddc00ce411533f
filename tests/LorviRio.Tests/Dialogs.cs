using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LorviRio.Tests
{
    static class Dialogs
    {
        /// <summary>Acts on the next shown window of type T on its own thread, as the user would.</summary>
        public static Thread Answer<T>(Action<T> act) where T : Form
        {
            var t = new Thread(() =>
            {
                for (int i = 0; i < 500; i++, Thread.Sleep(20))
                {
                    var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.IsHandleCreated && f.Visible);
                    if (form != null)
                    {
                        form.Invoke(new MethodInvoker(() => act(form)));
                        return;
                    }
                }
            }) { IsBackground = true };
            t.Start();
            return t;
        }

        /// <summary>Raises a key press on a control, as a keyboard-wedge reader's Enter does.</summary>
        public static void Press(Control control, Keys key)
        {
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(control, new object[] { new KeyEventArgs(key) });
        }
    }
}
