/*
 * Wraps one specification for a check-box list, shown under SpecInfo.DisplayName. When CheckLegacy
 * is on, a legacy-profile specification reads as unchecked, ignores checking and shows an
 * edit-the-profile hint as Info.
 */
using CadLib5dPlugin.Specifications;
using Valbevel.CommonUI.Mvvm;

namespace CadLib5dPlugin.ViewModels
{
    public class ScheduleViewModel : ObservableObject
    {
        private bool _isChecked = true;

        /// <summary>
        /// The constructor's isChecked, false by default, replaces the field's initial true.
        /// </summary>
        public ScheduleViewModel(SpecificationInfo specInfo, bool isChecked = false)
        {
            SpecInfo = specInfo;
            _isChecked = isChecked;
        }

        public SpecificationInfo SpecInfo { get; }

        public string Name => SpecInfo.DisplayName;
        public bool IsChecked { get => !IsLegacySpec && _isChecked; set { if (!IsLegacySpec) Set(ref _isChecked, value); } }

        public bool CheckLegacy { private get; set; }

        public bool IsLegacySpec => CheckLegacy && SpecInfo.IsLegacyProfile;

        public string Info => IsLegacySpec ? "Данный профиль был сконвертирован из старой версии.\nОтредактируйте профиль для обновления" : Name;
    }
}
