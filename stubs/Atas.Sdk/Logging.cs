// Stand-in for the trading platform's SDK: its log, written from the plug-in's calls only. Each
// entry is printed as one line on standard output.

namespace Utils.Common.Logging
{
    public static class LoggerHelper
    {
        /// <summary>
        /// Raised with every printed line, e.g. "[WARN] Sytabex: ...", so a host or test can read
        /// the log.
        /// </summary>
        public static event Action<string>? Logged;

        public static void LogInfo(object source, string format, params object?[] args) => Write("INFO", source, format, args);

        public static void LogWarn(object source, string format, params object?[] args) => Write("WARN", source, format, args);

        public static void LogError(object source, string format, params object?[] args) => Write("ERROR", source, format, args);

        private static void Write(string level, object source, string format, object?[] args)
        {
            // Without args the text is taken as it is, so braces in a plain message stay.
            var message = args.Length == 0 ? format : string.Format(format, args);
            var line = $"[{level}] {source}: {message}";
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }
    }
}
