/*
 * Writes a version.txt into the scratch updates folder and checks the message that Updater.Check
 * returns for it.
 */
using System;
using System.IO;
using Xunit;

namespace JalnoZo.Tests
{
    public class UpdaterTests
    {
        static string Offer(string text)
        {
            string dir = Path.Combine(Scratch.Root, "updates", "release");
            Directory.CreateDirectory(dir);
            // The tests vary the file's first line to be the current version, a higher one, or no
            // version at all.
            File.WriteAllText(Path.Combine(dir, "version.txt"), text);
            var s = new Scratch();
            return new Updater(s.Store, s.Log, s.Worker).Check(true);
        }

        [Fact]
        public void SameVersionIsNoUpdate()
        {
            Assert.Contains("Няма нова версия", Offer(BuildInfo.Version + "\r\nab12\r\nc2ln\r\n"));
        }

        [Fact]
        public void NewerVersionWithoutValidSignatureIsRefused()
        {
            Assert.Contains("подписът не е верен", Offer("99.0.0\nab12\nc2lnbmF0dXJl\n"));
            // SignatureOk must also refuse a signature that is not base64.
            Assert.False(Updater.SignatureOk("99.0.0", "ab12", "not base64"));
        }

        [Fact]
        public void GarbageIsNoVersion()
        {
            Assert.Contains("няма нова версия на сървъра", Offer("<html>login</html>"));
        }
    }
}
