// Stand-in for com.sap.nw.nwbc.uiutil.api (the client's UI utilities, which can't be had here):
// runs work on the window thread.
using System;
using System.Windows.Forms;

namespace com.sap.nw.nwbc.uiutil.api
{
    /// <summary>
    ///   A piece of work for the window thread.
    /// </summary>
    public class Task
    {
        public Task(Action work)
        {
            Work = work;
        }

        internal Action Work { get; private set; }
    }

    public class UI
    {
        public static UI Thread { get; } = new UI();

        /// <summary>
        ///   Posts the task to the window thread of the first open form when called from another thread;
        ///   runs it at once otherwise.
        /// </summary>
        public void RunOrBeginRun(Task task)
        {
            Form form = OtherThreadsForm();
            if (form != null)
                form.BeginInvoke(task.Work);
            else
                task.Work();
        }

        /// <summary>
        ///   Runs the task on the window thread of the first open form and waits for it when called from another
        ///   thread; runs it at once otherwise.
        /// </summary>
        public void Run(Task task)
        {
            Form form = OtherThreadsForm();
            if (form != null)
                form.Invoke(task.Work);
            else
                task.Work();
        }

        /// <summary>
        ///   The first open form if its window thread is not this thread, else null.
        /// </summary>
        private static Form OtherThreadsForm()
        {
            Form form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            return form != null && form.InvokeRequired ? form : null;
        }
    }
}
