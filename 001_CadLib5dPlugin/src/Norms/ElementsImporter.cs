/*
 * Imports estimate norm data into the open CADLib project from a 5D XML file, a 5D ZIP package or
 * a record in a 5D database. Each entry point first produces 5D XML text or a path, then opens a
 * modal ProgressDialog whose ContentRendered handler parses the document and calls ImportElements,
 * writing the outcome into a local result that is returned after ShowDialog. ImportElements asks
 * CheckMetadata whether the document fits the project and then runs LoadNorms, which saves
 * document metadata and creates, updates or deletes 5D objects linked to physical objects matched
 * by UID. ZIP packages go through TryExtractZipPackage, which unpacks to a temporary folder, finds
 * the main XML via project.5D and copies the files to a folder the user picks.
 */
using CADLib;
using CADLibKernel;
using CadLib5dPlugin.Commands;
using CadLib5dPlugin.CadLibExtensions;
using CadLib5dPlugin.CadLibUtils;
using CadLib5dPlugin.Extensions;
using CadLib5dPlugin.Settings;
using CadLib5dPlugin.ViewModels;
using Valbevel.Common;
using Valbevel.Common.Interfaces;
using Valbevel.Common.Xml;
using Valbevel.Common5d.Infrastructure.Database5d;
using Valbevel.Common5d.Infrastructure.Utils;
using Valbevel.Common5d.Norms;
using Valbevel.Common5d.Utils;
using Valbevel.CommonUI.Progress;
using Valbevel.CommonUI.Utils;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

namespace CadLib5dPlugin.Norms
{
  /// <summary>
  /// Импортер данных сметных норм из файла 5D XML, архива 5D ZIP и БД в проект CADLib
  /// </summary>
  internal class ElementsImporter
  {
    /// <summary>
    /// Supplies project metadata, the physical and 5D object lookups and the relation type used to
    /// link them.
    /// </summary>
    private readonly CadLib5dMediator _cadLibMediator;
    /// <summary>
    /// Taken from the mediator once in the constructor, so both fields refer to the same library.
    /// </summary>
    private readonly CADLibrary _library;

    public ElementsImporter(CadLib5dMediator cadLibMediator)
    {
      _cadLibMediator = cadLibMediator;
      _library = cadLibMediator.Library;
      // Sets the Entity Framework configuration before any Database5dContext is created by the
      // database import.
      DbConfiguration.SetConfiguration(new Valbevel.Common5d.Infrastructure.Database5d.DbConfig5d());
    }

    /// <summary>
    /// Чтение файла 5D XML с нормами
    /// </summary>
    public Command5dResult ImportElementsFrom5dXml(string filePath)
    {
      // A missing path returns Failed at once, with no dialog and no log entry.
      if (!File.Exists(filePath))
        return Command5dResult.Failed;

      return ImportXml5dFile(filePath, "Загрузка из файла 5D XML");
    }

    /// <summary>
    /// Чтение файла zip или 5D XML с нормами
    /// </summary>
    public Command5dResult ImportElementsFromFile(string filePath)
    {
      // Only a ".zip" extension, compared case-insensitively so ".ZIP" also matches, takes the
      // archive route; every other extension is read as plain 5D XML.
      if (!File.Exists(filePath))
        return Command5dResult.Failed;

      // Если это ZIP архив (стандартный формат)
      if (String.Equals(Path.GetExtension(filePath), ".zip", StringComparison.OrdinalIgnoreCase))
      {
        // Cancelled (folder dialog dismissed) and Failed (extraction error, already shown to the
        // user) are passed back unchanged.
        var res = TryExtractZipPackage(filePath, out string xml5d);
        if (res != Command5dResult.Succeeded)
          return res;

        return ImportXml5dContent(xml5d, "Загрузка из архива 5D ZIP", $"Ошибка загрузки сметных норм из архива {filePath}");
      }

      // Простой XML файл
      return ImportElementsFrom5dXml(filePath);
    }

    /// <summary>
    /// Общий метод для загрузки 5D XML контента из файла
    /// </summary>
    private Command5dResult ImportXml5dFile(string filePath, string progressTitle)
    {
      // Starts as Succeeded and is overwritten by the handler or by the catch below.
      Command5dResult res = Command5dResult.Succeeded;
      var progressDialog = new ProgressDialog
      {
        Title = Constants.ProductName,
        CurrentProcess = progressTitle
      };
      progressDialog.SetParentProcessMainWindowAsOwner();
      try
      {
        // The handler runs after the dialog has rendered, so loading happens while the progress
        // window is visible and ShowDialog keeps this method waiting until the window closes.
        progressDialog.ContentRendered += (sender, e) =>
        {
          try
          {
            // A null result from the loader is turned into an exception so it takes the same error
            // path as a parse failure.
            var doc5d = Valbevel.Common5d.Xml5dInterop.LoadXml5D(filePath);
            
            if (doc5d == null)
              throw new Exception("Invalid file: " + filePath);
            
            res = ImportElements(doc5d, progressDialog);
          }
          catch (OperationCanceledException)
          {
            // Only cancellation is mapped here; any other exception leaves the handler.
            res = Command5dResult.Cancelled;
          }
        };
        progressDialog.ShowDialog();
      }
      catch (Exception ex)
      {
        var msg = $"Ошбика загрузки сметных норм из файла {filePath}";
        // Errors reaching this catch are logged with the file path and reported as Failed.
        Log.Error(ex, msg);
        res = Command5dResult.Failed;
      }
      return res;
    }

    /// <summary>
    /// Общий метод для загрузки 5D XML контента
    /// </summary>
    private Command5dResult ImportXml5dContent(string xml5d, string progressTitle, string errorMessage)
    {
      // Same flow as ImportXml5dFile, but the XML arrives as text already read from an archive,
      // and the dialog is built inside the try block.
      ProgressDialog progressDialog = null;
      Command5dResult res = Command5dResult.Succeeded;
      try
      {
        progressDialog = new ProgressDialog
        {
          Title = Constants.ProductName,
          CurrentProcess = progressTitle
        };
        progressDialog.SetParentProcessMainWindowAsOwner();
        progressDialog.ContentRendered += (sender, e) =>
        {
          try
          {
            // Deserializes straight from the string; null is treated as malformed 5D XML.
            var doc5d = XmlUtils.DeserializeFromXml<Document>(xml5d);
            if (doc5d == null)
              throw new Exception("Некорректный 5D XML");
            res = ImportElements(doc5d, progressDialog);
          }
          catch (OperationCanceledException)
          {
            res = Command5dResult.Cancelled;
          }
        };
        progressDialog.ShowDialog();
      }
      catch (Exception ex)
      {
        Log.Error(ex, errorMessage);
        res = Command5dResult.Failed;
      }
      return res;
    }

    /// <summary>
    /// Чтение сметной нормы из БД
    /// </summary>
    public Command5dResult ImportElementsFromDatabase5d()
    {
      // Assigned on both the ZIP and non-ZIP branches before use, which the lambda below captures.
      string xml5d;

      ProgressDialog progressDialog = null;
      Command5dResult res = Command5dResult.Succeeded;
      try
      {
        using (var db = GetDatabase5d())
        {
          // Null means the selection dialog was not confirmed or nothing was selected; this
          // returns Cancelled, and the using block still disposes the context.
          var recData = GetRecordData5d(db);
          if (recData == null)
            return Command5dResult.Cancelled;
          
          // For these three record types DataXml is passed to ZipExportUtils.HexToZip and written
          // out as an archive; any other type is taken as XML text directly.
          var isZipPackage = recData.Type == RecordData5dType.InZip
            || recData.Type == RecordData5dType.OutZip
            || recData.Type == RecordData5dType.OkZip;
          if (isZipPackage)
          {
            // A GUID name keeps concurrent imports from sharing a temp archive; the finally block
            // removes it whether extraction succeeds, fails or is cancelled.
            var tempZipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".zip");
            try
            {
              ZipExportUtils.HexToZip(recData.DataXml, tempZipPath);
              // The user is asked for an unpack folder here too, so a database ZIP record also
              // leaves its files on disk.
              var extractResult = TryExtractZipPackage(tempZipPath, out xml5d);
              if (extractResult != Command5dResult.Succeeded)
                return extractResult;
            }
            finally
            {
              if (File.Exists(tempZipPath))
                File.Delete(tempZipPath);
            }
          }
          else
            xml5d = recData.DataXml;

          // An empty payload counts as Cancelled rather than Failed, so the record type is not
          // changed.
          if (String.IsNullOrEmpty(xml5d))
            return Command5dResult.Cancelled;          

          progressDialog = new ProgressDialog
          {
            Title = Constants.ProductName,
            CurrentProcess = "Загрузка данных 5D"
          };
          progressDialog.SetParentProcessMainWindowAsOwner();
          progressDialog.ContentRendered += (sender, e) =>
          {
            try
            {
              var doc5d = XmlUtils.DeserializeFromXml<Document>(xml5d);
              if (doc5d == null)
                throw new Exception("Некорректный 5D XML");
              res = ImportElements(doc5d, progressDialog);
            }
            catch (OperationCanceledException)
            {
              res = Command5dResult.Cancelled;
            }
          };
          // The record is updated only after ShowDialog returns, when the handler has set res.
          progressDialog.ShowDialog();

          // The record type is changed only after a successful import. ZIP packages become
          // OkZip and all other records become OK.
          if (res == Command5dResult.Succeeded)
          {
            // запись в базу данных факта выгрузки норм
            recData.Type = isZipPackage ? RecordData5dType.OkZip : RecordData5dType.OK;
            db.SaveChanges();
          }
        }
      }
      catch (Exception ex)
      {
        var msg = "Ошибка загрузки сметных норм из БД";
        Log.Error(ex, msg);
        res = Command5dResult.Failed;
      }
      return res;
    }

    /// <summary>
    /// Распаковка 5D ZIP архива и обработка 5D XML
    /// </summary>
    private Command5dResult TryExtractZipPackage(string zipPath, out string xml5d)
    {
      // The out value must be assigned on every path; it stays null on each Cancelled or Failed
      // return.
      xml5d = null;

      // 1. Выбираем папку для распаковки
      var dlg = new FolderBrowserDialog
      {
        Description = "Выберите папку для распаковки архива",
        ShowNewFolderButton = true
      };

      // Any result other than OK cancels before anything is written to disk.
      if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        return Command5dResult.Cancelled;

      string targetDir = dlg.SelectedPath;
      // Format "N" gives 32 hex digits with no hyphens, so each call unpacks into its own folder.
      string tempExtractDir = Path.Combine(Path.GetTempPath(), "5D_Import_" + Guid.NewGuid().ToString("N"));

      try
      {
        // Создаем временную папку
        Directory.CreateDirectory(tempExtractDir);

        // 2. Распаковка во временный каталог с защитой от Path Traversal
        string fullTempExtractDir = tempExtractDir;
        // The trailing separator matters for the prefix checks: without it, "...\5D_Import_ab"
        // would also accept a path under a sibling folder "...\5D_Import_abc\".
        if (!fullTempExtractDir.EndsWith(Path.DirectorySeparatorChar.ToString())) fullTempExtractDir += Path.DirectorySeparatorChar;

        using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
        {
          foreach (var entry in archive.Entries)
          {
            // Entries with an empty Name are directory entries; they are skipped, and folders are
            // created on demand when a file inside them is extracted.
            if (string.IsNullOrEmpty(entry.Name)) continue;

            // GetFullPath resolves ".." segments, so an entry such as "..\x.xml" resolves outside
            // the temp folder, fails the prefix test and aborts the whole extraction through the
            // catch below.
            string destPath = Path.GetFullPath(Path.Combine(tempExtractDir, entry.FullName));
            
            if (!destPath.StartsWith(fullTempExtractDir, StringComparison.OrdinalIgnoreCase))
              throw new Exception("Попытка распаковки файла за пределы временной папки: " + entry.FullName);

            string dir = Path.GetDirectoryName(destPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Overwrite is true, so a later entry with the same path replaces an earlier one.
            entry.ExtractToFile(destPath, true);
          }
        }

        // 3. Чтение project.5D во временном каталоге
        string project5dPath = Path.Combine(tempExtractDir, "project.5D");
        if (!File.Exists(project5dPath))
          throw new Exception("В архиве отсутствует управляющий файл project.5D.");

        // project.5D is read as windows-1251; its second line (index 1) holds the path of the main
        // XML relative to the archive root, and the first line is not used here.
        string[] lines = File.ReadAllLines(project5dPath, System.Text.Encoding.GetEncoding("windows-1251"));
        // Fewer than two lines means there is no main-file entry.
        if (lines.Length <= 1)
          throw new Exception("Файл project.5D имеет некорректный формат.");

        string xml5dMainFile = lines[1].Trim();
        string mainFilePath = Path.GetFullPath(Path.Combine(tempExtractDir, xml5dMainFile));

        // The same prefix check as for entries, applied to the path named inside project.5D.
        if (!mainFilePath.StartsWith(fullTempExtractDir, StringComparison.OrdinalIgnoreCase))
          throw new Exception("Файл project.5D указывает за пределы архива: " + xml5dMainFile);

        if (!File.Exists(mainFilePath))
          throw new Exception("В архиве указан файл " + xml5dMainFile + ", но он не был найден после распаковки.");

        // Загружаем XML в память
        xml5d = File.ReadAllText(mainFilePath, System.Text.Encoding.GetEncoding("windows-1251"));
        // An empty main file is an error, so callers never receive an empty string with Succeeded.
        if (string.IsNullOrEmpty(xml5d))
          throw new Exception("Не удалось прочитать 5D XML из архива.");

        // 4. Копирование из временного каталога в выбранную папку с запросом на перезапись
        bool overwriteAll = false;
        // The overwrite question is asked at most once per call, at the first conflict. Yes
        // overwrites every later conflict; No skips each existing file, but files not yet present
        // in the target folder are still copied.
        bool promptShown = false;
        foreach (string filePath in Directory.GetFiles(tempExtractDir, "*", SearchOption.AllDirectories))
        {
          // Removes the temp folder prefix and any leading separators, e.g.
          // "C:\Temp\5D_Import_x\sub\a.xml" becomes "sub\a.xml", which is then placed under the
          // chosen folder.
          string relativePath = filePath.Substring(tempExtractDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
          string targetFilePath = Path.Combine(targetDir, relativePath);

          if (File.Exists(targetFilePath) && !overwriteAll)
          {
            if (!promptShown)
            {
              var resMsg = System.Windows.Forms.MessageBox.Show(
                $"В папке \"{targetDir}\" уже есть файлы из архива. Перезаписать их?",
                Constants.ProductName,
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question);

              if (resMsg == System.Windows.Forms.DialogResult.Yes)
                overwriteAll = true;

              promptShown = true;
            }

            if (!overwriteAll)
              continue;
          }

          string dirName = Path.GetDirectoryName(targetFilePath);
          if (!Directory.Exists(dirName))
            Directory.CreateDirectory(dirName);

          File.Copy(filePath, targetFilePath, true);
        }

        // Succeeded is returned even when the user declined to overwrite, because xml5d was
        // already read from the freshly unpacked temp copy.
        return Command5dResult.Succeeded;
      }
      catch (Exception ex)
      {
        // Every failure above, including the explicit package checks, is logged and also shown in
        // a message box before returning Failed.
        var msg = "Ошибка при распаковке и обработке архива:\n" + ex.Message;
        Log.Error(ex, msg);
        System.Windows.Forms.MessageBox.Show(msg, Constants.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        return Command5dResult.Failed;
      }
      finally
      {
        // Удаляем временную распакованную папку
        try { if (Directory.Exists(tempExtractDir)) Directory.Delete(tempExtractDir, true); } catch { }
      }
    }

    /// <summary>
    /// Builds the context from the stored settings. A stored password is decrypted with a key made
    /// from the machine and user names and appended as "password=…", adding a ';' only when the
    /// string lacks one, e.g. "Server=s;Database=d" becomes "Server=s;Database=d;password=…".
    /// </summary>
    private Valbevel.Common5d.Infrastructure.Database5d.Database5dContext GetDatabase5d()
    {
      var settings = XmlSettings.Settings;
      var connectionString = settings.Db5dConnectionString.Trim();
      if (!String.IsNullOrEmpty(settings.Db5dPwd))
      {
        // К строке подключения добавляем пароль БД
        var pwdKey = Environment.MachineName + " # " + Environment.UserName;
        connectionString += (connectionString.EndsWith(";") ? String.Empty : ";") +
          "password=" + StringEncryptor.Decrypt(settings.Db5dPwd, pwdKey);
      }
      return new Valbevel.Common5d.Infrastructure.Database5d.Database5dContext(connectionString, settings.Db5dType, Constants.ContextKey);
    }

    /// <summary>
    /// Logs the project identifiers, then shows the record selection dialog with the project name
    /// and metadata DocumentId. It returns the full selected record, or null when the dialog is not
    /// confirmed or nothing is selected.
    /// </summary>
    private RecordData5d GetRecordData5d(Valbevel.Common5d.Infrastructure.Database5d.Database5dContext db)
    {
      var metadata = _cadLibMediator.GetMetaData5d();
      var project = _library.GetProjectObject();

      var projectName = _library.GetProjectName();
      Log.Information(
        "Подготовка загрузки из БД. CADLibProjectName={CADLibProjectName}, CADLibProjectId={CADLibProjectId}, RootObjectId={RootObjectId}, RootObjectName={RootObjectName}",
        projectName,
        metadata.DocumentId,
        project?.idObject,
        project?.Name);

      var vm = new LoadFromDbViewModel(projectName, metadata.DocumentId, db);
      if (!vm.ShowDialog() || vm.SelectedRecord == null)
        return null;
      return vm.GetFullSelectedRecord();
    }

    /// <summary>
    /// Builds the connection the same way as GetDatabase5d and returns the selected record's
    /// DataXml as stored, with no handling of ZIP record types.
    /// </summary>
    private string GetXml5dFromDb()
    {
      var settings = XmlSettings.Settings;
      var connectionString = settings.Db5dConnectionString.Trim();
      if (!String.IsNullOrEmpty(settings.Db5dPwd))
      {
        // К строке подключения добавляем пароль БД
        var pwdKey = Environment.MachineName + " # " + Environment.UserName;
        connectionString += (connectionString.EndsWith(";") ? String.Empty : ";") +
          "password=" + StringEncryptor.Decrypt(settings.Db5dPwd, pwdKey);
      }
      using (var db = new Database5dContext(connectionString, settings.Db5dType, Constants.ContextKey))
      {
        var metadata = _cadLibMediator.GetMetaData5d();
        var vm = new LoadFromDbViewModel(_library.GetProjectName(), metadata.DocumentId, db);
        if (!vm.ShowDialog() || vm.SelectedRecord == null)
          return null;

        return vm.GetFullSelectedRecord().DataXml;
      }
    }

    /// <summary>
    /// res starts as Cancelled, so a declined metadata check yields Cancelled. MaxValue equals the
    /// element count because LoadNorms advances the indicator once per element. Other exceptions
    /// are logged and rethrown to the caller, and Finish runs on every path.
    /// </summary>
    private Command5dResult ImportElements(Document doc5d, IProgressIndicator progressIndicator)
    {
      Command5dResult res = Command5dResult.Cancelled;
      try
      {
        if (CheckMetadata(doc5d))
        {
          progressIndicator.CurrentProcess = "Сохранение сметных норм...";
          progressIndicator.MaxValue = doc5d.Elements.Count;
          res = LoadNorms(doc5d, progressIndicator);
        }
      }
      catch (OperationCanceledException)
      {
        res = Command5dResult.Cancelled;
      }
      catch (Exception ex)
      {
        Log.Error(ex, "$\"Ошбика загрузки сметных норм из файла {filePath}\"");
        throw;
      }
      finally
      {
        if (progressIndicator != null)
          progressIndicator.Finish();
      }
      return res;
    }

    /// <summary>
    /// Returns true when the document matches the project, or when the user agrees to continue
    /// after a warning.
    /// </summary>
    private bool CheckMetadata(Valbevel.Common5d.Norms.Document doc5d)
    {
      var metaData = _cadLibMediator.GetMetaData5d();
      // The status check runs only when the ids match, so a document with a foreign id and a
      // non-output status raises just one question.
      if (metaData.DocumentId != doc5d.Id)
      {
        var message = "Документ в импортируемом файле не соответствует текущему проекту CADLib!\n"
          + $"\nИдентификатор проекта в CADLib: {metaData.DocumentId}"
          + $"\nИдентификатор проекта в XML: {doc5d.Id}\n"
          + "\nПродолжить операцию?";
        Log.Warning(message);
        // Button2 makes No the default answer for an id mismatch.
        if (System.Windows.Forms.DialogResult.Yes != System.Windows.Forms.MessageBox.Show(message, Constants.ProductName,
          System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button2))
          return false;
      }
      else if (doc5d.Status != DocumentStatus.Output)
      {
        var message = "В импортируемом файле не установлен признак выходного документа!\nПродолжить?";
        Log.Warning(message);
        if (System.Windows.Forms.DialogResult.Yes != System.Windows.Forms.MessageBox.Show(message, Constants.ProductName,
          System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning))
          return false;
      }
      return true;
    }

    /// <summary>
    /// Сохранение сметных норм документа в проект
    /// </summary>
    private Command5dResult LoadNorms(Valbevel.Common5d.Norms.Document doc5d, Valbevel.Common.Interfaces.IProgressIndicator progressIndicator = null)
    {
      // Any exception in the loop is logged and returns Failed; work done before it is not undone
      // here.
      Command5dResult res = Command5dResult.Succeeded;
      try
      {
        // The count and ignore parameters are created before any 5D object is written.
        _library.EnsureNorms5dCntParamExists();
        _library.EnsureNorms5dIgnoreParamExists();
        SaveMetadata(doc5d);

        // По физическим объектам
        var objectsByUid = _cadLibMediator.GetAllPhysicalObjects(withChildren: true).ToDictionary(o => o.UID.ToString());
        
        // По 5д объектам
        var objects5dByLinkedObjectId = _cadLibMediator.Get5dObjectsByLinkedObjectId();

        // Deletions are collected and made in one call after the loop, so the lookups stay valid
        // while elements are processed.
        var objectsToDelete = new List<CLibObjectInfo>();

        // В результирующий документ могут попасть не все элементы из исходного.
        // Например, отфильтрованные элементы в исходном документе и необновленные ФМ.
        // Поэтому, итерируем в цикле по результирующему документу а не по исходному.
        foreach (Element element in doc5d.Elements)
        {
          if (progressIndicator != null)
            progressIndicator.UpdateProgress();

          // Elements with an empty Id or an unknown UID are only logged; they never cause a 5D
          // object to be deleted.
          if (String.IsNullOrEmpty(element.Id))
          {
            Log.Error("Элемент с пустым Id");
            continue;
          }

          if (!objectsByUid.ContainsKey(element.Id))
          {
            Log.Error("Отсутствует элемент с UID: " + element.Id);
            continue;
          }

          var obj = objectsByUid[element.Id];

          // An element with norms, user parameters or colors updates the linked 5D object or
          // creates one; an element with none of these queues the existing linked object for
          // deletion.
          if (element.HasNorms || element.HasUserParams || element.HasColors)
          {
            if (objects5dByLinkedObjectId.ContainsKey(obj.idObject))
            {
              // Необходимо откорректировать нормы у существующего CLibObjectInfo5d
              objects5dByLinkedObjectId[obj.idObject].Set5dInfo(element, _library);
            }
            else
            {
              // Необходимо создать новый CLibObjectInfo5d
              var obj5d = element.CreateObject5d(_library);
              // Links the physical object to the new 5D object with the mediator's relation type,
              // which is what Get5dObjectsByLinkedObjectId looks up on later imports.
              _library.LinkObjects(obj.idObject, obj5d.idObject, _cadLibMediator.ObjectTo5dRelType);
              // Kept under the physical object's id, so a later element with the same Id updates it.
              objects5dByLinkedObjectId.Add(obj.idObject, obj5d);
            }
          }
          else
          {
            // У этого элемента не указаны сметная норма, применения, цвета
            if (objects5dByLinkedObjectId.ContainsKey(obj.idObject))
            {
              var obj5d = objects5dByLinkedObjectId[obj.idObject];
              objectsToDelete.Add(obj5d);
            }            
          }

          // For the root object with the ModelStudioNorms setting on, the child whose name matches
          // Constants.NormsName, compared case-insensitively, is queued for deletion.
          if (obj.IsRoot && XmlSettings.Settings.ModelStudioNorms)
          {
            // Если это корень и установлена настройка Model Studio, проверяем, существует ли узел "Сметные нормы".
            var children = _library.GetChildObjects(obj);
            _library.GetObjectsParameters(children.Select(o => o.idObject));
            foreach (var child in children)
            {
              if (!String.Equals(child.Name, Constants.NormsName, StringComparison.InvariantCultureIgnoreCase))
                continue;

              objectsToDelete.Add(child);
              // Only the first matching child is removed.
              break;
            }
          }
        }
        // Удалить узлы норм, у которых не найден соответствующий элемент в файле норм
        if (objectsToDelete.Any())
          _library.DeleteObjects(objectsToDelete);
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Failed to load norms");
        res = Command5dResult.Failed;
      }
      return res;
    }

    /// <summary>
    /// Empty strings for norm base, base date, price date and legal name are stored as null;
    /// Sections is copied as it is. The result of the mediator's save is returned.
    /// </summary>
    private bool SaveMetadata(Valbevel.Common5d.Norms.Document doc5d)
    {
      var cadLibMetadata = _cadLibMediator.GetMetaData5d();
      cadLibMetadata.NormBase = String.IsNullOrEmpty(doc5d.NormBase) ? null : doc5d.NormBase;
      cadLibMetadata.BaseDate = String.IsNullOrEmpty(doc5d.BaseDate) ? null : doc5d.BaseDate;
      cadLibMetadata.PriceDate = String.IsNullOrEmpty(doc5d.PriceDate) ? null : doc5d.PriceDate;
      cadLibMetadata.Sections = doc5d.Sections;
      cadLibMetadata.LegalName = String.IsNullOrEmpty(doc5d.LegalName) ? null : doc5d.LegalName;
      return _cadLibMediator.SaveMetadata5d(cadLibMetadata);
    }
  }
}
