/*
 * Three dialogs for the helper. WaitForm polls a caller-supplied done() check every 200 ms and
 * closes with OK when it returns true, with Abort once the deadline passes, or with Cancel from
 * its button. LicenseForm enables its confirm button only while the agreement box is ticked, and
 * exposes the autostart choice, which is visible only on install. FolderForm collects a local
 * path, a token and an optional title, and checks the token through Api.GetInfo on a worker
 * thread. Its Save runs path, duplicate, token-reuse and common-folder checks before it fills
 * Result and, for new or moved folders, Skip, which callers read after an OK result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalnoZo
{
    // Чака отговора на последния изпратен файл.
    internal class WaitForm : Form
    {
        /// <summary>
        /// done is called on the UI thread by a Windows Forms timer, so it must return quickly.
        /// timeoutMs counts from construction, not from when the dialog is shown.
        /// </summary>
        public WaitForm(string title, Func<bool> done, int timeoutMs)
        {
            Text = title;
            Look.Setup(this, 460, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Look.IconOf(Look.Teal);
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = Look.Pad(14) };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = Look.Sz(430, 0),
                Text = "Последният файл е изпратен и се чака отговор от TORDENO. Обикновено отнема няколко секунди, най-много около 3 минути. Останалите файлове не се изпращат и остават в папките.",
            });
            panel.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Dock = DockStyle.Top, Height = Look.P(8), Margin = Look.Pad(3, 10, 3, 0) });
            var cancel = Look.Button("Отказ", (s, e) => { DialogResult = DialogResult.Cancel; });
            panel.Controls.Add(Look.RightBar(cancel));
            Controls.Add(panel);
            CancelButton = cancel;
            // The deadline is fixed here. For example, timeoutMs = 180000 puts it three minutes
            // after the form is built, and any delay before ShowDialog uses up part of that time.
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            var tick = new Timer { Interval = 200 };
            tick.Tick += (s, e) =>
            {
                // done is checked before the deadline, so a reply seen on the last tick still
                // gives OK. Setting DialogResult closes a modal form, and the return keeps the
                // Abort check from running on that tick.
                if (done()) { DialogResult = DialogResult.OK; return; }
                if (DateTime.UtcNow > until) { DialogResult = DialogResult.Abort; }
            };
            tick.Start();
            // Disposing the timer on close stops it from calling done after the dialog is gone.
            FormClosed += (s, e) => tick.Dispose();
        }
    }

    internal class LicenseForm : Form
    {
        private readonly CheckBox auto;
        /// <summary>
        /// This reads the checkbox even when it is hidden, so outside install it returns
        /// autoDefault unchanged.
        /// </summary>
        public bool AutoStart { get { return auto.Checked; } }
        public LicenseForm(bool install, bool autoDefault)
        {
            Text = install ? "Инсталиране на " + AppInfo.Name + " " + BuildInfo.Version : AppInfo.Name + " - ново споразумение";
            Look.Setup(this, 680, 560);
            MinimumSize = Look.Sz(520, 420);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Look.IconOf(Look.Teal);
            MaximizeBox = false;
            MinimizeBox = false;
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = Look.Pad(14) };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Rows 3 to 5 size to the agree box, the autostart box and the button bar. Row 2 gives
            // all remaining height to the license text.
            for (int i = 0; i < 3; i++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(new Label
            {
                AutoSize = true,
                Margin = Look.Pad(0, 0, 0, 8),
                MaximumSize = Look.Sz(640, 0),
                Text = install
                    ? "Програмата изпраща новите файлове от избрани папки на компютъра във Вашите папки в TORDENO. За да я инсталирате, прочетете и приемете споразумението."
                    : "Споразумението е променено. За да продължи изпращането на файловете, прочетете го и го приемете.",
            });
            panel.Controls.Add(Look.LicenseBox());
            var agree = new CheckBox { Text = "Приемам споразумението", AutoSize = true, Margin = Look.Pad(0, 10, 0, 2) };
            auto = new CheckBox { Text = "Програмата да тръгва сама с Windows (препоръчително)", AutoSize = true, Checked = autoDefault, Visible = install, Margin = Look.Pad(0, 2, 0, 8) };
            panel.Controls.Add(agree);
            panel.Controls.Add(auto);
            var save = Look.Button("Запази текста", (s, e) => Look.SaveLicense(this));
            var ok = Look.Button(install ? "Инсталирай" : "Продължи", (s, e) => { DialogResult = DialogResult.OK; });
            // The confirm button starts disabled and follows the agree box through CheckedChanged.
            // No AcceptButton is set, so Enter cannot return OK before the agreement is ticked.
            ok.Enabled = false;
            var cancel = Look.Button("Отказ", (s, e) => { DialogResult = DialogResult.Cancel; });
            agree.CheckedChanged += (s, e) => ok.Enabled = agree.Checked;
            panel.Controls.Add(Look.RightBar(save, ok, cancel));
            Controls.Add(panel);
            CancelButton = cancel;
            ActiveControl = agree;
        }
    }

    internal class FolderForm : Form
    {
        private readonly TextBox path = new TextBox();
        private readonly TextBox token = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox title = new TextBox();
        private readonly Label result = new Label { AutoSize = true, MaximumSize = Look.Sz(560, 0), Margin = Look.Pad(3, 6, 3, 6) };
        private readonly Button test, save;
        /// <summary>
        /// Never null after the constructor; a new folder gets a blank FolderCfg, so later code can
        /// read cfg.Id, cfg.Path and cfg.OldLabels without checks.
        /// </summary>
        private readonly FolderCfg cfg;
        private readonly Store store;
        private readonly Api api;
        /// <summary>
        /// Taken from the constructor argument, not from this.cfg, because this.cfg is never null.
        /// </summary>
        private readonly bool isNew;
        /// <summary>
        /// Set only when Save reaches its end and the dialog returns OK.
        /// </summary>
        public FolderCfg Result;
        /// <summary>
        /// Stays null unless Save ran the first-use branch. When the user answered No, it maps each
        /// file already in the folder (Worker.Low key) to its Worker.FileKey.
        /// </summary>
        public Dictionary<string, string> Skip;

        public FolderForm(FolderCfg cfg, Store store, Api api)
        {
            this.cfg = cfg ?? new FolderCfg();
            this.store = store;
            this.api = api;
            isNew = cfg == null;
            Text = isNew ? "Добавяне на папка" : "Редактиране на папка";
            Look.Setup(this, 600, 370);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 7, Padding = Look.Pad(12) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Rows 0 to 2 hold the path, token and title. Rows 3 and 4 hold the two explanation
            // labels, row 5 the result label and row 6 the buttons, so only the result row
            // stretches.
            for (int i = 0; i < 7; i++) panel.RowStyles.Add(i == 5 ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.AutoSize));
            var pick = Look.Button("Избери...", (s, e) =>
            {
                var picked = FolderPicker.Pick(this, path.Text);
                // After a folder is picked, focus moves on to the token, the next field to fill.
                if (picked != null) { path.Text = picked; token.Focus(); }
            });
            Row(panel, "Папка на компютъра", path, pick);
            var show = new CheckBox { Text = "Покажи", AutoSize = true, Anchor = AnchorStyles.Left };
            show.CheckedChanged += (s, e) => token.UseSystemPasswordChar = !show.Checked;
            Row(panel, "Токен", token, show);
            Row(panel, "Наименование", title, new Label { Text = "по желание", AutoSize = true, ForeColor = Color.Gray, Anchor = AnchorStyles.Left });
            Wide(panel, new Label
            {
                AutoSize = true,
                MaximumSize = Look.Sz(560, 0),
                ForeColor = Color.DimGray,
                Margin = Look.Pad(3, 8, 3, 2),
                Text = "Токенът се взима от папката в TORDENO: \"Специални разрешения за папката\" → \"Ъплоуд и API\" → \"Токен\"." + (isNew ? "" : " Оставете полето празно, ако токенът не е сменен."),
            });
            Wide(panel, new Label
            {
                AutoSize = true,
                MaximumSize = Look.Sz(560, 0),
                Margin = Look.Pad(3, 6, 3, 2),
                Text = "Всеки нов файл в тази папка (PDF, снимка, Excel, XML, TXT и др.) ще се изпраща в TORDENO. Архиви и програми не се изпращат. След изпращането файлът се мести в подпапка \"Изпратени\" на същата папка. Ако има проблем с файла, той отива в подпапка \"За проверка\". Нищо не се изтрива."
            });
            Wide(panel, result);
            // Both handlers are async lambdas. Ask disables both buttons while a check runs, so
            // Test and Save cannot overlap.
            test = Look.Button("Провери връзката", async (s, e) => await Test());
            save = Look.Button("Запиши", async (s, e) => await Save());
            var cancel = Look.Button("Отказ", (s, e) => { DialogResult = DialogResult.Cancel; });
            Wide(panel, Look.RightBar(test, save, cancel));
            Controls.Add(panel);
            AcceptButton = save;
            CancelButton = cancel;
            path.Text = this.cfg.Path;
            title.Text = this.cfg.Title;
            // Editing starts in the token box; a new folder starts on the folder picker button.
            ActiveControl = !isNew ? (Control)token : pick;
        }

        /// <summary>
        /// Adds three cells in a row. TableLayoutPanel fills cells left to right, so Row and Wide
        /// must be called in on-screen order.
        /// </summary>
        private static void Row(TableLayoutPanel t, string label, TextBox box, Control right)
        {
            t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            box.Dock = DockStyle.Fill;
            box.Margin = Look.Pad(3, 5, 3, 5);
            t.Controls.Add(box);
            right.Margin = Look.Pad(6, 4, 0, 4);
            t.Controls.Add(right);
        }
        /// <summary>
        /// Spanning all three columns gives the control a full row of its own.
        /// </summary>
        private static void Wide(TableLayoutPanel t, Control c) { t.Controls.Add(c); t.SetColumnSpan(c, 3); }

        /// <summary>
        /// A typed token always wins. When the box is empty, an edited folder falls back to its
        /// stored protected token, or to "" if Unprotect yields null. A new folder with an empty
        /// box gives "".
        /// </summary>
        private string Token()
        {
            string typed = token.Text.Trim();
            return typed != "" ? typed : (isNew ? "" : Secret.Unprotect(cfg.Token) ?? "");
        }

        private void Say(string s, bool bad) { result.ForeColor = bad ? Look.Red : Look.Teal; result.Text = s; }

        /// <summary>Пита TORDENO какво е токенът.</summary>
        private async Task<ApiAnswer> Ask()
        {
            string t = Token();
            // An empty token stops here, before any network call, and returns null so callers stop
            // too.
            if (t == "") { Say("Въведете токена на папката.", true); token.Focus(); return null; }
            // GetInfo runs on a pool thread and the await resumes on the UI thread. The finally
            // block re-enables the buttons even if GetInfo throws.
            test.Enabled = save.Enabled = false;
            Say("Проверява се...", false);
            try { return await Task.Run(() => api.GetInfo(t, null)); }
            finally { test.Enabled = save.Enabled = true; }
        }

        /// <summary>
        /// Ok, NotSent and Unclear each have a fixed text. Any other result falls through to the
        /// code checks: 100 and 107 get specific texts, and anything else shows the server's
        /// message.
        /// </summary>
        public static string Explain(ApiAnswer a)
        {
            switch (a.Result)
            {
                case ApiResult.Ok:
                    // MaxFile is divided by 1048576 to show megabytes. The size note is left out
                    // when MaxFile is zero or less.
                    return "Връзката е наред, токенът е приет." + (a.MaxFile > 0 ? " Най-голям файл: " + (a.MaxFile / 1048576) + " MB." : "");
                case ApiResult.NotSent:
                    return "Няма връзка с TORDENO. Проверете интернета и опитайте пак.";
                case ApiResult.Unclear:
                    return "TORDENO не отговори както трябва. Опитайте пак след няколко минути. Ако продължава, влезте в TORDENO и проверете дали акаунтът е активен.";
            }
            if (a.Code == 100) return Worker.TokenHelp;
            if (a.Code == 107) return "Акаунтът в TORDENO е блокиран. Обърнете се към собственика на акаунта.";
            return "TORDENO отказа връзката: " + a.Message;
        }

        private async Task Test()
        {
            var a = await Ask();
            // The form may have been closed during the await, so nothing is written to a disposed
            // label.
            if (a == null || IsDisposed) return;
            Say(Explain(a), a.Result != ApiResult.Ok);
        }

        private async Task Save()
        {
            // Strips spaces and quotes from a pasted path such as "\"D:\\Scans\"".
            string p = path.Text.Trim().Trim('"');
            // Roots are kept whole. "C:\" has length 3 and keeps its backslash, because "C:" alone
            // would resolve to the drive's current directory. "D:\Scans\" becomes "D:\Scans".
            if (p.Length > 3) p = p.TrimEnd('\\');
            // IsPathRooted rejects relative paths, which would depend on the process working
            // directory.
            if (p == "" || !System.IO.Path.IsPathRooted(p)) { Say("Изберете папка на компютъра.", true); return; }
            if (!Directory.Exists(p)) { Say("Папката не съществува. Изберете друга или я създайте.", true); return; }
            // Normalizes forms such as "C:\a\..\b" to "C:\b", so the duplicate and common-folder
            // checks compare like with like.
            p = System.IO.Path.GetFullPath(p);
            string folderName = System.IO.Path.GetFileName(p);
            // The two subfolders that Save creates inside a watched folder cannot be watched
            // themselves.
            if (folderName == AppInfo.SentDir || folderName == AppInfo.CheckDir)
            {
                Say("Това е подпапка за вече обработени файлове. Изберете основната папка.", true);
                return;
            }
            // Една папка един път - иначе файловете се изпращат два пъти.
            if (store.Folders().Any(f => f.Id != cfg.Id && string.Equals(f.Path, p, StringComparison.OrdinalIgnoreCase))) { Say("Тази папка вече е в списъка.", true); return; }
            // An empty title falls back to the path, matching what the duplicate check compares
            // against each other folder's Label(). Excluding cfg.Id keeps the folder being edited
            // from matching itself.
            string name = title.Text.Trim() != "" ? title.Text.Trim() : p;
            if (store.Folders().Any(f => f.Id != cfg.Id && string.Equals(f.Label(), name, StringComparison.OrdinalIgnoreCase)))
            {
                Say("Вече има папка с това наименование. Въведете друго, за да ги различавате.", true);
                title.Focus();
                return;
            }
            // Token reuse only warns. Each stored token is unprotected for the comparison, and
            // answering Yes saves anyway.
            string tok = Token();
            if (tok != "" && store.Folders().Any(f => f.Id != cfg.Id && Secret.Unprotect(f.Token) == tok) &&
                !Yes("Този токен вече се ползва за друга папка от списъка. Файловете от двете папки ще влизат в една и съща папка на TORDENO.\r\n\r\nДа се запише ли така?"))
                return;
            // Desktop, Documents, Downloads or a drive root produce a warning that can be
            // overridden.
            string common = Common(p);
            if (common != null && !Yes("Това е \"" + common + "\". Всеки файл, който попадне там, ще се изпраща в TORDENO. По-добре е да направите отделна папка.\r\n\r\nДа се запише ли все пак?"))
                return;
            // The network check comes last, after every local check and confirmation has passed.
            var answer = await Ask();
            if (answer == null || IsDisposed) return;
            // Refused stops here with the reason left on screen. NotSent or Unclear lets the user
            // save an unchecked token after a second confirmation.
            if (answer.Result != ApiResult.Ok) Say(Explain(answer), true);
            if (answer.Result == ApiResult.Refused) return;
            if (answer.Result != ApiResult.Ok && !Yes(Explain(answer) + "\r\n\r\nТокенът не е проверен. Да се запише ли все пак?")) return;
            // The existing-files prompt runs only for a new folder, a folder with no state in the
            // store, or a changed path compared without case.
            if (isNew || store.StateOf(cfg.Id) == null || !string.Equals(p, cfg.Path, StringComparison.OrdinalIgnoreCase))
            {
                // skip is built locally and assigned to Skip only after the prompt succeeds, so
                // Cancel or an error leaves Skip as it was.
                var skip = new Dictionary<string, string>();
                try
                {
                    // Creating both subfolders also shows whether the folder can be written to. A
                    // failure there falls into the catch below.
                    Directory.CreateDirectory(System.IO.Path.Combine(p, AppInfo.SentDir));
                    Directory.CreateDirectory(System.IO.Path.Combine(p, AppInfo.CheckDir));
                    var existing = Worker.List(p);
                    if (existing.Count > 0)
                    {
                        var which = MessageBox.Show(this,
                            "В папката вече има " + (existing.Count == 1 ? "1 файл. Да се изпрати ли и той?" : existing.Count + " файла. Да се изпратят ли и те?") + "\r\n\r\nПри \"Не\" остават на мястото си и се изпращат само новите.",
                            AppInfo.Name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                        // The default button is No. Yes leaves skip empty so that existing files
                        // are sent, and No records each one so that only new files go.
                        if (which == DialogResult.Cancel) return;
                        if (which == DialogResult.No) foreach (var f in existing) skip[Worker.Low(f)] = Worker.FileKey(f);
                    }
                }
                catch (Exception ex)
                {
                    Say("В тази папка не може да се записва: " + ex.Message + " Изберете друга или дайте права на потребителя в Windows.", true);
                    return;
                }
                Skip = skip;
            }
            // Result starts from a copy of cfg, so an edit never changes the caller's object
            // unless the dialog returns OK.
            Result = cfg.Copy();
            Result.Path = p;
            Result.Title = title.Text.Trim();
            // A new list keeps additions from reaching cfg.OldLabels. When the label changes, the
            // old one is recorded once.
            Result.OldLabels = new List<string>(cfg.OldLabels);
            if (!isNew && cfg.Label() != Result.Label() && !Result.OldLabels.Contains(cfg.Label()))
                Result.OldLabels.Add(cfg.Label());
            // The token is protected again only when one was typed; otherwise Result.Token stays
            // as Copy returned it.
            if (token.Text.Trim() != "") Result.Token = Secret.Protect(tok);
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// The default button is No, so pressing Enter declines.
        /// </summary>
        private bool Yes(string q) { return MessageBox.Show(this, q, AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes; }

        /// <summary>
        /// Returns a display name for the desktop, Documents or the profile's Downloads folder,
        /// returns the path itself when it is a drive root, and returns null otherwise. Trailing
        /// backslashes are ignored, so p = "D:\" matches its root "D:\" and returns "D:\". Empty
        /// special-folder paths never match.
        /// </summary>
        private static string Common(string p)
        {
            Func<string, bool> same = x => !string.IsNullOrEmpty(x) && string.Equals(x.TrimEnd('\\'), p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            if (same(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))) return "Работен плот";
            if (same(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments))) return "Документи";
            if (same(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"))) return "Изтеглени файлове";
            return same(System.IO.Path.GetPathRoot(p)) ? p : null;
        }
    }
}
