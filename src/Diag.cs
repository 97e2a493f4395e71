/*
 * Diagnostics for support. Collect puts the program's state into plain text: build, service
 * address, folders of its data and log, Windows and .NET, each watched folder with its state and
 * the service's answer to its token, and the last errors. The token itself never goes into the
 * text. DiagForm shows that text read-only, with buttons to collect it again, copy and save it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalnoZo
{
    internal static class Diag
    {
        /// <summary>
        /// Asks the service about each folder's token, so it may take as long as the info calls.
        /// </summary>
        public static string Collect(Store store, Log log, Api api, Worker worker)
        {
            var b = new StringBuilder();
            b.AppendLine(AppInfo.Name + " " + BuildInfo.Version + (BuildInfo.IsTest ? " (тестова версия)" : ""));
            b.AppendLine("Време: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            b.AppendLine("TORDENO: " + BuildInfo.ApiUrl);
            b.AppendLine("Данни: " + AppInfo.DataDir);
            b.AppendLine("Дневник: " + AppInfo.LogDir);
            b.AppendLine("Windows: " + Environment.OSVersion + ", .NET " + Environment.Version);
            b.AppendLine("Последен преглед: " + (worker.LastPass == DateTime.MinValue ? "още няма" : worker.LastPass.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")));
            foreach (FolderCfg f in store.Folders())
            {
                FolderView v = worker.View(f.Id);
                string token = Secret.Unprotect(f.Token);
                b.AppendLine();
                b.AppendLine("Папка: " + f.Label());
                b.AppendLine("  Път: " + f.Path + (Directory.Exists(f.Path) ? "" : " (не съществува)"));
                b.AppendLine("  Изпращане: " + (f.Paused ? "спряно" : "включено"));
                b.AppendLine("  Състояние: " + v.Status + (v.Detail != "" ? " - " + v.Detail : ""));
                b.AppendLine("  Чакат: " + v.Waiting + ", за проверка: " + v.ToCheck);
                b.AppendLine("  Токен: " + (string.IsNullOrEmpty(token) ? "не може да се прочете" : FolderForm.Explain(api.GetInfo(token))));
            }
            string errors = log.LastErrors(8000);
            b.AppendLine();
            b.AppendLine("Последни грешки:");
            b.AppendLine(errors != "" ? errors : "няма");
            return b.ToString();
        }
    }

    internal class DiagForm : Form
    {
        private readonly Func<string> collect;
        private readonly TextBox text = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Dock = DockStyle.Fill, BackColor = Color.White
        };
        private readonly FlowLayoutPanel bar;

        public DiagForm(Func<string> collect)
        {
            this.collect = collect;
            Text = "Диагностика";
            Look.Setup(this, 680, 520);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            KeyPreview = true;
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = Look.Pad(10) };
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(text);
            bar = Look.RightBar(
                Look.Button("Обнови", async (s, e) => await Fill()),
                Look.Button("Копирай", (s, e) => Clipboard.SetText(text.Text)),
                Look.Button("Запази", (s, e) => Look.SaveText(this, "JalnoZo - диагностика.txt", text.Text)));
            panel.Controls.Add(bar);
            Controls.Add(panel);
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            Shown += async (s, e) => await Fill();
        }

        /// <summary>
        /// Collects on a pool thread; the buttons wait until the text is there.
        /// </summary>
        private async Task Fill()
        {
            bar.Enabled = false;
            text.Text = "Събират се данните...";
            string r;
            try { r = await Task.Run(collect); }
            catch (Exception ex) { r = "Данните не можаха да се съберат: " + ex.Message; }
            if (IsDisposed) return;
            text.Text = r;
            bar.Enabled = true;
        }
    }
}
