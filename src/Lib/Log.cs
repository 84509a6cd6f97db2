/*
 * Appends messages to files, log.txt by default, with every write serialised under one lock on the
 * Log type.
 */
namespace GaldaVex.Lib {
    public static class Log {
        public static string LogFile = "log.txt";

        public static void log(string message) {
            log(message, LogFile);
        }

        public static void log(string message, string file) {
            lock (typeof(Log)) {
                System.IO.File.AppendAllText(file, message);
            }
        }
    }
}
