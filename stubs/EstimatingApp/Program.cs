// Stand-in of the estimating application (not the application itself). The plug-in starts it from
// the path in the registry value ServerPath (App5dRunner), with the 5D XML file of the elements to
// estimate or with no file:
//   EstimatingApp.exe [FILE.xml]
// It reads the file with Xml5dInterop and records the start as one line of received.log beside
// itself: the time, then the file with the document's id and its number of elements (or
// "unreadable"), or "no file". It estimates nothing and writes nothing back.
using System;
using System.IO;
using Valbevel.Common5d;

namespace EstimatingApp
{
    internal static class Program
    {
        private const string RecordFileName = "received.log";

        private static int Main(string[] args)
        {
            var record = "no file";
            var exitCode = 0;
            if (args.Length > 0)
            {
                var document = Xml5dInterop.LoadXml5D(args[0]);
                record = document == null ? $"{args[0]}\tunreadable" : $"{args[0]}\t{document.Id}\t{document.Elements.Count}";
                exitCode = document == null ? 1 : 0;
            }

            Console.WriteLine(record);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RecordFileName),
                DateTime.Now.ToString("s") + "\t" + record + Environment.NewLine);
            return exitCode;
        }
    }
}
