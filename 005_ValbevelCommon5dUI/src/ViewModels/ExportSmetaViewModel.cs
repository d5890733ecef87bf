using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;
using Valbevel.Common5d.UI.Models;
using Valbevel.Common5d.UI.Views;
using Valbevel.CommonUI.Mvvm;

namespace Valbevel.Common5d.UI.ViewModels
{
   /// <summary>
   /// Export dialog: 5D XML or a ZIP package (with extra files), written to a file or to the 5D
   /// database, with the estimate number and a description. OK needs a target file unless the
   /// export goes to the database, and a package name for a ZIP.
   /// </summary>
   public class ExportSmetaViewModel : BaseWindowViewModel<ExportSmetaWindow>
   {
      private bool _isXmlExport = true;
      private bool _isToDb;
      private string _targetPath;
      private string _exportName;
      private string _estimateNo;
      private string _description;
      private AdditionalFile _selectedFile;

      public ExportSmetaViewModel()
      {
         SelectTargetPathCommand = new RelayCommand(o => OnSelectTargetPath());
         AddFilesCommand = new RelayCommand(o => OnAddFiles());
         RemoveFileCommand = new RelayCommand(o => AdditionalFiles.Remove(SelectedFile), o => SelectedFile != null);
      }

      /// <summary>5D XML when true, a ZIP package when false.</summary>
      public bool IsXmlExport
      {
         get => _isXmlExport;
         set
         {
            if (Set(ref _isXmlExport, value))
               OnPropertyChanged(nameof(IsZipExport));
         }
      }

      /// <summary>The other choice of the format switch.</summary>
      public bool IsZipExport
      {
         get => !IsXmlExport;
         set => IsXmlExport = !value;
      }

      public bool IsToDb
      {
         get => _isToDb;
         set => Set(ref _isToDb, value);
      }

      public string TargetPath
      {
         get => _targetPath;
         set => Set(ref _targetPath, value);
      }

      /// <summary>Name of the ZIP package.</summary>
      public string ExportName
      {
         get => _exportName;
         set => Set(ref _exportName, value);
      }

      public string EstimateNo
      {
         get => _estimateNo;
         set => Set(ref _estimateNo, value);
      }

      public string Description
      {
         get => _description;
         set => Set(ref _description, value);
      }

      /// <summary>Files added to the ZIP package beside the 5D XML.</summary>
      public ObservableCollection<AdditionalFile> AdditionalFiles { get; } = new ObservableCollection<AdditionalFile>();

      public AdditionalFile SelectedFile
      {
         get => _selectedFile;
         set => Set(ref _selectedFile, value);
      }

      public ICommand SelectTargetPathCommand { get; }

      public ICommand AddFilesCommand { get; }

      public ICommand RemoveFileCommand { get; }

      protected override bool CanApply(object o) =>
         (IsToDb || !string.IsNullOrWhiteSpace(TargetPath))
         && (IsXmlExport || !string.IsNullOrWhiteSpace(ExportName));

      private void OnSelectTargetPath()
      {
         var dlg = new SaveFileDialog
         {
            Filter = IsXmlExport ? "Файлы 5D XML (*.xml)|*.xml" : "Архивы ZIP (*.zip)|*.zip",
            FileName = TargetPath ?? string.Empty
         };
         if (dlg.ShowDialog() != true)
            return;

         TargetPath = dlg.FileName;
      }

      private void OnAddFiles()
      {
         var dlg = new OpenFileDialog { Multiselect = true, Filter = "Все файлы (*.*)|*.*" };
         if (dlg.ShowDialog() != true)
            return;

         foreach (var fileName in dlg.FileNames)
            AdditionalFiles.Add(new AdditionalFile { FilePath = fileName, Description = Path.GetFileName(fileName) });
      }
   }
}
