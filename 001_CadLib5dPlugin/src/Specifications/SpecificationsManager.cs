/*
 * Builds 5d specification reports from report objects stored in the CADLib library. For each
 * requested report it loads the profile file and creates a temporary "_for5d" copy of the object,
 * with the profile uploaded as its file. It generates the report against that copy, then deletes
 * the copy and its file. The profile XML is kept in a fixed temp-folder file that is deleted after
 * each report, and any failure is logged and returns null instead of a report.
 */
namespace CadLib5dPlugin.Specifications;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using CADLib;
using CADLibKernel;
using Valbevel.Common.Utils;
using Serilog;

/// <summary>
/// Менеджер для работы со спецификациями
/// </summary>
internal class SpecificationsManager
{
    /// <summary>
    /// Создает отчеты PDM на базе профилей для 5D шаблонов
    /// </summary>
    /// <param name="library">ссылка на библиотеку</param>
    /// <param name="specs">список профилей отчетов</param>
    public static List<SpecificationReport> CreateSpecificationReportsFor5d(
        CADLibrary library,
        List<SpecificationInfo> specs)
    {
        var result = new List<SpecificationReport>();
        var reports = library.GetLibraryObjectsByCategory("report");
        foreach (var spec in specs)
        {
            // Requested ids with no matching report object are skipped without logging.
            var rep = reports.FirstOrDefault(r => r.UID == new Guid(spec.Id));
            if (rep == default)
            {
                continue;
            }

            var report = SpecificationsManager.CreateSpecificationReportFor5d(library, rep);
            // Reports that failed to build come back null and are left out, so the result can be
            // shorter than specs.
            if (report != default)
            {
                result.Add(report);
            }
        }

        return result;
    }

    /// <summary>
    /// Создает отчет PDM на базе профиля для 5D шаблонов
    /// </summary>
    /// <param name="library">ссылка на библиотеку</param>
    /// <param name="rep">профиль отчета</param>
    public static SpecificationReport CreateSpecificationReportFor5d(CADLibrary library, CLibObjectInfo rep)
    {
        // A fixed file name: every call writes to and deletes the same temp file.
        var profPath = Path.Combine(Path.GetTempPath(), "testProf.xml");

        try
        {
            // загружаем файл профиля отчета и локализуем отчет
            var file = library.GetObject2(rep.UID.ToString(), 0, false).Files
                .FirstOrDefault(
                    f => string.Equals(f.category, "report", StringComparison.InvariantCultureIgnoreCase));
            // Returns null when the object has no file of category "report".
            if (file == default)
            {
                return default;
            }

            var fl = library.GetFileByGUID(file.UID.ToString());
            // profPath is used by both this call and CreateSpecificationReport, so the temp file
            // has to stay until the report is built; the finally block removes it.
            var profile = SpecificationCreator.LoadSpecificationProfile(fl.Data, profPath);
            var newRepInfo = SpecificationsManager.CreateReportFor5dObject(rep, fl, profile, library);
            // The report is generated against the temporary copy, not the source object.
            var newRepUid = library.GetObjectUIDById(newRepInfo.idObject);

            // создаем и заполняем отчет на базе профиля
            var specificationReport =
                SpecificationCreator.CreateSpecificationReport(library, profPath, newRepUid);

            // clean up database
            SpecificationsManager.CleanupDatabaseReports(library, newRepInfo);

            // Глобальный фильтр обновляем в основной информации о спецификации.
            var profileInfo = SpecificationCreator.GetReportProfileInfo(profile);
            // The display name comes from the loaded profile, not from the source object name.
            specificationReport.ProfileInfo = profileInfo;
            // Example: a profile name "Pipes_for5d" gives DisplayName "Pipes".
            specificationReport.DisplayName = profileInfo.Name?.Replace("_for5d", string.Empty);

            return specificationReport;
        }
        catch (Exception e)
        {
            Log.Error(e, "Ошибка создания отчета");
        }
        finally
        {
            // Чистим временный профиль
            FileUtils.TryDeleteFile(profPath);
        }

        // Reached only after an exception has been logged.
        return null;
    }

    private static void CleanupDatabaseReports(CADLibrary library, CLibObjectInfo newRepInfo)
    {
        try
        {
            // The file reference is read before the object is deleted, and the file is then
            // deleted by its id.
            var reportFile = library.GetObjectFileFirst(newRepInfo.idObject, false);

            library.DeleteObjects(new List<CLibObjectInfo> { newRepInfo });

            if (reportFile != default)
            {
                var id = library.GetFileIdByGUID(reportFile.UID.ToString());
                library.DeleteFile(id);
            }
        }
        catch (Exception e)
        {
            // Cleanup failures are swallowed, so the report is still returned even if the copy
            // remains in the database.
            Log.Error(e, "Failed to cleanup reports");
        }
    }

    private static CLibObjectInfo CreateReportFor5dObject(
        CLibObjectInfo sourceReport,
        DataFile dataFile,
        XmlDocument specProfile,
        CADLibrary library)
    {
        // Example: a source named "Pipes" gives a copy "Pipes_for5d" in the same category.
        var newRep = new CLibObjectInfo(sourceReport.Name + "_for5d")
        {
            idObjectCategory = sourceReport.idObjectCategory,
        };

        library.CreateObjectByTemplate(newRep, false);

        // Example: "spec.xml" becomes "spec_for5d.xml".
        var fileName = Path.ChangeExtension(
            (Path.GetFileNameWithoutExtension(dataFile.name) + "_for5d"),
            "xml");
        var dataFileForDb = new DataFile
        {
            name = fileName,
            category = "report",
            Data = Encoding.UTF8.GetBytes(specProfile.OuterXml),
            UID = Guid.NewGuid(),
        };

        // Uses newRep.idObject after CreateObjectByTemplate has run; the uploaded data is the
        // profile XML encoded as UTF-8, with a new GUID.
        library.UploadObjectFile(newRep.idObject, dataFileForDb);

        return newRep;
    }
}
