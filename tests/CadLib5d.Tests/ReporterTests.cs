/*
 * The reporter's entry point is run in-process with the given arguments, and only the log text
 * written during that run is returned. The tests then check the copied files and the log messages.
 * Each test instance works in its own temporary folder, which is deleted on dispose.
 */
using System;
using System.IO;
using System.Linq;
using Valbevel.Common.Logging;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>The report copier (002), run through its own Main on files made here.</summary>
    public class ReporterTests : IDisposable
    {
        /// <summary>
        /// A GUID makes the folder unique to each test instance.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "reporter " + Guid.NewGuid().ToString("N"));
        private readonly string _log = Path.Combine(LogManager.DefaultLogFolder, "5D_Смета_Reporter.log");

        public ReporterTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        private string RunReporter(params string[] args)
        {
            // The log's length before the run marks where the new text will start, since the log
            // file accumulates across runs.
            long start = File.Exists(_log) ? new FileInfo(_log).Length : 0;
            // The argument array is wrapped in an object array because Invoke passes each element
            // as one parameter of Main.
            typeof(CadLib5dReporter.Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
            // Opening with FileShare.ReadWrite lets the read succeed even if the logger still
            // holds the file.
            using (var stream = new FileStream(_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(start, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void CopiesToUnquotedTargetWithSpaces_AndKeepsAnExistingTarget()
        {
            var source = Path.Combine(_dir, "report.xml");
            File.WriteAllText(source, "<data/>");
            var target = Path.Combine(_dir, "out dir", "my report.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(target));

            // The target is split at its spaces, so the reporter receives it unquoted, as several
            // arguments it has to rejoin.
            var log = RunReporter(new[] { source }.Concat(target.Split(' ')).ToArray());
            Assert.Equal("<data/>", File.ReadAllText(target));
            Assert.Contains("successfully completed", log);

            // The source changes, but the existing target must keep the first copy's content.
            File.WriteAllText(source, "<other/>");
            log = RunReporter(source, target);
            Assert.Equal("<data/>", File.ReadAllText(target));
            Assert.Contains("CadLib5dReporter Failed", log);
        }

        [Fact]
        public void OneArgument_LogsTheErrorAndCopiesNothing()
        {
            var source = Path.Combine(_dir, "report.xml");
            File.WriteAllText(source, "<data/>");

            var log = RunReporter(source);
            Assert.Contains("Неверное число аргументов: 1", log);
            // The folder still holds only the source file, so nothing was copied.
            Assert.Single(Directory.GetFiles(_dir));
        }
    }
}
