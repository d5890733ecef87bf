using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using CadLib5dPlugin.Specifications;
using Microsoft.Win32;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>
    /// The reports chosen in the settings go into every export as specifications: the host's report
    /// tool (its stand-in, found as SpecificationCreator finds it) runs each report and hands its
    /// output back through the report copier (002).
    /// </summary>
    public class SpecificationTests
    {
        // Where SpecificationCreator finds the folder of a host of version x.0 (the sample model's):
        // the value names a file in that folder.
        private const string HostFolderKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\AE084E72D0D8324599714ECA3326428B";
        private const string HostFolderValue = "2BBFFFB21D0DA5E4595A7068C67E8022";

        [Fact]
        public void Export_CarriesTheChosenReportAsSpecificationWithGroupAndSumColumns()
        {
            // Each test works on its own copy of the sample model, which HostModel deletes on
            // dispose.
            using (var host = new HostModel())
            using (new RegistryValue(Registry.LocalMachine, HostFolderKey, HostFolderValue,
                       Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reporter.exe")))
            {
                ChooseTheWallsReport(host);

                // Only wall 2 is collected, yet the rows below cover walls 2-4: the report is run
                // over the whole model, not over the collected elements.
                var specification = host.Collect(2).Specifications.Single();

                Assert.Equal("Ведомость стен (Стены)", specification.Name);
                // The group field comes first as a column of its own, followed by the profile's
                // four fields, so "Материал" appears twice.
                Assert.Equal(new[] { "Материал", "Материал", "Толщина, мм", "Площадь, м2", "Guid" }, specification.Columns.Select(c => c.Name));
                var groupHeader = specification.Columns[0];
                // Group, Hidden and Header are compared together as a tuple of string flags.
                Assert.Equal(("1", "1", "1"), (groupHeader.Group, groupHeader.Hidden, groupHeader.Header));
                Assert.Equal(("Area", "м2", "1"), (specification.Columns[3].Type, specification.Columns[3].Unit, specification.Columns[3].Sum));
                // The walls of one material are grouped: the two brick walls come first.
                Assert.Equal(new[]
                {
                    $"Кирпич керамический¦Кирпич керамический¦380¦144¦{host.Object(2).UID}",
                    $"Кирпич керамический¦Кирпич керамический¦380¦72¦{host.Object(3).UID}",
                    $"Газобетон D500¦Газобетон D500¦120¦19.8¦{host.Object(4).UID}",
                }, specification.Rows.Select(r => r.Value));
                // The report run on its copy "_for5d", which is gone again.
                Assert.Equal(new[] { "Ведомость стен" }, host.Library.GetLibraryObjectsByCategory("report").Select(o => o.Name));
            }
        }

        [Fact]
        public void Export_WithoutTheReportTool_HasNoSpecificationAndLeavesNoReportCopy()
        {
            using (var host = new HostModel())
            using (new RegistryValue(Registry.LocalMachine, HostFolderKey, HostFolderValue, null))
            {
                ChooseTheWallsReport(host);

                // Without the tool no report runs, so the export carries no specification.
                Assert.Empty(host.Collect(2).Specifications);
                // The temporary report copy is removed on this path too.
                Assert.Equal(new[] { "Ведомость стен" }, host.Library.GetLibraryObjectsByCategory("report").Select(o => o.Name));
            }
        }

        [Fact]
        public void Converter_RowOutsideTheGroupsKeepsTheGroupColumnsAndTheFirstOfSeveralKeys()
        {
            using (var host = new HostModel())
            {
                var profile = new XmlDocument();
                // GroupField id='0' makes the first Field, "Материал", the group column.
                profile.LoadXml("<Report name='Ведомость'><DatasetProfile><Dataset><Table caption='Стены'><Fields>" +
                                "<Field caption='Материал' aggregate='0' /><Field caption='Площадь, м2' aggregate='1' /></Fields></Table>" +
                                "<View><GroupFields><GroupField id='0' idsort='0' /></GroupFields></View></Dataset></DatasetProfile></Report>");
                // The second row sits outside any group and has two keys, objects 3 and 4.
                var report = (SpecificationReport)new XmlSerializer(typeof(SpecificationReport)).Deserialize(new StringReader(
                    "<data_exported profilename='Ведомость'><table tableId='Стены'>" +
                    "<group caption='Материал' value='Кирпич'><row><primary><key object='2' element='0' /></primary>" +
                    "<field caption='Материал'>Кирпич</field><field caption='Площадь, м2'>144</field></row></group>" +
                    "<row><primary><key object='3' element='0' /><key object='4' element='7' /></primary>" +
                    "<field caption='Материал'>Бетон</field><field caption='Площадь, м2'>72</field></row></table></data_exported>"));
                // The deserialized output holds only data; the column layout comes from the
                // profile, read as SpecificationCreator reads it.
                report.ProfileInfo = SpecificationCreator.GetReportProfileInfo(profile);

                var specification = SpecificationReportConverter.SpecificationReportToSpecifications5d(report, host.Library).Single();

                // The grouped row starts with its group value "Кирпич". The ungrouped row keeps
                // that column empty and takes its Guid from its first key, object 3.
                Assert.Equal(new[] { $"Кирпич¦Кирпич¦144¦{host.Object(2).UID}", $"¦Бетон¦72¦{host.Object(3).UID}" },
                    specification.Rows.Select(r => r.Value));
            }
        }

        /// <summary>The report is chosen for export as the settings window's OK stores it.</summary>
        private static void ChooseTheWallsReport(HostModel host)
        {
            // The report is identified by the UID of object 7, the sample's report object.
            Assert.True(host.Mediator.SetSpecsForExport(new List<SpecificationInfo>
            {
                new SpecificationInfo { DisplayName = "Ведомость стен", Id = host.Object(7).UID.ToString() },
            }));
        }
    }
}
