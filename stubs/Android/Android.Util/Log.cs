// Stands in for Android.Util.Log: logcat lines ("D/tag: message") go to standard error.
using System;

namespace Android.Util
{
    public static class Log
    {
        public static int Debug(string tag, string msg) => Write('D', tag, msg);

        public static int Info(string tag, string msg) => Write('I', tag, msg);

        public static int Warn(string tag, string msg) => Write('W', tag, msg);

        public static int Error(string tag, string msg) => Write('E', tag, msg);

        static int Write(char priority, string tag, string msg)
        {
            var line = $"{priority}/{tag}: {msg}";
            Console.Error.WriteLine(line);
            // Counts characters plus the newline, where Android returns the bytes written.
            return line.Length + 1;
        }
    }
}
