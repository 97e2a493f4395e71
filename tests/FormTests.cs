/*
 * Drives the program's forms with no person at the controls. Each test shows a form, sets its
 * controls and clicks buttons found by their text through Scratch.Find. It then pumps the message
 * loop with Scratch.Until until the background work shows on screen. The tests cover adding a
 * folder with a token check, the diagnostics text, the licence check box, the main window's
 * buttons and the colour of the detail strip. Calls that start Explorer and Notepad are checked
 * through a stubs log, whose path comes from JALNOZO_STUBS_LOG or a fallback under /tmp.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JalnoZo.Tests
{
    public class FormTests
    {
        static string StubsLog { get { return Environment.GetEnvironmentVariable("JALNOZO_STUBS_LOG") ?? "/tmp/jalnozo-stubs.log"; } }

        [Fact]
        public void AddFolderChecksTheTokenWithTheService()
        {
            var s = new Scratch();
            string dir = Scratch.Dir();
            using (var f = new FolderForm(null, s.Store, s.Api))
            {
                f.Show();
                TextBox[] boxes = { null, null, null };
                int i = 0;
                // The text boxes are taken in the order they sit in the form's first control.
                // Index 0 takes the path and index 1 the token, and the third box is left as it
                // is.
                foreach (Control c in f.Controls[0].Controls) if (c is TextBox) boxes[i++] = (TextBox)c;
                boxes[0].Text = dir;
                boxes[1].Text = "no-such-token";
                Scratch.Find<Button>(f, "Запиши").PerformClick();
                // The wait ends only once the save button is enabled again and a label shows the
                // refusal. Only then is Result checked to be still null.
                Scratch.Until(() => Scratch.Find<Button>(f, "Запиши").Enabled && f.Controls[0].Controls.OfType<Label>().Any(l => l.Text.StartsWith("Токенът не е приет")));
                Assert.Null(f.Result);
                boxes[1].Text = "test-token-1";
                Scratch.Find<Button>(f, "Запиши").PerformClick();
                Scratch.Until(() => f.Result != null);
                Assert.Equal(dir, f.Result.Path);
                // The stored token is protected, so it is compared after Secret.Unprotect. Saving
                // must also have created the sent subfolder inside the chosen folder.
                Assert.Equal("test-token-1", Secret.Unprotect(f.Result.Token));
                Assert.True(Directory.Exists(Path.Combine(dir, "Изпратени")));
            }
        }

        [Fact]
        public void DiagnosticsShowEachFolderWithoutItsToken()
        {
            var s = new Scratch();
            s.Folder(Scratch.Dir(), "test-token-1", "Първа");
            s.Folder("/tmp/no/such/folder", "test-token-2", "Втора");
            // Collect is called directly first. The second folder's path does not exist and must
            // be marked so, and no token text may appear anywhere in the result.
            string text = Diag.Collect(s.Store, s.Log, s.Api, s.Worker);
            Assert.Contains("Папка: Първа", text);
            Assert.Contains("/tmp/no/such/folder (не съществува)", text);
            Assert.DoesNotContain("test-token", text);
            using (var f = new DiagForm(() => Diag.Collect(s.Store, s.Log, s.Api, s.Worker)))
            {
                f.Show();
                TextBox box = f.Controls[0].Controls.OfType<TextBox>().Single();
                // DiagForm fills its box on a pool thread after Shown, so the box is polled until
                // the second folder's label appears.
                Scratch.Until(() => box.Text.Contains("Втора"));
                Assert.Contains("Папка: Втора", box.Text);
            }
        }

        [Fact]
        public void LicenceIsEmbeddedAndMustBeAccepted()
        {
            Assert.Contains("Ralmelia ООД", AppInfo.LicenseText());
            using (var f = new LicenseForm(true, true))
            {
                f.Show();
                Button ok = Scratch.Find<Button>(f, "Инсталирай");
                // The install button starts disabled and is enabled by ticking the acceptance box.
                // The licence text itself is found as the text of a RichTextBox.
                Assert.False(ok.Enabled);
                Scratch.Find<CheckBox>(f, "Приемам споразумението").Checked = true;
                Assert.True(ok.Enabled);
                Assert.Contains("Ralmelia", Scratch.Find<RichTextBox>(f, AppInfo.LicenseText()).Text);
            }
        }

        [Fact]
        public void MainWindowOpensFolderAndLogPausesAndStaysAfterSetupQuit()
        {
            var s = new Scratch();
            string dir = Scratch.Dir();
            var c = s.Folder(dir);
            s.Log.Add(c.Label(), "", "Добавена папка: " + dir);
            var updater = new Updater(s.Store, s.Log, s.Worker);
            using (var f = new MainForm(s.Store, s.Log, s.Api, s.Worker, updater))
            {
                f.Show();
                Scratch.Find<Button>(f, "Отвори").PerformClick();
                Scratch.Find<Button>(f, "Отвори дневника").PerformClick();
                // Both buttons go through the stubs, and the wait is for the Notepad line naming
                // the current log file. After it, the Explorer line for the folder and the text of
                // the added log entry must also be there.
                Scratch.Until(() => File.Exists(StubsLog) && File.ReadAllText(StubsLog).Contains("notepad: " + s.Log.CurrentFile()));
                string stubs = File.ReadAllText(StubsLog);
                Assert.Contains("explorer: open " + dir, stubs);
                Assert.Contains("Добавена папка", stubs);

                Scratch.Find<Button>(f, "Спри изпращането").PerformClick();
                // The pause button acts on the store at once, with no wait.
                Assert.True(s.Store.IsPaused(c.Id));

                s.Worker.Start();
                // QuitForSetup must set the running worker's Stopping flag and Stay must clear it.
                // This is the pair that the Exit and Stay signals lead to; the worker is then
                // stopped with a 5000 ms limit.
                f.QuitForSetup();
                Assert.True(s.Worker.Stopping);
                f.Stay();
                Assert.False(s.Worker.Stopping);
                s.Worker.Stop(5000);
                f.HideAll();
            }
        }

        [Fact]
        public void DetailStripTurnsRedOnlyOnceTheFolderShowsRed()
        {
            // Nothing listens at this address, so sending fails with no connection. After Settle
            // the folder is waiting but not red, and the detail label is teal.
            var s = new Scratch("http://127.0.0.1:1/");
            string dir = Scratch.Dir();
            var c = s.Folder(dir);
            Scratch.Pdf(dir, "a.pdf");
            s.Settle();
            using (var f = new MainForm(s.Store, s.Log, s.Api, s.Worker, new Updater(s.Store, s.Log, s.Worker)))
            {
                f.Show();
                Label detail = Scratch.Find<Label>(f, s.Worker.View(c.Id).Detail);
                Assert.False(s.Worker.View(c.Id).Red);
                Assert.Equal(Look.Teal, detail.ForeColor);
                // Moving the fake clock by Worker.Patience makes the next pass mark the folder
                // red. The label changes afterwards, so it is polled.
                s.Time += Worker.Patience;
                s.Worker.RunPass(false);
                Scratch.Until(() => detail.ForeColor == Look.Red);
                Assert.Equal(Look.Red, detail.ForeColor);
                f.HideAll();
            }
        }
    }
}
