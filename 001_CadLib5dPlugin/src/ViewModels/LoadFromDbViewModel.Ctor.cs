using Valbevel.Common.Utils;
using Valbevel.Common5d.Infrastructure.Database5d;
using Valbevel.CommonUI.Mvvm;
using System.Linq;

namespace CadLib5dPlugin.ViewModels
{
    public partial class LoadFromDbViewModel
    {
        public LoadFromDbViewModel(string projectName, string docId, Database5dContext db)
        {
            _db = db;
            _records = db.RecordData;
            ProjectName = projectName;
            ProjectId = docId;
            RecordTypeFilters = new[] { RecordData5dType.Invalid, RecordData5dType.IN, RecordData5dType.OUT, RecordData5dType.OK }
                .ToDictionary(type => type, type => type.GetDescription());
            RemoveSelectedRecord = new RelayCommand(OnRemoveSelectedRecord, CanRemoveSelectedRecord);
            // Only the shown columns are read, and the type is parsed after the query, so the
            // record XML is not loaded and an unknown type name reads as the "all" type.
            _allRecordData = _records
                .Select(r => new { r.id, r.DateTime, r.UserName, r.TypeString, r.Description, r.ProjectId })
                .AsEnumerable()
                .Select(r => new RecordData5dDto
                {
                    Id = r.id,
                    DateTime = r.DateTime,
                    UserName = r.UserName,
                    TypeCode = RecordData5dDto.ParseType(r.TypeString),
                    Description = r.Description,
                    ProjectId = r.ProjectId
                })
                .ToList();
            RefreshRecordData();
        }
    }
}
