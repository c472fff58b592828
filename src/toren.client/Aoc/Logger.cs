/*
 * Writes log lines to standard error as local time HH:mm:ss.fff, then the level, then the text.
 * The text goes through string.Format only when arguments are given, so WriteInfo("a {b}") prints
 * "a {b}" instead of throwing FormatException. WriteException always formats.
 */
using System;

namespace Aoc
{
    public static class Logger
    {
        public static void WriteInfo(string fmt, params object[] args)
        {
            Write("INFO", fmt, args);
        }
        public static void WriteWarning(string fmt, params object[] args)
        {
            Write("WARNING", fmt, args);
        }
        public static void WriteError(string fmt, params object[] args)
        {
            Write("ERROR", fmt, args);
        }
        public static void WriteVerbose(string fmt, params object[] args)
        {
            Write("VERBOSE", fmt, args);
        }
        public static void WriteException(Exception ex, string text)
        {
            Write("ERROR", "{0} ({1}: {2})", new object[] { text, ex.GetType().Name, ex.Message });
        }
        private static void Write(string level, string fmt, object[] args)
        {
            string text = args.Length == 0 ? fmt : string.Format(fmt, args);
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
        }
    }
}
