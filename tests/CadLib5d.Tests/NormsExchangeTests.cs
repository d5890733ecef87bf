/*
 * Runs the norms exchange on a HostModel. HostModel.Collect builds the 5D document the exporter
 * would send, and Returned writes and reloads it as the estimating application's Output. Import
 * calls the importer's private ImportElements on it, and the tests read the resulting 5D objects
 * and metadata from the mediator. The hand-off tests point the registry's ServerPath at an
 * executable next to the tests, then wait for the line it writes to received.log. The zip tests
 * read project.5D in windows-1251 to find the XML entry and the attachment, as the import does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using CadLib5dPlugin;
using CadLib5dPlugin.Commands;
using CadLib5dPlugin.Norms;
using CadLib5dPlugin.Settings;
using CADLibKernel;
using Microsoft.Win32;
using Valbevel.Common.Interfaces;
using Valbevel.Common.Xml;
using Valbevel.Common5d;
using Valbevel.Common5d.Norms;
using Valbevel.Common5d.Utils;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>
    /// The norms exchange with the estimating application on the host's model, as the plug-in's jobs
    /// join it below their dialogs: the chosen elements collected into a 5D document
    /// (ElementsExporter), handed to the application (App5dRunner), and the document it returns
    /// imported (ElementsImporter).
    /// </summary>
    public class NormsExchangeTests
    {
        /// <summary>
        /// Registered as ServerPath for the hand-off tests; WaitForRecord reads the log it writes
        /// beside itself.
        /// </summary>
        private static readonly string EstimatingApp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EstimatingApp.exe");

        [Fact]
        public void Collect_HoldsElementsWithParametersUnitsAndNorms_SkipsDisabledCategory()
        {
            using (var host = new HostModel())
            {
                host.SetNorms(3, new Norm { Code = "08-02-001-01", Name = "Кладка" });
                // Stored with a decimal comma, to check that the collector reads it as such.
                host.Library.SetParameter(host.Object(3), "LENGTH", "12000,5");
                // Disabling the "pipe" category must drop object 5 from the collected document.
                XmlSettings.SaveDisabledCategories(new Dictionary<string, string> { ["pipe"] = "Трубопроводы" });
                try
                {
                    var document = host.Collect(2, 3, 5);

                    // The document id is the UID of object 1.
                    Assert.Equal(host.Object(1).UID.ToString(), document.Id);
                    Assert.Equal(new[] { host.Object(2).UID.ToString(), host.Object(3).UID.ToString() }, document.Elements.Select(e => e.Id));
                    var parameters = document.Elements[0].Parameters.ToDictionary(p => p.Name);
                    // The length is stored in millimetres (base unit) and shown in metres.
                    Assert.Equal(("Length", "м", 24m), (parameters["Длина, м"].Type, parameters["Длина, м"].Unit,
                        decimal.Parse(parameters["Длина, м"].Value, CultureInfo.InvariantCulture)));
                    Assert.Equal(("Text", "", "Кирпич керамический"), (parameters["Материал"].Type, parameters["Материал"].Unit, parameters["Материал"].Value));
                    // A value stored with a decimal comma is read as such.
                    Assert.Equal("12.0005", document.Elements[1].Parameters.Single(p => p.Name == "Длина, м").Value);
                    // An element without norms gets null Norms, not an empty list.
                    Assert.Null(document.Elements[0].Norms);
                    Assert.Equal("08-02-001-01", document.Elements[1].Norms.Single().Code);
                    Assert.Contains(document.ObjectParameters, p => p.Name == "Шифр проекта" && p.Value == "СГП-2025-01");
                }
                finally
                {
                    // Empties the list before deleting the file, so the cleanup works even if the
                    // file was not yet written.
                    XmlSettings.SaveDisabledCategories(new Dictionary<string, string>());
                    File.Delete(XmlSettings.GetSettingsFilePath());
                }
            }
        }

        [Fact]
        public void Collect_NamesTheLowestLinkedHeadingOfTheDisciplines()
        {
            using (var host = new HostModel())
            {
                // The relation type must exist before objects can be linked through it.
                var relationType = new CADLibraryBase.ObjectRelationType(0) { Name = "ObjectToDisciplinesHierarchy" };
                host.Library.AddObjectRelationType(ref relationType);
                var section = new CLibObjectInfo("Архитектурные решения") { idObjectCategory = 5 };
                host.Library.CreateObjectByTemplate(section, false);
                // The subsection is a child of the section, and object 2 is linked to both.
                var subsection = new CLibObjectInfo("Наружные стены") { idObjectCategory = 5, idParentObject = section.idObject };
                host.Library.CreateObjectByTemplate(subsection, false);
                host.Library.LinkObjects(2, subsection.idObject, relationType);
                host.Library.LinkObjects(2, section.idObject, relationType);

                var document = host.Collect(2, 3);

                // The lowest linked heading, the subsection, is named, not the section.
                Assert.Equal("Наружные стены", document.Elements[0].Parameters.Single(p => p.Name == "(рубрика)").Value);
                // Object 3 has no link, so it gets no heading parameter at all.
                Assert.DoesNotContain(document.Elements[1].Parameters, p => p.Name == "(рубрика)");
            }
        }

        [Fact]
        public void HandOff_EstimatingApplicationReadsTheExportedFile()
        {
            // RegistryValue sets ServerPath for the duration of the test.
            using (var host = new HostModel())
            using (new RegistryValue(Registry.CurrentUser, @"Software\Valbevel\5D Smeta", "ServerPath", EstimatingApp))
            {
                // The file is named and written as NormsSetCommand and ExportElementsTo5dXml do.
                var path = Path.Combine(RegistryTools.GetTempPathFromRegistry(), $"{Guid.NewGuid()}.xml");
                Assert.True(Xml5dInterop.SaveToXml5D(host.Collect(2, 3, 4), path));

                // Run5dApp must report a successful start before the record is awaited.
                var record = WaitForRecord(() => Assert.True(new App5dRunner(host.PluginForm).Run5dApp(path)));

                // The application records the path it was given and the document id, object 1's
                // UID, then a further field.
                Assert.Equal($"{path}\t{host.Object(1).UID}\t3", record);
                File.Delete(path);
            }
        }

        [Fact]
        public void StartButton_StartsTheEstimatingApplicationWithoutFile()
        {
            using (var host = new HostModel())
            using (new RegistryValue(Registry.CurrentUser, @"Software\Valbevel\5D Smeta", "ServerPath", EstimatingApp))
            {
                // The toolbar button starts the application with no file argument, which it
                // records as "no file".
                Assert.Equal("no file", WaitForRecord(() => host.Click("Запустить 5D Смету")));
            }
        }

        [Fact]
        public void Import_CreatesLinked5dObjectsWithTheMetadata_SecondImportUpdates()
        {
            using (var host = new HostModel())
            {
                // Returned marks the document as Output, which the import requires.
                var document = Returned(host.Collect(2, 3));
                // Three norms make an XML longer than one parameter holds.
                document.Elements[0].Norms = new[] { "01", "02", "03" }
                    .Select(n => new Norm { Code = "08-02-001-" + n, Name = "Кладка стен из кирпича", Unit = "м3", Volume = "54.72" }).ToList();
                document.NormBase = "ФЕР-2020";
                document.PriceDate = "01.01.2025";
                document.LegalName = "ООО «Смета»";
                document.Sections = new List<Section> { new Section { Id = "1", Number = "1", Name = "Стены" } };

                Assert.Equal(Command5dResult.Succeeded, Import(host, document));
                Assert.Equal(new[] { "08-02-001-01", "08-02-001-02", "08-02-001-03" },
                    host.Mediator.Get5dObjectsEx().Single().GetNorms().Norms.Select(n => n.Code));
                // Leaves only the third norm; the second import must replace the norms on the same
                // 5D object, not add one.
                document.Elements[0].Norms.RemoveRange(0, 2);
                Assert.Equal(Command5dResult.Succeeded, Import(host, document));

                var object5d = host.Mediator.Get5dObjectsEx().Single();
                // The 5D object is linked to model object 2.
                Assert.Equal(2, object5d.LinkId);
                Assert.Equal(("08-02-001-03", "54.72"), (object5d.GetNorms().Norms.Single().Code, object5d.GetNorms().Norms.Single().Volume));
                var metadata = host.Mediator.GetMetaData5d();
                // BaseDate stays null because the document never set it.
                Assert.Equal(("ФЕР-2020", null, "01.01.2025", "ООО «Смета»", "Стены"),
                    (metadata.NormBase, metadata.BaseDate, metadata.PriceDate, metadata.LegalName, metadata.Sections.Single().Name));
                // The next export carries what was imported.
                Assert.Equal("08-02-001-03", host.Collect(2).Elements.Single().Norms.Single().Code);
                Assert.Equal("ФЕР-2020", host.Collect(2).NormBase);
            }
        }

        [Fact]
        public void Import_ElementListedTwice_KeepsOne5dObjectWithTheLastNorms()
        {
            using (var host = new HostModel())
            {
                var document = Returned(host.Collect(2));
                // A second copy of the same element, with its own norms, appended to the document.
                var again = Returned(host.Collect(2)).Elements.Single();
                document.Elements.Single().Norms = new List<Norm> { new Norm { Code = "08-02-001-01" } };
                again.Norms = new List<Norm> { new Norm { Code = "08-02-001-02" } };
                document.Elements.Add(again);

                // Imported twice so that neither run adds a second 5D object; the later copy's
                // norms win.
                Assert.Equal(Command5dResult.Succeeded, Import(host, document));
                Assert.Equal(Command5dResult.Succeeded, Import(host, document));

                Assert.Equal("08-02-001-02", host.Mediator.Get5dObjectsEx().Single().GetNorms().Norms.Single().Code);
            }
        }

        [Fact]
        public void Import_ElementWithoutNorms_DropsIts5dObject()
        {
            using (var host = new HostModel())
            {
                var object5d = host.SetNorms(3, new Norm { Code = "08-02-001-01", Name = "Кладка" });
                var document = Returned(host.Collect(3));
                // An element returned with an empty norms list must lose its 5D object.
                document.Elements[0].Norms.Clear();

                Assert.Equal(Command5dResult.Succeeded, Import(host, document));

                Assert.Empty(host.Mediator.Get5dObjectsEx());
                // The 5D object is gone from the library as well, not only from the 5D list.
                Assert.Empty(host.Library.GetLibraryObjects(new[] { object5d.idObject }));
            }
        }

        [Fact]
        public void ZipPackage_RoundTripsThroughImport()
        {
            using (var host = new HostModel())
            {
                var document = host.Collect(2);
                // Marked Output directly; this path does not go through Returned.
                document.Status = DocumentStatus.Output;
                document.Elements[0].Norms = new List<Norm> { new Norm { Code = "08-02-001-01", Name = "Кладка" } };
                var attachment = Path.GetTempFileName();
                // The package is made as ExportElementsWithNewDialog makes it.
                var package = ZipExportUtils.CreateZipPackage(document.SerializeToXmlWithEncoding(Encoding.GetEncoding("windows-1251"), true),
                    "Склад", "Нормы стен", new[] { (attachment, "Ведомость") });
                try
                {
                    // It is read as ImportElementsFromFile reads it once the folder is chosen: the
                    // second line of project.5D names the 5D XML, both in windows-1251.
                    using (var archive = ZipFile.OpenRead(package))
                    {
                        var lines = ReadEntry(archive, "project.5D").Split(new[] { "\r\n" }, StringSplitOptions.None);
                        Assert.Equal(Command5dResult.Succeeded, Import(host, XmlUtils.DeserializeFromXml<Document>(ReadEntry(archive, lines[1].Trim()))));
                        Assert.NotNull(archive.GetEntry(lines[3].Split('\t')[0]));
                    }

                    Assert.Equal("08-02-001-01", host.Mediator.Get5dObjectsEx().Single().GetNorms().Norms.Single().Code);
                }
                finally
                {
                    File.Delete(package);
                    File.Delete(attachment);
                }
            }
        }

        [Fact]
        public void CharactersOutsideWindows1251_ComeBackThroughTheFileAndThePackage()
        {
            using (var host = new HostModel())
            {
                var document = host.Collect(2);
                document.Status = DocumentStatus.Output;
                // × and Ø are not in windows-1251, yet the name must come back unchanged through
                // the file and through the package.
                document.Elements[0].Norms = new List<Norm> { new Norm { Code = "08-02-001-01", Name = "Кладка 250×120, Ø12" } };
                // The 5D XML file that assigning norms hands over, read back.
                Assert.Equal("Кладка 250×120, Ø12", Returned(document).Elements[0].Norms.Single().Name);

                // A package named with such characters, read as the import reads it.
                var package = ZipExportUtils.CreateZipPackage(document.SerializeToXmlWithEncoding(Encoding.GetEncoding("windows-1251"), true),
                    "Склад 200×300", null, null);
                try
                {
                    using (var archive = ZipFile.OpenRead(package))
                    {
                        var mainFile = ReadEntry(archive, "project.5D").Split(new[] { "\r\n" }, StringSplitOptions.None)[1].Trim();
                        Assert.Equal(Command5dResult.Succeeded, Import(host, XmlUtils.DeserializeFromXml<Document>(ReadEntry(archive, mainFile))));
                    }

                    Assert.Equal("Кладка 250×120, Ø12", host.Mediator.Get5dObjectsEx().Single().GetNorms().Norms.Single().Name);
                }
                finally
                {
                    File.Delete(package);
                }
            }
        }

        private static string ReadEntry(ZipArchive archive, string name)
        {
            // Entries are decoded as windows-1251, the encoding the package writes them in.
            using (var reader = new StreamReader(archive.GetEntry(name).Open(), Encoding.GetEncoding("windows-1251")))
                return reader.ReadToEnd();
        }

        /// <summary>The document as the estimating application hands it back: its 5D XML file read
        /// back, marked as its output.</summary>
        private static Document Returned(Document document)
        {
            // The temp file is removed in finally, even when saving or loading fails.
            var path = Path.GetTempFileName();
            try
            {
                Assert.True(Xml5dInterop.SaveToXml5D(document, path));
                var returned = Xml5dInterop.LoadXml5D(path);
                // Marked as output, as the estimating application's answer would be.
                returned.Status = DocumentStatus.Output;
                return returned;
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// ImportElements is private, so it is reached by reflection with a fresh Progress.
        /// </summary>
        private static Command5dResult Import(HostModel host, Document document) =>
            (Command5dResult)typeof(ElementsImporter).GetMethod("ImportElements", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new ElementsImporter(host.Mediator), new object[] { document, new Progress() });

        /// <summary>The line that the estimating application records for the start the action makes.</summary>
        private static string WaitForRecord(Action start)
        {
            // The old log is deleted first, so an earlier run's line cannot be read.
            var recordFile = Path.Combine(Path.GetDirectoryName(EstimatingApp), "received.log");
            File.Delete(recordFile);
            start();
            // Polls every 100 ms, at most 300 times, so the application has about 30 seconds to
            // write the file.
            for (var i = 0; i < 300 && !File.Exists(recordFile); i++)
                Thread.Sleep(100);
            // A further pause lets the writer finish the file once it appears.
            Thread.Sleep(100);
            // The log must hold exactly one line. Its first tab field is dropped and the rest
            // returned.
            return File.ReadAllLines(recordFile).Single().Split(new[] { '\t' }, 2)[1];
        }
    }
}
