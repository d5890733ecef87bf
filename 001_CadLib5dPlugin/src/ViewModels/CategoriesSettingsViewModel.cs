/*
 * Builds one check-box entry per category of the CADLib library, starts each one cleared if its
 * system name appears in the disabled categories loaded from XML settings, and sorts the entries
 * by display name. Three relay commands select all entries, clear them all or invert them. Each
 * command's enable check counts the current selection through SelectedCategories.
 * GetDisabledCategories turns the cleared entries back into Category objects with the same Id and
 * Name.
 */
using CADLibKernel;
using CadLib5dPlugin.Settings;
using Valbevel.CommonUI.Mvvm;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace CadLib5dPlugin.ViewModels
{
    public class CategoriesSettingsViewModel : ObservableObject
    {
        public ICommand SelectAllCategoriesCommand { get; }
        public ICommand ResetAllCategoriesCommand { get; }
        public ICommand InvertCategoriesCommand { get; }

        public List<CategorySettingsViewModel> CategoriesSettings { get; }

        public CategoriesSettingsViewModel(CADLib.CADLibrary cadLibrary)
        {
            SelectAllCategoriesCommand = new RelayCommand(OnSelectAllCategoriesCommand, CanSelectAllCategories);
            ResetAllCategoriesCommand = new RelayCommand(OnResetAllCategoriesCommand, CanResetAllCategories);
            InvertCategoriesCommand = new RelayCommand(OnInvertCategoriesCommand, CanInvertCategories);
            CategoriesSettings = CreateCategoriesSettings(cadLibrary);
        }

        /// <summary>
        /// Only cleared entries are returned. Each becomes a new Category, so later changes to the
        /// view models do not touch the returned list.
        /// </summary>
        public List<Category> GetDisabledCategories()
        {
            return CategoriesSettings.Where(cat => !cat.Sel)
                .Select(vm => new Category
                {
                    Id = vm.Id,
                    Name = vm.Name
                })
                .ToList();
        }

        public IEnumerable<CategorySettingsViewModel> SelectedCategories => CategoriesSettings.Where(c => c.Sel);

        /// <summary>
        /// Enabled while at least one entry is cleared. With an empty list, 0 equals 0, so it is
        /// disabled, as are the other two commands.
        /// </summary>
        private bool CanSelectAllCategories(object arg)
        {
            return SelectedCategories.Count() != CategoriesSettings.Count;
        }

        private void OnSelectAllCategoriesCommand(object obj)
        {
            CategoriesSettings.ForEach(cat => cat.Sel = true);
        }

        private bool CanResetAllCategories(object arg)
        {
            return SelectedCategories.Any();
        }

        private void OnResetAllCategoriesCommand(object obj)
        {
            CategoriesSettings.ForEach(cat => cat.Sel = false);
        }

        /// <summary>
        /// Inverting has the same rule as clearing: it is enabled only when at least one entry is
        /// selected.
        /// </summary>
        private bool CanInvertCategories(object arg)
        {
            return SelectedCategories.Any();
        }

        private void OnInvertCategoriesCommand(object obj)
        {
            CategoriesSettings.ForEach(cat => cat.Sel = !cat.Sel);
        }


        /// <summary>
        /// The SortedList key is used as the display name, and mSysName is used as the Id that is
        /// matched against the saved disabled set.
        /// </summary>
        private List<CategorySettingsViewModel> CreateCategoriesSettings(CADLib.CADLibrary library)
        {
            List<CategorySettingsViewModel> res = new List<CategorySettingsViewModel>();

            SortedList<string, CLibCategoryInfo> list = library.GetCategoriesList();
            var catList = XmlSettings.LoadDisabledCategories();
            foreach (KeyValuePair<string, CLibCategoryInfo> pair in list)
            {
                string id = pair.Value.mSysName;
                // A category starts selected unless its system name is a key in the loaded
                // disabled set. An entry with such a name therefore starts cleared.
                bool sel = !catList.ContainsKey(id);
                CategorySettingsViewModel vm = new CategorySettingsViewModel(id, pair.Key, sel);
                res.Add(vm);
            }

            // Sorts by the stored Name, which the Name setter may already have altered.
            // string.CompareTo compares culture-sensitively.
            res.Sort((o1, o2) => o1.Name.CompareTo(o2.Name));
            return res;
        }
    }
}
