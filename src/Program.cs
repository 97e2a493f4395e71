/*
 * The entry point. /uninstall removes the program, and a copy that is not the installed one runs
 * the install. The installed copy takes the single-instance mutex (a second start only tells the
 * running copy to show itself), builds the store, log, API client, worker, updater and main window,
 * listens for the Exit and Stay signals and sets Ready once it runs. /tray starts it hidden, /show
 * visible, and /updated says that an update went through; with no argument the window is shown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace JalnoZo
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Func<string, bool> has = a => args.Any(x => string.Equals(x, a, StringComparison.OrdinalIgnoreCase));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (has("/uninstall")) { Setup.Uninstall(false); return; }
            if (!Setup.IsInstalledCopy()) { Setup.Run(false); return; }

            using (Mutex single = Signals.Single())
            {
                if (!Signals.Take(single, 0))
                {
                    using (EventWaitHandle stay = Signals.Stay()) stay.Set();
                    return;
                }
                Store store = new Store(AppInfo.DataDir);
                Log log = new Log(AppInfo.LogDir);
                Api api = new Api(BuildInfo.ApiUrl);
                Worker worker = new Worker(store, log, api);
                Updater updater = new Updater(store, log, worker);
                MainForm form = new MainForm(store, log, api, worker, updater);

                // The updater runs on other threads, and the window and the mutex belong to this one.
                updater.BeforeRestart = () => (bool)form.Invoke(new Func<bool>(form.HideAll));
                updater.DialogOpen = () => (bool)form.Invoke(new Func<bool>(form.DialogOpen));
                updater.ReleaseSingle = () => form.Invoke(new Action(single.ReleaseMutex));

                Thread listen = new Thread(delegate ()
                {
                    EventWaitHandle[] signals = { Signals.Exit(), Signals.Stay() };
                    while (true)
                    {
                        if (WaitHandle.WaitAny(signals) == 0) form.BeginInvoke(new Action(form.QuitForSetup));
                        else form.BeginInvoke(new Action(delegate { form.Stay(); form.ShowMe(); }));
                    }
                }) { IsBackground = true, Name = "signals" };
                listen.Start();

                worker.Start();
                updater.Start();
                bool visible = has("/show") || !has("/tray") && !has("/updated");
                if (visible) form.Show();
                // Ready first: the copy that updated waits for it, not for the message to be read.
                using (EventWaitHandle ready = Signals.Ready()) ready.Set();
                if (has("/updated")) form.SayUpdated(visible);
                Application.Run();
                single.ReleaseMutex();
            }
        }
    }
}
