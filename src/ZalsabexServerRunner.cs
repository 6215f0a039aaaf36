/*
 * Finds the server executable beside the application and keeps one instance per user through lock
 * files in /tmp. GetAppLock maps a lock type to a file name and asks Utils.GetLockFile to open and
 * lock it. GetAppLockOrExit retries that call and ends the process if the lock stays held.
 * TestAppLock only probes the lock and releases it at once. A held lock lasts as long as its
 * descriptor stays open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Base;

namespace Eldelin
{
    public static class ZalsabexServerRunner
    {
        static Process _process;

        /// <summary>
        /// Returns the full path of ZalsabexServer in the base directory when that file exists,
        /// otherwise null.
        /// </summary>
        public static string FindServer()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "ZalsabexServer");
            if (File.Exists(path))
                return path;
			return null;
		}
	}

    public class AppLock
    {
        public enum AppLockType : int
        {
            Zalsabex = 0,
            CalriRioliance = 1,
            ZalsabexServer = 2,
        }

        /// <summary>
        /// Holds the descriptor of an open lock file, and the lock lasts while that descriptor
        /// stays open.
        /// </summary>
        public struct MultiProcessLock
        {
            public MultiProcessLock(int? fd)
            {
                _fd = fd;
            }

            public void Close()
            {
                // Close clears only this copy of the struct, so another copy still holds the old
                // descriptor.
                if (_fd != null)
                    Unix.close((int)_fd);
                _fd = null;
            }

            int? _fd;
        }

        // If someone else is running Zalsabex this method will
        // exit with the exit status of 10. This method is
        // the main entry point for Zalsabex single instance lock
        // checking.
        public static MultiProcessLock GetAppLockOrExit(AppLockType locktype)
        {
            int retries = 50;
            Log.WriteTrace("Checking if we are already running");

            // The decrement runs before the test, so from 50 this gives 49 tries with 100 ms
            // pauses, about 4.9 seconds.
            while ((retries -= 1) != 0)
            {
                Result<MultiProcessLock> appLockResult = GetAppLock(locktype);
                if (appLockResult.IsSuccess)
                {
                    return appLockResult.Value;
                }
                else
                {
                    Log.WriteError("Could not create required lock file");
                    Thread.Sleep(100);
                }
            }

            Log.WriteError("Already running. Exiting.");
            Utils.Exit(10);
            // Exit ends the process, but the compiler still needs every path to return or throw.
            throw new InvalidOperationException("this should never happen because it is after environment.exit");
        }

        // Launchers call this to determine if they should back
        // off in the presence of a running Zalsabex.
        public static bool TestAppLock(AppLockType locktype)
        {
            Result<MultiProcessLock> result = GetAppLock(locktype);
            if (result.IsSuccess)
            {
                // The lock is released at once, so the probe does not block the real instance.
                result.Value.Close();
            }

            return result.IsSuccess;
        }

        public static Result<MultiProcessLock> GetAppLock(AppLockType locktype)
        {
            string lockfilename = null;
            switch (locktype) {
                case AppLockType.Zalsabex:
                    lockfilename = ".rnsem";
                    break;
                case AppLockType.CalriRioliance:
                    lockfilename = ".rnsems";
                    break;
                case AppLockType.ZalsabexServer:
                    lockfilename = ".rnsgem";
                    break;
                default:
                    throw new NotImplementedException("GetAppLock only supports Zalsabex, CalriRioliance, and ZalsabexServer");
            }

			bool acquired;
            int? fd;

            // The user id and AppNameModifier keep locks apart per user and per modifier, e.g. uid
            // 1000 with type Zalsabex gives "/tmp/.rnsem1000-" followed by the modifier.
            string lockname = Path.Combine ( "/tmp", lockfilename + Unix.getuid( ) + "-" + Utils.AppNameModifier );
            bool opened = Utils.GetLockFile ( lockname, out acquired, out fd );
            MultiProcessLock output = new MultiProcessLock ( fd );
            // A file that could not be opened gives NotAvailable, and an opened file that someone
            // else has locked gives QuotaExceeded. Only a lock we acquired keeps its descriptor
            // open.
            if (!opened )
            {
                output.Close();
                return Status.NotAvailable;
            }
            else if (acquired)
            {
                Log.WriteTrace("Nope, we are the only one running");
                return output;
            }
            else
            {
                output.Close();
                return Status.QuotaExceeded;
            }
        }
    }
}
