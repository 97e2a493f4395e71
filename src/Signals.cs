/*
 * Named kernel objects shared by the copies of the program, named from AppInfo.Id so the test build
 * and the release do not meet. Single is the mutex held by the copy that runs. Exit asks that copy
 * to quit for an install or uninstall, Stay sends it back to work and shows it, and Ready is set by
 * a newly started copy once it runs.
 */
using System.Threading;

namespace JalnoZo
{
    internal static class Signals
    {
        public static Mutex Single() { return new Mutex(false, AppInfo.Id + ".single"); }

        /// <summary>
        /// True when m was taken within ms. A copy that died while holding it leaves it abandoned,
        /// and that counts as taken.
        /// </summary>
        public static bool Take(Mutex m, int ms)
        {
            try { return m.WaitOne(ms); }
            catch (AbandonedMutexException) { return true; }
        }

        public static EventWaitHandle Exit() { return Event("exit"); }
        public static EventWaitHandle Stay() { return Event("stay"); }
        public static EventWaitHandle Ready() { return Event("ready"); }

        /// <summary>
        /// Auto-reset: one Set wakes one waiter, and a Set with nobody waiting stays until it is
        /// taken or reset.
        /// </summary>
        private static EventWaitHandle Event(string name) { return new EventWaitHandle(false, EventResetMode.AutoReset, AppInfo.Id + "." + name); }
    }
}
