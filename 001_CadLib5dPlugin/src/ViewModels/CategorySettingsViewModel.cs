/*
 * Holds one category check-box entry: a fixed Id, a selection flag and a display name cleaned
 * before storage.
 */
using Valbevel.Common.Xml;
using Valbevel.CommonUI.Mvvm;

namespace CadLib5dPlugin.ViewModels
{
    public class CategorySettingsViewModel : ObservableObject
    {
        private bool _sel;
        public bool Sel { get => _sel; set => Set(ref _sel, value); }
        public string Id { get; }
        private string _name;

        public string Name
        {
            get => _name;
            // The value passes through ValidateXmlProperty with '_' first, so the stored Name can
            // differ from the input.
            set => Set(ref _name, value.ValidateXmlProperty('_'));
        }

        public CategorySettingsViewModel(string id, string name, bool sel = true)
        {
            Id = id;
            Name = name;
            _sel = sel;
        }
    }
}
