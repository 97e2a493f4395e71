/*
 * Hosts the main window of the tray tool: a folder table, a detail strip for the selected folder,
 * a history list and the tray icon. Folder data comes from store.Folders(), and live state comes
 * from worker.View. The worker's Changed and Notify events and the log's Added event arrive on
 * other threads and reach the UI only through Later, which posts them with BeginInvoke. Adding,
 * editing and removing a folder go through BetweenPasses, which locks the window while
 * worker.Between runs the change. Closing the window only hides it; Quit and QuitForSetup stop the
 * worker before CloseAll lets the form really close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static JalnoZo.Look;
using Task = System.Threading.Tasks.Task;

namespace JalnoZo {
    // Главният прозорец: таблица с папките, хронология за избраната папка, важни съобщения,
    // а при затваряне - остава в иконата до часовника.
    internal class MainForm : Form {
        /// <summary>
        /// Caps the history rows, both on a full reload in History and when live log entries are
        /// inserted at the top.
        /// </summary>
        const int MaxHistory = 500;
        const string StopText = "Спри изпращането";
        const string StartText = "Стартирай изпращането";
        const string StopAll = "Спри изпращането от всички папки";
        readonly Store store;
        readonly Log log;
        readonly Api api;
        readonly Worker worker;
        readonly Updater updater;
        readonly NotifyIcon tray;
        readonly Button edit;
        readonly Button remove;
        readonly Button pause;
        readonly Button open;
        readonly Button showFile;
        readonly Button openCheck;
        readonly CheckBox auto;
        /// <summary>
        /// exiting lets OnFormClosing close the form for real, quitting blocks a second Quit or
        /// QuitForSetup, and loading is true while the saved autostart value is read.
        /// </summary>
        bool exiting, quitting, loading;
        /// <summary>
        /// Created only by QuitForSetup to poll the worker until it has stopped; Stay disposes it
        /// and sets it back to null.
        /// </summary>
        Timer closing;
        /// <summary>
        /// cols alternates header text and width, so ("Час", 130) makes one column of width P(130);
        /// a header without a width after it would index past the end of the array.
        /// </summary>
        static ListView List(params object[] cols) {
            ListView lv = new ListView {View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill,
                MultiSelect = false, ShowItemToolTips = true, Margin = Pad(0)};
            for (int i = 0; i < cols.Length; i += 2) lv.Columns.Add((string)cols[i], P((int)cols[i + 1]));
            // DoubleBuffered is a protected property, so it is set through reflection to cut
            // flicker when rows are repainted.
            lv.GetType().GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(lv, true, null);
            return lv;
        }
        /// <summary>
        /// Refill writes cells by position, so its cells array must keep this column order.
        /// </summary>
        readonly ListView folders = List("Папка", 190, "Състояние", 270, "Чакат", 60, "За проверка", 90, "На компютъра", 290);
        /// <summary>
        /// The double-click handler reads sub[2] as the file and sub[3] as the result, which
        /// matches the order Item builds.
        /// </summary>
        readonly ListView history = List("Час", 130, "Папка", 150, "Файл", 220, "Резултат", 410);
        readonly Label detail = new Label { AutoSize = false, Dock = DockStyle.Fill, Padding = Pad(8, 4, 8, 4),
            TextAlign = ContentAlignment.MiddleLeft, Margin = Pad(0) };
        readonly TableLayoutPanel info = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Pad(0, 6, 0, 0) };
        readonly Label last = new Label { AutoSize = true, ForeColor = Color.Gray, Anchor = AnchorStyles.Left, Margin = Pad(12, 0, 0, 0) };
        /// <summary>
        /// Rows follow the order controls are added below: button bar, folder list, detail strip,
        /// history header, history list, bottom bar.
        /// </summary>
        readonly TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = Pad(12) };
        /// <summary>
        /// Refill compares the tray icon to these fields by reference, so the three icons are
        /// created once and reused.
        /// </summary>
        readonly Icon good = IconOf(Teal), bad = IconOf(Red), paused = IconOf(Amber);
        readonly CheckBox onlyThis = new CheckBox { Text = "Само за избраната папка", AutoSize = true, Margin = Pad(16, 6, 0, 0) };
        /// <summary>
        /// Id of the folder whose history is on screen, or "" when every folder is shown;
        /// History(false) reloads only when this changes.
        /// </summary>
        string shownFor = "";
        readonly ToolTip tips = new ToolTip();
        public MainForm(Store store, Log log, Api api, Worker worker, Updater updater) {
            this.store = store;
            this.log = log;
            this.api = api;
            this.worker = worker;
            this.updater = updater;
            // Test builds add the API address to the title.
            Text = AppInfo.Name + (BuildInfo.IsTest ? " - " + BuildInfo.ApiUrl : "");
            Look.Setup(this, 960, 600);
            MinimumSize = Sz(720, 460);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = good;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            // The detail strip starts collapsed; Detail sets this row's absolute height to fit its
            // text.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            edit = Look.Button("Редактирай", async (s, e) => await Edit(Selected()));
            showFile = Look.Button("Покажи файла", (s, e) => ShowFile());
            pause = Look.Button(StartText, (s, e) => Pause());
            open = Look.Button("Отвори", (s, e) => Open(Selected()));
            remove = Look.Button("Махни", async (s, e) => await RemoveFolder());
            Button addBtn = Look.Button("Добави папка", async (s, e) => await Edit(null));
            addBtn.Margin = Pad(0, 0, 24, 0);
            tips.SetToolTip(addBtn, "Избирате папка на компютъра и въвеждате токена ѝ от TORDENO");
            tips.SetToolTip(edit, "Сменя папката, токена или наименованието на избраната папка");
            tips.SetToolTip(open, "Отваря избраната папка в Windows");
            tips.SetToolTip(remove, "Маха избраната папка от списъка. Файловете в нея остават");
            layout.Controls.Add(Bar(addBtn, edit, pause, open, remove, last));
            // Builds three state marks: index 0 is normal, 1 is drawn with Mark's first flag set
            // and 2 with its second, matching the 0/1/2 that Refill chooses for normal, red and
            // paused rows.
            ImageList states = new ImageList { ImageSize = Sz(17, 17), ColorDepth = ColorDepth.Depth32Bit };
            for (int i = 0; i < 3; i++) {
                Bitmap bmp = new Bitmap(P(17), P(17));
                using (Graphics g = Graphics.FromImage(bmp)) Mark(g, new RectangleF(1, 1, bmp.Width - 3, bmp.Height - 3), i == 1, i == 2);
                states.Images.Add(bmp);
            }
            folders.StateImageList = states;
            // The image list's height sets the row height of the folder list.
            folders.SmallImageList = new ImageList { ImageSize = Sz(3, 22) };
            layout.Controls.Add(folders);
            // Opens the "За проверка" subfolder of the selected folder; Detail shows it only while
            // that folder has files to check.
            openCheck = Look.Button("Отвори \"За проверка\"", (s, e) => Open(Selected(), AppInfo.CheckDir));
            openCheck.Anchor = AnchorStyles.Right;
            openCheck.Margin = Pad(6, 0, 10, 0);
            openCheck.Visible = false;
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            info.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            info.Controls.Add(detail, 0, 0);
            info.Controls.Add(openCheck, 1, 0);
            layout.Controls.Add(info);
            FlowLayoutPanel hist = Bar(new Label { Text = "Хронология", AutoSize = true, Margin = Pad(0, 7, 0, 0),
                Font = new Font(Font, FontStyle.Bold) }, onlyThis, showFile);
            hist.Margin = Pad(0, 10, 0, 4);
            layout.Controls.Add(hist);
            showFile.Margin = Pad(16, 0, 0, 0);
            showFile.Enabled = false;
            tips.SetToolTip(showFile, "Отваря Windows на файла от избрания ред в хронологията");
            // Enabled only when a history row is selected and its entry names a file.
            history.SelectedIndexChanged += (s, e) => showFile.Enabled = Entry() != null && Entry().File != "";
            onlyThis.CheckedChanged += (s, e) => History(true);
            layout.Controls.Add(history);
            auto = new CheckBox { Text = "Тръгвай с Windows", AutoSize = true, Margin = Pad(0, 5, 12, 0) };
            FlowLayoutPanel bottom = Bar(auto,
                Look.Button("Отвори дневника", (s, e) => OpenLog()),
                Look.Button("Диагностика", (s, e) => { using (DiagForm f = new DiagForm(() => Diag.Collect(store, log, api, worker))) f.ShowDialog(this); }),
                Look.Button("За програмата", (s, e) => About()));
            bottom.Margin = Pad(0, 8, 0, 0);
            layout.Controls.Add(bottom);
            Controls.Add(layout);
            // Fixes the pause button's minimum width at the size of its current, longer start
            // text, so toggling to the stop text does not shift the bar.
            pause.MinimumSize = pause.GetPreferredSize(Size.Empty);
            // History(false) skips the reload unless the shown folder actually changed, as it does
            // when "only this folder" is ticked.
            folders.SelectedIndexChanged += (s, e) => { Detail(); if (folders.SelectedItems.Count > 0) History(false); };
            folders.DoubleClick += async (s, e) => await Edit(Selected());
            history.DoubleClick += (s, e) => {
                if (history.SelectedItems.Count == 0) return;
                ListViewItem.ListViewSubItemCollection sub = history.SelectedItems[0].SubItems;
                // Shows the file name and a blank line before the result, or only the result when
                // there is no file.
                MessageBox.Show(this, (sub[2].Text != "" ? sub[2].Text + "\r\n\r\n" : "") + sub[3].Text, AppInfo.Name);
            };
            loading = true;
            // If reading the autostart setting throws, the box stays unticked.
            try { auto.Checked = Setup.AutoStart; } catch { }
            loading = false;
            auto.CheckedChanged += (s, e) => {
                if (loading) return;
                try { Setup.AutoStart = auto.Checked; }
                catch (Exception ex) { MessageBox.Show(this, "Настройката не можа да се запише: " + ex.Message, AppInfo.Name); }
            };
            ContextMenuStrip tm = new ContextMenuStrip();
            tm.Items.Add("Отвори", null, (s, e) => ShowMe()).Font = new Font(tm.Font, FontStyle.Bold);
            // If any folder is still sending, every folder is paused; otherwise every folder is
            // started.
            ToolStripItem pauseAll = tm.Items.Add(StopAll, null, (s, e) => {
                bool anySending = store.Folders().Any(f => !f.Paused);
                worker.SetPaused(f => true, anySending);
                log.Add("", "", anySending ? "Изпращането от всички папки е спряно." : "Изпращането от всички папки е стартирано.");
            });
            tm.Opening += (s, e) => {
                List<FolderCfg> all = store.Folders();
                pauseAll.Enabled = all.Count > 0;
                // The menu offers "start all" only when there are folders and all of them are
                // paused.
                pauseAll.Text = all.Count != 0 && !all.Any(f => !f.Paused) ? "Стартирай изпращането от всички папки" : StopAll;
            };
            tm.Items.Add(new ToolStripSeparator());
            tm.Items.Add("Изход", null, (s, e) => Quit(true));
            tray = new NotifyIcon { Icon = good, Text = AppInfo.Name, ContextMenuStrip = tm, Visible = true };
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowMe(); };
            tray.BalloonTipClicked += (s, e) => ShowMe();
            // Reading Handle creates the window handle now, so Later can post worker and log
            // events even before the form is first shown.
            IntPtr h = Handle;
            History(true);
            // The filter is read on the UI thread when the post runs; new entries go on top, and
            // the oldest rows are dropped past MaxHistory.
            log.Added += x => Later(() => {
                FolderCfg onlyThisFolder = OnlyFolder();
                if (onlyThisFolder != null && !onlyThisFolder.Owns(x)) return;
                history.Items.Insert(0, Item(x));
                while (history.Items.Count > MaxHistory) history.Items.RemoveAt(history.Items.Count - 1);
            });
            worker.Changed += () => Later(Refill);
            // The key is not used here; only the text goes into a balloon.
            worker.Notify += (key, text) => Later(() => Balloon(text));
            Refill();
        }
        FolderCfg OnlyFolder() => onlyThis.Checked ? Selected() : null;
        /// <summary>
        /// force reloads even when the same folder, or all folders, is already shown.
        /// </summary>
        void History(bool force) {
            FolderCfg f = OnlyFolder();
            string id = f != null ? f.Id : "";
            if (!force && id == shownFor) return;
            shownFor = id;
            history.BeginUpdate();
            history.Items.Clear();
            // A null filter asks the log for entries of every folder.
            history.Items.AddRange(log.Last(MaxHistory, f != null ? new Func<LogEntry, bool>(f.Owns) : null).Select(Item).ToArray());
            history.EndUpdate();
        }
        static ListViewItem Item(LogEntry e) {
            // Tag keeps the entry so Entry and ShowFile can get back to it.
            return new ListViewItem(new[] { e.Time.ToString("dd.MM.yyyy HH:mm:ss"), e.Folder, e.File, e.Text }) { ToolTipText = e.Text, Tag = e };
        }
        LogEntry Entry() => history.SelectedItems.Count > 0 ? (LogEntry)history.SelectedItems[0].Tag : null;
        // Обажда се от други нишки.
        void Later(Action a) {
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }
        void Balloon(string text) {
            // Text over 250 characters is cut to 247 plus "...", which is exactly 250.
            tray.ShowBalloonTip(15000, AppInfo.Name, text.Length > 250 ? text.Substring(0, 247) + "..." : text, ToolTipIcon.Warning);
        }
        public void ShowMe() {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }
        /// <summary>
        /// Looks the folder up again in store.Folders() by the Id kept in Tag, so it returns null
        /// if the folder has left the store.
        /// </summary>
        FolderCfg Selected() {
            if (folders.SelectedItems.Count == 0) return null;
            string id = (string)folders.SelectedItems[0].Tag;
            return store.Folders().FirstOrDefault(f => f.Id == id);
        }
        // В UI нишката. Папките не трепкат: презарежда се само ако списъкът се е сменил.
        void Refill() {
            List<FolderCfg> all = store.Folders();
            bool red = false;
            // The rows are rebuilt only when the sequence of Ids differs; after a rebuild row i
            // matches all[i], which the update loop below relies on.
            if (!all.Select(f => f.Id).SequenceEqual(folders.Items.Cast<ListViewItem>().Select(i => (string)i.Tag))) {
                folders.Items.Clear();
                foreach (FolderCfg f in all) folders.Items.Add(new ListViewItem(new[] { "", "", "", "", "" }) { Tag = f.Id });
                // A rebuild clears the selection, so the first folder is selected again.
                if (all.Count > 0) folders.Items[0].Selected = true;
            }
            for (int i = 0; i < all.Count; i++) {
                FolderView v = worker.View(all[i].Id);
                ListViewItem it = folders.Items[i];
                string[] cells = { all[i].Label(), v.Status, v.Waiting > 0 ? v.Waiting.ToString() : "",
                    v.ToCheck > 0 ? v.ToCheck.ToString() : "", all[i].Path };
                // Only cells whose text changed are written, so rows do not repaint needlessly.
                for (int j = 0; j < cells.Length; j++) if (it.SubItems[j].Text != cells[j]) it.SubItems[j].Text = cells[j];
                // Red wins over paused for both the text colour and the state mark.
                it.ForeColor = v.Red ? Red : v.Paused ? AmberText : SystemColors.WindowText;
                int img = v.Red ? 1 : v.Paused ? 2 : 0;
                if (it.StateImageIndex != img) it.StateImageIndex = img;
                red |= v.Red;
            }
            // DateTime.MinValue means no pass has run yet, so the label keeps its old text.
            if (worker.LastPass != DateTime.MinValue) last.Text = "Папките са прегледани в " + worker.LastPass.ToLocalTime().ToString("HH:mm:ss");
            // Red if any folder has a problem, the paused icon only if there is at least one
            // folder and all are paused, otherwise the normal icon, including when there are no
            // folders.
            Icon want = red ? bad : all.Count > 0 && all.All(f => f.Paused) ? paused : good;
            if (!ReferenceEquals(tray.Icon, want)) { tray.Icon = want; Icon = want; }
            tray.Text = AppInfo.Name + (red ? " - има проблем" : all.Count == 0 ? " - няма папки"
                : all.All(f => f.Paused) ? " - изпращането е спряно" : "");
            Detail();
        }
        /// <summary>
        /// Syncs the buttons, pause text, detail text, colours and strip height with the selected
        /// folder.
        /// </summary>
        void Detail() {
            FolderCfg f = Selected();
            edit.Enabled = remove.Enabled = open.Enabled = pause.Enabled = f != null;
            string want = f != null && f.Paused ? StartText : StopText;
            if (pause.Text != want) { pause.Text = want; tips.SetToolTip(pause, f != null && f.Paused ? "Изпращането от избраната папка продължава" : "Спира изпращането от избраната папка, докато не го стартирате отново"); }
            FolderView v = f != null ? worker.View(f.Id) : null;
            string text = v != null ? v.Detail : "";
            // An empty folder list replaces any detail text with the hint to add a folder.
            if (folders.Items.Count == 0) text = "Няма добавени папки. Натиснете \"Добави\", изберете папка на компютъра и въведете токена на папката в TORDENO.";
            bool problem = v != null && v.Red;
            bool holdup = !problem && v != null && v.Paused;
            // With no folder selected both flags are false, so the teal-on-calm scheme is used.
            detail.ForeColor = problem ? Red : holdup ? AmberText : Teal;
            detail.BackColor = problem ? Pale : holdup ? AmberPale : Calm;
            info.BackColor = detail.BackColor;
            bool hasToCheck = v != null && v.ToCheck > 0;
            if (openCheck.Visible != hasToCheck) openCheck.Visible = hasToCheck;
            if (detail.Text != text) detail.Text = text;
            // The width left for the text is the folder list's width minus P(30), and minus the
            // button's width, margin and P(10) when the button is shown.
            int width = folders.Width - P(30) - (hasToCheck ? openCheck.GetPreferredSize(Size.Empty).Width + openCheck.Margin.Horizontal + P(10) : 0);
            // Empty text collapses the row to 0. Otherwise, if the wrapped text measures 34 and
            // P(20) is 20, the row becomes 54, unless the button height plus P(12) is larger.
            float height = text == "" ? 0
                : Math.Max(hasToCheck ? openCheck.GetPreferredSize(Size.Empty).Height + P(12) : 0,
                    TextRenderer.MeasureText(text, detail.Font, new Size(Math.Max(200, width), 0), TextFormatFlags.WordBreak).Height + P(20));
            // Changes under one pixel are ignored, which avoids repeated layout passes.
            if (Math.Abs(layout.RowStyles[2].Height - height) > 1) layout.RowStyles[2].Height = height;
        }
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            // Resizes can happen inside the constructor before the controls Detail uses exist;
            // tray is assigned near the end, so its null check marks the form as ready.
            if (tray != null) Detail();
        }

        // Изпълнява a между два прегледа на папките, докато прозорецът е заключен.
        async Task BetweenPasses(Action a) {
            Enabled = false;
            UseWaitCursor = true;
            try { await Task.Run(() => worker.Between(a)); }
            finally { Enabled = true; UseWaitCursor = false; }
        }
        // c=null - нова папка; иначе се редактира съществуващата.
        async Task Edit(FolderCfg c) {
            FolderCfg r;
            Dictionary<string, string> skip;
            using (FolderForm f = new FolderForm(c, store, api)) {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                r = f.Result;
                skip = f.Skip;
                // The state is saved before the settings, and worker.Forget runs last so the
                // worker drops what it holds for this folder.
                await BetweenPasses(() => {
                    lock (store.State) {
                        FolderState had = store.StateOf(r.Id);
                        // A new folder, or a skip list returned by the dialog, gets fresh state
                        // with AllTypes set; Sent and the pending name and key are carried over
                        // from any old state.
                        if (skip != null || had == null) {
                            FolderState fresh = new FolderState {
                                AllTypes = true,
                                Skip = skip ?? new Dictionary<string, string>()
                            };
                            if (had != null) {
                                fresh.Sent = had.Sent;
                                fresh.PendingName = had.PendingName;
                                fresh.PendingKey = had.PendingKey;
                            }
                            store.State.Folders[r.Id] = fresh;
                        } else had.Stop = null;
                    }
                    store.SaveState();
                    lock (store.Settings) {
                        int i = store.Settings.Folders.FindIndex(x => x.Id == r.Id);
                        if (i < 0) store.Settings.Folders.Add(r);
                        else {
                            // The edited config takes the stored Paused flag, so editing never
                            // changes whether the folder is paused.
                            r.Paused = store.Settings.Folders[i].Paused;
                            store.Settings.Folders[i] = r;
                        }
                    }
                    store.SaveSettings();
                    worker.Forget(r.Id);
                });
                log.Add(r.Label(), "", (c == null ? "Добавена папка: " : "Редактирана папка: ") + r.Path);
            }
            // Cancelling the dialog returns earlier and skips this refresh.
            Refill();
        }
        void Pause() {
            FolderCfg f = Selected();
            if (f == null) return;
            // Passes the opposite of the folder's current flag, with a predicate that matches only
            // this folder's Id.
            worker.SetPaused(x => x.Id == f.Id, !f.Paused);
            log.Add(f.Label(), "", f.Paused ? "Изпращането е стартирано." : "Изпращането е спряно.");
        }
        async Task RemoveFolder() {
            FolderCfg f = Selected();
            if (f == null) return;
            if (MessageBox.Show(this, "Да се махне ли \"" + f.Label() + "\" от списъка?\r\n\r\nНовите файлове в тази папка повече няма да се изпращат. Самата папка и файловете в нея остават.",
                    AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            await BetweenPasses(() => {
                // Only the folder's settings and state are removed; nothing on disk is touched.
                lock (store.Settings) store.Settings.Folders.RemoveAll(x => x.Id == f.Id);
                store.SaveSettings();
                lock (store.State) store.State.Folders.Remove(f.Id);
                store.SaveState();
                worker.Forget(f.Id);
            });
            log.Add(f.Label(), "", "Папката е махната от списъка.");
            Refill();
        }
        // Файлът се търси с Worker.Find.
        void ShowFile() {
            LogEntry e = Entry();
            if (e == null || e.File == "") return;
            // The owning folder is found by asking each folder whether it owns the entry; a
            // removed folder leaves no way to locate the file.
            FolderCfg f = store.Folders().FirstOrDefault(x => x.Owns(e));
            if (f == null) {
                MessageBox.Show(this, "Папката \"" + e.Folder + "\" вече не е в списъка и не се знае къде е файлът.", AppInfo.Name);
                return;
            }
            string path = Worker.Find(f, e);
            // explorer.exe with /select opens the containing folder with the file highlighted.
            if (path != null) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
            else if (!Directory.Exists(f.Path)) MessageBox.Show(this, "Папката не се намира: " + f.Path, AppInfo.Name);
            else MessageBox.Show(this, "Файлът \"" + e.File + "\" не е нито в папката, нито в \"Изпратени\" или \"За проверка\". Вероятно е преместен, преименуван или изтрит.", AppInfo.Name);
        }
        void Open(FolderCfg f, string sub = "") {
            if (f == null) return;
            // With the default sub of "", Path.Combine returns the folder path itself.
            string path = Path.Combine(f.Path, sub);
            if (Directory.Exists(path)) System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
            else MessageBox.Show(this, "Папката не се намира: " + path, AppInfo.Name);
        }
        void OpenLog() {
            string file = log.CurrentFile();
            if (File.Exists(file)) System.Diagnostics.Process.Start("notepad.exe", "\"" + file + "\"");
            else MessageBox.Show(this, "Дневникът за този месец още е празен.", AppInfo.Name);
        }
        void About() {
            Form f = new Form {
                Text = "За програмата", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
                MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
                KeyPreview = true
            };
            try {
                Look.Setup(f, 460, 190);
                TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = Pad(14), ColumnCount = 1 };
                t.Controls.Add(new Label { Text = AppInfo.Name + " " + BuildInfo.Version, AutoSize = true,
                    Font = new Font(Font.FontFamily, 12, FontStyle.Bold) });
                t.Controls.Add(new Label { Text = "© Примерна фирма ООД, info@drop-vendor.example", AutoSize = true,
                    Margin = Pad(3, 4, 3, 0) });
                Label res = new Label { AutoSize = true, MaximumSize = Sz(420, 0), ForeColor = Teal, Margin = Pad(3, 8, 3, 8),
                    Text = "Новите версии се инсталират сами." };
                t.Controls.Add(res);
                // upd is declared first so its own click handler can disable and re-enable it.
                Button upd = null;
                upd = Look.Button("Провери за нова версия", async (s, e) => {
                    upd.Enabled = false;
                    res.Text = "Проверява се...";
                    string r = await Task.Run(() => updater.Check(true));
                    // The dialog may have been closed while the check ran, so nothing is touched
                    // after it is disposed.
                    if (f.IsDisposed) return;
                    res.Text = "";
                    upd.Enabled = true;
                    // An empty result from updater.Check shows no message.
                    if (r != "") MessageBox.Show(f, r, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
                t.Controls.Add(Bar(upd, Look.Button("Споразумение", (s, e) => ShowLicense(f))));
                f.Controls.Add(t);
                f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };
                f.ShowDialog(this);
            } finally { f.Dispose(); }
        }
        static void ShowLicense(IWin32Window o) {
            Form f = new Form {
                Text = "Лицензионно споразумение", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
                ShowIcon = false, KeyPreview = true, MinimizeBox = false
            };
            try {
                Look.Setup(f, 680, 520);
                TableLayoutPanel t = new TableLayoutPanel {
                    Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = Pad(10)
                };
                t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                t.Controls.Add(LicenseBox());
                t.Controls.Add(RightBar(Look.Button("Запази текста", (s, e) => SaveLicense(f))));
                f.Controls.Add(t);
                f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };
                f.ShowDialog(o);
            } finally { f.Dispose(); }
        }
        /// <summary>
        /// A user close only hides the window, and the tray hint is shown once, with the flag saved
        /// so it is not shown again.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (!exiting && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                Hide();
                if (!store.Settings.TrayHintShown) {
                    store.Settings.TrayHintShown = true;
                    store.SaveSettings();
                    tray.ShowBalloonTip(10000, AppInfo.Name, "Програмата продължава да работи. Отваря се от иконата до часовника.", ToolTipIcon.Info);
                }
            } else {
                // Any other close that did not come through CloseAll waits up to 4000 ms for the
                // worker to stop and removes the tray icon.
                if (!exiting) {
                    worker.Stop(4000);
                    tray.Visible = false;
                }
                base.OnFormClosing(e);
            }
        }
        // Скрива прозореца и иконата; връща дали прозорецът е бил видим.
        public bool HideAll() {
            // A minimized window counts as not visible.
            bool was = Visible && WindowState != FormWindowState.Minimized;
            Hide();
            tray.Visible = false;
            return was;
        }
        /// <summary>
        /// CanFocus is false while a modal dialog owns the window.
        /// </summary>
        public bool DialogOpen() => Visible && !CanFocus;   // Видим, но зает с диалог.
        public void SayUpdated(bool visible) {
            string t = AppInfo.Name + " е обновена успешно до версия " + BuildInfo.Version + ". Папките и настройките са запазени.";
            if (visible) {
                Activate();
                MessageBox.Show(this, t, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else tray.ShowBalloonTip(10000, AppInfo.Name, t, ToolTipIcon.Info);
        }
        public void Quit(bool ask) {
            if (quitting) return;
            // The default button is No.
            if (ask && MessageBox.Show("Да се спре ли " + AppInfo.Name + "?\r\n\r\nДокато е спряна, файловете от папките няма да се изпращат.",
                    AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            quitting = true;
            worker.BeginStop();
            // If the worker does not finish within 1500 ms, a wait form keeps polling
            // worker.Join(0); any result other than OK cancels the quit and resumes the worker.
            if (!worker.Join(1500)) {
                DialogResult r;
                using (WaitForm w = new WaitForm("Спиране на " + AppInfo.Name, () => worker.Join(0), 200000)) r = w.ShowDialog();
                if (r != DialogResult.OK) {
                    quitting = false;
                    worker.Resume();
                    return;
                }
            }
            CloseAll();
        }
        /// <summary>
        /// exiting is set first so OnFormClosing lets Application.Exit close the form without the
        /// hide-to-tray or worker-stop steps.
        /// </summary>
        void CloseAll() {
            exiting = true;
            HideAll();
            Application.Exit();
        }
        /// <summary>
        /// Stops without asking and without blocking: a 150 ms timer polls the worker and calls
        /// CloseAll once it has finished.
        /// </summary>
        public void QuitForSetup() {
            if (quitting) return;
            quitting = true;
            worker.BeginStop();
            closing = new Timer { Interval = 150 };
            closing.Tick += (s, e) => { if (worker.Join(0)) { closing.Stop(); CloseAll(); } };
            closing.Start();
        }
        public void Stay() {
            // A null timer means no setup quit is pending, and once exiting is set it is too late
            // to stay.
            if (closing == null || exiting) return;
            closing.Dispose();
            closing = null;
            quitting = false;
            worker.Resume();
        }
    }
}
