/*
 * Backs a window that picks model objects by whether they have norms, optionally narrowed to the
 * current view and to one estimate number. Every filter setter stores its value and calls
 * SelectElements. That rebuilds SelectedObjects from ApplyQuickSelection and, when the estimate
 * filter is on, narrows it with SetEstimationNoFilter. Per-mode results are fetched through the
 * mediator once and cached, and the estimate grouping is built once. Later filter changes reuse
 * both, and the constructor runs one selection, so SelectedObjects is filled as soon as the object
 * exists.
 */
using System.Collections.Generic;
using System.Linq;
using CadLib5dPlugin.Enums;
using CADLibKernel;
using Valbevel.CommonUI.Mvvm;
using CadLib5dPlugin.Views;

namespace CadLib5dPlugin.ViewModels {
    internal class SelectNormsViewModel : BaseWindowViewModel<SelectNormsWindow> {
        #region Поля
        private CadLib5dMediator _cadLibMediator;
        private List<CLibObjectInfo> _sourceSelection;
        /// <summary>
        /// One slot per NormsSelectionMode, set to null by the constructor; a null slot means that
        /// mode's list has not been computed yet.
        /// </summary>
        private readonly Dictionary<NormsSelectionMode, List<CLibObjectInfo>> _selectionCache = 
            new Dictionary<NormsSelectionMode, List<CLibObjectInfo>>();
        private readonly Dictionary<NormsSelectionMode, List<CLibObjectInfo>> _selectionCacheCurrentView = 
            new Dictionary<NormsSelectionMode, List<CLibObjectInfo>>();

        /// <summary>
        /// Maps an estimate number to the objects with norms that carry it; filled on first use of
        /// the estimate filter and kept afterwards.
        /// </summary>
        private readonly Dictionary<string, List<CLibObjectInfo>> _estNoDict = new Dictionary<string, List<CLibObjectInfo>>();
        private HashSet<int> _currentViewObjectIds;
        
        private readonly bool _forceCurrentViewOnly;

        private bool _currentViewOnly;
        private bool _estimationNoFilterEnabled;
        private string _estimationFilter = string.Empty;
        /// <summary>
        /// The two backing lists behind SelectedObjects; EstimationNoFilterEnabled at the moment of
        /// access decides which one is read or written.
        /// </summary>
        private List<CLibObjectInfo> _filteredElementIds;
        private List<CLibObjectInfo> _elementIds;
        private NormsSelectionMode _selectionMode = NormsSelectionMode.SelectWithout;
        #endregion

        #region Конструктор
        public SelectNormsViewModel(CadLib5dMediator cadLibMediator, 
                                    List<CLibObjectInfo> sourceSelection,
                                    IEnumerable<int> currentViewObjectIds,
                                    bool forceCurrentViewOnly = false) {
            _cadLibMediator = cadLibMediator;
            _sourceSelection = sourceSelection;
            _forceCurrentViewOnly = forceCurrentViewOnly;

            // Every enum value gets a key up front, so the indexer reads in ApplyQuickSelection
            // never miss.
            foreach (var item in (NormsSelectionMode[]) System.Enum.GetValues(typeof(NormsSelectionMode))) {
                _selectionCache.Add(item, null);
                _selectionCacheCurrentView.Add(item, null);
            }
            _currentViewObjectIds = currentViewObjectIds.ToHashSet();
            _currentViewOnly = forceCurrentViewOnly;
            SelectElements();
        }
        #endregion

        #region Свойства
        public bool CanChangeCurrentViewOnly => !_forceCurrentViewOnly;

        public bool CurrentViewOnly {
            get {
                return _currentViewOnly;
            }
            set {
                // With forceCurrentViewOnly the flag stays true whatever the view sets. The field
                // is updated before SelectElements runs, so the new value applies.
                var transformedValue = _forceCurrentViewOnly ? true : value;
                Set(ref _currentViewOnly, transformedValue);
                SelectElements();
            }
        }
        
        public bool EstimationNoFilterEnabled {
            get {
                return _estimationNoFilterEnabled;
            }
            set {
                Set(ref _estimationNoFilterEnabled, value);
                SelectElements();
            }
        }

        public string EstimationFilter {
            get {
                return _estimationFilter;
            }
            set {
                Set(ref _estimationFilter, value);
                SelectElements();
            }
        }

        public List<CLibObjectInfo> SelectedObjects {
            get {
                return EstimationNoFilterEnabled ? _filteredElementIds : _elementIds;
            }
            set {
                if (EstimationNoFilterEnabled) {
                    Set(ref _filteredElementIds, value);
                } else {
                    Set(ref _elementIds, value);
                }
                // The count is derived from whichever list is active, so it is announced on every
                // assignment.
                OnPropertyChanged(nameof(ElementsCount));
            }
        }

        public NormsSelectionMode SelectionMode {
            get {
                return _selectionMode;
            }
            set {
                Set(ref _selectionMode, value);
                SelectElements();
            }
        }

        public int ElementsCount => SelectedObjects?.Count ?? 0;
        #endregion

        #region Методы
        /// <summary>
        /// SelectWithout mode can be applied with nothing selected; the other modes need at least
        /// one object, so an estimate filter with no match blocks applying.
        /// </summary>
        protected override bool CanApply(object o) => SelectionMode == NormsSelectionMode.SelectWithout || ElementsCount > 0;

        private void SelectElements() {
            SelectedObjects = ApplyQuickSelection(SelectionMode);
            if (EstimationNoFilterEnabled) {
                SetEstimationNoFilter();
            }
        }

        private List<CLibObjectInfo> ApplyQuickSelection(NormsSelectionMode selectionMode) {
            List<CLibObjectInfo> selectionResult = null;
            List<CLibObjectInfo> selectionResultCurrentView = null;

            // SelectAll is the selection passed to the constructor, stored on the first call.
            if (_selectionCache[NormsSelectionMode.SelectAll] == null) {
                _selectionCache[NormsSelectionMode.SelectAll] = _sourceSelection;
            }
            switch (selectionMode) {
                case NormsSelectionMode.SelectAll:
                    selectionResult = _selectionCache[NormsSelectionMode.SelectAll];
                    // The current-view subset keeps only objects whose idObject is among the ids
                    // given to the constructor.
                    selectionResultCurrentView = _selectionCacheCurrentView[NormsSelectionMode.SelectAll] ?? 
                        selectionResult.Where(o => _currentViewObjectIds.Contains(o.idObject)).ToList();
                    break;
                case NormsSelectionMode.SelectWith:
                    // On first use this is computed from the SelectAll list and stored by the
                    // assignment inside ??, so the mediator is asked once per mode.
                    selectionResult = _selectionCache[NormsSelectionMode.SelectWith] ?? 
                        (_selectionCache[NormsSelectionMode.SelectWith] = _cadLibMediator.GetObjectsWithNorms(_selectionCache[NormsSelectionMode.SelectAll]).ToList());
                    selectionResultCurrentView = _selectionCacheCurrentView[NormsSelectionMode.SelectWith] ??
                        selectionResult.Where(o => _currentViewObjectIds.Contains(o.idObject)).ToList();
                    break;
                case NormsSelectionMode.SelectWithout:
                    selectionResult = _selectionCache[NormsSelectionMode.SelectWithout] ??
                        (_selectionCache[NormsSelectionMode.SelectWithout] = _cadLibMediator.GetObjectsWithoutNorms(_selectionCache[NormsSelectionMode.SelectAll]).ToList());
                    selectionResultCurrentView = _selectionCacheCurrentView[NormsSelectionMode.SelectWithout] ??
                        selectionResult.Where(o => _currentViewObjectIds.Contains(o.idObject)).ToList();
                    break;
                default:
                    // Reached only for values outside the three handled modes.
                    throw new System.ArgumentOutOfRangeException(nameof(SelectionMode));
            }
            // Both lists are produced on each call; _currentViewOnly decides which one is
            // returned.
            return _currentViewOnly ? selectionResultCurrentView : selectionResult;
        }

        /// <summary>
        /// Narrows SelectedObjects, which here holds the fresh quick-selection result, to objects
        /// whose estimate number equals EstimationFilter, ignoring case under the current culture.
        /// For example, the filter ab-12 matches the key AB-12. If no key matches, the selection
        /// becomes an empty list.
        /// </summary>
        private void SetEstimationNoFilter() {
            if (!EstimationNoFilterEnabled) { return; }

            if (_estNoDict.Count == 0) {
                // The grouping comes from the SelectWith cache, so that list is computed first
                // when missing; the returned list itself is not used.
                if (_selectionCache[NormsSelectionMode.SelectWith] == null) {
                    ApplyQuickSelection(NormsSelectionMode.SelectWith);
                }
                var objEst = _cadLibMediator.GetEstimateNoByObjectId();
                // Objects absent from the mediator's estimate map end up in no group.
                foreach (var objectInfo in _selectionCache[NormsSelectionMode.SelectWith]) {
                    if (objEst.ContainsKey(objectInfo.idObject)) {
                        if (_estNoDict.ContainsKey(objEst[objectInfo.idObject])) {
                            _estNoDict[objEst[objectInfo.idObject]].Add(objectInfo);
                        } else {
                            _estNoDict[objEst[objectInfo.idObject]] = new List<CLibObjectInfo> {objectInfo};
                        }
                    }
                }
            }

            var est = _estNoDict.Keys.FirstOrDefault(k => string.Equals(EstimationFilter, k, System.StringComparison.CurrentCultureIgnoreCase));
            // Intersect keeps the order of the current selection and drops duplicates.
            SelectedObjects = est != null ? SelectedObjects.Intersect(_estNoDict[est]).ToList() : new List<CLibObjectInfo>();
        }
        #endregion
    }
}
