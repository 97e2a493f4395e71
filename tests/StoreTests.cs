/*
 * Checks that settings survive in a new Store on the same folder and fall back to a backup when
 * the file is broken. Also checks how the log reads its entries back.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace JalnoZo.Tests
{
    public class StoreTests
    {
        [Fact]
        public void SettingsSurviveARestartAndABrokenFileFallsBackToTheBackup()
        {
            string dir = Scratch.Dir("store");
            var s = new Store(dir);
            s.Settings.Folders.Add(new FolderCfg { Path = "/a", Title = "A" });
            // There are two saves, and the file is broken after the second. Reading it back must
            // then give the first state, which has only folder A.
            s.SaveSettings();
            s.Settings.Folders.Add(new FolderCfg { Path = "/b", Title = "B" });
            s.SaveSettings();
            Assert.Equal(2, new Store(dir).Folders().Count);
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{broken");
            Assert.Equal("A", new Store(dir).Folders().Single().Title);
        }

        [Fact]
        public void LogReadsBackNewestFirstWithCleanedFieldsAndFilter()
        {
            var log = new Log(Scratch.Dir("log"));
            log.Add("A|B", "a.pdf", "Изпратен");
            log.Add("C", "c.pdf", "ред\r\nдва");
            var all = log.Last(10);
            Assert.Equal("c.pdf", all[0].File);
            // Entries come back newest first. Each line break becomes a space, so "\r\n" gives two
            // spaces, and a | in the folder name is read back as /.
            Assert.Equal("ред  два", all[0].Text);
            var only = log.Last(10, new FolderCfg { Title = "A|B" }.Owns);
            Assert.Equal("A/B", only.Single().Folder);
        }
    }
}
