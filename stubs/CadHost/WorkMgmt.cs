// Stand-in of the CAD host (not the host itself): the work-management module's data. The plug-in
// reaches it by reflection only, so member names and shapes follow what that reflection reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CADLibKernel;

namespace CADLibWorkMgmt
{
    public enum AttrType
    {
        Text,
        Real,
        Date,
    }

    public class CustomAttr
    {
        // Id stays the first int member: attribute keys are taken from it.
        public int Id { get; set; }
        public Guid Identity { get; set; }
        public string SysName { get; set; }
        public string Caption { get; set; }
        public AttrType DataType { get; set; }
    }

    public class Work
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public DateTime Start { get; set; }
        public DateTime Finish { get; set; }
        public double DurationDays { get; set; }
        public List<int> ObjectIds { get; set; } = new List<int>();
        /// <summary>Custom attribute values by attribute id.</summary>
        public Dictionary<int, object> CustomValues { get; } = new Dictionary<int, object>();
    }

    public class Project
    {
        public string Name { get; set; }
        public List<Work> Works { get; } = new List<Work>();
        public List<CustomAttr> CustomAttributes { get; } = new List<CustomAttr>();
    }

    /// <summary>The works model; every change is written to the model file.</summary>
    public class WorkMgmtModel
    {
        private readonly ModelStore _store;

        internal WorkMgmtModel(ModelStore store)
        {
            _store = store;
            if (!store.WorkProjects.Any())
                store.WorkProjects.Add(new Project { Name = store.Name });
        }

        public List<Project> Projects => _store.WorkProjects;

        public int AddCustomAttribute(Project project, string sysName, AttrType dataType, string caption)
        {
            var attribute = new CustomAttr
            {
                Id = ModelStore.NextId(Projects.SelectMany(p => p.CustomAttributes), a => a.Id),
                Identity = Guid.NewGuid(),
                SysName = sysName,
                Caption = caption,
                DataType = dataType,
            };
            project.CustomAttributes.Add(attribute);
            _store.Save();
            return attribute.Id;
        }

        public void UpdateCustomAttribute(int id, string sysName, string caption)
        {
            var attribute = FindAttribute(id) ?? throw new ArgumentException($"No custom attribute with id {id}.");
            attribute.SysName = sysName;
            attribute.Caption = caption;
            _store.Save();
        }

        /// <summary>Deletes the attribute with its values; false when there is none.</summary>
        public bool DeleteCustomAttribute(int id)
        {
            var attribute = FindAttribute(id);
            if (attribute == null)
                return false;
            foreach (var project in Projects)
            {
                project.CustomAttributes.Remove(attribute);
                foreach (var work in project.Works)
                    work.CustomValues.Remove(id);
            }

            _store.Save();
            return true;
        }

        /// <summary>Sets the work's value of the attribute; null, "" or DBNull clears it.</summary>
        public void UpdateCustomValue(int workId, int attributeId, object value)
        {
            var work = Projects.SelectMany(p => p.Works).FirstOrDefault(w => w.Id == workId) ?? throw new ArgumentException($"No work with id {workId}.");
            var attribute = FindAttribute(attributeId) ?? throw new ArgumentException($"No custom attribute with id {attributeId}.");
            if (value == null || value is DBNull || value is string text && text.Length == 0)
                work.CustomValues.Remove(attributeId);
            else if (attribute.DataType == AttrType.Real)
                work.CustomValues[attributeId] = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            else if (attribute.DataType == AttrType.Date)
                work.CustomValues[attributeId] = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            else
                work.CustomValues[attributeId] = Convert.ToString(value, CultureInfo.InvariantCulture);
            _store.Save();
        }

        private CustomAttr FindAttribute(int id) => Projects.SelectMany(p => p.CustomAttributes).FirstOrDefault(a => a.Id == id);
    }

    public class WorkMgmtAdapter
    {
        public WorkMgmtModel WorkModel { get; internal set; }
    }
}
