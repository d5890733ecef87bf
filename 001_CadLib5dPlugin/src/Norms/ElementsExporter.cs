/*
 * Builds a 5D document from selected CADLib objects and writes it to a 5D XML file, a ZIP package
 * or a record in the 5D database. Each public export method maps the selection to 5D objects and
 * gets an estimate number, either from a dialog or from a view model. It then runs CollectNorms
 * inside a modal progress dialog and passes the resulting document to SaveToFile, SaveToDb or the
 * ZIP path. CollectNorms turns each object into an Element through ObjectInfoToElement5d and
 * ParamValueToNormsParameter, then appends parametric child parameters, norms, project parameters
 * and specifications. Parameter types, units and values come from CADLib parameter definitions and
 * MeasureUnits rows, kept in caches that CollectNorms clears at the start of each run.
 */
#nullable disable
using CADLib;
using CADLibKernel;
using Valbevel.Common;
using Valbevel.Common.Interfaces;
using Valbevel.Common.Xml;
using Valbevel.Common5d.Infrastructure.Database5d;
using Valbevel.Common5d.Infrastructure.Utils;
using Valbevel.Common5d.Norms;
using Valbevel.Common5d.Norms.Proxy;
using Valbevel.Common5d.Norms.Specifications;
using Valbevel.Common5d.UI.ViewModels;
using Valbevel.Common5d.UI.Models;
using Valbevel.Common5d.UI.Views;
using Valbevel.Common5d.Utils;
using Valbevel.CommonUI.Progress;
using Valbevel.CommonUI.Utils;
using CadLib5dPlugin.Commands;
using CadLib5dPlugin.CadLibExtensions;
using CadLib5dPlugin.CadLibUtils;
using CadLib5dPlugin.Specifications;
using CadLib5dPlugin.Settings;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using MessageBox = System.Windows.Forms.MessageBox;

namespace CadLib5dPlugin.Norms
{
    /// <summary>
    /// Works against the one CADLibrary taken from the mediator. Two of its caches are static, so
    /// every instance shares them, and a CollectNorms run on any instance clears them.
    /// </summary>
    internal class ElementsExporter
    {
        /// <summary>
        /// Supplies the library, the 5D objects for a selection, the export specifications, the
        /// document metadata, the project parameters and the database uid used in stored records.
        /// </summary>
        private readonly CadLib5dMediator _cadLibMediator;
        /// <summary>
        /// Taken from the mediator once in the constructor and used for every parameter, category,
        /// unit and hierarchy lookup.
        /// </summary>
        private readonly CADLibrary _library;
        /// <summary>
        /// Name of the Text parameter that carries an element's lowest hierarchy name.
        /// ObjectInfoToElement5d adds it, or overwrites an existing parameter whose name matches it
        /// ignoring case.
        /// </summary>
        private const string HierarchyParameterName = "(рубрика)";
        /// <summary>
        /// Relation type name that GetLowestHierarchyNames looks up to find the hierarchy objects
        /// linked to each element. If it is missing, no element gets a hierarchy parameter.
        /// </summary>
        private const string DisciplinesHierarchyRelationName = "ObjectToDisciplinesHierarchy";

        /// <summary>
        /// Read from the settings on every access, so a change to the setting affects the next
        /// debug log call without a new exporter.
        /// </summary>
        private static bool IsDiagnosticLoggingEnabled => XmlSettings.IsDiagnosticLoggingEnabled;

        /// <summary>
        /// Category info keyed by idObjectCategory and filled lazily in ObjectInfoToElement5d, so
        /// each category is fetched from the library only once per run.
        /// </summary>
        private static readonly Dictionary<int, CLibCategoryFullInfo> _categoryInfos = new Dictionary<int, CLibCategoryFullInfo>();
        /// <summary>
        /// Type and unit last recorded for each parameter system name, using the default
        /// case-sensitive comparer. ObjectInfoToElement5d sets an entry on the first sighting and
        /// updates it only to fill in a unit that was blank.
        /// </summary>
        private static readonly Dictionary<string, (string Type, string Unit)> _knownParameterTypesAndUnits =
            new Dictionary<string, (string Type, string Unit)>();

        /// <summary>
        /// Definition per parameter definition id. A failed lookup is stored as null, so it is not
        /// retried in the same run.
        /// </summary>
        private readonly Dictionary<int, CLibParamDefInfo> _paramDefInfoById =
            new Dictionary<int, CLibParamDefInfo>();
        /// <summary>
        /// Unit text per midParamDef as resolved by GetMeasureUnit. Empty results are cached too,
        /// which stops the fallback queries from repeating.
        /// </summary>
        private readonly Dictionary<int, string> _measureUnitByParamDefId = new Dictionary<int, string>();
        /// <summary>
        /// MeasureUnitInfo per idMeasureUnit. One uncached id can cost up to nine single-field
        /// queries, so each result is kept for the whole run.
        /// </summary>
        private readonly Dictionary<int, MeasureUnitInfo> _measureUnitByUnitId = new Dictionary<int, MeasureUnitInfo>();
        /// <summary>
        /// CollectNorms does not clear this set, so each parameter key is logged at most once for
        /// the lifetime of the exporter instance.
        /// </summary>
        private readonly HashSet<string> _loggedUnitDiagnosticKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Field names whose query failure has already been logged. Cleared at the start of each
        /// CollectNorms run.
        /// </summary>
        private readonly HashSet<string> _loggedMeasureUnitFieldFailures =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys in the form "method/parameterCount" for library methods already reported as
        /// missing. Cleared at the start of each CollectNorms run.
        /// </summary>
        private readonly HashSet<string> _loggedLibraryMethodFailures =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Turned off after QueryParamDefs fails because of the measure unit fields.
        /// GetMeasureUnitFromParamDefQuery then stops calling it for the rest of the run.
        /// </summary>
        private bool _queryParamDefMeasureUnitFieldsAvailable = true;

        /// <summary>
        /// Substrings searched in the upper-cased parameter name by GetNormsType. The lists are
        /// checked in a fixed order (length, angle, mass, area, volume) and the first match decides
        /// the type.
        /// </summary>
        private static readonly List<string> KEYWORDS_LENGTH_TYPE = new List<string>()
        {
            "LENGTH", "HEIGHT", "WIDTH", "THICKNESS", "PERIMETER", "RADIUS", "DIAMETER", "ITEMLEN", "GAP"
        };
        private static readonly List<string> KEYWORDS_ANGLE_TYPE = new List<string>()
        {
            "ANGLE", "ROTATION"
        };
        private static readonly List<string> KEYWORDS_MASS_TYPE = new List<string>()
        {
            "WEIGHT", "MASS"
        };
        private static readonly string KEYWORD_AREA_TYPE = "AREA";
        private static readonly List<string> KEYWORDS_VOLUME_TYPE = new List<string>()
        {
            "VOLUME", "NETTOVOL", "FULLVOL"
        };

        /// <summary>
        /// Keeps the mediator and its library, then registers the Database5d Entity Framework
        /// configuration before any Database5dContext is created by the save methods.
        /// </summary>
        public ElementsExporter(CadLib5dMediator cadLib5DMediator)
        {
            _cadLibMediator = cadLib5DMediator;
            _library = cadLib5DMediator.Library;

            DbConfiguration.SetConfiguration(new Valbevel.Common5d.Infrastructure.Database5d.DbConfig5d());
        }

        /// <summary>
        /// Export driven by a prepared view model. It chooses XML or ZIP, and file or database, and
        /// returns Succeeded, Cancelled or Failed. exportedCount holds the element count only on
        /// success.
        /// </summary>
        public Command5dResult ExportElementsWithNewDialog(System.Collections.Generic.List<CLibObjectInfo> currentSelection,
            Dictionary<int, List<CLibObjectInfo>> parametricDict,
            Dictionary<int, CLibObjectInfo> msNormObjects,
            ExportSmetaViewModel viewModel, out int exportedCount)
        {
            // Left at zero unless a save step reports Succeeded.
            exportedCount = 0;
            var res = Command5dResult.Failed;

            ProgressDialog progressDialog = null;

            try
            {
                // 5D objects keyed by LinkId. CollectNorms looks them up by idObject. A duplicate
                // LinkId makes ToDictionary throw, and the outer catch turns that into Failed.
                var objects5dDict = _cadLibMediator.Get5dObjectsEx(currentSelection, XmlSettings.Settings.ModelStudioNorms, null)
                    .ToDictionary(obj => obj.LinkId);

                // Collection runs inside this dialog and reports progress through it. The dialog
                // is also passed to the save methods, which set its process text.
                progressDialog = new ProgressDialog
                {
                    Title = Constants.ProductName,
                    CurrentProcess = viewModel.IsXmlExport ? "Выгрузка в файл 5D XML" : "Выгрузка в архив ZIP"
                };

                progressDialog.SetParentProcessMainWindowAsOwner();

                Valbevel.Common5d.Norms.Document doc5d = null;
                // Collection starts only after the dialog has rendered. ShowDialog blocks until
                // the dialog closes. CollectNorms calls Finish on it in its finally block.
                progressDialog.ContentRendered += (sender, e) =>
                {
                    try
                    {
                        // A copy of the selection is passed, so CollectNorms works on its own
                        // list.
                        doc5d = CollectNorms(currentSelection.ToList(), parametricDict, msNormObjects, objects5dDict,
                            viewModel.EstimateNo, progressDialog);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation leaves doc5d null, so the method returns Cancelled and
                        // skips every save step. Any other failure inside CollectNorms returns a
                        // null document and leaves res as Failed.
                        res = Command5dResult.Cancelled;
                    }
                };

                progressDialog.ShowDialog();

                // A null document means collection failed or was cancelled, and res already holds
                // that outcome.
                if (doc5d != null)
                {
                    if (viewModel.IsXmlExport)
                    {
                        if (viewModel.IsToDb)
                        {
                            res = SaveToDb(doc5d, progressDialog, viewModel.Description);
                        }
                        else
                        {
                            res = SaveToFile(viewModel.TargetPath, progressDialog, doc5d);
                        }
                    }
                    else
                    {
                        progressDialog.CurrentProcess = "Создание архива...";

                        // The ZIP path serializes the same document as SaveToDb, with the
                        // windows-1251 code page, before packing it.
                        var xml5d = doc5d.SerializeToXmlWithEncoding(Encoding.GetEncoding("windows-1251"), true);

                        // Description pairs for the extra files that are packed next to the XML in
                        // the archive.
                        var tmpFilesToZip = viewModel.AdditionalFiles.Select(f => (f.FilePath, f.Description));

                        // Builds the package at a path of the library's choosing. The finally
                        // block below deletes that file once it has been stored or copied.
                        var filePath = Valbevel.Common5d.Utils.ZipExportUtils.CreateZipPackage(xml5d, viewModel.ExportName,
                            viewModel.Description, tmpFilesToZip);

                        // The finally block deletes the package even when the database save or the
                        // copy throws. The outer catch then reports Failed.
                        try
                        {
                            // check if data is saved to database or to file
                            if (viewModel.IsToDb)
                            {
                                progressDialog.CurrentProcess = "Сохранение архива в БД...";
                                // The archive bytes are stored as hex text in the same DataXml
                                // column that SaveXml5dToDb fills with XML.
                                var hexString5d = Valbevel.Common5d.Utils.ZipExportUtils.ZipToHex(filePath);

                                res = SaveZipToDb(hexString5d, viewModel.Description);
                            }
                            else
                            {
                                // Overwrites an existing file at the target path.
                                File.Copy(filePath, viewModel.TargetPath, true);
                                res = Command5dResult.Succeeded;
                            }
                        }
                        finally
                        {
                            if (File.Exists(filePath))
                            {
                                File.Delete(filePath);
                            }
                        }
                    }

                    if (res == Command5dResult.Succeeded)
                    {
                        // Counts the elements of the document, not the number of selected objects.
                        // Objects in disabled categories are left out of the document and are not
                        // counted.
                        exportedCount = doc5d.Elements.Count;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from mapping, the dialog, serialization or saving ends here and
                // becomes Failed.
                Log.Error(e, "Ошибка выгрузки элементов");
                res = Command5dResult.Failed;
            }


            return res;
        }

        /// <summary>
        /// Stores a hex-encoded ZIP as a RecordData5d row of type InZip. Every failure is logged
        /// and returned as Failed, and nothing is thrown.
        /// </summary>
        private Command5dResult SaveZipToDb(string hexZip, string description)
        {
            try
            {
                var settings = XmlSettings.Settings;
                var projectObject = _library.GetProjectObject();
                var projectName = _library.GetProjectName();

                // When a stored password exists, it is decrypted with a key made from the machine
                // and user names and appended. For example "Server=x" becomes
                // "Server=x;password=…", and a ";" is added only if the string does not already
                // end with one.
                var connectionString = settings.Db5dConnectionString.Trim();
                if (!string.IsNullOrEmpty(settings.Db5dPwd))
                {
                    connectionString += (connectionString.EndsWith(";") ? string.Empty : ";")
                        + "password=" + StringEncryptor.Decrypt(settings.Db5dPwd, Environment.MachineName + " # " + Environment.UserName);
                }

                using (var dbContext =
                       new Database5dContext(connectionString, settings.Db5dType, Constants.ContextKey))
                {
                    // The record ties the archive to the CADLib project name and database uid. The
                    // user is stored as "machine # user".
                    var recordData = new RecordData5d
                    {
                        ProjectName = projectName,
                        ProjectId = _cadLibMediator.GetDatabaseUid(),
                        DateTime = DateTime.Now,
                        UserName = Environment.MachineName + " # " + Environment.UserName,
                        Type = RecordData5dType.InZip,
                        Description = description,
                        DataXml = hexZip,
                    };

                    Log.Information("Сохранение ZIP в БД. CADLibProjectName={CADLibProjectName}, CADLibProjectId={CADLibProjectId}, RootObjectId={RootObjectId}, RootObjectName={RootObjectName}, RecordType={RecordType}, RecordUser={RecordUser}",
                        projectName, recordData.ProjectId, projectObject.idObject, projectObject.Name, recordData.Type, recordData.UserName);

                    // SaveChanges assigns the record id, which is logged right after.
                    dbContext.RecordData.Add(recordData);
                    dbContext.SaveChanges();
                    Log.Information("ZIP сохранен в БД. RecordId={RecordId}, CADLibProjectId={CADLibProjectId}",
                        recordData.id, recordData.ProjectId);
                }

                return Command5dResult.Succeeded;
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to save ZIP to DB");
                return Command5dResult.Failed;
            }
        }

        /// <summary>
        /// Export to a given file path. It asks for the estimate number with EstimateNoDialog and
        /// writes plain 5D XML through SaveToFile.
        /// </summary>
        public Command5dResult ExportElementsTo5dXml(System.Collections.Generic.List<CLibObjectInfo> currentSelection,
            Dictionary<int, List<CLibObjectInfo>> parametricDict,
            Dictionary<int, CLibObjectInfo> msNormObjects,
            string filePathToSave)
        {
            var res = Command5dResult.Failed;

            ProgressDialog progressDialog = null;

            try
            {
                var objects5dDict = _cadLibMediator.Get5dObjectsEx(currentSelection, XmlSettings.Settings.ModelStudioNorms, null)
                    .ToDictionary(obj => obj.LinkId);

                // prompt for the estimate number
                var getEstimateNoResult = GetEstimateNo(objects5dDict.Values, false, out var estimateNo, out _);

                // A cancelled or failed estimate dialog ends the export before any collection work
                // is done.
                if (getEstimateNoResult != Command5dResult.Succeeded)
                {
                    return getEstimateNoResult;
                }

                progressDialog = new ProgressDialog
                {
                    Title = Constants.ProductName,
                    CurrentProcess = "Выгрузка в файл 5D XML"
                };

                progressDialog.SetParentProcessMainWindowAsOwner();

                Valbevel.Common5d.Norms.Document doc5d = null;
                progressDialog.ContentRendered += (sender, e) =>
                {
                    try
                    {
                        doc5d = CollectNorms(currentSelection.ToList(), parametricDict, msNormObjects, objects5dDict,
                            estimateNo, progressDialog);
                    }
                    catch (OperationCanceledException)
                    {
                        res = Command5dResult.Cancelled;
                    }

                };

                progressDialog.ShowDialog();

                if (doc5d != null)
                {
                    // A null document leaves res as Failed or Cancelled, so no file is written.
                    res = SaveToFile(filePathToSave, progressDialog, doc5d);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Ошбика выгрузки элементов в файл");
                res = Command5dResult.Failed;
            }

            return res;
        }


        /// <summary>
        /// Export straight into the 5D database. The estimate dialog also asks for the record
        /// description, and the XML is stored through SaveToDb.
        /// </summary>
        public Command5dResult ExportElementsToDatabase5d(System.Collections.Generic.List<CLibObjectInfo> currentSelection,
            Dictionary<int, List<CLibObjectInfo>> parametricDict,
            Dictionary<int, CLibObjectInfo> msNormObjects)
        {
            var res = Command5dResult.Failed;

            ProgressDialog progressDialog = null;

            try
            {
                var objects5dDict = _cadLibMediator.Get5dObjectsEx(currentSelection, XmlSettings.Settings.ModelStudioNorms, null)
                    .ToDictionary(obj => obj.LinkId);

                // prompt for the estimate number
                var getEstimateNoResult = GetEstimateNo(objects5dDict.Values, true, out var estimateNo, out var description);

                if (getEstimateNoResult != Command5dResult.Succeeded)
                {
                    return getEstimateNoResult;
                }

                progressDialog = new ProgressDialog
                {
                    Title = Constants.ProductName,
                    CurrentProcess = "Выгрузка в 5D XML"
                };

                progressDialog.SetParentProcessMainWindowAsOwner();

                Valbevel.Common5d.Norms.Document doc5d = null;
                progressDialog.ContentRendered += (sender, e) =>
                {
                    try
                    {
                        doc5d = CollectNorms(currentSelection.ToList(), parametricDict, msNormObjects, objects5dDict,
                            estimateNo, progressDialog);
                    }
                    catch (OperationCanceledException)
                    {
                        res = Command5dResult.Cancelled;
                    }

                };

                progressDialog.ShowDialog();

                if (doc5d != null)
                {
                    // Returns the save outcome directly. The Cancelled result set by the handler
                    // is returned only when the document is null.
                    return SaveToDb(doc5d, progressDialog, description);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Ошбика выгрузки элементов в базу данных");
                res = Command5dResult.Failed;
            }


            return res;
        }

        /// <summary>
        /// Gets the estimate number, and in database mode the description, from a modal dialog.
        /// Returns Cancelled if the dialog is not confirmed and Failed if anything throws.
        /// </summary>
        private Command5dResult GetEstimateNo(IEnumerable<Object5dEx> objects5d, bool saveToDb, out string estimateNo, out string description)
        {
            description = null;
            estimateNo = null;

            try
            {
                // The dialog is pre-filled only when the objects agree on one non-blank estimate
                // number. For example "A1", "A1" and a blank value give "A1", while "A1" and "B2"
                // give an empty string.
                var estimatesNos = GetEstimateNos(objects5d);

                // get the estimate number from the objects properties
                estimateNo = estimatesNos.Count() == 1 ? estimatesNos.First() : string.Empty;

                // Database mode needs a record description as well, so it uses the dialog that
                // asks for both values.
                if (saveToDb)
                {
                    var estimateNoAndDbSaveDialog = new EstimateNoAndDbSaveDialog()
                    {
                        EstimateNo = estimateNo
                    };

                    estimateNoAndDbSaveDialog.SetParentProcessMainWindowAsOwner();

                    // ShowDialog can return false or null. Either one counts as cancel.
                    if (estimateNoAndDbSaveDialog.ShowDialog() != true)
                        return Command5dResult.Cancelled;

                    // Trimmed, and null if the dialog left it null. CollectNorms stamps elements
                    // only with a non-empty value.
                    estimateNo = estimateNoAndDbSaveDialog.EstimateNo?.Trim();

                    description = estimateNoAndDbSaveDialog.Description;
                }
                else
                {

                    var estimateNoDialog = new EstimateNoDialog()
                    {
                        EstimateNo = estimateNo
                    };

                    estimateNoDialog.SetParentProcessMainWindowAsOwner();

                    if (estimateNoDialog.ShowDialog() != true)
                        return Command5dResult.Cancelled;

                    estimateNo = estimateNoDialog.EstimateNo?.Trim();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error retrieving estimate no");
                return Command5dResult.Failed;
            }

            return Command5dResult.Succeeded;
        }

        /// <summary>
        /// Writes through Xml5dInterop. A false return from the interop call is reported as Failed,
        /// and exceptions are left to the caller's catch.
        /// </summary>
        private static Command5dResult SaveToFile(string filePathToSave, ProgressDialog progressDialog,
            Valbevel.Common5d.Norms.Document doc5d)
        {
            progressDialog.CurrentProcess = "Сохранение в файл...";

            if (!Valbevel.Common5d.Xml5dInterop.SaveToXml5D(doc5d, filePathToSave))
            {
                return Command5dResult.Failed;
            }

            return Command5dResult.Succeeded;
        }

        /// <summary>
        /// Serializes with the windows-1251 code page, then stores the text with SaveXml5dToDb.
        /// Null or empty serializer output becomes Failed before any database work.
        /// </summary>
        private Command5dResult SaveToDb(Valbevel.Common5d.Norms.Document doc5d, ProgressDialog progressDialog, string description)
        {
            progressDialog.CurrentProcess = "Сериализация данных...";

            var xml5d = doc5d.SerializeToXmlWithEncoding(Encoding.GetEncoding("windows-1251"), true);
            if (string.IsNullOrEmpty(xml5d))
            {
                return Command5dResult.Failed;
            }

            progressDialog.CurrentProcess = "Сохранение в БД ...";

            return SaveXml5dToDb(xml5d, description);
        }

        /// <summary>
        /// Saves the specified XML to the 5D database.
        /// </summary>
        /// <param name="xml5d">The xml5d.</param>
        /// <returns>The result of the operation</returns>
        private Command5dResult SaveXml5dToDb(string xml5d, string description)
        {
            // Starts as Succeeded and changes only in the catch, so a clean SaveChanges means
            // success.
            var res = Command5dResult.Succeeded;

            try
            {
                var settings = XmlSettings.Settings;

                var projectObject = _library.GetProjectObject();
                var projectName = _library.GetProjectName();

                // Same password handling as SaveZipToDb: the decrypted password is appended with a
                // ";" separator only when needed.
                var connStr = settings.Db5dConnectionString.Trim();
                if (!string.IsNullOrEmpty(settings.Db5dPwd))
                {
                    connStr += (connStr.EndsWith(";") ? string.Empty : ";")
                        + "password=" + StringEncryptor.Decrypt(settings.Db5dPwd, Environment.MachineName + " # " + Environment.UserName);
                }

                using (var dbContext =
                       new Database5dContext(connStr, settings.Db5dType, Constants.ContextKey))
                {
                    // Same record shape as the ZIP path, but with type IN and the XML text itself
                    // in DataXml.
                    var recordData = new RecordData5d
                    {
                        ProjectName = projectName,
                        ProjectId = _cadLibMediator.GetDatabaseUid(),
                        DateTime = DateTime.Now,
                        UserName = Environment.MachineName + " # " + Environment.UserName,
                        Type = RecordData5dType.IN,
                        Description = description,
                        DataXml = xml5d,
                    };

                    Log.Information("Сохранение XML в БД. CADLibProjectName={CADLibProjectName}, CADLibProjectId={CADLibProjectId}, RootObjectId={RootObjectId}, RootObjectName={RootObjectName}, RecordType={RecordType}, RecordUser={RecordUser}",
                        projectName, recordData.ProjectId, projectObject.idObject, projectObject.Name, recordData.Type, recordData.UserName);

                    dbContext.RecordData.Add(recordData);
                    dbContext.SaveChanges();
                    Log.Information("XML сохранен в БД. RecordId={RecordId}, CADLibProjectId={CADLibProjectId}",
                        recordData.id, recordData.ProjectId);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Db save failed");
                res = Command5dResult.Failed;
            }

            return res;
        }


        /// <summary>
        /// Collects all parameters (description properties) for every element in the model
        /// </summary>
        /// <returns>The document5d.</returns>
        private Valbevel.Common5d.Norms.Document CollectNorms(
            List<CLibObjectInfo> objectInfos,
            Dictionary<int, List<CLibObjectInfo>> parametricDict,
            Dictionary<int, CLibObjectInfo> msNormObjects,
            Dictionary<int, Object5dEx> objects5dDict,
            string estimateNo = null,
            IProgressIndicator progressIndicator = null)
        {
            // Read in the finally block, so the timing log line shows zero when collection fails
            // before the elements are counted.
            var exportedCount = 0;
            var estimateStopwatch = Stopwatch.StartNew();

            try
            {
                // All caches are reset so units and types resolved against one database or run do
                // not carry over. The logged-diagnostics key set is kept.
                _knownParameterTypesAndUnits.Clear();
                _categoryInfos.Clear();
                _paramDefInfoById.Clear();
                _measureUnitByParamDefId.Clear();
                _measureUnitByUnitId.Clear();
                _loggedMeasureUnitFieldFailures.Clear();
                _loggedLibraryMethodFailures.Clear();
                _queryParamDefMeasureUnitFieldsAvailable = true;

                var doc5d = CreateDocument5d();

                // Specifications are exported only when the mediator returns any.
                var exportSpecs = _cadLibMediator.GetSpecsForExport();
                var hasSpecsToExport = exportSpecs.Any();

                // Lazy flattening of every parametric child list. It is enumerated again for the
                // progress total and for the child dictionary.
                var items = parametricDict.SelectMany(p => p.Value);

                if (progressIndicator != null)
                {
                    progressIndicator.ReportProgress(0, "Экспорт элементов...");
                    // One step per selected object and per parametric child, plus ten per
                    // specification when any are exported. For example, 100 objects, 20 children
                    // and 2 specifications give 140.
                    progressIndicator.MaxValue = objectInfos.Count + items.Count();
                    if (hasSpecsToExport)
                    {
                        progressIndicator.MaxValue += exportSpecs.Count * 10;
                    }
                }

                // Disabled categories are matched to library categories by system name, and the
                // checks below use their ids.
                var disabledCategories = XmlSettings.LoadDisabledCategories();
                var disabledCatIds = _library.GetCategoriesList()
                    .Where(cat => disabledCategories.ContainsKey(cat.Value.mSysName))
                    .Select(cat => cat.Value.idCategory)
                    .ToHashSet();

                // A selected object id that appears twice makes ToDictionary throw. The catch
                // below then returns a null document.
                var idToCLibObjectInfoExport = objectInfos.ToDictionary(o => o.idObject, o => o);
                var idsExport = idToCLibObjectInfoExport.Keys;

                // One bulk call fetches the parameters of every selected object. Objects missing
                // from the result get an empty list.
                var paramsExport = _library.GetObjectsParameters(idsExport);

                var hierarchyNamesById = GetLowestHierarchyNames(idToCLibObjectInfoExport.Values);

                var elementsById = new Dictionary<int, Valbevel.Common5d.Norms.Element>();

                foreach (var id in idsExport)
                {
                    var cLibObjectInfo = idToCLibObjectInfoExport[id];

                    // Disabled objects are skipped before the progress update at the end of the
                    // loop body.
                    if (disabledCatIds.Contains(cLibObjectInfo.idObjectCategory))
                    {
                        continue;
                    }

                    var paramValues = paramsExport.ContainsKey(id)
                        ? paramsExport[id]
                        : new List<CADLibKernel.CADLibraryBase.ParamValue>();

                    hierarchyNamesById.TryGetValue(cLibObjectInfo.idObject, out var hierarchyName);
                    // Builds the element and then overlays the norms, colors and user parameters
                    // stored on the matching 5D object, if there is one.
                    var element5d = ObjectInfoToElement5dEx(cLibObjectInfo, paramValues, objects5dDict, hierarchyName);
                    if (element5d != null)
                    {
                        // An empty estimate number leaves whatever each element already carries.
                        if (!string.IsNullOrEmpty(estimateNo))
                        {
                            element5d.SetEstimateNo(estimateNo);
                        }

                        elementsById.Add(cLibObjectInfo.idObject, element5d);
                    }

                    progressIndicator?.UpdateProgress();
                }

                //collect children params
                var childElements = items.ToDictionary(o => o.idObject, o => o);
                var childIds = childElements.Keys;
                var childParams = _library.GetObjectsParameters(childIds);

                // For each entry, the key's object must be listed first in its own list, and its
                // parent must be an exported element. Parameters of the whole chain are added to
                // that parent element. For example, with A(10, parent 5), B(11, parent 10) and
                // C(12, parent 11), element 5 receives "A:x", "A:B:y" and "A:B:C:z".
                foreach (var kp in parametricDict)
                {
                    var parentId = kp.Key;

                    var firstChild = kp.Value.First();

                    // Skips the entry when its first item is not the key object or when the key
                    // object's parent produced no element, for example because the parent is in a
                    // disabled category.
                    if (firstChild.idObject != parentId || !elementsById.TryGetValue(firstChild.idParentObject, out var elementToUpdate))
                        continue; // can't find parent, skip

                    // Holds the colon-joined name path of the item just processed. GetChildParams
                    // extends it through ref.
                    string processedObjName = null;
                    if (childParams.TryGetValue(firstChild.idObject, out var paramsList))
                    {
                        var pToAdd = GetChildParams(firstChild, paramsList, ref processedObjName);
                        elementToUpdate.Parameters.AddRange(pToAdd);
                    }

                    var processedChildren = new Dictionary<int, string>
                    {
                        {firstChild.idObject, processedObjName},
                    };

                    // The first pass of the inner loop already handles every remaining child, so
                    // the count check ends the loop on the next pass. A parent path is used only
                    // when the parent was processed earlier; otherwise the child takes the path
                    // left by the item before it.
                    for (var i = 0; i < kp.Value.Count; i++)
                    {
                        if (processedChildren.Count == kp.Value.Count)
                        {
                            break;
                        }

                        // Lazy query: each child is tested against processedChildren just before
                        // it is handled in the foreach below.
                        var childrenToProcess = kp.Value.Skip(i + 1).Where(o => !processedChildren.ContainsKey(o.idObject));

                        if (!childrenToProcess.Any())
                            continue;

                        foreach (var child in childrenToProcess)
                        {
                            if (processedChildren.ContainsKey(child.idParentObject))
                            {
                                processedObjName = processedChildren[child.idParentObject];
                            }

                            // A child with no parameters is still recorded, with its parent's
                            // path, so its own children extend that path.
                            if (childParams.TryGetValue(child.idObject, out var paramsList2))
                            {
                                var paramsToAdd = GetChildParams(child, paramsList2, ref processedObjName);
                                elementToUpdate.Parameters.AddRange(paramsToAdd);
                            }

                            processedChildren.Add(child.idObject, processedObjName);
                        }

                    }
                }

                // Norms stored on separate ModelStudio norm objects are used only when the setting
                // is on. They are applied to the parent element only if that element has no norms,
                // user parameters or colors yet.
                if (XmlSettings.Settings.ModelStudioNorms && msNormObjects.Count > 0)
                {
                    var normsParams = _library.GetObjectsParameters(msNormObjects.Keys);
                    foreach (var kp in msNormObjects)
                    {
                        var cLibObjectInfo = kp.Value;

                        if (!elementsById.TryGetValue(cLibObjectInfo.idParentObject, out var element5d) ||
                            element5d.HasNorms ||
                            element5d.HasUserParams ||
                            element5d.HasColors ||
                            !normsParams.TryGetValue(kp.Key, out var paramValues))
                            continue;

                        var proxy5d = Object5dEx.GetNorms(paramValues);
                        if (proxy5d != null)
                        {
                            // The norms are identified by the norm object's own UID, not by the
                            // element's.
                            proxy5d.Id = cLibObjectInfo.UID.ToString();
                            ProxyToElement5d(element5d, proxy5d);
                        }
                    }
                }

                exportedCount = elementsById.Count;
                // Element order follows the insertion order of the dictionary, which is the
                // selection order minus skipped objects.
                doc5d.Elements = elementsById.Values.ToList();
                doc5d.ObjectParameters = _cadLibMediator.GetAllProjectParametersAsNorms();

                // add specifications
                if (hasSpecsToExport)
                {
                    doc5d.Specifications = CreateSpecifications(exportSpecs, progressIndicator);
                }

                return doc5d;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the dialog handler in the caller can report Cancelled instead of
                // Failed.
                throw;
            }
            catch (Exception e)
            {
                Log.Error(e, "Ошибка при сборе информации из модели");

                // Any other failure discards everything collected and returns null, which the
                // callers treat as Failed.
                return null;
            }
            finally
            {
                // Finish runs on success, cancellation and failure alike, so the dialog that waits
                // for collection always gets it.
                if (progressIndicator != null)
                {
                    progressIndicator.Finish();
                }

                estimateStopwatch.Stop();
                Log.Information($"Выгрузка заняла {estimateStopwatch.ElapsedMilliseconds} миллисекунд (count: {exportedCount})");
            }
        }

        /// <summary>
        /// Colors and norms replace the element's values outright, while user parameters are
        /// appended after the existing ones. Calling this twice on one element would add the user
        /// parameters twice.
        /// </summary>
        private static void ProxyToElement5d(Valbevel.Common5d.Norms.Element target5d,
            NormsElementProxy proxy5d)
        {
            target5d.Colors = proxy5d.Colors;
            target5d.Norms = proxy5d.Norms;

            if (proxy5d.UserParameters?.Count > 0)
            {
                target5d.Parameters.AddRange(proxy5d.UserParameters);
            }
        }

        /// <summary>
        /// Header of the new document, filled from the mediator's 5D metadata. Empty metadata
        /// strings become null, and the timestamp is written with dots as time separators.
        /// </summary>
        private Valbevel.Common5d.Norms.Document CreateDocument5d()
        {
            var dataMetaData = _cadLibMediator.GetMetaData5d();

            const string creatingApp = "CADLib";

            return new Valbevel.Common5d.Norms.Document
            {
                Status = DocumentStatus.New,
                DateTime = DateTime.Now.ToString("dd.MM.yyyy HH.mm.ss"),
                CreatingApplication = creatingApp,
                Id = dataMetaData.DocumentId,
                NormBase = string.IsNullOrEmpty(dataMetaData.NormBase) ? null : dataMetaData.NormBase,
                BaseDate = string.IsNullOrEmpty(dataMetaData.BaseDate) ? null : dataMetaData.BaseDate,
                PriceDate = string.IsNullOrEmpty(dataMetaData.PriceDate) ? null : dataMetaData.PriceDate,
                Sections = dataMetaData.Sections,
                LegalName = string.IsNullOrEmpty(dataMetaData.LegalName) ? null : dataMetaData.LegalName,
            };
        }

        /// <summary>
        /// Non-blank estimate numbers found on the objects' norms, without duplicates and compared
        /// case-sensitively. Objects without norms are skipped.
        /// </summary>
        private System.Collections.Generic.IEnumerable<string> GetEstimateNos(IEnumerable<Object5dEx> objects5d)
        {
            var res = new List<string>();

            foreach (var obj5d in objects5d)
            {
                var proxy5d = obj5d.GetNorms();
                if (string.IsNullOrWhiteSpace(proxy5d?.EstimateNo))
                {
                    continue;
                }

                res.Add(proxy5d.EstimateNo);
            }

            return res.Distinct();
        }

        /// <summary>
        /// Builds the base element, then overlays norms from the 5D object whose LinkId equals the
        /// object's id. Null comes back only when the object info is null.
        /// </summary>
        private Valbevel.Common5d.Norms.Element ObjectInfoToElement5dEx(CLibObjectInfo objectInfo, List<CADLibKernel.CADLibraryBase.ParamValue> paramValues,
            Dictionary<int, Object5dEx> objects5dDict, string hierarchyName)
        {
            var element = ObjectInfoToElement5d(objectInfo, paramValues, hierarchyName);

            if (element is null)
                return null;

            if (objects5dDict.ContainsKey(objectInfo.idObject))
            {
                var proxy5d = objects5dDict[objectInfo.idObject].GetNorms();
                if (proxy5d != null)
                {
                    ProxyToElement5d(element, proxy5d);
                }
            }

            return element;
        }


        /// <summary>
        /// Turns a child's parameters into element parameters named "path:caption". It extends
        /// parentName through ref: an empty path becomes "B", and "A" becomes "A:B". Parameters
        /// whose system name starts with SYS_ are skipped, but empty values are kept.
        /// </summary>
        private List<Valbevel.Common5d.Norms.Parameter> GetChildParams(CLibObjectInfo childObject,
            System.Collections.Generic.List<CADLibKernel.CADLibraryBase.ParamValue> childParamValues,
            ref string parentName)
        {
            var parameters5d = new List<Valbevel.Common5d.Norms.Parameter>();

            parentName = string.IsNullOrEmpty(parentName) ? childObject.Name : parentName + ":" + childObject.Name;

            foreach (var par in childParamValues)
            {
                var paramName = par.ParamDef.Name;
                if (paramName.StartsWith("SYS_", StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                // Both branches give the same type, unit and value. The cached pair only shows up
                // in the diagnostics text.
                var param5d = _knownParameterTypesAndUnits.ContainsKey(paramName)
                    ? ParamValueToNormsParameter(par, _knownParameterTypesAndUnits[paramName])
                    : ParamValueToNormsParameter(par);

                // The prefix keeps child parameters apart from the parent's own parameters and
                // from each other. For example "Length" under path "A:B" becomes "A:B:Length".
                param5d.Name = parentName + ":" + param5d.Name;

                parameters5d.Add(param5d);
            }

            return parameters5d;
        }

        /// <summary>
        /// Maps one object to an element with UID, parent UID, category and name, plus a parameter
        /// list. Empty values and SYS_ parameters are skipped, and only the first parameter per
        /// caption is kept.
        /// </summary>
        private Valbevel.Common5d.Norms.Element ObjectInfoToElement5d(CLibObjectInfo objectInfo,
            System.Collections.Generic.List<CADLibKernel.CADLibraryBase.ParamValue> paramValues,
            string hierarchyName)
        {
            if (objectInfo == null)
            {
                return null;
            }

            var element = new Valbevel.Common5d.Norms.Element()
            {
                Id = objectInfo.UID.ToString(),
            };

            // A positive parent id marks the element as part of an assembly, identified by the
            // parent's UID.
            if (objectInfo.idParentObject > 0)
            {
                element.ParentId = _library.GetObjectUIDById(objectInfo.idParentObject);
                element.ParentType = "Assembly";
            }

            // Category info is fetched once per category id per run and reused for every later
            // object in that category.
            if (!_categoryInfos.ContainsKey(objectInfo.idObjectCategory))
            {
                _categoryInfos[objectInfo.idObjectCategory] = _library.GetCategoryInfo(objectInfo.idObjectCategory, false, false, false);
            }

            var cInfo = _categoryInfos[objectInfo.idObjectCategory];

            element.CategoryId = cInfo.mSysName;
            element.CategoryName = cInfo.mCaption;
            element.TypeName = objectInfo.Name;

            var existingNames = new HashSet<string>();
            var parameters = new List<Valbevel.Common5d.Norms.Parameter>();

            foreach (var param in paramValues)
            {
                // Parameters with a null or empty value are dropped before any other check.
                var strVal = param.Value?.ToString();

                if (string.IsNullOrEmpty(strVal))
                {
                    continue;
                }

                var paramName = param.ParamDef.Name;
                // PART_TYPE also fills FamilyName, and it is still exported as an ordinary
                // parameter because the chain falls through.
                if (string.Equals(paramName, "PART_TYPE", StringComparison.InvariantCultureIgnoreCase))
                {
                    element.FamilyName = strVal;
                }
                else if (paramName.StartsWith("SYS_", StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                // A blank caption falls back to the system name. That is also the name
                // ParamValueToNormsParameter gives the exported parameter.
                var caption = string.IsNullOrEmpty(param.ParamDef.Caption) ? param.ParamDef.Name : param.ParamDef.Caption;

                // The caption set is case-sensitive, so "Length" and "length" are both kept, and
                // for an exact duplicate the first one wins.
                if (existingNames.Contains(caption))
                {
                    continue;
                }

                var hasKnownPar = _knownParameterTypesAndUnits.TryGetValue(paramName, out var paramTypeAndUnit);

                // A known pair is passed along only when it has a unit or is Text. In either case
                // it ends up only in the diagnostics.
                var par5d = hasKnownPar &&
                            (string.Equals(paramTypeAndUnit.Type, "Text", StringComparison.OrdinalIgnoreCase) ||
                             !string.IsNullOrWhiteSpace(paramTypeAndUnit.Unit))
                    ? ParamValueToNormsParameter(param, paramTypeAndUnit)
                    : ParamValueToNormsParameter(param);

                parameters.Add(par5d);
                existingNames.Add(caption);

                // Records the first result per system name. A blank stored unit is replaced as
                // soon as a later value resolves one.
                if (!hasKnownPar || (string.IsNullOrWhiteSpace(paramTypeAndUnit.Unit) && !string.IsNullOrWhiteSpace(par5d.Unit)))
                {
                    _knownParameterTypesAndUnits[paramName] = (par5d.Type, par5d.Unit);
                }
            }

            // The hierarchy name overrides any existing parameter of the same name, and it is
            // always exported as Text without a unit.
            if (!string.IsNullOrWhiteSpace(hierarchyName))
            {
                var hierarchyParameter = parameters.FirstOrDefault(parameter =>
                    string.Equals(parameter.Name, HierarchyParameterName, StringComparison.OrdinalIgnoreCase));
                if (hierarchyParameter == null)
                {
                    parameters.Add(new Valbevel.Common5d.Norms.Parameter
                    {
                        Name = HierarchyParameterName,
                        Value = hierarchyName,
                        Type = "Text",
                        Unit = string.Empty
                    });
                }
                else
                {
                    hierarchyParameter.Value = hierarchyName;
                    hierarchyParameter.Type = "Text";
                    hierarchyParameter.Unit = string.Empty;
                }
            }

            element.Parameters = parameters;

            return element;
        }

        /// <summary>
        /// Maps object ids to the trimmed lowest hierarchy name. It follows the relation links to
        /// hierarchy objects, then loads their parent chains. A missing relation type, no links at
        /// all or load failures give fewer entries, never an exception.
        /// </summary>
        private Dictionary<int, string> GetLowestHierarchyNames(IEnumerable<CLibObjectInfo> elements)
        {
            // Null objects and non-positive ids are dropped, and repeated ids keep the first
            // object, so each id is queried once.
            var currentElements = elements?
                .Where(element => element != null && element.idObject > 0)
                .GroupBy(element => element.idObject)
                .Select(group => group.First())
                .ToList() ?? new List<CLibObjectInfo>();

            var relationType = _library.GetObjectRelationTypeByName(DisciplinesHierarchyRelationName);
            if (relationType == null)
            {
                Log.Debug("В базе CADLib не найден тип связи рубрик разделов проекта. RelationType={RelationType}",
                    DisciplinesHierarchyRelationName);
                return new Dictionary<int, string>();
            }

            var hierarchyIdsByObjectId = new Dictionary<int, int[]>();
            var allHierarchyIds = new HashSet<int>();
            var relatedObjectsLoadFailures = 0;
            Exception relatedObjectsLoadException = null;

            foreach (var element in currentElements)
            {
                try
                {
                    // Linked ids are reduced to distinct positive ids. A null result counts as no
                    // links.
                    var hierarchyIds = _library.GetLinkedObjects(element.idObject, relationType)?
                        .Where(id => id > 0)
                        .Distinct()
                        .ToArray() ?? Array.Empty<int>();
                    hierarchyIdsByObjectId[element.idObject] = hierarchyIds;
                    allHierarchyIds.UnionWith(hierarchyIds);
                }
                catch (Exception e)
                {
                    // One failing object does not stop the others. Only the count and the first
                    // exception are logged.
                    relatedObjectsLoadFailures++;
                    relatedObjectsLoadException ??= e;
                }
            }

            if (relatedObjectsLoadFailures > 0)
            {
                Log.Warning(relatedObjectsLoadException,
                    "Не удалось получить связи рубрик разделов проекта для части объектов CADLib. FailedObjects={FailedObjects}, TotalObjects={TotalObjects}",
                    relatedObjectsLoadFailures,
                    currentElements.Count);
            }

            if (allHierarchyIds.Count == 0)
            {
                return new Dictionary<int, string>();
            }

            var hierarchyObjectsById = new Dictionary<int, CLibObjectInfo>();
            var idsToLoad = allHierarchyIds;

            // Loads hierarchy objects level by level. Each pass asks only for parents not yet
            // loaded, so a parent cycle ends once every id on it is present. An empty batch or a
            // load failure stops the walk with whatever was loaded.
            while (idsToLoad.Count > 0)
            {
                List<CLibObjectInfo> loadedObjects;
                try
                {
                    loadedObjects = _library.GetLibraryObjects(idsToLoad)?.ToList() ?? new List<CLibObjectInfo>();
                }
                catch (Exception e)
                {
                    Log.Warning(e,
                        "Не удалось получить объекты рубрик разделов проекта CADLib. ObjectCount={ObjectCount}",
                        idsToLoad.Count);
                    break;
                }

                if (loadedObjects.Count == 0)
                {
                    break;
                }

                // Replaced with a new set, not cleared, because the first pass uses the set of
                // linked ids itself.
                idsToLoad = new HashSet<int>();
                foreach (var loadedObject in loadedObjects)
                {
                    if (loadedObject == null || loadedObject.idObject <= 0)
                    {
                        continue;
                    }

                    hierarchyObjectsById[loadedObject.idObject] = loadedObject;
                }

                foreach (var loadedObject in loadedObjects)
                {
                    if (loadedObject == null || loadedObject.idParentObject <= 0)
                    {
                        continue;
                    }

                    if (!hierarchyObjectsById.ContainsKey(loadedObject.idParentObject))
                    {
                        idsToLoad.Add(loadedObject.idParentObject);
                    }
                }
            }

            var result = new Dictionary<int, string>();
            foreach (var element in currentElements)
            {
                if (!hierarchyIdsByObjectId.TryGetValue(element.idObject, out var hierarchyIds))
                {
                    continue;
                }

                // Elements whose links failed to load have no entry and are skipped. A blank name
                // adds nothing.
                var hierarchyName = CadLibHierarchyResolver.FindLowestHierarchyName(hierarchyIds, hierarchyObjectsById);
                if (!string.IsNullOrWhiteSpace(hierarchyName))
                {
                    result[element.idObject] = hierarchyName.Trim();
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one export parameter. The definition decides whether the value is numeric. A
        /// numeric value with a target measure unit gets that unit, a type derived from it and a
        /// value converted from the base unit. The optional type-and-unit pair only feeds the
        /// diagnostics string.
        /// </summary>
        private Valbevel.Common5d.Norms.Parameter ParamValueToNormsParameter(CADLibKernel.CADLibraryBase.ParamValue par, (string type, string unit)? paramTypeAndUnits = default)
        {
            var paramName = GetParamDisplayName(par);
            var paramDef = GetParamDefInfo(par?.ParamDef);
            var isNumeric = IsNumericParamDef(paramDef, par?.Value);
            // Units are attached only to numeric parameters whose definition names a target
            // measure unit id above zero. Everything else is exported without a unit.
            var hasMeasureUnit = isNumeric && paramDef is { midMeasureUnit: > 0 };
            var targetMeasureUnit = hasMeasureUnit ? GetMeasureUnitInfoById(paramDef.midMeasureUnit) : null;
            var paramUnit = hasMeasureUnit ? UnitUtils.NormalizeUnitName(targetMeasureUnit?.Unit) : string.Empty;
            var paramType = ResolveExportParamType(par, isNumeric, paramUnit);
            var unitResolutionDiagnostics = BuildUnitResolutionDiagnostics(
                par,
                paramDef,
                isNumeric,
                hasMeasureUnit,
                targetMeasureUnit,
                paramTypeAndUnits);
            // The converted value (or the raw value when conversion is skipped) is turned to
            // invariant text, so decimals always use a dot.
            var paramValue = FormatParamValue(GetParamExportValue(par, paramDef, targetMeasureUnit, isNumeric));

            LogParameterUnitDiagnostics(par, paramName, paramType, paramUnit, paramValue, unitResolutionDiagnostics);

            return new Valbevel.Common5d.Norms.Parameter()
            {
                Name = paramName,
                Value = paramValue,
                Type = paramType,
                Unit = paramUnit
            };
        }

        /// <summary>
        /// Caption first, then system name, then an empty string when the definition is missing.
        /// </summary>
        private static string GetParamDisplayName(CADLibKernel.CADLibraryBase.ParamValue par)
        {
            var caption = par?.ParamDef?.Caption;
            if (!string.IsNullOrEmpty(caption))
            {
                return caption;
            }

            return par?.ParamDef?.Name ?? string.Empty;
        }

        /// <summary>
        /// Non-numeric values become YesNo or Text. Numeric values take the type implied by their
        /// unit, and fall back to Number when the unit gives none or gives Text.
        /// </summary>
        private static string ResolveExportParamType(CADLibKernel.CADLibraryBase.ParamValue par, bool isNumeric, string paramUnit)
        {
            if (!isNumeric)
            {
                return IsBooleanValue(par?.Value) ? "YesNo" : "Text";
            }

            if (!string.IsNullOrWhiteSpace(paramUnit))
            {
                var typeByUnit = UnitUtils.ConvertStringToUnitType(paramUnit);
                return !string.IsNullOrWhiteSpace(typeByUnit) &&
                       !string.Equals(typeByUnit, "Text", StringComparison.OrdinalIgnoreCase)
                    ? typeByUnit
                    : "Number";
            }

            return "Number";
        }

        /// <summary>
        /// True for bool values and for "true" or "false" in any letter case. For example "False"
        /// gives YesNo, while "1" and "yes" do not.
        /// </summary>
        private static bool IsBooleanValue(object value)
        {
            if (value is bool)
            {
                return true;
            }

            var strValue = value?.ToString();
            return string.Equals(strValue, bool.TrueString, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(strValue, bool.FalseString, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With no definition, numeric means the value parses as a double. midType 2 or 3 is always
        /// numeric. midType 16 is numeric only if the value parses. Any other midType is not
        /// numeric.
        /// </summary>
        private static bool IsNumericParamDef(CLibParamDefInfo paramDef, object value)
        {
            if (paramDef == null)
            {
                return IsNumeric(FormatParamValue(value));
            }

            if (paramDef.midType == 2 || paramDef.midType == 3)
            {
                return true;
            }

            return paramDef.midType == 16 && IsNumeric(FormatParamValue(value));
        }

        /// <summary>
        /// Builds the semicolon-separated text attached to unit log entries. Null or blank fields
        /// show as &lt;empty&gt;, and a supplied cached pair is appended under the cacheIgnored
        /// keys.
        /// </summary>
        private string BuildUnitResolutionDiagnostics(
            CADLibKernel.CADLibraryBase.ParamValue par,
            CLibParamDefInfo paramDef,
            bool isNumeric,
            bool hasMeasureUnit,
            MeasureUnitInfo targetUnit,
            (string type, string unit)? cachedTypeAndUnit)
        {
            var diagnostics = "source=cadlib-param-def; " +
                              $"paramDefId={FormatDiagnosticValue(paramDef?.midParamDef)}; " +
                              $"paramDefName={FormatDiagnosticValue(paramDef?.mstrName ?? par?.ParamDef?.Name)}; " +
                              $"paramDefCaption={FormatDiagnosticValue(paramDef?.mstrCaption ?? par?.ParamDef?.Caption)}; " +
                              $"midType={FormatDiagnosticValue(paramDef?.midType)}; " +
                              $"isNumeric={isNumeric}; " +
                              $"midMeasureUnit={FormatDiagnosticValue(paramDef?.midMeasureUnit)}; " +
                              $"midMeasureUnitBase={FormatDiagnosticValue(paramDef?.midMeasureUnitBase)}; " +
                              $"hasMeasureUnit={hasMeasureUnit}; " +
                              $"targetUnit={FormatDiagnosticValue(targetUnit?.Unit)}; " +
                              $"multiplier={FormatDiagnosticValue(targetUnit?.Multiplier)}; " +
                              $"offset={FormatDiagnosticValue(targetUnit?.Offset)}";

            if (cachedTypeAndUnit.HasValue)
            {
                diagnostics += $"; cacheIgnoredType={FormatDiagnosticValue(cachedTypeAndUnit.Value.type)}; " +
                               $"cacheIgnoredUnit={FormatDiagnosticValue(cachedTypeAndUnit.Value.unit)}";
            }

            return diagnostics;
        }

        /// <summary>
        /// Collects unit candidates from the definition's unit, the caption, the parameter name,
        /// the default value comment, the value comment and reflected unit-like members. It
        /// resolves them with TryResolveTypedUnit and describes every candidate in diagnostics.
        /// Null is returned when there is no definition or no candidate resolves.
        /// </summary>
        private (string type, string unit)? TryGetTypeAndUnitFromDefinition(
            CADLibKernel.CADLibraryBase.ParamValue par,
            string paramName,
            out string diagnostics)
        {
            var paramDefInfo = GetParamDefInfo(par?.ParamDef);
            if (paramDefInfo is null)
            {
                diagnostics = "source=definition; paramDef=<null>";
                return null;
            }

            // The order here sets priority within each pass of TryResolveTypedUnit: the
            // definition's measure unit first, the value comment last among the fixed sources.
            var unitCandidates = new List<(string Source, string Value)>
            {
                ("ParamDef.MeasureUnit", GetMeasureUnit(paramDefInfo)),
                ("ParamDef.CaptionUnits", UnitUtils.GetUnitsFromName(paramDefInfo.mstrCaption)),
                ("ParamNameUnits", UnitUtils.GetUnitsFromName(paramName)),
                ("ParamDef.DefaultValueComment", paramDefInfo.mstrDefaultValueComment),
                ("ParamValue.Comment", par?.Comment)
            };

            unitCandidates.AddRange(GetUnitLikeMembers(paramDefInfo, "ParamDef"));
            unitCandidates.AddRange(GetUnitLikeMembers(par, "ParamValue"));

            var resolvedUnit = TryResolveTypedUnit(unitCandidates);

            diagnostics = "source=definition; " +
                          $"paramDefId={FormatDiagnosticValue(paramDefInfo.midParamDef)}; " +
                          $"paramDefName={FormatDiagnosticValue(paramDefInfo.mstrName)}; " +
                          $"paramDefCaption={FormatDiagnosticValue(paramDefInfo.mstrCaption)}; " +
                          $"candidates=[{string.Join("; ", unitCandidates.Select(FormatUnitCandidate))}]";

            return resolvedUnit;
        }

        /// <summary>
        /// The first pass returns the first candidate whose unit maps to a specific type such as
        /// Length. The second pass accepts a plain Number unit only from a MeasureUnit source. For
        /// example, if the MeasureUnit source gives a unit typed Number and the name gives one
        /// typed Length, the name's unit wins in the first pass.
        /// </summary>
        private static (string type, string unit)? TryResolveTypedUnit(
            IEnumerable<(string Source, string Value)> unitCandidates)
        {
            foreach (var candidate in unitCandidates ?? Enumerable.Empty<(string Source, string Value)>())
            {
                var normalizedUnit = UnitUtils.NormalizeUnitName(candidate.Value);
                if (string.IsNullOrEmpty(normalizedUnit))
                {
                    continue;
                }

                var unitType = UnitUtils.ConvertStringToUnitType(normalizedUnit);
                if (unitType != "Text" && unitType != "Number")
                {
                    return (unitType, normalizedUnit);
                }
            }

            foreach (var candidate in unitCandidates ?? Enumerable.Empty<(string Source, string Value)>())
            {
                var normalizedUnit = UnitUtils.NormalizeUnitName(candidate.Value);
                if (string.IsNullOrEmpty(normalizedUnit) || !IsTrustedMeasureUnitSource(candidate.Source))
                {
                    continue;
                }

                return ("Number", normalizedUnit);
            }

            return null;
        }

        /// <summary>
        /// Matches labels such as "ParamDef.MeasureUnit", and also reflected labels whose member
        /// name contains MeasureUnit.
        /// </summary>
        private static bool IsTrustedMeasureUnitSource(string source)
        {
            return !string.IsNullOrWhiteSpace(source) &&
                   source.IndexOf("MeasureUnit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the value to export. Conversion is attempted only for numeric values with a
        /// target unit, a definition whose midType is not 2, a value that parses as decimal and an
        /// available multiplier. Each skip returns the original value and logs its reason.
        /// </summary>
        private object GetParamExportValue(CADLibKernel.CADLibraryBase.ParamValue par, CLibParamDefInfo paramDef, MeasureUnitInfo targetUnit, bool isNumeric)
        {
            if (par?.Value is null)
            {
                return par?.Value;
            }

            if (!isNumeric || paramDef is not { midMeasureUnit: > 0 } || targetUnit is null)
            {
                LogParamConversionSkipped(par, paramDef, targetUnit, "dimensionless-or-missing-unit");
                return par.Value;
            }

            // midType 2 values are exported as stored, without scaling. The logged reason names
            // this case.
            if (paramDef.midType == 2)
            {
                LogParamConversionSkipped(par, paramDef, targetUnit, "integer-value-assumed-display-unit");
                return par.Value;
            }

            // Doubles are formatted with G17 first, so parsing them back into decimal keeps all
            // their digits.
            var rawValue = FormatParamValue(par.Value);

            if (!TryParseDecimal(rawValue, out var baseValue))
            {
                LogParamConversionSkipped(par, paramDef, targetUnit, "value-is-not-numeric", rawValue);
                return par.Value;
            }

            if (!TryGetBaseToTargetMultiplier(paramDef, targetUnit, out var multiplier, out var baseUnit))
            {
                LogParamConversionSkipped(par, paramDef, targetUnit, "multiplier-unavailable", rawValue, baseUnit);
                return par.Value;
            }

            // Offset is added after scaling. For example, a multiplier of 1000, a value of 2.5 and
            // no offset give 2500.0, since decimal keeps the one-digit scale of 2.5.
            var offset = targetUnit.Offset ?? decimal.Zero;
            var exportValue = baseValue * multiplier + offset;

            if (IsDiagnosticLoggingEnabled)
            {
                Log.Debug("5D XML export value converted: ParamId={ParamId}, Name={ParamName}, BaseValue={BaseValue}, BaseUnit={BaseUnit}, BaseUnitId={BaseUnitId}, TargetUnit={TargetUnit}, TargetUnitId={TargetUnitId}, Multiplier={Multiplier}, Offset={Offset}, ExportValue={ExportValue}",
                    par.ParamDef?.Id,
                    par.ParamDef?.Name,
                    rawValue,
                    FormatDiagnosticValue(baseUnit?.Unit),
                    paramDef.midMeasureUnitBase,
                    FormatDiagnosticValue(targetUnit.Unit),
                    targetUnit.Id,
                    multiplier,
                    offset,
                    FormatParamValue(exportValue));
            }

            return exportValue;
        }

        /// <summary>
        /// Multiplier from base unit to target unit. When both scales are known and the target
        /// scale is not zero, it is base scale divided by target scale. For example, base 1 and
        /// target 0.001 give 1000. Otherwise the target's own Multiplier is used. baseUnit is
        /// returned even on failure so the skip log can show it.
        /// </summary>
        private bool TryGetBaseToTargetMultiplier(CLibParamDefInfo paramDef, MeasureUnitInfo targetUnit, out decimal multiplier, out MeasureUnitInfo baseUnit)
        {
            multiplier = default;
            baseUnit = paramDef is { midMeasureUnitBase: > 0 }
                ? GetMeasureUnitInfoById(paramDef.midMeasureUnitBase)
                : null;

            var baseScale = GetMeasureUnitCoefficient(baseUnit);
            var targetScale = GetMeasureUnitCoefficient(targetUnit);
            if (baseScale.HasValue && targetScale.HasValue && targetScale.Value != decimal.Zero)
            {
                multiplier = baseScale.Value / targetScale.Value;
                return true;
            }

            if (targetUnit?.Multiplier != null)
            {
                multiplier = targetUnit.Multiplier.Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes one debug line explaining why a value was exported unconverted. Nothing is built
        /// unless diagnostic logging is on. TargetUnitId shows the definition's midMeasureUnit.
        /// </summary>
        private void LogParamConversionSkipped(
            CADLibKernel.CADLibraryBase.ParamValue par,
            CLibParamDefInfo paramDef,
            MeasureUnitInfo targetUnit,
            string reason,
            string rawValue = null,
            MeasureUnitInfo baseUnit = null,
            decimal? multiplier = null)
        {
            if (!IsDiagnosticLoggingEnabled)
            {
                return;
            }

            Log.Debug(
                "5D XML export value conversion skipped: Reason={Reason}, ParamId={ParamId}, Name={ParamName}, RawValue={RawValue}, midType={ParamType}, BaseUnit={BaseUnit}, BaseUnitId={BaseUnitId}, TargetUnit={TargetUnit}, TargetUnitId={TargetUnitId}, TargetMultiplier={TargetMultiplier}, TargetOffset={TargetOffset}, EffectiveMultiplier={EffectiveMultiplier}, TargetToBaseFunction={ToBaseFunction}, TargetFromBaseFunction={FromBaseFunction}",
                reason,
                par?.ParamDef?.Id,
                par?.ParamDef?.Name,
                FormatDiagnosticValue(rawValue ?? FormatParamValue(par?.Value)),
                FormatDiagnosticValue(paramDef?.midType),
                FormatDiagnosticValue(baseUnit?.Unit),
                paramDef?.midMeasureUnitBase,
                FormatDiagnosticValue(targetUnit?.Unit),
                paramDef?.midMeasureUnit,
                FormatDiagnosticValue(targetUnit?.Multiplier),
                FormatDiagnosticValue(targetUnit?.Offset),
                FormatDiagnosticValue(multiplier),
                FormatDiagnosticValue(targetUnit?.ToBaseFunction),
                FormatDiagnosticValue(targetUnit?.FromBaseFunction));
        }

        /// <summary>
        /// A scale known for the unit name takes precedence over the Coefficient read from the
        /// database. Null is returned only for a missing unit; the result can also be a null
        /// Coefficient.
        /// </summary>
        private static decimal? GetMeasureUnitCoefficient(MeasureUnitInfo unitInfo)
        {
            if (unitInfo is null)
            {
                return null;
            }

            return UnitUtils.TryGetUnitScale(unitInfo.Unit, out var scale)
                ? scale
                : unitInfo.Coefficient;
        }

        /// <summary>
        /// True when the raw value equals the definition's default value or its default value
        /// comment, compared numerically when possible. Blank input or a missing definition gives
        /// false.
        /// </summary>
        private static bool IsParamDefaultValue(string rawValue, CLibParamDefInfo paramDef)
        {
            if (string.IsNullOrWhiteSpace(rawValue) || paramDef == null)
            {
                return false;
            }

            return ValuesEqual(rawValue, paramDef.mstrDefaultValue) ||
                   ValuesEqual(rawValue, paramDef.mstrDefaultValueComment);
        }

        /// <summary>
        /// Compares as decimals when both sides parse, so "1.0" equals "1,00". Otherwise it
        /// compares trimmed text ignoring case. A blank side never matches.
        /// </summary>
        private static bool ValuesEqual(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            if (TryParseDecimal(left, out var leftDecimal) && TryParseDecimal(right, out var rightDecimal))
            {
                return leftDecimal == rightDecimal;
            }

            return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For example "2.5" parses as 2.5 in the first attempt, and "2,5" fails there and parses
        /// as 2.5 through ru-RU.
        /// </summary>
        private static bool TryParseDecimal(string value, out decimal result)
        {
            // The invariant culture, without group separators, is tried first, so a comma is never
            // taken for one. ru-RU, with its comma decimal separator, is tried only when that fails.
            return decimal.TryParse(value, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) ||
                   decimal.TryParse(value, NumberStyles.Any, CultureInfo.GetCultureInfo("ru-RU"), out result);
        }

        /// <summary>
        /// Yields non-blank values of instance fields and properties, public or not, whose names
        /// suggest a unit. They are ordered by name, at most 30 per object, and each is labelled
        /// "sourceName.MemberName".
        /// </summary>
        private static IEnumerable<(string Source, string Value)> GetUnitLikeMembers(object source, string sourceName)
        {
            if (source == null)
            {
                yield break;
            }

            foreach (var member in source.GetType()
                         .GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                         .Where(member => member.MemberType is MemberTypes.Field or MemberTypes.Property)
                         .Where(member => IsUnitLikeMemberName(member.Name))
                         .OrderBy(member => member.Name)
                         .Take(30))
            {
                var value = GetMemberDiagnosticValue(source, member);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    yield return ($"{sourceName}.{member.Name}", value);
                }
            }
        }

        /// <summary>
        /// Substring checks, ignoring case, for unit, measure, type, comment and default. For
        /// example midMeasureUnit and mstrDefaultValueComment both qualify.
        /// </summary>
        private static bool IsUnitLikeMemberName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            return name.IndexOf("unit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("measure", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("type", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("comment", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("default", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reads one member as text. Indexed properties and other member kinds give null.
        /// </summary>
        private static string GetMemberDiagnosticValue(object source, MemberInfo member)
        {
            try
            {
                switch (member)
                {
                    case FieldInfo field:
                        return field.GetValue(source)?.ToString();
                    case PropertyInfo property when property.GetIndexParameters().Length == 0:
                        return property.GetValue(source)?.ToString();
                    default:
                        return null;
                }
            }
            catch (Exception)
            {
                // A failed read yields this marker text instead of throwing. Because it is not
                // blank, it still becomes a candidate value.
                return "<read failed>";
            }
        }

        /// <summary>
        /// Debug output for non-Text parameters, written once per id, name and caption key for the
        /// lifetime of the instance. Parameters whose name or caption mentions a cable get the
        /// extended formats that include the value comment.
        /// </summary>
        private void LogParameterUnitDiagnostics(
            CADLibKernel.CADLibraryBase.ParamValue par,
            string paramName,
            string paramType,
            string paramUnit,
            string paramValue,
            string unitDiagnostics)
        {
            if (par == null || string.Equals(paramType, "Text", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!IsDiagnosticLoggingEnabled)
            {
                return;
            }

            var name = par.ParamDef?.Name ?? string.Empty;
            var caption = par.ParamDef?.Caption ?? string.Empty;
            // A parameter with no definition produces the key "||", so all such parameters share
            // one log entry.
            var key = (par.ParamDef?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty) + "|" + name + "|" + caption;
            if (!_loggedUnitDiagnosticKeys.Add(key))
            {
                return;
            }

            var hasUnit = !string.IsNullOrWhiteSpace(paramUnit);
            var isCableParam = ContainsIgnoreCase(name, "CABEL") || ContainsIgnoreCase(name, "CABLE") ||
                            ContainsIgnoreCase(caption, "кабель") || ContainsIgnoreCase(paramName, "кабель");

            // Four cases cover every combination of having a unit and being a cable parameter.
            // Only the cable cases also log the export name and the parameter comment.
            if (hasUnit && !isCableParam)
            {
                Log.Debug("5D XML export unit resolved: ParamId={ParamId}, Name={ParamName}, Caption={ParamCaption}, ExportType={ExportType}, ExportUnit={ExportUnit}, Value={ParamValue}. {UnitDiagnostics}",
                    par.ParamDef?.Id,
                    name,
                    caption,
                    paramType,
                    paramUnit,
                    paramValue,
                    unitDiagnostics);
            }
            else if (!hasUnit && !isCableParam)
            {
                Log.Debug("5D XML export unit unresolved: ParamId={ParamId}, Name={ParamName}, Caption={ParamCaption}, ExportName={ExportName}, ExportType={ExportType}, Value={ParamValue}, ParamComment={ParamComment}. {UnitDiagnostics}",
                    par.ParamDef?.Id,
                    name,
                    caption,
                    paramName,
                    paramType,
                    paramValue,
                    par.Comment,
                    unitDiagnostics);
            }
            else if (isCableParam && hasUnit)
            {
                Log.Debug("5D XML export unit resolved: ParamId={ParamId}, Name={ParamName}, Caption={ParamCaption}, ExportName={ExportName}, ExportType={ExportType}, ExportUnit={ExportUnit}, Value={ParamValue}, ParamComment={ParamComment}. {UnitDiagnostics}",
                    par.ParamDef?.Id,
                    name,
                    caption,
                    paramName,
                    paramType,
                    paramUnit,
                    paramValue,
                    par.Comment,
                    unitDiagnostics);
            }
            else if (isCableParam)
            {
                Log.Debug("5D XML export unit diagnostics: ParamId={ParamId}, Name={ParamName}, Caption={ParamCaption}, ExportName={ExportName}, ExportType={ExportType}, ExportUnit={ExportUnit}, Value={ParamValue}, ParamComment={ParamComment}. {UnitDiagnostics}",
                    par.ParamDef?.Id,
                    name,
                    caption,
                    paramName,
                    paramType,
                    string.IsNullOrWhiteSpace(paramUnit) ? "<empty>" : paramUnit,
                    paramValue,
                    par.Comment,
                    unitDiagnostics);
            }
        }

        /// <summary>
        /// A blank value never matches, whatever the pattern.
        /// </summary>
        private static bool ContainsIgnoreCase(string value, string pattern)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Shows the raw candidate and its normalized unit, for example
        /// "ParamValue.Comment=&lt;empty&gt; -&gt; &lt;empty&gt;" when the comment is blank.
        /// </summary>
        private static string FormatUnitCandidate((string Source, string Value) candidate)
        {
            return $"{candidate.Source}={FormatDiagnosticValue(candidate.Value)} -> {FormatDiagnosticValue(UnitUtils.NormalizeUnitName(candidate.Value))}";
        }

        /// <summary>
        /// Null, empty and whitespace all show as &lt;empty&gt;. A value such as 0 still shows as
        /// "0".
        /// </summary>
        private static string FormatDiagnosticValue(object value)
        {
            var stringValue = value?.ToString();
            return !string.IsNullOrWhiteSpace(stringValue) ? stringValue : "<empty>";
        }

        /// <summary>
        /// Definition lookup cached by id. Non-positive ids give null without a library call. A
        /// library exception is logged when diagnostics are on and cached as null.
        /// </summary>
        private CLibParamDefInfo GetParamDefInfo(CADLibKernel.CADLibraryBase.ParamDef2 paramDef)
        {
            if (paramDef == null || paramDef.Id <= 0)
            {
                return null;
            }

            if (_paramDefInfoById.TryGetValue(paramDef.Id, out var cachedParamDef))
            {
                return cachedParamDef;
            }

            CLibParamDefInfo paramDefInfo = null;
            try
            {
                // The library type is checked by reflection for a one-argument GetParamDef before
                // it is called.
                if (!CanCallLibraryMethod(nameof(CADLibKernel.CADLibraryBase.GetParamDef), 1))
                {
                    return null;
                }

                paramDefInfo = _library.GetParamDef(paramDef.Id);
            }
            catch (Exception ex)
            {
                if (IsDiagnosticLoggingEnabled)
                {
                    Log.Debug(ex, "Не удалось получить описание параметра CADLib {ParamName} ({ParamId})",
                        paramDef.Name, paramDef.Id);
                }
            }

            _paramDefInfoById[paramDef.Id] = paramDefInfo;
            return paramDefInfo;
        }

        /// <summary>
        /// Unit text for a definition. It tries the target measure unit, then the base measure
        /// unit, then a QueryParamDefs lookup, and caches the first non-empty result, or an empty
        /// string, per definition id.
        /// </summary>
        private string GetMeasureUnit(CLibParamDefInfo paramDef)
        {
            if (paramDef == null || paramDef.midParamDef <= 0)
            {
                return string.Empty;
            }

            if (_measureUnitByParamDefId.TryGetValue(paramDef.midParamDef, out var cachedUnit))
            {
                return cachedUnit;
            }

            var unit = GetMeasureUnitById(paramDef.midMeasureUnit);

            if (string.IsNullOrEmpty(unit))
            {
                unit = GetMeasureUnitById(paramDef.midMeasureUnitBase);
            }

            if (string.IsNullOrEmpty(unit))
            {
                unit = GetMeasureUnitFromParamDefQuery(paramDef);
            }

            _measureUnitByParamDefId[paramDef.midParamDef] = unit;
            return unit;
        }

        /// <summary>
        /// Text form of GetMeasureUnitInfoById. A missing unit becomes an empty string, so callers
        /// can test with IsNullOrEmpty.
        /// </summary>
        private string GetMeasureUnitById(int measureUnitId)
        {
            return GetMeasureUnitInfoById(measureUnitId)?.Unit ?? string.Empty;
        }

        /// <summary>
        /// Unit info cached per id, including units whose name could not be read. Ids of zero or
        /// below return null without a query.
        /// </summary>
        private MeasureUnitInfo GetMeasureUnitInfoById(int measureUnitId)
        {
            if (measureUnitId <= 0)
            {
                return null;
            }

            if (_measureUnitByUnitId.TryGetValue(measureUnitId, out var cachedUnit))
            {
                return cachedUnit;
            }

            var unitInfo = GetMeasureUnitInfoFromDatabase(measureUnitId);
            _measureUnitByUnitId[measureUnitId] = unitInfo;
            return unitInfo;
        }

        /// <summary>
        /// Runs the same field queries as GetMeasureUnitInfoFromDatabase but without the cache, and
        /// keeps only the unit name.
        /// </summary>
        private string GetMeasureUnitFromDatabase(int measureUnitId)
        {
            return GetMeasureUnitInfoFromDatabase(measureUnitId)?.Unit ?? string.Empty;
        }

        /// <summary>
        /// Reads one MeasureUnits row field by field: the name, then the coefficient, multiplier,
        /// offset and conversion function texts. Each field that fails to read comes back empty or
        /// null.
        /// </summary>
        private MeasureUnitInfo GetMeasureUnitInfoFromDatabase(int measureUnitId)
        {
            // The first field whose normalized value is non-empty becomes the unit name, in this
            // order.
            var unitFields = new[] { "shortname", "longname", "sysname", "comment" };
            var unit = string.Empty;

            foreach (var fieldName in unitFields)
            {
                unit = UnitUtils.NormalizeUnitName(SelectMeasureUnitField(measureUnitId, fieldName));
                if (!string.IsNullOrEmpty(unit))
                {
                    break;
                }
            }

            var coefficient = SelectMeasureUnitDecimalField(
                measureUnitId,
                "coefficient");
            var multiplier = SelectMeasureUnitDecimalField(
                measureUnitId,
                "multiplier");
            // With no stored multiplier, the reciprocal of a non-zero coefficient is used. For
            // example, a coefficient of 0.001 gives a multiplier of 1000.
            if (!multiplier.HasValue && coefficient.HasValue && coefficient.Value != decimal.Zero)
            {
                multiplier = decimal.One / coefficient.Value;
            }

            var offset = SelectMeasureUnitDecimalField(measureUnitId, "offset");
            // The function texts are only carried into the skip log. No conversion uses them.
            var toBaseFunction = SelectMeasureUnitField(measureUnitId, "tobasefunction");
            var fromBaseFunction = SelectMeasureUnitField(measureUnitId, "frombasefunction");

            return new MeasureUnitInfo
            {
                Id = measureUnitId,
                Unit = unit,
                Coefficient = coefficient,
                Multiplier = multiplier,
                Offset = offset,
                ToBaseFunction = toBaseFunction,
                FromBaseFunction = fromBaseFunction
            };
        }

        /// <summary>
        /// Returns the first of the named fields that parses as a decimal, or null when none does.
        /// </summary>
        private decimal? SelectMeasureUnitDecimalField(int measureUnitId, params string[] fieldNames)
        {
            foreach (var fieldName in fieldNames ?? Enumerable.Empty<string>())
            {
                var raw = SelectMeasureUnitField(measureUnitId, fieldName);
                if (TryParseDecimal(raw, out var value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads one column of one MeasureUnits row with SelectSingleString. A missing method or a
        /// failed query returns an empty string. Each failing field name is logged once per run.
        /// </summary>
        private string SelectMeasureUnitField(int measureUnitId, string fieldName)
        {
            if (!CanCallLibraryMethod(nameof(CADLibKernel.CADLibraryBase.SelectSingleString), 1))
            {
                return string.Empty;
            }

            try
            {
                // The id is formatted with the invariant culture so the number in the query never
                // picks up culture-specific separators.
                return _library.SelectSingleString(
                    $"select {fieldName} from MeasureUnits where idMeasureUnit={measureUnitId.ToString(CultureInfo.InvariantCulture)}");
            }
            catch (Exception ex)
            {
                if (IsDiagnosticLoggingEnabled && _loggedMeasureUnitFieldFailures.Add(fieldName))
                {
                    Log.Debug(ex, "Не удалось получить поле {FieldName} единицы измерения CADLib по idMeasureUnit={MeasureUnitId}",
                        fieldName, measureUnitId);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Asks QueryParamDefs for the unit system names of one definition, preferring
        /// sysNameMeasureUnit over sysNameMeasureUnitBase. Returns an empty string when the call is
        /// switched off, missing or failing.
        /// </summary>
        private string GetMeasureUnitFromParamDefQuery(CLibParamDefInfo paramDef)
        {
            if (!_queryParamDefMeasureUnitFieldsAvailable)
            {
                return string.Empty;
            }

            var unit = string.Empty;
            try
            {
                if (!CanCallLibraryMethod(nameof(CADLibKernel.CADLibraryBase.QueryParamDefs), 2))
                {
                    return string.Empty;
                }

                var paramDefsData = _library.QueryParamDefs(
                    new[] { paramDef.midParamDef },
                    new[] { "sysNameMeasureUnit", "sysNameMeasureUnitBase" });

                if (paramDefsData != null &&
                    paramDefsData.TryGetValue(paramDef.midParamDef, out var paramData))
                {
                    unit = UnitUtils.NormalizeUnitName(GetFieldValue(paramData, "sysNameMeasureUnit"));
                    if (string.IsNullOrEmpty(unit))
                    {
                        unit = UnitUtils.NormalizeUnitName(GetFieldValue(paramData, "sysNameMeasureUnitBase"));
                    }
                }
            }
            catch (Exception ex)
            {
                // An error that mentions the unit field turns the query off for the rest of the
                // run. Any other error is logged, and the query stays available for the next
                // definition.
                if (IsMissingMeasureUnitFieldException(ex))
                {
                    _queryParamDefMeasureUnitFieldsAvailable = false;
                    if (IsDiagnosticLoggingEnabled)
                    {
                        Log.Debug(ex,
                            "Схема CADLib не содержит полей единиц измерения в QueryParamDefs; дальнейшее определение единиц выполняется по midMeasureUnit");
                    }
                }
                else if (IsDiagnosticLoggingEnabled)
                {
                    Log.Debug(ex, "Не удалось получить единицу измерения параметра CADLib {ParamName} ({ParamId})",
                        paramDef.mstrName, paramDef.midParamDef);
                }
            }

            return unit;
        }

        /// <summary>
        /// Searches the full exception text, which includes inner exceptions, for the field name.
        /// </summary>
        private static bool IsMissingMeasureUnitFieldException(Exception ex)
        {
            var message = ex?.ToString() ?? string.Empty;
            return message.IndexOf("sysNameMeasureUnit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("sysnamemeasureunit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Lookup by key ignoring case, in a linear scan. A null map, a missing key or a null value
        /// all give an empty string.
        /// </summary>
        private static string GetFieldValue(Dictionary<string, object> fields, string name)
        {
            if (fields == null)
            {
                return string.Empty;
            }

            foreach (var fieldPair in fields)
            {
                if (string.Equals(fieldPair.Key, name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return fieldPair.Value?.ToString() ?? string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reflection check for a public instance method of the library type with the given name
        /// and parameter count. A null library gives false. Each missing method and count is logged
        /// once per run.
        /// </summary>
        private bool CanCallLibraryMethod(string methodName, int parameterCount)
        {
            if (_library == null)
            {
                return false;
            }

            var hasMethod = _library.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Any(method => string.Equals(method.Name, methodName, StringComparison.Ordinal) &&
                               method.GetParameters().Length == parameterCount);

            if (!hasMethod && IsDiagnosticLoggingEnabled &&
                _loggedLibraryMethodFailures.Add(methodName + "/" + parameterCount.ToString(CultureInfo.InvariantCulture)))
            {
                Log.Debug("CADLib API method is not available: Method={MethodName}, ParameterCount={ParameterCount}, LibraryType={LibraryType}",
                    methodName, parameterCount, _library.GetType().FullName);
            }

            return hasMethod;
        }

        /// <summary>
        /// Culture-independent text for numbers. Double uses G17 and float uses G9, so values
        /// round-trip. For example, 0.1 as a double gives "0.10000000000000001" and 0.1f gives
        /// "0.100000001". Other types use their own ToString, and null stays null.
        /// </summary>
        private static string FormatParamValue(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case double doubleValue:
                    return doubleValue.ToString("G17", CultureInfo.InvariantCulture);
                case float floatValue:
                    return floatValue.ToString("G9", CultureInfo.InvariantCulture);
                case decimal decimalValue:
                    return decimalValue.ToString(CultureInfo.InvariantCulture);
                case int intValue:
                    return intValue.ToString(CultureInfo.InvariantCulture);
                case long longValue:
                    return longValue.ToString(CultureInfo.InvariantCulture);
                case short shortValue:
                    return shortValue.ToString(CultureInfo.InvariantCulture);
                case uint uintValue:
                    return uintValue.ToString(CultureInfo.InvariantCulture);
                case ulong ulongValue:
                    return ulongValue.ToString(CultureInfo.InvariantCulture);
                case ushort ushortValue:
                    return ushortValue.ToString(CultureInfo.InvariantCulture);
                case byte byteValue:
                    return byteValue.ToString(CultureInfo.InvariantCulture);
                case sbyte sbyteValue:
                    return sbyteValue.ToString(CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        // example of allowed values: Angle, Area, Length, Mass, Number, Text, Volume, YesNo
        public static string GetNormsType(CADLibKernel.CADLibraryBase.ParamValue par)
        {
            string result = null;

            // Проверим имя признака
            var paramName = par.ParamDef.Name.ToUpperInvariant();

            // Earlier lists take precedence. For example "AREA_WIDTH" is typed Length because
            // WIDTH is checked before AREA, and "ROTATION_ANGLE" is typed Angle.
            if (CheckNameInKeyWords(paramName, KEYWORDS_LENGTH_TYPE))
            {
                result = "Length";
            }
            else if (CheckNameInKeyWords(paramName, KEYWORDS_ANGLE_TYPE))
            {
                result = "Angle";
            }
            else if (CheckNameInKeyWords(paramName, KEYWORDS_MASS_TYPE))
            {
                result = "Mass";
            }
            else if (paramName.Contains(KEYWORD_AREA_TYPE))
            {
                result = "Area";
            }
            else if (CheckNameInKeyWords(paramName, KEYWORDS_VOLUME_TYPE))
            {
                result = "Volume";
            }

            // Определим, является ли признак числовым
            var isNumeric = IsNumeric(FormatParamValue(par.Value));
            // A name with no keyword match falls back to Number if the value parses as a double in
            // the invariant or current culture, and to Text otherwise.
            if (string.IsNullOrEmpty(result))
            {
                result = isNumeric ? "Number" : "Text";
            }

            return result;
        }

        /// <summary>
        /// Default unit text for a type. Area is "мм2" only for SURFACE_AREA and "м2" for every
        /// other area. Angle and unknown types give an empty string.
        /// </summary>
        private static string GetDefaultUnitsForType(string parType, string internalName)
        {
            switch (parType)
            {
                case "Length":
                    return "мм";
                case "Area":
                    if (string.Equals(internalName, "SURFACE_AREA", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return "мм2";
                    }

                    return "м2";
                case "Volume":
                    return "м3";
                case "Mass":
                    return "кг";
                case "Angle":
                    return "";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Plain substring match, case-sensitive, so callers pass an upper-cased name. For example
        /// "GAP" also matches "GAPS".
        /// </summary>
        private static bool CheckNameInKeyWords(string name, IEnumerable<string> keyWords)
        {
            return keyWords.FirstOrDefault(keyword => name.Contains(keyword)) != null;
        }

        /// <summary>
        /// Tries the invariant culture first, then the current culture. A null or empty value is
        /// not numeric.
        /// </summary>
        private static bool IsNumeric(string value)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ||
                double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out _);
        }

        /// <summary>
        /// Builds the reports for the exported specifications and converts each one to 5D
        /// specifications. Each report advances progress once with its display name, and a null
        /// conversion result adds nothing.
        /// </summary>
        private System.Collections.Generic.List<Specification> CreateSpecifications(List<SpecificationInfo> exportSpecs, IProgressIndicator progressIndicator)
        {
            var resSpecList = new List<Specification>();

            var specReports = SpecificationsManager.CreateSpecificationReportsFor5d(_library, exportSpecs);

            foreach (var specReport in specReports)
            {
                if (progressIndicator != null)
                {
                    progressIndicator.UpdateProgress($"Выгрузка документа -- {specReport.DisplayName}");
                }

                var specs = SpecificationReportConverter.SpecificationReportToSpecifications5d(specReport, _library);
                if (specs != null)
                {
                    resSpecList.AddRange(specs);
                }
            }

            return resSpecList;
        }

        /// <summary>
        /// Unit data read from one MeasureUnits row. Every numeric field may be null when the
        /// column is missing or does not parse.
        /// </summary>
        private sealed class MeasureUnitInfo
        {
            public int Id { get; set; }

            public string Unit { get; set; }

            /// <summary>
            /// Scale used by GetMeasureUnitCoefficient when the unit name has no known scale. Its
            /// reciprocal stands in for a missing Multiplier.
            /// </summary>
            public decimal? Coefficient { get; set; }

            /// <summary>
            /// Used by TryGetBaseToTargetMultiplier only when the base-to-target scale ratio cannot
            /// be computed.
            /// </summary>
            public decimal? Multiplier { get; set; }

            /// <summary>
            /// Added after multiplying by the multiplier. A null offset counts as zero.
            /// </summary>
            public decimal? Offset { get; set; }

            public string ToBaseFunction { get; set; }

            public string FromBaseFunction { get; set; }
        }
    }
}
