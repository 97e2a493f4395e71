// Shared helpers of the tests: a scratch root for AppInfo (JALNOZO_ROOT, as .ci/run sets it),
// new watched folders, and a Store, Log and Worker joined as Program.Main joins them.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalnoZo.Tests
{
    class Scratch
    {
        /// <summary>
        /// The root comes from JALNOZO_ROOT. When that is unset, a temp folder is used and also
        /// written back to the process environment, so later reads of the variable see the same
        /// root.
        /// </summary>
        public static readonly string Root = Environment.GetEnvironmentVariable("JALNOZO_ROOT") ?? SetRoot();
        static string SetRoot()
        {
            string r = Path.Combine(Path.GetTempPath(), "jalnozo-tests");
            Environment.SetEnvironmentVariable("JALNOZO_ROOT", r);
            return r;
        }
        public static string Dir(string name = "in")
        {
            // Each call makes a fresh folder named from the prefix and the first 8 hex digits of a
            // new GUID, so no two tests share a folder.
            string d = Path.Combine(Root, "t", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }
        public static string Pdf(string dir, string name)
        {
            string p = Path.Combine(dir, name);
            // The content starts with a PDF header and ends with an EOF marker. The GUID between
            // them makes each file's content different.
            File.WriteAllText(p, "%PDF-1.4\n" + Guid.NewGuid() + "\n%%EOF\n");
            return p;
        }

        public readonly Store Store = new Store(Dir("data"));
        public readonly Log Log;
        public readonly Api Api;
        public readonly Worker Worker;
        /// <summary>
        /// This is the worker's clock, since Worker.Now reads this field. Tests move time forward
        /// by adding to it instead of waiting.
        /// </summary>
        public DateTime Time = DateTime.UtcNow;

        public Scratch(string url = null)
        {
            Log = new Log(Path.Combine(Dir("log")));
            Api = new Api(url ?? BuildInfo.ApiUrl);
            Worker = new Worker(Store, Log, Api);
            Worker.Now = () => Time;
        }

        public FolderCfg Folder(string path, string token = "test-token-1", string title = "")
        {
            var c = new FolderCfg { Path = path, Token = Secret.Protect(token), Title = title };
            Store.Settings.Folders.Add(c);
            // The folder is added to the settings and given a state with AllTypes set, without
            // saving either one to disk.
            Store.State.Folders[c.Id] = new FolderState { AllTypes = true };
            return c;
        }

        /// <summary>A pass now and one after the file has stayed the same for Stable.</summary>
        public void Settle()
        {
            Worker.RunPass(false);
            // The extra second puts the clock past Stable rather than on it, so the second pass
            // sees the file as settled.
            Time += Worker.Stable + TimeSpan.FromSeconds(1);
            Worker.RunPass(false);
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                // Depth-first search by exact text: the first match wins, and null means nothing
                // matched.
                if (c is T && c.Text == text) return (T)c;
                T inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        public static void Until(Func<bool> done, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // Pumps the message loop every 20 ms so forms can update. After ms (10000 by default)
            // it returns without failing, and the caller's own asserts then report the timeout.
            while (!done() && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }
    }
}
