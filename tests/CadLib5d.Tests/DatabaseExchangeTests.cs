/*
 * Runs the database exchange of the plug-in against the PostgreSQL server named by CADLIB5D_PG.
 * The constructor drops the 5D database before each test. Each test first saves the connection
 * settings through CadLib5dPluginForm.SaveSettings, as the settings dialog would, then calls
 * private methods of ElementsExporter and ElementsImporter by reflection. Records are checked or
 * edited through a separate Database5dContext opened on the same server. SettingsFileGuard scopes
 * each test's change to the settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CadLib5dPlugin;
using CadLib5dPlugin.Commands;
using CadLib5dPlugin.Norms;
using CadLib5dPlugin.Specifications;
using CadLib5dPlugin.ViewModels;
using Npgsql;
using Valbevel.Common.Interfaces;
using Valbevel.Common.Xml;
using Valbevel.Common5d.Infrastructure.Database5d;
using Valbevel.Common5d.Infrastructure.Enums;
using Valbevel.Common5d.Norms;
using Valbevel.Common5d.Utils;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>
    /// Export to and import from the 5D database on the PostgreSQL server that CADLIB5D_PG names,
    /// with the settings saved as the settings window saves them. The jobs' windows (estimate
    /// number, progress, the record list) do not open here: the jobs run from below them, through
    /// the exporter's and importer's own methods. The database Smeta5dData is dropped first.
    /// </summary>
    public class DatabaseExchangeTests
    {
        /// <summary>
        /// Kept as a builder so host, port, user and password can be copied into the settings page
        /// one by one.
        /// </summary>
        private static readonly NpgsqlConnectionStringBuilder Server = new NpgsqlConnectionStringBuilder(
            Environment.GetEnvironmentVariable("CADLIB5D_PG") ?? "Host=localhost;Port=5432;Username=smeta5d;Password=smeta5d");

        private static readonly Norm Masonry = new Norm { Code = "08-02-001-01", Name = "Кладка стен" };

        public DatabaseExchangeTests()
        {
            // Copies the builder before switching the database, so the shared Server keeps no
            // database name.
            using (var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server.ConnectionString) { Database = "postgres" }.ConnectionString))
            using (var command = new NpgsqlCommand("DROP DATABASE IF EXISTS \"" + Database5dConstants.Database5dName + "\" WITH (FORCE)", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
            // Pooled connections to the dropped database would make it look as if it still
            // existed.
            NpgsqlConnection.ClearAllPools();
        }

        private static Database5dContext Open() => new Database5dContext(
            new NpgsqlConnectionStringBuilder(Server.ConnectionString) { Database = Database5dConstants.Database5dName }.ConnectionString,
            Database5dType.Postgres, Constants.ContextKey);

        /// <summary>
        /// Invokes a private instance method by name. Exceptions it throws arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

        /// <summary>The database page filled in for the test server, saved as the settings window's OK saves it.</summary>
        private static void SaveDatabaseSettings(HostModel host)
        {
            // The password is passed through SettingsTests.Secure because the page takes it in
            // that converted form.
            var page = new DbConnectionSettingsViewModel(Database5dType.Postgres, null)
            {
                Interop5dType = NormsInteropType.Db, Server = Server.Host, Port = Server.Port, UserName = Server.Username,
                Password = SettingsTests.Secure(Server.Password)
            };
            // Saving must succeed before any export, since the exporter takes its connection from
            // the saved settings.
            Assert.Equal(Command5dResult.Succeeded, CadLib5dPluginForm.SaveSettings(host.Mediator, page,
                new CategoriesSettingsViewModel(host.Library), false, false, new List<SpecificationInfo>()));
        }

        /// <summary>
        /// ExportElementsToDatabase5d below its windows: the collected document, then SaveToDb's
        /// serialization and SaveXml5dToDb.
        /// </summary>
        private static Command5dResult ExportToDatabase(HostModel host, string description, params int[] objectIds) =>
            (Command5dResult)Call(new ElementsExporter(host.Mediator), "SaveXml5dToDb",
                host.Collect(objectIds).SerializeToXmlWithEncoding(Encoding.GetEncoding("windows-1251"), true), description);

        [Fact]
        public void ExportToTheDatabase_WritesOneRecordOfThisProject_HoldingTheElementsWithTheirNorms()
        {
            using (new SettingsFileGuard())
            using (var host = new HostModel())
            {
                SaveDatabaseSettings(host);
                // Only object 3 gets norms, so the second exported element must carry them and the
                // first none.
                host.SetNorms(3, Masonry);

                Assert.Equal(Command5dResult.Succeeded, ExportToDatabase(host, "на проверку", 2, 3));

                using (var db = Open())
                {
                    var record = db.RecordData.Single();
                    // An XML export is stored as type IN with the model's project name and the
                    // given description.
                    Assert.Equal((RecordData5dType.IN, host.Library.GetProjectName(), "на проверку"), (record.Type, record.ProjectName, record.Description));
                    // The project id that the record list of the import is given for this project.
                    Assert.Equal(host.Mediator.GetMetaData5d().DocumentId, record.ProjectId);
                    var doc5d = XmlUtils.DeserializeFromXml<Document>(record.DataXml);
                    // Elements appear in the order of the ids passed, so index 1 is object 3.
                    Assert.Equal(new[] { host.Object(2).UID.ToString(), host.Object(3).UID.ToString() }, doc5d.Elements.Select(e => e.Id));
                    Assert.Equal(Masonry.Code, doc5d.Elements[1].Norms.Single().Code);
                }
            }
        }

        [Fact]
        public void ExportWindowZipToTheDatabase_StoresThePackageAsAZipRecord_ThatTheImportTurnsBackIntoTheFile()
        {
            using (new SettingsFileGuard())
            using (var host = new HostModel())
            {
                SaveDatabaseSettings(host);
                // Builds a package file with no attachments and returns its path.
                var package = ZipExportUtils.CreateZipPackage("<Document />", "Смета 1", "описание", null);
                var unpacked = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
                try
                {
                    Assert.Equal(Command5dResult.Succeeded,
                        Call(new ElementsExporter(host.Mediator), "SaveZipToDb", ZipExportUtils.ZipToHex(package), "описание"));

                    using (var db = Open())
                    {
                        var record = db.RecordData.Single();
                        Assert.Equal((RecordData5dType.InZip, host.Mediator.GetDatabaseUid()), (record.Type, record.ProjectId));
                        // The hex text in DataXml is turned back into a zip file at the given
                        // path.
                        ZipExportUtils.HexToZip(record.DataXml, unpacked);
                    }

                    // Byte equality shows the hex round trip loses nothing.
                    Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(unpacked));
                }
                finally
                {
                    File.Delete(package);
                    File.Delete(unpacked);
                }
            }
        }

        [Fact]
        public void ImportFromTheDatabase_StoresTheNormsOfTheEstimatorsRecordOnTheElements()
        {
            // Two models: the source exports, the target imports the record. Settings are saved
            // once, from the source, so the target needs none to import.
            using (new SettingsFileGuard())
            using (var source = new HostModel())
            using (var target = new HostModel())
            {
                SaveDatabaseSettings(source);
                source.SetNorms(3, Masonry);
                ExportToDatabase(source, null, 3);
                // The estimating application answers with the document marked as its output.
                using (var db = Open())
                {
                    var record = db.RecordData.Single();
                    var doc5d = XmlUtils.DeserializeFromXml<Document>(record.DataXml);
                    // The record is changed to Output status and type OUT, as the estimating side
                    // would answer, before the import reads it.
                    doc5d.Status = DocumentStatus.Output;
                    record.DataXml = doc5d.SerializeToXmlWithEncoding(Encoding.GetEncoding("windows-1251"), true);
                    record.Type = RecordData5dType.OUT;
                    db.SaveChanges();
                }

                // ImportElementsFromDatabase5d below its windows: the chosen record's XML imported.
                using (var db = Open())
                {
                    var doc5d = XmlUtils.DeserializeFromXml<Document>(db.RecordData.Single().DataXml);
                    Assert.Equal(Command5dResult.Succeeded, Call(new ElementsImporter(target.Mediator), "ImportElements", doc5d, new Progress()));
                }

                // The norms must end up on the target's object 3, the element the record names.
                var obj5d = target.Mediator.Get5dObjectsEx(new List<CADLibKernel.CLibObjectInfo> { target.Object(3) }).Single();
                Assert.Equal(Masonry.Code, obj5d.GetNorms().Norms.Single().Code);
            }
        }
    }
}
