using System;
using System.IO;
using Serilog;
using Serilog.Events;

namespace Valbevel.Common.Logging
{
    /// <summary>
    /// Sets up the Serilog logger that the programs of the 5D estimate write through.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// The folder that logs go to when no folder is named:
        /// %LOCALAPPDATA%\Valbevel\Logs (under Mono ~/.local/share/Valbevel/Logs).
        /// </summary>
        public static string DefaultLogFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valbevel", "Logs");

        /// <summary>
        /// Replaces the global logger by one that writes to &lt;logFolder&gt;\&lt;appName&gt;.log
        /// (the default folder when logFolder is null or empty), at minimumLevel and above.
        /// </summary>
        public static string SetUpLogger(string appName, string logFolder, LogEventLevel minimumLevel)
        {
            var folder = string.IsNullOrEmpty(logFolder) ? DefaultLogFolder : logFolder;
            Directory.CreateDirectory(folder);
            var logFile = Path.Combine(folder, appName + ".log");

            Log.CloseAndFlush();
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Is(minimumLevel)
                .WriteTo.File(logFile, shared: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
            return logFile;
        }
    }
}
