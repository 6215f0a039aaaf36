using System;
using Eldelin;

namespace Example
{
    // Takes the Zalsabex lock, or exits with status 10 while another copy holds it, and holds it
    // until a line or the end of standard input.
    public static class Program
    {
        public static void Main()
        {
            AppLock.MultiProcessLock appLock = AppLock.GetAppLockOrExit(AppLock.AppLockType.Zalsabex);
            Console.WriteLine("ZalsabexServer lock free: " + AppLock.TestAppLock(AppLock.AppLockType.ZalsabexServer));
            Console.WriteLine("Server: " + (ZalsabexServerRunner.FindServer() ?? "none found"));
            Console.WriteLine("Holding the Zalsabex lock; press Enter to release it.");
            Console.ReadLine();
            appLock.Close();
        }
    }
}
