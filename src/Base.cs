// Base: the program's own helpers that src/ZalsabexServerRunner.cs uses: log lines, exit, lock files,
// libc and results.
using System;
using System.Runtime.InteropServices;

namespace Base
{
    public static class Log
    {
        public static void WriteTrace(string message)
        {
            Console.Error.WriteLine("trace: " + message);
        }

        public static void WriteError(string message)
        {
            Console.Error.WriteLine("error: " + message);
        }
    }

    public static class Utils
    {
        // The app variant's text in lock file names.
        public static string AppNameModifier = "";

        public static void Exit(int status)
        {
            Environment.Exit(status);
        }

        // Opens or creates the lock file and tries a non-blocking exclusive flock on it. False, with fd
        // null, when the file can't be opened.
        public static bool GetLockFile(string path, out bool acquired, out int? fd)
        {
            acquired = false;
            fd = null;
            int opened = Unix.open(path, Unix.O_RDWR | Unix.O_CREAT, 384); // mode 0600
            if (opened < 0)
                return false;
            fd = opened;
            acquired = Unix.flock(opened, Unix.LOCK_EX | Unix.LOCK_NB) == 0;
            return true;
        }
    }

    public static class Unix
    {
        public const int O_RDWR = 2;
        public const int O_CREAT = 64;
        public const int LOCK_EX = 2;
        public const int LOCK_NB = 4;

        [DllImport("libc")]
        public static extern uint getuid();

        [DllImport("libc")]
        public static extern int open(string path, int flags, int mode);

        [DllImport("libc")]
        public static extern int flock(int fd, int operation);

        [DllImport("libc")]
        public static extern int close(int fd);
    }

    public enum Status
    {
        Success,
        NotAvailable,
        QuotaExceeded,
    }

    public class Result<T>
    {
        Result(T value, Status status)
        {
            Value = value;
            Status = status;
        }

        public T Value { get; }

        public Status Status { get; }

        public bool IsSuccess
        {
            get { return Status == Status.Success; }
        }

        public static implicit operator Result<T>(T value)
        {
            return new Result<T>(value, Status.Success);
        }

        public static implicit operator Result<T>(Status status)
        {
            return new Result<T>(default(T), status);
        }
    }
}
