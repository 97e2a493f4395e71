/*
 * Checks install and uninstall under the scratch root, and that Signals.Take treats an abandoned
 * mutex as taken.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace JalnoZo.Tests
{
    public class SetupTests
    {
        [Fact]
        public void InstallCopiesAndRecordsTheLicenceAndUninstallRemovesIt()
        {
            // The running test is not the installed copy. Run installs it anyway, and the
            // installed exe and the accepted licence must exist afterwards.
            Assert.False(Setup.IsInstalledCopy());
            // Under Mono the shortcut (COM) fails, after the copy and the licence.
            Assert.ThrowsAny<Exception>(() => Setup.Run(true));
            Assert.True(File.Exists(AppInfo.InstalledExe));
            Assert.Equal(1, new Store(AppInfo.DataDir).Settings.LicenseAccepted);
            Setup.Register();
            Setup.AutoStart = true;
            Assert.True(Setup.AutoStart);

            Setup.Uninstall(true);
            Assert.False(Setup.AutoStart);
            Assert.False(Directory.Exists(AppInfo.DataDir));
            Assert.False(Directory.Exists(AppInfo.InstallDir));
        }

        [Fact]
        public void AnAbandonedMutexCountsAsTaken()
        {
            using (var m = new Mutex(false, "JalnoZoTests." + Guid.NewGuid()))
            {
                // The thread takes the mutex and ends without releasing it, which leaves it
                // abandoned. Take then gets it on this thread, which must release it.
                var t = new Thread(() => m.WaitOne());
                t.Start();
                t.Join();
                Assert.True(Signals.Take(m, 1000));
                m.ReleaseMutex();
            }
        }
    }
}
