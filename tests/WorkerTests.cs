/*
 * Runs Worker passes on scratch folders with a fake clock. A file must stay unchanged for
 * Worker.Stable before it is sent, and bad PDFs move to a check subfolder after a further
 * Worker.Broken. Trouble with the service turns the folder view red after Worker.Patience, or at
 * once for a refused token. Each test moves Scratch.Time and calls RunPass directly, so no timer
 * or thread is involved.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace JalnoZo.Tests
{
    public class WorkerTests
    {
        static string In(string dir, string sub, string name) { return Path.Combine(dir, sub, name); }

        [Fact]
        public void SendsSettledFilesAndSortsTheRest()
        {
            var s = new Scratch();
            string dir = Scratch.Dir();
            var c = s.Folder(dir);
            Scratch.Pdf(dir, "фактура.pdf");
            // An empty file, one with no PDF header and a file that is not a PDF sit beside one
            // valid PDF.
            File.WriteAllText(Path.Combine(dir, "empty.pdf"), "");
            File.WriteAllText(Path.Combine(dir, "broken.pdf"), "no pdf here");
            File.WriteAllText(Path.Combine(dir, "archive.zip"), "PK");

            s.Worker.RunPass(false);
            Assert.True(File.Exists(Path.Combine(dir, "фактура.pdf")));   // not settled yet
            s.Time += Worker.Stable + TimeSpan.FromSeconds(1);
            s.Worker.RunPass(false);
            Assert.True(File.Exists(In(dir, "Изпратени", "фактура.pdf")));
            // The sent file moves to the sent subfolder, and the same name must also appear under
            // tordeno in the scratch root. The zip stays in place and is logged as not sent.
            Assert.True(File.Exists(Path.Combine(Scratch.Root, "tordeno", "Фактури", "фактура.pdf")));
            Assert.True(File.Exists(Path.Combine(dir, "archive.zip")));
            Assert.Contains(s.Log.Last(50), e => e.File == "archive.zip" && e.Text.StartsWith("Не се изпраща"));

            // Empty and broken files move only after Worker.Broken more time. They then count in
            // ToCheck and turn the view red.
            s.Time += Worker.Broken;
            s.Worker.RunPass(false);
            Assert.True(File.Exists(In(dir, "За проверка", "empty.pdf")));
            Assert.True(File.Exists(In(dir, "За проверка", "broken.pdf")));
            Assert.True(s.Worker.View(c.Id).Red);
            Assert.Equal(2, s.Worker.View(c.Id).ToCheck);
        }

        [Fact]
        public void AChangedFileWaitsAgain()
        {
            var s = new Scratch();
            string dir = Scratch.Dir();
            s.Folder(dir);
            string p = Scratch.Pdf(dir, "a.pdf");
            s.Worker.RunPass(false);
            s.Time += Worker.Stable + TimeSpan.FromSeconds(1);
            // Appending changes the file within the Stable window, so the pass keeps the file and
            // its wait starts over. It is sent only after one more Stable.
            File.AppendAllText(p, "more\n%%EOF\n");
            s.Worker.RunPass(false);
            Assert.True(File.Exists(p));
            s.Time += Worker.Stable + TimeSpan.FromSeconds(1);
            s.Worker.RunPass(false);
            Assert.False(File.Exists(p));
        }

        [Fact]
        public void ATakenNameGetsAStampAndHistoryFindsIt()
        {
            var s = new Scratch();
            string dir = Scratch.Dir();
            var c = s.Folder(dir);
            Directory.CreateDirectory(Path.Combine(dir, "Изпратени"));
            // A file of the same name already in the sent folder makes the new one take a stamped
            // name. The log entry says so, and Worker.Find must resolve it to that other path.
            File.WriteAllText(In(dir, "Изпратени", "a.pdf"), "earlier");
            Scratch.Pdf(dir, "a.pdf");
            s.Settle();
            LogEntry e = s.Log.Last(10).First(x => x.File == "a.pdf");
            Assert.Contains("преместен като a ", e.Text);
            string found = Worker.Find(c, e);
            Assert.NotNull(found);
            Assert.NotEqual(In(dir, "Изпратени", "a.pdf"), found);
            Assert.True(File.Exists(found));
        }

        [Fact]
        public void PausedFolderSendsNothingUntilStarted()
        {
            var s = new Scratch();
            string dir = Scratch.Dir();
            var c = s.Folder(dir);
            string p = Scratch.Pdf(dir, "a.pdf");
            // Pausing through the worker keeps the file waiting. Resuming goes through the store,
            // and the next Settle sends the file.
            s.Worker.SetPaused(f => true, true);
            s.Settle();
            Assert.True(File.Exists(p));
            Assert.True(s.Worker.View(c.Id).Paused);
            Assert.Equal(1, s.Worker.View(c.Id).Waiting);
            s.Store.SetPaused(f => true, false);
            s.Settle();
            Assert.False(File.Exists(p));
        }

        [Fact]
        public void RefusedTokenStopsTheFolderWithANotice()
        {
            var s = new Scratch();
            string dir = Scratch.Dir();
            // A refused token stops the folder: the file stays, the view turns red, Notify carries
            // the message, and the stop kind is stored as "token".
            var c = s.Folder(dir, "no-such-token");
            string notice = null;
            s.Worker.Notify += (k, t) => notice = t;
            string p = Scratch.Pdf(dir, "a.pdf");
            s.Settle();
            Assert.True(File.Exists(p));
            Assert.True(s.Worker.View(c.Id).Red);
            Assert.Contains("Токенът не е приет", notice);
            Assert.Equal("token", s.Store.StateOf(c.Id).Stop.Kind);
        }

        [Fact]
        public void NoConnectionKeepsFilesAndTellsAfterPatience()
        {
            // Nothing listens at this address, so the file stays and the status reads no
            // connection. The view is not red until Patience has passed, and this later pass is
            // run with true.
            var s = new Scratch("http://127.0.0.1:1/");
            string dir = Scratch.Dir();
            var c = s.Folder(dir);
            string p = Scratch.Pdf(dir, "a.pdf");
            s.Settle();
            Assert.True(File.Exists(p));
            Assert.Equal("Няма връзка", s.Worker.View(c.Id).Status);
            Assert.False(s.Worker.View(c.Id).Red);
            s.Time += Worker.Patience;
            s.Worker.RunPass(true);
            Assert.True(s.Worker.View(c.Id).Red);
        }
    }
}
