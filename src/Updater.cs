/*
 * Checks a server for a newer build, verifies it, puts it in place of the installed executable and
 * restarts into it. Start schedules Check on a thread-pool timer, first after five minutes and
 * then once a day. Check reads version.txt, whose first three non-empty lines are the version, the
 * lowercase SHA-256 hex of the executable, and a base64 RSA signature over "JalnoZo|version|hash".
 * It verifies the signature before downloading the executable and compares the hash after. Apply
 * swaps the files while holding the worker's pass lock, starts the new copy and waits for its
 * Ready signal. If that signal never comes, it restores the old file and blocks the version;
 * either way this process exits. The owner sets the three delegates to connect it to the UI and to
 * the single-instance mutex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace JalnoZo
{
    /// <summary>
    /// One check for a new version at a time, and one restart at a time.
    ///
    /// Silent by design: from the timer it asks nothing and shows nothing.
    /// </summary>
    internal class Updater
    {
        private readonly Log log;
        private readonly Store store;
        private readonly Worker worker;
        private Timer timer;
        /// <summary>
        /// Set to 1 while a check runs, through Interlocked.Exchange, so that a timer check and a
        /// manual check never overlap.
        /// </summary>
        private int busy;
        /// <summary>
        /// 86,400,000 ms is 24 hours, the timer's period.
        /// </summary>
        const int Day = 86400000;

        /// <summary>
        /// BeforeRestart decides whether the new copy is started with /show. The defaults mean: no
        /// window, no dialog open, and nothing to release.
        /// </summary>
        public Func<bool> BeforeRestart = () => false;
        public Func<bool> DialogOpen = () => false;
        public Action ReleaseSingle = () => { };
        /// <summary>
        /// This delay, 600,000 ms or 10 minutes, is used when a timed update is put off because a
        /// dialog is open.
        /// </summary>
        private int retry = 600000;

        public Updater(Store store, Log log, Worker worker)
        {
            this.store = store;
            this.log = log;
            this.worker = worker;
        }

        public void Start()
        {
            // The file renamed aside by the previous update is no longer running, so it is removed
            // here.
            try { File.Delete(AppInfo.InstalledExe + ".old"); } catch { }
            int first = 300000;
            int ms;
            // In test builds only, an environment variable sets both the first delay and the retry
            // delay; for example 5000 gives a first check after 5 s.
            if (BuildInfo.IsTest && int.TryParse(Environment.GetEnvironmentVariable("JALNOZO_UPDATE_MS"), out ms))
                first = retry = ms;
            // The timer callback runs on a thread-pool thread, and the message Check returns is
            // discarded.
            timer = new Timer(delegate { Check(false); }, null, first, Day);
        }

        /// <summary>The first line of version.txt, so a test can check the server without waiting a day.</summary>
        public static string Probe()
        {
            // Probe skips the busy flag and all checks. An empty file gives "", because splitting
            // "" yields one empty element.
            byte[] b = Get("version.txt", 10000);
            return System.Text.Encoding.UTF8.GetString(b).Split(new[] { '\r', '\n' })[0];
        }

        /// <summary>
        /// Returns a message for the dialog the user asked for. From the timer it does not restart
        /// while a dialog is open.
        /// </summary>
        public string Check(bool manual)
        {
            // Exchange returns the previous value, so 1 means another check already holds the
            // flag.
            if (Interlocked.Exchange(ref busy, 1) == 1)
                return "Проверката вече тече.";
            try
            {
                byte[] ver;
                try { ver = Get("version.txt", 10000); }
                // A file that large is not a version file.
                catch (InvalidDataException) { return "В момента няма нова версия на сървъра. Опитайте по-късно."; }
                // Dropping empty entries lets CRLF endings and trailing blank lines through;
                // "2.1.0\r\nab12\r\nsig==\r\n" yields exactly three parts.
                string[] parts = System.Text.Encoding.UTF8.GetString(ver).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Version theirs;
                // A login page, a 404 or an empty file says nothing about any update.
                if (parts.Length < 3 || !Version.TryParse(parts[0].Trim(), out theirs))
                    return "В момента няма нова версия на сървъра. Опитайте по-късно.";
                string v = parts[0].Trim();
                string hash = parts[1].Trim().ToLowerInvariant();
                // A server version equal to or older than the running build is not an update; for
                // example 2.0.9 against 2.1.0 stops here.
                if (theirs <= new Version(BuildInfo.Version)) return "Няма нова версия. Вашата " + BuildInfo.Version + " е последната.";
                // The blocked list is matched on the exact version text as written on the server.
                if (store.Settings.BadVersions.Contains(v))
                    return "Версия " + v + " не тръгна на този компютър. Изпратете данните от \"Диагностика\" на support@tordeno.com.";

                // The signature is checked before the large download, so an unsigned entry costs
                // only the small file.
                if (!SignatureOk(v, hash, parts[2].Trim()))
                {
                    log.Add("", "", "Новата версия " + v + " не е приета: подписът не е верен.");
                    return "Новата версия не е приета: подписът не е верен.";
                }

                byte[] exe = Get("JalnoZo.exe", 50 * 1024 * 1024);
                // BitConverter gives "AB-12-…", so the dashes are removed and the text lowercased
                // to match the hash line.
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                    if (BitConverter.ToString(sha.ComputeHash(exe)).Replace("-", "").ToLowerInvariant() != hash)
                        return "Новата версия още се качва на сървъра. Опитайте по-късно.";

                // A copy running from anywhere other than the install path only reports the
                // version and never replaces a file.
                if (!Setup.IsInstalledCopy()) return "Има нова версия " + v + ".";
                return Apply(v, exe, manual);
            }
            catch (WebException) { return "Няма връзка със сървъра. Опитайте по-късно."; }
            catch (Exception ex)
            {
                log.Error("обновяване", ex);
                log.Add("", "", "Обновяването не успя: " + ex.Message);
                return "Обновяването не успя: " + ex.Message;
            }
            finally { busy = 0; }
        }

        private static byte[] Get(string name, int max)
        {
            // The running version and the current ticks make every request URL unique, so a cache
            // cannot answer with a stored copy.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BuildInfo.UpdateUrl + name + "?v=" + BuildInfo.Version + "&t=" + DateTime.UtcNow.Ticks);
            req.UserAgent = "JalnoZo/" + BuildInfo.Version;
            req.Timeout = req.ReadWriteTimeout = 60000;
            req.AllowAutoRedirect = false;      // a redirect is a login page or upstream news, not an update
            // An authenticating proxy receives the logged-on Windows user's credentials.
            if (req.Proxy != null) req.Proxy.Credentials = CredentialCache.DefaultCredentials;
            using (WebResponse res = req.GetResponse())
            using (Stream s = res.GetResponseStream())
            using (MemoryStream m = new MemoryStream())
            {
                byte[] buf = new byte[65536];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    m.Write(buf, 0, n);
                    // The size is checked after each 64 KB chunk, so at most one chunk past the
                    // limit is buffered before this throws.
                    if (m.Length > max) throw new InvalidDataException("файлът на сървъра е прекалено голям");
                }
                return m.ToArray();
            }
        }

        public static bool SignatureOk(string ver, string hash, string sig)
        {
            try
            {
                using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    // PersistKeyInCsp is false, so the public key is not stored in a Windows key
                    // container. A malformed key or base64 string lands in the catch and counts as
                    // invalid.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(BuildInfo.PublicKey);
                    return rsa.VerifyData(
                        System.Text.Encoding.UTF8.GetBytes("JalnoZo|" + ver + "|" + hash),
                        "SHA256", Convert.FromBase64String(sig));
                }
            }
            catch { return false; }
        }

        private string Apply(string ver, byte[] exe, bool manual)
        {
            string cur = AppInfo.InstalledExe;
            string staged = cur + ".new", old = cur + ".old";

            lock (worker.PassLock)
            {
                // When Exit is already waiting on this lock, updating would race the shutdown, so
                // nothing is done.
                if (worker.Stopping) return "";     // Exit from the tray is waiting outside this lock
                // This moves the next timed check to 10 minutes from now and keeps the daily
                // period after it.
                if (!manual && DialogOpen()) { timer.Change(retry, Day); return ""; }
                File.WriteAllBytes(staged, exe);
                if (File.Exists(old)) File.Delete(old);
                // A running executable can be renamed but not overwritten, so the current file
                // moves aside first; if the second move fails, the first is undone before
                // rethrowing.
                File.Move(cur, old);
                try { File.Move(staged, cur); }
                catch { File.Move(old, cur); throw; }
                log.Add("", "", "Обновяване от версия " + BuildInfo.Version + " на " + ver + ".");

                bool show = BeforeRestart();
                Process child = null;
                bool ok = false;
                using (EventWaitHandle ready = Signals.Ready())
                {
                    // Ready is reset before the start, so a signal left over from an earlier
                    // update does not count as the new copy starting.
                    ready.Reset();
                    ReleaseSingle();                // must be before the child takes ownership of the mutex
                    try
                    {
                        child = Process.Start(cur, show ? "/updated /show" : "/updated");
                        // The new copy has 60 s to signal. A failed start is caught and leaves ok
                        // false.
                        ok = ready.WaitOne(60000);  // the new copy signals when it has started
                    }
                    catch { }
                }
                // Rollback: the version goes on the blocked list, and the old file is started
                // again, visible if the new copy was meant to show its window and in the tray
                // otherwise.
                if (!ok)
                {
                    // The new copy never signalled. Stop it if it is still running, put the old one
                    // back and remember the version, so it is not tried again.
                    try { if (child != null && !child.HasExited) { child.Kill(); child.WaitForExit(10000); } } catch { }
                    try { File.Delete(cur); File.Move(old, cur); } catch { }
                    store.Settings.BadVersions.Add(ver);
                    store.SaveSettings();
                    log.Add("", "", "Версия " + ver + " не тръгна. Върната е версия " + BuildInfo.Version + ".");
                    try { Process.Start(cur, show ? "" : "/tray"); } catch { }
                }
                // Exited directly: the copy now running owns the files.
                Environment.Exit(0);
            }
            return "";
        }
    }
}
