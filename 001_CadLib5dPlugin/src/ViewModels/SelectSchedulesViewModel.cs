/*
 * Holds checkable schedule entries with select-all and deselect-all commands and Shift-range
 * checking. While Shift is held, tracked by the key commands, a change to one schedule's IsChecked
 * also affects its neighbours. Every schedule between it and the previously changed one takes the
 * previous one's state. Names checked at construction are remembered, so GetUncheckedScheduleNames
 * can report which of them have since been unchecked.
 */
using Valbevel.CommonUI.Mvvm;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System;

namespace CadLib5dPlugin.ViewModels {
    public class SelectSchedulesViewModel : ObservableObject {
        private bool _expandedSelectionMode;
        public ICommand SelectAllCommand { get; private set; }
        public ICommand DeselectAllCommand { get; private set; }
        public ICommand PreviewKeyDownCommand { get; }
        public ICommand PreviewKeyUpCommand { get; }

        /// <summary>
        /// Snapshot of the names checked when the view model was built; it is not updated later.
        /// </summary>
        private List<string> _checkedSchedules = new List<string>();
        /// <summary>
        /// Stays -1 until the first IsChecked change, which keeps range filling off until then.
        /// </summary>
        private int _lastCheckedIndex = -1;

        public List<ScheduleViewModel> Schedules { get; }
        public bool IsAnyScheduleSelected => Schedules.Any(s => s.IsChecked);

        public SelectSchedulesViewModel(List<ScheduleViewModel> schedules) {
            Schedules = schedules;

            foreach (ScheduleViewModel s in Schedules) {
                if (s.IsChecked) {
                    _checkedSchedules.Add(s.Name);
                }
                s.PropertyChanged += OnSchedulePropertyChanged;
            }

            SelectAllCommand = new RelayCommand(o => OnSelectAllCommand(), o => CanSelectAll());
            DeselectAllCommand = new RelayCommand(o => OnDeselectAllCommand(), o => CanDeselectAll());

            PreviewKeyDownCommand = new RelayCommand(OnPreviewKeyDown);
            PreviewKeyUpCommand = new RelayCommand(OnPreviewKeyUp);
        }

        public IEnumerable<ScheduleViewModel> GetCheckedSchedules() {
            return Schedules.Where(s => s.IsChecked);
        }

        /// <summary>
        /// For example, with A and B checked at construction and B and C checked now, this returns
        /// A. ToLookup drops duplicate names before the comparison.
        /// </summary>
        public List<string> GetUncheckedScheduleNames() {
            List<string> checkedNames = GetCheckedSchedules().Select(s => s.Name).ToLookup(v => v)
                .Select(v => v.Key).ToList();
            var missingSchedules = new List<string>();
            foreach (var checkedSchedule in _checkedSchedules) {
                if (!checkedNames.Contains(checkedSchedule)) {
                    missingSchedules.Add(checkedSchedule);
                }
            }
            return missingSchedules;
        }

        private void OnSchedulePropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (sender is ScheduleViewModel &&
                string.Equals(e.PropertyName, nameof(ScheduleViewModel.IsChecked), StringComparison.Ordinal)) {
                var vm = sender as ScheduleViewModel;
                int checkedIndex = Schedules.IndexOf(vm);

                // The range takes the state of the previously changed schedule, not the one just
                // clicked. With index 2 checked and a Shift-click on index 5, items 2 to 5 all
                // become checked, including 5 itself.
                if (_expandedSelectionMode && _lastCheckedIndex >= 0 && checkedIndex != _lastCheckedIndex) {
                    var isChecked = Schedules[_lastCheckedIndex].IsChecked;
                    var minIdx = Math.Min(_lastCheckedIndex, checkedIndex);
                    var maxIdx = Math.Max(_lastCheckedIndex, checkedIndex);
                    for (var i = minIdx; i <= maxIdx; i++) {
                        // Unsubscribing around each assignment keeps these changes from
                        // re-entering this handler and starting new ranges.
                        Schedules[i].PropertyChanged -= OnSchedulePropertyChanged;
                        Schedules[i].IsChecked = isChecked;
                        Schedules[i].PropertyChanged += OnSchedulePropertyChanged;
                    }
                }

                // Recorded after every change, so the next Shift-click measures its range from
                // here.
                _lastCheckedIndex = checkedIndex;
            }
        }

        private bool CanDeselectAll() => IsAnyScheduleSelected;

        private void OnDeselectAllCommand() {
            SetStateForAllSchedules(false);
        }

        private bool CanSelectAll() => Schedules.Any(s => !s.IsChecked);

        private void OnSelectAllCommand() {
            SetStateForAllSchedules(true);
        }

        /// <summary>
        /// Range mode is switched off during the loop so each assignment is handled as a single
        /// change, then the previous mode is restored.
        /// </summary>
        private void SetStateForAllSchedules(bool state) {
            var currentExpSelectionMode = _expandedSelectionMode;
            _expandedSelectionMode = false;
            foreach (var sched in Schedules) {
                sched.IsChecked = state;
            }
            _expandedSelectionMode = currentExpSelectionMode;
        }

        private void OnPreviewKeyDown(object o) {
            if (o is KeyEventArgs args) {
                if (args.Key == Key.LeftShift || args.Key == Key.RightShift) {
                    _expandedSelectionMode = true;
                }
            }
        }

        private void OnPreviewKeyUp(object o) {
            if (o is KeyEventArgs args) {
                if (args.Key == Key.LeftShift || args.Key == Key.RightShift) {
                    _expandedSelectionMode = false;
                }
            }
        }
    }
}
