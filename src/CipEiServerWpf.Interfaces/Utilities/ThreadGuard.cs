using System;
using System.Threading;

namespace CipEiServerWpf.Interfaces.Utilities
{
    public static class ThreadGuard
    {
        /// <summary>
        /// Runs the action on a single-threaded apartment thread, as views need, and waits for it.
        /// </summary>
        public static void RunSta(Action action)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) throw error;
        }
    }
}
