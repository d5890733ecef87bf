/*
 * Backs a window that lists stored 5D data records for a CADLib project and lets the user pick one
 * to load or delete. All loaded records are kept as DTOs in _allRecordData. RefreshRecordData
 * copies into RecordData those whose project id matches the current one, or all of them when
 * ShowAllObjects is on. FilteredRecordData then narrows RecordData by record type. Changing the
 * project switch or the type filter raises notifications for the derived collections and logs the
 * visible count. GetFullSelectedRecord fetches the selected record's entity through the query, and
 * deletion removes it through the context before the cached lists are updated.
 */
using CadLib5dPlugin.CadLibUtils;
using CadLib5dPlugin.Views;
using Valbevel.Common.Utils;
using Valbevel.Common5d.Infrastructure.Database5d;
using Valbevel.CommonUI.Mvvm;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace CadLib5dPlugin.ViewModels
{
    public partial class LoadFromDbViewModel : BaseWindowViewModel<LoadFromDbWindow>
    {
        /// <summary>
        /// A display copy of a stored record. Type is computed from TypeCode on every read, so it
        /// has no setter.
        /// </summary>
        public class RecordData5dDto
        {
            public int Id { get; set; }
            public DateTime DateTime { get; set; }
            public string UserName { get; set; }
            public RecordData5dType TypeCode { get; set; }
            public string Type => GetTypeDescription(TypeCode);
            public string Description { get; set; }
            public string ProjectId { get; set; }

            public static RecordData5dType ParseType(string typeString)
            {
                // Parses case-insensitively; an unrecognised string maps to Invalid instead of
                // throwing.
                return Enum.TryParse(typeString, true, out RecordData5dType type)
                    ? type
                    : RecordData5dType.Invalid;
            }
        }

        /// <summary>
        /// The context is used to delete records. _records is the query that GetFullSelectedRecord
        /// searches for the full entity by id.
        /// </summary>
        private readonly Database5dContext _db;
        private readonly IQueryable<RecordData5d> _records;
        /// <summary>
        /// Holds every loaded record, whatever its project. RecordData is rebuilt from it, and
        /// deletion removes entries from it.
        /// </summary>
        private readonly List<RecordData5dDto> _allRecordData;

        public string ProjectName { get; }
        public string ProjectId { get; }
        /// <summary>
        /// When the project name is blank, GetProjectDisplayName puts a fixed placeholder text in
        /// its place.
        /// </summary>
        public string ProjectInfo => $"Проект CADLib: {GetProjectDisplayName()}; UID базы: {ProjectId}";

        /// <summary>
        /// Фильтры записей
        /// </summary>
        public IEnumerable<KeyValuePair<RecordData5dType, string>> RecordTypeFilters { get; }

        /// <summary>
        /// The three zip types get fixed labels here. Every other type uses its enum description.
        /// </summary>
        private static string GetTypeDescription(RecordData5dType type)
        {
            switch (type)
            {
                case RecordData5dType.InZip:
                    return "из проекта (zip)";
                case RecordData5dType.OutZip:
                    return "от сметчика (zip)";
                case RecordData5dType.OkZip:
                    return "загружено в проект (zip)";
                default:
                    // Для всех остальных типов возвращаем Description как есть
                    return type.GetDescription();
            }
        }

        public LoadFromDbViewModel(string docId, Database5dContext db) : this(string.Empty, docId, db)
        {
        }

        /// <summary>
        /// RefreshRecordData replaces this collection rather than modifying it, then raises its
        /// notification.
        /// </summary>
        public ObservableCollection<RecordData5dDto> RecordData { get; private set; }

        public ObservableCollection<RecordData5dDto> FilteredRecordData
        {
            get
            {
                // Invalid means no filter. Each of three base types also matches its zip-based
                // counterpart, e.g. IN also shows InZip.
                if (RecordTypeFilter == RecordData5dType.Invalid) //все таблицы
                    return RecordData;

                var filterTypes = new List<RecordData5dType> { RecordTypeFilter };

                if (RecordTypeFilter == RecordData5dType.OUT)
                    filterTypes.Add(RecordData5dType.OutZip);
                if (RecordTypeFilter == RecordData5dType.IN)
                    filterTypes.Add(RecordData5dType.InZip);
                if (RecordTypeFilter == RecordData5dType.OK)
                    filterTypes.Add(RecordData5dType.OkZip);

                // A new collection is built on every read, so each notification hands bindings a
                // fresh snapshot. Edits to that snapshot do not reach RecordData.
                return new ObservableCollection<RecordData5dDto>(
                    RecordData.Where(r => filterTypes.Contains(r.TypeCode)));
            }
        }

        private RecordData5dDto _selectedRecord;

        public RecordData5dDto SelectedRecord
        {
            get => _selectedRecord;
            set => Set(ref _selectedRecord, value);
        }

        private RecordData5dType _recordTypeFilter;
        private bool _showAllObjects;

        public RecordData5dType RecordTypeFilter
        {
            get => _recordTypeFilter;
            set
            {
                if (Set(ref _recordTypeFilter, value))
                {
                    OnPropertyChanged(nameof(FilteredRecordData));
                    Log.Information("Изменен фильтр записей БД. CADLibProjectId={CADLibProjectId}, RecordTypeFilter={RecordTypeFilter}, VisibleRecords={VisibleRecords}", ProjectId, RecordTypeFilter, FilteredRecordData.Count);
                }
            }

        }

        public bool ShowAllObjects
        {
            get => _showAllObjects;
            set
            {
                if (Set(ref _showAllObjects, value))
                {
                    // RecordData is rebuilt first, so the logged count matches the new setting.
                    // The project id column is shown only while records from other projects can
                    // appear.
                    RefreshRecordData();
                    OnPropertyChanged(nameof(ProjectIdColumnVisibility));
                    Log.Information("Изменен режим показа записей БД. CADLibDatabaseUid={CADLibDatabaseUid}, ShowAllObjects={ShowAllObjects}, VisibleRecords={VisibleRecords}", ProjectId, ShowAllObjects, FilteredRecordData.Count);
                }
            }
        }

        public Visibility ProjectIdColumnVisibility => ShowAllObjects ? Visibility.Visible : Visibility.Collapsed;

        #region Commands

        public ICommand RemoveSelectedRecord { get; }

        #endregion

        /// <summary>
        /// Returns null when nothing is selected or the query has no record with that id; the
        /// second case also logs a warning. On success it logs the identities of both the record
        /// and the current project.
        /// </summary>
        public RecordData5d GetFullSelectedRecord()
        {
            if (SelectedRecord == null)
            {
                return null;
            }

            // Searches _records by the DTO's id, so the returned entity comes from the query and
            // not from the cached DTO.
            var selectedRecord = _records.FirstOrDefault(x => x.id == SelectedRecord.Id);
            if (selectedRecord == null)
            {
                Log.Warning("Выбранная запись не найдена. RecordId={RecordId}, CADLibDatabaseUid={CADLibDatabaseUid}", SelectedRecord.Id, ProjectId);
                return null;
            }

            Log.Information(
                "Выбрана запись для загрузки. RecordId={RecordId}, RecordProjectName={RecordProjectName}, RecordProjectId={RecordProjectId}, CADLibProjectName={CADLibProjectName}, CADLibProjectId={CADLibProjectId}, RecordType={RecordType}, RecordUser={RecordUser}, RecordDateTime={RecordDateTime}",
                selectedRecord.id,
                selectedRecord.ProjectName,
                selectedRecord.ProjectId,
                ProjectName,
                ProjectId,
                selectedRecord.Type,
                selectedRecord.UserName,
                selectedRecord.DateTime);

            return selectedRecord;
        }

        private string GetProjectDisplayName()
        {
            return string.IsNullOrWhiteSpace(ProjectName)
                ? "название не задано"
                : ProjectName;
        }

        private void RefreshRecordData()
        {
            // The remembered id is looked up again in the rebuilt list. The record stays selected
            // if it is still visible, and the selection is cleared otherwise. Example: turning
            // ShowAllObjects off while another project's record is selected sets SelectedRecord to
            // null.
            var selectedRecordId = SelectedRecord?.Id;
            var visibleRecords = _allRecordData
                .Where(record => ShouldShowRecord(record.ProjectId, ProjectId, ShowAllObjects));

            RecordData = new ObservableCollection<RecordData5dDto>(visibleRecords);
            SelectedRecord = selectedRecordId.HasValue
                ? RecordData.FirstOrDefault(record => record.Id == selectedRecordId.Value)
                : null;

            // Both notifications are raised because FilteredRecordData is derived from RecordData.
            OnPropertyChanged(nameof(RecordData));
            OnPropertyChanged(nameof(FilteredRecordData));
        }

        private static bool ProjectIdsEqual(string first, string second)
        {
            return CadLibDatabaseIdentity.IdentifiersEqual(first, second);
        }

        private static bool ShouldShowRecord(string recordProjectId, string currentProjectId, bool showAllObjects)
        {
            // With ShowAllObjects on, every record passes. Otherwise only records whose project id
            // matches by CadLibDatabaseIdentity.IdentifiersEqual pass.
            return showAllObjects || ProjectIdsEqual(recordProjectId, currentProjectId);
        }

        #region Commands impl

        /// <summary>
        /// Applying needs a selected record. Deleting reuses this rule through
        /// CanRemoveSelectedRecord.
        /// </summary>
        protected override bool CanApply(object o) => SelectedRecord != null;

        private void OnRemoveRecord()
        {
            // Nothing happens without a selection, or when the user answers No to the prompt
            // warning that deletion cannot be undone.
            if (SelectedRecord == null)
                return;
            if (MessageBox.Show("Удалить выбранную запись?\n\nВнимание! Отмена данной операции невозможна!",
                Constants.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    var fullRecord = GetFullSelectedRecord();
                    // The database delete must succeed before the cached list is changed, so a
                    // failure leaves the list showing the record. A row already gone from the
                    // database is only dropped from the list.
                    if (fullRecord != null)
                    {
                        _db.RecordData.Remove(fullRecord);
                        _db.SaveChanges();
                    }
                    // This runs while SelectedRecord is still set, because the predicate reads its
                    // Id during the call. Clearing the selection first would make the predicate
                    // dereference null.
                    _allRecordData.RemoveAll(item => item.Id == SelectedRecord.Id);
                    SelectedRecord = null;
                    // Rebuilds RecordData and FilteredRecordData from the reduced list, so the
                    // deleted row disappears.
                    RefreshRecordData();
                }
                catch (Exception ex)
                {
                    // The failure is logged and shown to the user together with the exception
                    // message.
                    Log.Error(ex, "Failed to remove record from DB");
                    MessageBox.Show("Не удалось удалить запись из базы данных!\n" + ex.Message,
                                    Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Stop);
                }
            }
        }

        private void OnRemoveSelectedRecord(object o)
        {
            OnRemoveRecord();
        }

        private bool CanRemoveSelectedRecord(object o)
        {
            return CanApply(o);
        }

        #endregion
    }
}
