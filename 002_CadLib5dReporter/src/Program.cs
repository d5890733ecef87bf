/*
 * Copies the file named by the first argument to a destination built from the remaining arguments,
 * logging each outcome.
 */
using Valbevel.Common.Logging;
using Serilog;
using Serilog.Events;
using System;
using System.IO;
using System.Linq;

namespace CadLib5dReporter {
    class Program {
        static void Main(string[] args) {
            LogManager.SetUpLogger("5D_Смета_Reporter", null, LogEventLevel.Information);
            Log.Information($"CadLib5dReporter started (args: {String.Join(", ", args)})");

            if (args.Length < 2) {
                Log.Error($"Неверное число аргументов: {args.Length}");
                return;
            }

            string fileFromPath = args[0];
            // Rejoining with single spaces rebuilds an unquoted destination such as "C:\My
            // Reports\a.txt" that arrived split into two arguments.
            string pathToFile = String.Join(" ", args.Skip(1));

            try {
                // Without the overwrite flag, an existing destination throws, which is logged
                // below.
                File.Copy(fileFromPath, pathToFile);
                Log.Information("CadLib5dReporter successfully completed");
            } catch (Exception ex) {
                Log.Error(ex, "CadLib5dReporter Failed");
            }
        }
    }
}
