/*
 * Drives the settings pages' view models directly and checks what they produce. The database page
 * builds a connection string that leaves the password out and returns the password separately,
 * encrypted. A new page built from that string reads the fields back. The schedules page's
 * unchecked list and the whole OK path through CadLib5dPluginForm.SaveSettings into the settings
 * file are checked as well. The test that writes the shared settings file runs inside
 * SettingsFileGuard, which puts the file's bytes back on dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using CADLib;
using CadLib5dPlugin;
using CadLib5dPlugin.Commands;
using CadLib5dPlugin.Settings;
using CadLib5dPlugin.Specifications;
using CadLib5dPlugin.ViewModels;
using Valbevel.Common5d.Infrastructure.Enums;
using Valbevel.Common5d.Infrastructure.Utils;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>
    /// The settings window's pages (their view models; the WPF window does not open here) and what
    /// the plug-in saves on OK.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>The key the page encrypts the password with and its control decrypts it with.</summary>
        internal static readonly string PasswordKey = $"{Environment.MachineName} # {Environment.UserName}";

        /// <summary>
        /// Builds the SecureString that the pages' Password property takes, one character at a
        /// time. An empty text gives an empty SecureString, which the validity test treats as no
        /// password at all.
        /// </summary>
        internal static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (var c in text)
                secure.AppendChar(c);
            return secure;
        }

        [Fact]
        public void DatabasePage_BuildsTheConnectionStringFromItsFields_WithThePasswordApartAndEncrypted_AndParsesItBack()
        {
            // The password contains a semicolon, which would break a connection string if it were
            // written into one. The assertions below show that it stays out of the string.
            var page = new DbConnectionSettingsViewModel(Database5dType.Postgres, null)
            {
                Interop5dType = NormsInteropType.Db, Server = "localhost", Port = 5433, UserName = "smeta5d", Password = Secure("пароль;1")
            };

            var connectionString = page.GetConnectionString(out var encryptedPassword);

            // Database is never set on the page, yet Smeta5dData appears, so the page fills in
            // that name by default. No password key appears in the string.
            Assert.Equal("Server=localhost;Port=5433;Database=Smeta5dData;Uid=smeta5d;", connectionString);
            // PasswordKey joins the machine and user names, so this decrypt gives the text back
            // only under the same account that encrypted it.
            Assert.Equal("пароль;1", StringEncryptor.Decrypt(encryptedPassword, PasswordKey));
            var read = new DbConnectionSettingsViewModel(Database5dType.Postgres, connectionString);
            // Only the parsed string is available here, and a user name in it is read as database
            // authentication.
            Assert.Equal(("localhost", 5433, "smeta5d", Database5dAuthenticationType.AuthDb),
                (read.Server, read.Port, read.UserName, read.AuthenticationType));

            page.AuthenticationType = Database5dAuthenticationType.AuthWin;
            page.UserName = @"PC\user";
            connectionString = page.GetConnectionString(out encryptedPassword);

            // With Windows authentication the out value is null, not an encrypted empty string.
            Assert.Null(encryptedPassword);
            read = new DbConnectionSettingsViewModel(Database5dType.Postgres, connectionString);
            // The domain-style user name survives the round trip, and Windows authentication is
            // recognized from the string alone.
            Assert.Equal((Database5dAuthenticationType.AuthWin, @"PC\user"), (read.AuthenticationType, read.UserName));
        }

        [Fact]
        public void DatabasePage_TheDatabaseExchangeNeedsAServerAndAUserWithAPassword_UnlessWindowsAuthentication()
        {
            var page = new DbConnectionSettingsViewModel(Database5dType.Postgres, null);
            // With the default exchange type there is nothing to validate, yet the connection
            // check stays disabled until database settings are complete.
            Assert.True(page.IsValid);
            Assert.False(page.CheckConnectionCommand.CanExecute(null));

            page.Interop5dType = NormsInteropType.Db;
            page.Server = "localhost";
            page.UserName = "smeta5d";
            // A server and a user without a password are not enough under database authentication.
            Assert.False(page.IsValid);

            page.Password = Secure("smeta5d");
            Assert.True(page.IsValid);
            Assert.True(page.CheckConnectionCommand.CanExecute(null));

            // An empty SecureString counts as a missing password.
            page.Password = new SecureString();
            Assert.False(page.IsValid);
            // Windows authentication removes the password requirement, so the same page becomes
            // valid again.
            page.AuthenticationType = Database5dAuthenticationType.AuthWin;
            Assert.True(page.IsValid);
        }

        [Fact]
        public void DatabasePage_ASearchForSqlServersThatFails_EndsLoadingWithNoServers()
        {
            // Mono has no SQL Server discovery: the search throws.
            var page = new DbConnectionSettingsViewModel(Database5dType.MsSql, null);

            // Reading Servers starts the search. The collection reference is kept and inspected
            // only after loading ends.
            var servers = page.Servers;

            // Waits up to 30000 ms for ServersLoading to clear. A search that throws must still
            // clear the flag, or this assertion fails.
            Assert.True(SpinWait.SpinUntil(() => !page.ServersLoading, 30000));
            Assert.Empty(servers);
        }

        [Fact]
        public void SpecificationsPage_TellsTheReportsUncheckedSinceItOpened_NotTheNewlyChecked()
        {
            // Two reports start checked and one unchecked. The page records these starting states
            // when it is built.
            var reports = new[] { ("Ведомость стен", true), ("Ведомость труб", true), ("Спецификация", false) }
                .Select(r => new ScheduleViewModel(new SpecificationInfo { DisplayName = r.Item1, Id = Guid.NewGuid().ToString() }, r.Item2))
                .ToList();
            var page = new SelectSchedulesViewModel(reports);

            // Unchecking a report that began checked gets it reported. Checking one that began
            // unchecked does not, though it then appears among the checked schedules.
            reports[0].IsChecked = false;
            reports[2].IsChecked = true;

            Assert.Equal(new[] { "Ведомость стен" }, page.GetUncheckedScheduleNames());
            Assert.Equal(new[] { reports[1], reports[2] }, page.GetCheckedSchedules());

            // Deselect all unchecks every report, yet only the two that began checked are listed,
            // because Спецификация started unchecked.
            page.DeselectAllCommand.Execute(null);
            Assert.Equal(new[] { "Ведомость стен", "Ведомость труб" }, page.GetUncheckedScheduleNames());
        }

        [Fact]
        public void SettingsOk_SavesThePages_AndTheNextStartReadsThemBack()
        {
            // The guard is created before anything is saved, so it captures the file as it was
            // before the test. It is disposed after the host, because the usings unwind in reverse
            // order.
            using (new SettingsFileGuard())
            using (var host = new HostModel())
            {
                // What no page shows is kept from the file as it was.
                XmlSettings.SavePluginSettings(new Settings
                {
                    EnableDiagnosticLogging = true,
                    WorkScheduleCostMappings = new List<WorkScheduleCostMappingSetting>
                    {
                        new WorkScheduleCostMappingSetting { Caption = "Сметная стоимость", SysName = "COST", CostNames = { "ФОТ" } }
                    }
                });
                // The file saved just above holds EnableDiagnosticLogging and a cost mapping that
                // no page edits. The final assertions show that both survive SaveSettings.
                var page = new DbConnectionSettingsViewModel(Database5dType.Postgres, null)
                {
                    Interop5dType = NormsInteropType.Db, Server = "localhost", Port = 5433, UserName = "smeta5d", Password = Secure("секрет")
                };
                var categories = new CategoriesSettingsViewModel(host.Library);
                // After the save, a fresh categories page over the same library must show pipe as
                // the only deselected category.
                categories.CategoriesSettings.Single(c => c.Id == "pipe").Sel = false;
                // Object 7 of the host model serves as the report to export, and its UID becomes
                // the specification Id.
                var report = host.Object(7);

                // Both flags passed as true are checked below through TopLevelOnly and
                // ModelStudioNorms.
                var result = CadLib5dPluginForm.SaveSettings(host.Mediator, page, categories, true, true,
                    new List<SpecificationInfo> { new SpecificationInfo { DisplayName = report.Name, Id = report.UID.ToString() } });

                Assert.Equal(Command5dResult.Succeeded, result);
                // The plain password must not appear anywhere in the saved file. Only its
                // encrypted form is kept, in Db5dPwd.
                Assert.DoesNotContain("секрет", File.ReadAllText(XmlSettings.GetSettingsFilePath()));
                var settings = XmlSettings.Settings;
                Assert.Equal((NormsInteropType.Db, Database5dType.Postgres, true, true, true),
                    (settings.Interop5dType, settings.Db5dType, settings.TopLevelOnly, settings.ModelStudioNorms, settings.EnableDiagnosticLogging));
                Assert.Equal("секрет", StringEncryptor.Decrypt(settings.Db5dPwd, PasswordKey));
                // The stored connection string is parsed again to show that server, port and user
                // were written with it.
                var readPage = new DbConnectionSettingsViewModel(settings.Db5dType, settings.Db5dConnectionString);
                Assert.Equal(("localhost", 5433, "smeta5d"), (readPage.Server, readPage.Port, readPage.UserName));
                Assert.Equal(new[] { "pipe" }, new CategoriesSettingsViewModel(host.Library).CategoriesSettings.Where(c => !c.Sel).Select(c => c.Id));
                Assert.Equal("ФОТ", settings.WorkScheduleCostMappings.Single().CostNames.Single());
                // A mediator built afresh over the model file, with no form, must still return the
                // chosen report for export.
                var reopened = new CadLib5dMediator(new CAD3DLibrary(host.ModelFile), null);
                Assert.Equal(report.UID.ToString(), reopened.GetSpecsForExport().Single().Id);
            }
        }
    }

    /// <summary>
    /// Puts the plug-in's settings file back as it was before a test that saves settings (it sits
    /// beside the plug-in, shared by every test).
    /// </summary>
    internal sealed class SettingsFileGuard : IDisposable
    {
        /// <summary>
        /// Resolved once at construction, so Dispose restores the same path that was read.
        /// </summary>
        private readonly string _path = XmlSettings.GetSettingsFilePath();
        private readonly byte[] _saved;

        public SettingsFileGuard()
        {
            // Null records that no file existed, so Dispose deletes the file instead of writing
            // it.
            _saved = File.Exists(_path) ? File.ReadAllBytes(_path) : null;
        }

        public void Dispose()
        {
            // A save drops XmlSettings' cached copy, which would otherwise keep the test's values.
            XmlSettings.SavePluginSettings(new Settings());
            if (_saved == null)
                File.Delete(_path);
            else
                File.WriteAllBytes(_path, _saved);
        }
    }
}
