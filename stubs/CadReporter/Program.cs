// Stand-in of the CAD host's report tool (not the tool itself), started as the plug-in starts it:
//   Reporter.exe -report -uid "REPORT-UID" -console -driver "D" -platform P -port N "SERVER" "DATABASE" "USER" "PASSWORD"
// The host stand-in's database is its model file: DATABASE is the model file's path. The tool reads
// the report object's profile (its file of category "report") from the model and writes the
// model's objects as a data_exported XML file: per Dataset one table (tableId = the Table's caption)
// of the objects its filter "category=SYSNAME" admits (all objects without a filter), one row per
// object (no aggregation) with the object's id as its key and one field per Field of the profile
// (the value of the parameter the Field's data names, as stored), nested in groups by the View's
// GroupFields. Then it calls the profile's ReportFormat xml.application with that file and
// xml.arguments:  xml.application "FILE" XML.ARGUMENTS  and, with xml.wait.results="1", waits for it
// and deletes the file. No other output format is made.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CADLib;
using CADLibKernel;

namespace CadReporter
{
    internal static class Program
    {
        private static readonly HashSet<string> OptionsWithValue = new HashSet<string> { "-uid", "-driver", "-platform", "-port" };

        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var positional = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                if (OptionsWithValue.Contains(args[i]) && i + 1 < args.Length)
                    options[args[i]] = args[++i];
                else if (!args[i].StartsWith("-"))
                    positional.Add(args[i]);
            }

            if (!options.TryGetValue("-uid", out var uid) || positional.Count < 2)
            {
                Console.Error.WriteLine("usage: Reporter.exe -report -uid UID -console -driver D -platform P -port N SERVER DATABASE USER PASSWORD");
                return 1;
            }

            var library = new CADLibrary(positional[1]);
            var profileFile = library.GetObject2(uid, 0, false)?.Files
                .FirstOrDefault(f => string.Equals(f.category, "report", StringComparison.OrdinalIgnoreCase));
            if (profileFile == null)
            {
                Console.Error.WriteLine($"The report {uid} has no profile.");
                return 2;
            }

            var profile = XDocument.Parse(Encoding.UTF8.GetString(library.GetFileByGUID(profileFile.UID.ToString()).Data).TrimStart('\uFEFF')).Root;
            var output = new XElement("data_exported", new XAttribute("profilename", (string)profile.Attribute("name") ?? string.Empty),
                profile.Elements("DatasetProfile").Elements("Dataset").Select(dataset => CreateTable(library, dataset)));
            var outputFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            new XDocument(output).Save(outputFile);

            var format = profile.Element("ReportFormat");
            var application = (string)format?.Attribute("xml.application");
            if (string.IsNullOrEmpty(application))
                return 0;

            var process = Process.Start(new ProcessStartInfo(application, $"\"{outputFile}\" {(string)format.Attribute("xml.arguments")}") { UseShellExecute = false });
            if ((string)format.Attribute("xml.wait.results") == "1")
            {
                process.WaitForExit();
                File.Delete(outputFile);
            }

            return 0;
        }

        private static XElement CreateTable(CADLibrary library, XElement dataset)
        {
            var table = dataset.Element("Table");
            var fields = table?.Element("Fields")?.Elements("Field").ToList() ?? new List<XElement>();
            var filter = ((string)table?.Attribute("filter") ?? string.Empty).Split('=');
            var objects = filter.Length == 2 && filter[0].Trim() == "category"
                ? library.GetLibraryObjectsByCategory(filter[1].Trim()).ToList()
                : library.GetObjectsList(library.CreateFilter(new List<CLibFilterItem>(), true));
            var values = library.GetObjectsParameters(objects.Select(o => o.idObject));
            var rows = objects.Select(o => (Id: o.idObject, Values: fields.Select(f => Value(values, o.idObject, (string)f.Attribute("data"))).ToList())).ToList();
            var groupFields = dataset.Element("View")?.Element("GroupFields")?.Elements("GroupField")
                .OrderBy(g => (int?)g.Attribute("idsort") ?? 0)
                .Select(g => (int)g.Attribute("id"))
                .Where(id => id >= 0 && id < fields.Count)
                .ToList() ?? new List<int>();

            XElement Row((int Id, List<string> Values) row) => new XElement("row",
                new XElement("primary", new XElement("key", new XAttribute("object", row.Id), new XAttribute("element", 0))),
                fields.Select((f, i) => new XElement("field",
                    new XAttribute("name", (string)f.Attribute("data") ?? string.Empty),
                    new XAttribute("caption", (string)f.Attribute("caption") ?? string.Empty),
                    new XAttribute("readOnly", 1),
                    row.Values[i])));

            IEnumerable<XElement> Nest(IEnumerable<(int Id, List<string> Values)> part, int level) => level == groupFields.Count
                ? part.Select(Row)
                : part.GroupBy(r => r.Values[groupFields[level]]).Select(g => new XElement("group",
                    new XAttribute("name", (string)fields[groupFields[level]].Attribute("data") ?? string.Empty),
                    new XAttribute("caption", (string)fields[groupFields[level]].Attribute("caption") ?? string.Empty),
                    new XAttribute("value", g.Key),
                    Nest(g, level + 1)));

            return new XElement("table", new XAttribute("tableId", (string)table?.Attribute("caption") ?? string.Empty), Nest(rows, 0));
        }

        private static string Value(Dictionary<int, List<CADLibraryBase.ParamValue>> values, int objectId, string paramName)
        {
            var value = values.TryGetValue(objectId, out var list) ? list.FirstOrDefault(p => p.ParamDef.Name == paramName)?.Value : null;
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
