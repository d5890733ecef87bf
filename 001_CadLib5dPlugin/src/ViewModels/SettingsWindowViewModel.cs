/*
 * Backs the plugin settings window. The constructor loads saved plugin settings into the upload
 * flags and the database connection editor. It also builds the list of report specifications from
 * library objects of category report. Apply asks for confirmation when specifications checked on
 * opening have been unchecked, and CanApply follows the validity of the connection settings.
 */
using CadLib5dPlugin.Settings;
using Valbevel.CommonUI.Mvvm;
using Valbevel.CommonUI.Windows;
using System.Collections.Generic;
using System.Linq;
using CadLib5dPlugin.Specifications;
using CadLib5dPlugin.Views;
using Valbevel.Common5d.Infrastructure.Enums;

namespace CadLib5dPlugin.ViewModels {
    public class SettingsWindowViewModel : BaseWindowViewModel<SettingsWindow> {
        private bool _uploadTopLevelOnly;
        private bool _includeModelStudioNorms;

        public CategoriesSettingsViewModel CategoriesSettings { get; }
        public DbConnectionSettingsViewModel DbConnectionSettings { get; }
        public SelectSchedulesViewModel SchedulesVM { get; }

        public bool UploadTopLevelOnly {
            get {
                return _uploadTopLevelOnly;
            }
            set {
                Set(ref _uploadTopLevelOnly, value);
            }
        }

        public bool IncludeModelStudioNorms {
            get {
                return _includeModelStudioNorms;
            }
            set {
                Set(ref _includeModelStudioNorms, value);
            }
        }

        internal SettingsWindowViewModel(CadLib5dMediator cadLibMediator) {
            var settings = XmlSettings.LoadPluginSettings();

            UploadTopLevelOnly = settings.TopLevelOnly;
            IncludeModelStudioNorms = settings.ModelStudioNorms;
            DbConnectionSettings = new DbConnectionSettingsViewModel(settings.Db5dType, settings.Db5dConnectionString) { Interop5dType = settings?.Interop5dType ?? default(NormsInteropType) };

            CategoriesSettings = new CategoriesSettingsViewModel(cadLibMediator.Library);
            const string libTypeReport = "report";
            // Stays empty when the library returns no report objects, giving an empty schedule
            // list.
            var schedules = new List<ScheduleViewModel>();
            var reportObjects = cadLibMediator.Library.GetLibraryObjectsByCategory(libTypeReport);
            if (reportObjects != null) {
                var specs = reportObjects
                    .Select(obj => new SpecificationInfo() { DisplayName = obj.Name, Id = obj.UID.ToString() });
                // Ids of specifications currently chosen for export; schedules whose id is among
                // them start checked.
                var checkedSpecsHash = cadLibMediator.GetSpecsForExport().Select(s => s.Id).ToHashSet();
                schedules = specs.Select(spc => new ScheduleViewModel(spc, false)).OrderBy(svm => svm.Name).ToList();
                // Check marks are set before SelectSchedulesViewModel is created, so they become
                // its baseline of initially checked names that Apply compares against.
                schedules.ForEach(s => s.IsChecked = checkedSpecsHash.Contains(s.SpecInfo.Id));
            }
            SchedulesVM = new SelectSchedulesViewModel(schedules);
        }

        public List<SpecificationInfo> GetCheckedSpecs() {
            return SchedulesVM.GetCheckedSchedules().Select(s => s.SpecInfo).ToList();
        }

        override protected void Apply() {
            var missingSchedules = SchedulesVM.GetUncheckedScheduleNames();
            if (missingSchedules.Any()) {
                // The header and footer switch between singular and plural wording; the plural
                // header also shows the count, and the message lists one name per line.
                bool isOne = missingSchedules.Count == 1;
                var messageHeader = $"Была отменена выгрузка {(isOne ? "спецификации " : $"спецификаций ({missingSchedules.Count}):")}";
                var message = string.Join("\n", missingSchedules);
                var messageFooter = $"Если с {(isOne ? "её" : "их")} использованием были назначены сметные нормы, то они могут быть некорректны.\nПродолжить?";
                var dialog = new WarningDialog {
                    MessageHeader = messageHeader,
                    Message = message,
                    MessageFooter = messageFooter,
                    Title = View.Title
                };
                // ShowDialog returns a nullable bool; only an explicit true continues, so closing
                // the dialog cancels the apply.
                if (dialog.ShowDialog() != true) {
                    return;
                }
            }

            base.Apply();
        }

        override protected bool CanApply(object o) => DbConnectionSettings.IsValid;
    }
}
