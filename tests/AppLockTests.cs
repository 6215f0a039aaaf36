/*
 * Xunit facts drive AppLock and ZalsabexServerRunner: a held lock refuses a second take until it
 * is closed, a lock file that cannot be created yields NotAvailable, an unknown type throws, and
 * the server is found once a file sits beside the test binary.
 */
using System;
using System.IO;
using Base;
using Eldelin;
using Xunit;

namespace Tests
{
    // One class, so the tests that set Utils.AppNameModifier run one at a time.
    public class AppLockTests
    {
        [Fact]
        public void HeldLockIsRefusedUntilClosed()
        {
            Utils.AppNameModifier = "tests";
            AppLock.MultiProcessLock held = AppLock.GetAppLockOrExit(AppLock.AppLockType.Zalsabex);
            // A second take of a held type in the same process must report QuotaExceeded, while
            // other types stay free.
            Assert.Equal(Status.QuotaExceeded, AppLock.GetAppLock(AppLock.AppLockType.Zalsabex).Status);
            Assert.False(AppLock.TestAppLock(AppLock.AppLockType.Zalsabex));
            Assert.True(AppLock.TestAppLock(AppLock.AppLockType.CalriRioliance));
            held.Close();
            Assert.True(AppLock.TestAppLock(AppLock.AppLockType.Zalsabex));
        }

        [Fact]
        public void LockFileThatCannotBeCreatedIsNotAvailable()
        {
            // The slash points into a directory that does not exist, so the lock file cannot be
            // opened.
            Utils.AppNameModifier = "tests-missing/lock";
            Assert.Equal(Status.NotAvailable, AppLock.GetAppLock(AppLock.AppLockType.ZalsabexServer).Status);
        }

        [Fact]
        public void UnknownTypeThrows()
        {
            Assert.Throws<NotImplementedException>(() => AppLock.GetAppLock((AppLock.AppLockType)3));
        }

        [Fact]
        public void FindServerLooksBesideTheProgram()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "ZalsabexServer");
            Assert.Null(ZalsabexServerRunner.FindServer());
            // An empty file is enough for it to be found.
            File.WriteAllText(path, "");
            try
            {
                Assert.Equal(path, ZalsabexServerRunner.FindServer());
            }
            finally
            {
                // Deleting in finally keeps later runs starting from no file.
                File.Delete(path);
            }
        }
    }
}
