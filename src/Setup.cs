/*
 * Installs, updates and removes the per-user copy of the program, writing only under
 * HKEY_CURRENT_USER and the user's Start menu. Run compares the running build with the installed
 * file's version, asks for consent unless silentTest is set, and then uses CloseRunning to take
 * the single-instance mutex from any running copy. With the mutex held, it copies itself into
 * place, records the licence, and writes the shortcut, the uninstall entry and the Run value
 * before starting the installed copy. CloseRunning talks to the running copy through named
 * signals: it resets "stay", sets "exit" and waits for the mutex, and if that fails it sets "stay"
 * so the old copy goes back to work. Uninstall uses the same close step, removes what the install
 * wrote, and leaves deletion of its own executable to a delayed cmd.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JalnoZo
{
    /// <summary>
    /// Инсталиране, обновяване, затваряне и деинсталиране.
    ///
    /// Първо затварям работещото копие и чакам да пусне мютекса, и чак тогава пиша файла. Ако то не
    /// излезе навреме, връщам работещото копие да слуша пак.
    /// </summary>
    internal static class Setup
    {
        /// <summary>
        /// A value under this per-user key runs its command line at logon; AutoStart stores the
        /// quoted installed path followed by /tray.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// The Win32 call returns false instead of throwing when there is nothing to delete, and
        /// DeleteZone ignores that result, so a file that never had the mark passes through
        /// quietly.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "DeleteFile", CharSet = CharSet.Unicode)]
        private static extern bool DeleteFile(string name);

        /// <summary>
        /// This per-user key under Uninstall is the entry that Windows lists among installed apps,
        /// and Register fills it in.
        /// </summary>
        private static string UninstallKey { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppInfo.Id; } }
        private static string Shortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppInfo.Name + ".lnk"); } }
        private static string Self { get { return Application.ExecutablePath; } }

        /// <summary>
        /// Both paths are made absolute and compared without regard to case, as Windows compares
        /// paths, so "C:\X\a.exe" and "c:\x\A.EXE" count as the same file.
        /// </summary>
        public static bool IsInstalledCopy()
        {
            // A copy somewhere else (Downloads, Desktop) asks "install or just run?"
            return string.Equals(Path.GetFullPath(Self), Path.GetFullPath(AppInfo.InstalledExe), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Start with Windows, through the Run key of the current user.
        /// </summary>
        public static bool AutoStart
        {
            get
            {
                // The key is opened read-only, and a missing key gives null, which counts as off.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key != null && key.GetValue(AppInfo.Name) != null;
            }
            set
            {
                // CreateSubKey opens the key for writing and creates it if it is missing;
                // DeleteValue with false does not throw when the value is already gone.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The quotes keep an install path that contains spaces together as one program
                    // name.
                    if (value) key.SetValue(AppInfo.Name, "\"" + AppInfo.InstalledExe + "\" /tray");
                    else key.DeleteValue(AppInfo.Name, false);
                }
            }
        }

        public static void Run(bool silentTest)
        {
            // BuildInfo.Version must parse as a Version, otherwise this throws before anything is
            // touched.
            Version mine = new Version(BuildInfo.Version);
            Version installed = null;
            // If the file's version cannot be parsed, installed stays null and the machine is
            // treated as having no install.
            if (File.Exists(AppInfo.InstalledExe))
                Version.TryParse(FileVersionInfo.GetVersionInfo(AppInfo.InstalledExe).FileVersion, out installed);
            if (installed != null)
                installed = new Version(installed.Major, installed.Minor, Math.Max(installed.Build, 0));

            Store store = new Store(AppInfo.DataDir);
            // Accepted once, for good. It does not ask again on every update: the license has not changed.
            bool accepted = store.Settings.LicenseAccepted >= 1;
            // On a fresh install, starting with Windows is offered as on. On an update, the
            // current Run value is kept.
            bool autostart = installed == null || AutoStart;

            if (!silentTest)
            {
                // When the installed copy is the same or newer and the licence is on record,
                // nothing is copied: the installed copy is opened instead. For example, installed
                // 2.1.0 with running 2.0.3 shows the notice and then starts 2.1.0.
                if (installed != null && installed >= mine && accepted)
                {
                    if (installed > mine)
                        MessageBox.Show("На компютъра вече има по-нова версия (" + installed + "). Тя ще се отвори.", AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Process.Start(AppInfo.InstalledExe);
                    return;
                }
                // An older install with the licence accepted only needs a yes or no. Every other
                // case, including no install or no licence on record, goes through the licence
                // form, which also sets autostart.
                if (installed != null && accepted)
                {
                    DialogResult r = MessageBox.Show("Да се обнови ли " + AppInfo.Name + " от версия " + installed
                        + " на " + mine + "?\r\n\r\nПапките и токените се запазват.",
                        AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r != DialogResult.Yes) return;
                }
                else
                {
                    using (LicenseForm license = new LicenseForm(true, autostart))
                    {
                        if (license.ShowDialog() != DialogResult.OK) return;
                        autostart = license.AutoStart;
                    }
                }
            }

            // CloseRunning returns true only while this process owns the mutex, so the finally
            // below can release it once the files are written.
            using (Mutex single = Signals.Single())
            {
                // On false, CloseRunning has already done its own recovery and messages, and no
                // file has been written.
                if (!CloseRunning(single, silentTest, "Обновяване")) return;
                try
                {
                    Directory.CreateDirectory(AppInfo.InstallDir);
                    CopyWithRetry(Self, AppInfo.InstalledExe);
                    // This comes after the copy, so a failed copy leaves the licence unrecorded
                    // unless it was accepted earlier.
                    Accept(store);
                    MakeShortcut();
                    Register();
                    AutoStart = autostart;
                }
                catch (Exception ex)
                {
                    // Test runs rethrow so the caller sees the failure; the finally still releases
                    // the mutex.
                    if (silentTest) throw;
                    MessageBox.Show("Инсталирането не успя: " + ex.Message + "\r\n\r\nАко антивирусната програма е спряла файла, разрешете го и опитайте пак.",
                        AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                finally { single.ReleaseMutex(); }
            }

            if (!silentTest)
            {
                string msg = installed == null
                    ? AppInfo.Name + " е инсталирана успешно.\r\n\r\nСега програмата ще се отвори. Натиснете \"Добави папка\", изберете папка на компютъра и въведете токена ѝ от TORDENO.\r\n\r\nПосле я намирате от иконата до часовника и от менюто \"Старт\"." + (autostart ? " Тръгва сама с Windows." : "")
                    : AppInfo.Name + " е обновена успешно до версия " + mine + ". Папките и настройките са запазени.";
                MessageBox.Show(msg, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // There are up to five launch attempts (tries 0 to 4), 1.5 s apart, which is about 6 s
            // of waiting. The executable is copied again if it vanished after the install.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    if (!File.Exists(AppInfo.InstalledExe)) CopyWithRetry(Self, AppInfo.InstalledExe);
                    Process.Start(AppInfo.InstalledExe, silentTest ? "/tray" : "");
                    break;
                }
                catch (Exception ex)
                {
                    // At tries == 4 there is no more sleep: a test rethrows, and an interactive
                    // run shows the warning and gives up.
                    if (tries < 4) { Thread.Sleep(1500); continue; }
                    if (silentTest) throw;
                    MessageBox.Show("Програмата е инсталирана, но не можа да се отвори: " + ex.Message + "\r\n\r\nОтворете я от менюто \"Старт\". Ако антивирусната програма е спряла файла, разрешете го.",
                        AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                }
            }
        }

        /// <summary>Once, and for good. The license has not changed since.</summary>
        public static void Accept(Store store)
        {
            // This does nothing once the licence is recorded, so only the first acceptance is
            // stamped, in local time with the day first.
            if (store.Settings.LicenseAccepted >= 1) return;
            store.Settings.LicenseAccepted = 1;
            store.Settings.LicenseAcceptedAt = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            store.SaveSettings();
        }

        /// <summary>
        /// Copies over the old one, then deletes the Zone.Identifier stream (the Mark of the Web).
        /// </summary>
        private static void CopyWithRetry(string from, string to)
        {
            // There are up to 21 attempts 500 ms apart, about 10 s, while an exiting copy still
            // holds the file. Only IOException is retried; any other exception, such as access
            // denied, is thrown at once.
            for (int i = 0; ; i++)
            {
                try { File.Copy(from, to, true); break; }
                catch (IOException) { if (i >= 20) throw; Thread.Sleep(500); }
            }
            // CopyFile carries alternate data streams along, so the copy would otherwise inherit
            // the download's mark.
            DeleteZone(to);
        }

        private static void DeleteZone(string p) { DeleteFile(p + ":Zone.Identifier"); }

        /// <summary>
        /// WScript.Shell is bound late through reflection, so no COM interop assembly is needed;
        /// each property is set by name on the returned link object.
        /// </summary>
        private static void MakeShortcut()
        {
            Type shell = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(shell);
            object link = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { Shortcut });
            Action<string, string> set = (k, v) => link.GetType().InvokeMember(k, BindingFlags.SetProperty, null, link, new object[] { v });
            set("TargetPath", AppInfo.InstalledExe);
            set("WorkingDirectory", AppInfo.InstallDir);
            set("Description", "Изпраща файлове от папка в TORDENO");
            link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }

        /// <summary>
        /// The entry points UninstallString at the installed executable with /uninstall. NoModify
        /// and NoRepair hide those buttons in the Windows list.
        /// </summary>
        public static void Register()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", AppInfo.Name);
                k.SetValue("DisplayVersion", BuildInfo.Version);
                k.SetValue("Publisher", AppInfo.Publisher);
                k.SetValue("DisplayIcon", AppInfo.InstalledExe);
                k.SetValue("InstallLocation", AppInfo.InstallDir);
                k.SetValue("UninstallString", "\"" + AppInfo.InstalledExe + "\" /uninstall");
                k.SetValue("URLInfoAbout", "https://tordeno.com");
                k.SetValue("NoModify", 1);
                k.SetValue("NoRepair", 1);
                // EstimatedSize is in kilobytes: a 2,500,000-byte executable gives 2441.
                k.SetValue("EstimatedSize", (int)(new FileInfo(Self).Length / 1024));
            }
        }

        /// <summary>True when the previous copy has gone.</summary>
        private static bool CloseRunning(Mutex m, bool silentTest, string title)
        {
            // A zero timeout returns at once; owning the mutex immediately means no copy is
            // running.
            if (Signals.Take(m, 0)) return true;       // nothing running

            using (EventWaitHandle stay = Signals.Stay())
            {
                // "stay" is cleared before "exit" is raised, so one left set by an earlier failed
                // attempt cannot send the old copy straight back to listening.
                stay.Reset();
                using (EventWaitHandle exit = Signals.Exit()) exit.Set();

                // A test waits up to 200 s. An interactive run waits 2.5 s and then shows a
                // WaitForm that polls the mutex for up to 200 s, where OK means it was taken.
                if (Signals.Take(m, silentTest ? 200000 : 2500)) return true;

                DialogResult r;
                using (WaitForm w = new WaitForm(title + " на " + AppInfo.Name,
                    delegate { return Signals.Take(m, 0); }, 200000))
                    r = w.ShowDialog();
                if (r == DialogResult.OK) return true;

                // The old copy is back to listening, so another one can still tell it to come back
                // instead of starting a second.
                stay.Set();
                // If the old copy exited after all within 1.5 s, the mutex is released and the
                // installed copy is started in the tray, so the user is not left with nothing
                // running. The install or uninstall is still cancelled.
                if (Signals.Take(m, 1500))
                {
                    m.ReleaseMutex();
                    Process.Start(AppInfo.InstalledExe, "/tray");
                }
                // Abort from the wait form also gets a note asking the user to try again in a few
                // minutes.
                if (r == DialogResult.Abort)
                    MessageBox.Show("TORDENO още не е отговорил за последния файл. Опитайте пак след няколко минути.",
                        AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Removes everything the install wrote: start with Windows, the shortcut, the uninstall entry,
        /// the data folder and the program folder.
        /// </summary>
        public static void Uninstall(bool silentTest)
        {
            // The default button is the second one, No, so pressing Enter does not remove
            // anything.
            if (!silentTest && MessageBox.Show("Да се премахне ли " + AppInfo.Name + " от компютъра?\r\n\r\n" +
                    "Списъкът с папките, токените и дневникът ще се изтрият. Вашите файлове, подпапките \"Изпратени\" и \"За проверка\" и документите в TORDENO остават.",
                    AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // Close the running copy the way an install does: ask it to stop, and wait until its last
            // run has finished.
            using (Mutex single = Signals.Single())
            {
                // Unlike Run, nothing is written under the mutex, so it is released as soon as the
                // old copy is gone.
                if (!CloseRunning(single, silentTest, "Деинсталиране")) return;
                single.ReleaseMutex();
            }

            bool hadTokens = false;
            // The folder count is read before the data folder is deleted. Any failure leaves it
            // false, and then the note about tokens is skipped.
            try { hadTokens = new Store(AppInfo.DataDir).Settings.Folders.Count > 0; } catch { }
            // The tokens stay active in TORDENO: the site has no call to switch one off from here.
            // What we can do is stop holding them and point at the place that does.

            try { AutoStart = false; } catch { }
            // Each removal has its own try, so one failure does not stop the steps after it.
            try { File.Delete(Shortcut); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            try { if (Directory.Exists(AppInfo.DataDir)) Directory.Delete(AppInfo.DataDir, true); } catch { }

            if (!silentTest)
                MessageBox.Show(AppInfo.Name + " е премахната."
                    + (hadTokens ? "\r\n\r\nТокените са изтрити от компютъра, но остават активни в TORDENO. Ако никой друг не ги ползва, отворете всяка папка в TORDENO, \"Специални разрешения за папката\" → \"Ъплоуд и API\", и сменете \"Статус\" на \"Неактивен\"." : ""),
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);

            // A file cannot delete itself while it is running. Move this copy out of the way first,
            // then delete the move afterwards, after Windows has let the image go.
            string stash = Path.Combine(Path.GetTempPath(), "JalnoZo-" + Guid.NewGuid().ToString("N") + ".exe");
            string cmd;
            try
            {
                // Windows allows a running executable to be renamed but not deleted. If the move
                // fails, for example because the temp folder is on another volume, the install
                // folder is left for the delayed command.
                File.Move(AppInfo.InstalledExe, stash);
                Directory.Delete(AppInfo.InstallDir, true);
                // The install folder is already gone here, so only the moved image remains to be
                // deleted.
                cmd = "del /f /q \"" + stash + "\"";
            }
            catch
            {
                // The fallback removes the whole install folder, including the executable, once
                // this process has exited, and deletes the moved copy too if it got that far.
                cmd = "rmdir /s /q \"" + AppInfo.InstallDir + "\"";
                if (File.Exists(stash)) cmd += " & del /f /q \"" + stash + "\"";
            }
            // The ping waits a few seconds, so this process has exited before the files go.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul & " + cmd) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
        }
    }
}
