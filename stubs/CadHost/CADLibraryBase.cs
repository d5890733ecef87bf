// Stand-in of the CAD host (not the host itself): the library kernel, working on the model file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using mstManagedAPI;

namespace CADLibKernel
{
    public abstract class CADLibraryBase
    {
        public class ObjectRelationType
        {
            public ObjectRelationType(int id)
            {
                Id = id;
            }

            public int Id { get; set; }
            public string Name { get; set; }
            public string Caption { get; set; }
            public bool IsHardLink1 { get; set; }
            public bool IsHardLink2 { get; set; }
        }

        public class ParamDef2
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Caption { get; set; }
        }

        public class ParamValue
        {
            public ParamDef2 ParamDef { get; set; }
            public object Value { get; set; }
            public string Comment { get; set; }
        }

        internal readonly ModelStore Store;

        protected CADLibraryBase(string modelFile)
        {
            Store = ModelStore.Load(modelFile);
        }

        // ---- objects ----

        public CLibObjectInfo GetProjectObject() =>
            ToInfo(Store.FindObject(Store.ProjectObjectId) ?? throw new InvalidOperationException("The model has no project object."));

        public string GetProjectName() => Store.Name;

        public string GetObjectUIDById(int id) =>
            (Store.FindObject(id) ?? throw new ArgumentException($"No object with id {id}.")).Uid.ToString();

        /// <param name="idLibrary">0 = the open library (the stand-in has no other).</param>
        public long GetObjectIdByUID(string uid, int idLibrary)
        {
            return Guid.TryParse(uid, out var guid) ? Store.Objects.FirstOrDefault(o => o.Uid == guid)?.Id ?? -1 : -1;
        }

        public IEnumerable<CLibObjectInfo> GetLibraryObjects(IEnumerable<int> ids)
        {
            var wanted = new HashSet<int>(ids);
            return Store.Objects.Where(o => wanted.Contains(o.Id)).Select(ToInfo).ToList();
        }

        public IEnumerable<CLibObjectInfo> GetLibraryObjectsByCategory(string categorySysName)
        {
            var category = Store.Categories.FirstOrDefault(c => string.Equals(c.SysName, categorySysName, StringComparison.OrdinalIgnoreCase));
            return Store.Objects.Where(o => category != null && o.Category == category.Id).Select(ToInfo).ToList();
        }

        public IEnumerable<CLibObjectInfo> GetChildObjects(CLibObjectInfo parent) =>
            Store.Objects.Where(o => o.Parent == parent.idObject).Select(ToInfo).ToList();

        /// <summary>Creates the object in its category, with the category's template values, and
        /// fills idObject and UID of the given info.</summary>
        /// <param name="interactive">The stand-in never asks the user.</param>
        public void CreateObjectByTemplate(CLibObjectInfo info, bool interactive)
        {
            var category = Store.FindCategory(info.idObjectCategory) ?? throw new ArgumentException($"No category with id {info.idObjectCategory}.");
            var obj = new ModelStore.Obj
            {
                Id = ModelStore.NextId(Store.Objects, o => o.Id),
                Uid = info.UID == Guid.Empty ? Guid.NewGuid() : info.UID,
                Name = info.Name,
                Parent = info.idParentObject,
                Category = category.Id,
            };
            foreach (var value in category.Template)
                obj.Values[value.Key] = new ModelStore.Value { Text = value.Value };
            Store.Objects.Add(obj);
            info.idObject = obj.Id;
            info.UID = obj.Uid;
            Store.Save();
        }

        /// <summary>Deletes the objects with their children, their parameters and links. Attached
        /// files stay until DeleteFile.</summary>
        public void DeleteObjects(List<CLibObjectInfo> objects)
        {
            var ids = new HashSet<int>(objects.Select(o => o.idObject));
            int count;
            do
            {
                count = ids.Count;
                ids.UnionWith(Store.Objects.Where(o => ids.Contains(o.Parent)).Select(o => o.Id));
            } while (ids.Count != count);

            Store.Objects.RemoveAll(o => ids.Contains(o.Id));
            Store.Links.RemoveAll(l => ids.Contains(l.Id1) || ids.Contains(l.Id2));
            foreach (var work in Store.WorkProjects.SelectMany(p => p.Works))
                work.ObjectIds.RemoveAll(ids.Contains);
            Store.Save();
        }

        // ---- filters ----

        public CLibFilter CreateFilter(List<CLibFilterItem> items, bool withChildren = false) =>
            new CLibFilter { Items = items ?? new List<CLibFilterItem>(), WithChildren = withChildren };

        public List<CLibObjectInfo> GetObjectsList(CLibFilter filter) =>
            Store.Objects.Where(o => (filter.WithChildren || o.Parent == 0) && filter.Items.All(item => Matches(o, item)))
                .Select(ToInfo).ToList();

        private bool Matches(ModelStore.Obj obj, CLibFilterItem item)
        {
            string value;
            if (item.idParamDef == -2)
                value = Store.FindCategory(obj.Category)?.Caption;
            else if (item.idParamDef > 0)
                value = obj.Values.TryGetValue(item.idParamDef, out var v) ? v.Text : null;
            else
                throw new ArgumentException($"Unknown filter field {item.idParamDef}.");

            switch (item.Operation)
            {
                case "=":
                    return string.Equals(value ?? string.Empty, item.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                case "!=":
                    return !string.Equals(value ?? string.Empty, item.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                case "задан":
                    return !string.IsNullOrEmpty(value);
                default:
                    throw new ArgumentException($"Unknown filter operator \"{item.Operation}\".");
            }
        }

        // ---- parameter definitions and values ----

        public int StructureDataGroupParamId => Store.FindParamDef(Store.StructureDataGroupParam)?.Id ?? -1;

        public CLibParamDefInfo GetParamDef(int paramDefId) => ToInfo(Store.FindParamDef(paramDefId));

        public CLibParamDefInfo GetParamDef(string name) => ToInfo(FindUserParamDef(name));

        public int GetParamDefId(string name) => FindUserParamDef(name)?.Id ?? -1;

        public int GetParamDefIdWithSystem(string systemName) => Store.FindParamDef(systemName)?.Id ?? -1;

        /// <summary>The parameter definitions a user sees; system ones are left out.</summary>
        public IEnumerable<CLibParamDefInfo> GetParamDefs() => Store.ParamDefs.Where(p => !p.System).Select(ToInfo).ToList();

        private ModelStore.ParamDef FindUserParamDef(string name)
        {
            var def = Store.FindParamDef(name);
            return def != null && !def.System ? def : null;
        }

        public Dictionary<string, CLibParamCategoryInfo> GetParamCategoriesList() =>
            Store.ParamCategories.ToDictionary(c => c.ToUpper(), c => new CLibParamCategoryInfo { mstrName = c });

        /// <summary>Adds the definition (name, caption, type, measure units, categories) and fills
        /// its midParamDef. A parameter category that the library lacks is added with it.</summary>
        public void AddParamDef(CLibParamDefInfo paramDef)
        {
            if (Store.FindParamDef(paramDef.mstrName) != null)
                throw new InvalidOperationException($"Parameter \"{paramDef.mstrName}\" is defined.");
            var categories = paramDef.mCategories.Select(c => c.mstrName).ToList();
            foreach (var category in categories.Where(c => !Store.ParamCategories.Contains(c, StringComparer.OrdinalIgnoreCase)))
                Store.ParamCategories.Add(category);
            paramDef.midParamDef = ModelStore.NextId(Store.ParamDefs, p => p.Id);
            Store.ParamDefs.Add(new ModelStore.ParamDef
            {
                Id = paramDef.midParamDef,
                Name = paramDef.mstrName,
                Caption = paramDef.mstrCaption,
                Type = paramDef.midType,
                MeasureUnit = paramDef.midMeasureUnit,
                MeasureUnitBase = paramDef.midMeasureUnitBase,
                DefaultValue = paramDef.mstrDefaultValue,
                DefaultComment = paramDef.mstrDefaultValueComment,
                Categories = categories,
            });
            Store.Save();
        }

        public void DeleteParamDef(CLibParamDefInfo paramDef)
        {
            Store.ParamDefs.RemoveAll(p => p.Id == paramDef.midParamDef);
            foreach (var obj in Store.Objects)
                obj.Values.Remove(paramDef.midParamDef);
            foreach (var category in Store.Categories)
                category.Template.Remove(paramDef.midParamDef);
            Store.Save();
        }

        public Dictionary<int, List<ParamValue>> GetObjectsParameters(IEnumerable<int> objectIds) =>
            GetObjectsParameters(objectIds, null);

        /// <summary>Values of the objects, only of the given definitions when a list is given. An
        /// object with no value gets no entry.</summary>
        public Dictionary<int, List<ParamValue>> GetObjectsParameters(IEnumerable<int> objectIds, List<int> paramDefIds)
        {
            var result = new Dictionary<int, List<ParamValue>>();
            foreach (var id in objectIds.Distinct())
            {
                var obj = Store.FindObject(id);
                if (obj == null)
                    continue;
                var values = obj.Values
                    .Where(v => paramDefIds == null || paramDefIds.Contains(v.Key))
                    .Select(v => ToParamValue(Store.FindParamDef(v.Key), v.Value))
                    .Where(v => v != null)
                    .ToList();
                if (values.Any())
                    result[id] = values;
            }

            return result;
        }

        /// <summary>Sets a value of the object with its comment; a null value removes it.</summary>
        public void SetParameter(CLibObjectInfo obj, string paramName, string value, string comment)
        {
            SetParameter(obj, paramName, value);
            var stored = Store.FindObject(obj.idObject);
            if (value != null && stored.Values.TryGetValue(Store.FindParamDef(paramName).Id, out var existing))
            {
                existing.Comment = comment;
                Store.Save();
            }
        }

        /// <summary>Sets a value of the object; null removes it.</summary>
        public void SetParameter(CLibObjectInfo obj, string paramName, string value)
        {
            var def = Store.FindParamDef(paramName) ?? throw new ArgumentException($"Parameter \"{paramName}\" is not defined.");
            var stored = Store.FindObject(obj.idObject) ?? throw new ArgumentException($"No object with id {obj.idObject}.");
            if (value == null)
                stored.Values.Remove(def.Id);
            else if (stored.Values.TryGetValue(def.Id, out var existing))
                existing.Text = value;
            else
                stored.Values[def.Id] = new ModelStore.Value { Text = value };
            Store.Save();
        }

        public void DeleteObjectParameters(List<idObject> objects, List<idParamDef> paramDefs)
        {
            foreach (var obj in objects.Select(o => Store.FindObject(o.Id)).Where(o => o != null))
                foreach (var def in paramDefs)
                    obj.Values.Remove(def.Id);
            Store.Save();
        }

        public Dictionary<int, Dictionary<string, object>> QueryParamDefs(int[] paramDefIds, string[] fieldNames)
        {
            var result = new Dictionary<int, Dictionary<string, object>>();
            foreach (var def in paramDefIds.Select(Store.FindParamDef).Where(d => d != null))
            {
                var fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["idParamDef"] = def.Id,
                    ["name"] = def.Name,
                    ["caption"] = def.Caption,
                    ["idType"] = def.Type,
                    ["idMeasureUnit"] = def.MeasureUnit,
                    ["idMeasureUnitBase"] = def.MeasureUnitBase,
                    ["sysNameMeasureUnit"] = MeasureUnitSysName(def.MeasureUnit),
                    ["sysNameMeasureUnitBase"] = MeasureUnitSysName(def.MeasureUnitBase),
                    ["defaultValue"] = def.DefaultValue,
                };
                result[def.Id] = fieldNames.ToDictionary(f => f,
                    f => fields.TryGetValue(f, out var v) ? v : throw new ArgumentException($"Invalid column name '{f}'."));
            }

            return result;
        }

        private string MeasureUnitSysName(int id) =>
            (string)Store.MeasureUnits.FirstOrDefault(u => (int?)u.Attribute("idMeasureUnit") == id)?.Attribute("sysname");

        /// <summary>Answers "select FIELD from TABLE where KEY=VALUE" from the model's tables
        /// (MeasureUnits); null when no row matches.</summary>
        public string SelectSingleString(string sql)
        {
            var match = Regex.Match(sql, @"^\s*select\s+(\w+)\s+from\s+(\w+)\s+where\s+(\w+)\s*=\s*'?([^']*?)'?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new NotSupportedException("The stand-in answers only \"select FIELD from TABLE where KEY=VALUE\": " + sql);
            if (!string.Equals(match.Groups[2].Value, "MeasureUnits", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"Invalid object name '{match.Groups[2].Value}'.");

            var rows = Store.MeasureUnits;
            var columns = new HashSet<string>(Store.MeasureUnitColumns, StringComparer.OrdinalIgnoreCase);
            foreach (var column in new[] { match.Groups[1].Value, match.Groups[3].Value })
                if (!columns.Contains(column))
                    throw new ArgumentException($"Invalid column name '{column}'.");

            var row = rows.FirstOrDefault(r => string.Equals((string)Attr(r, match.Groups[3].Value), match.Groups[4].Value, StringComparison.OrdinalIgnoreCase));
            return row == null ? null : (string)Attr(row, match.Groups[1].Value);
        }

        private static System.Xml.Linq.XAttribute Attr(System.Xml.Linq.XElement row, string name) =>
            row.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));

        // ---- relations ----

        public ObjectRelationType GetObjectRelationTypeByName(string name)
        {
            var type = Store.RelTypes.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            return type == null
                ? null
                : new ObjectRelationType(type.Id) { Name = type.Name, Caption = type.Caption, IsHardLink1 = type.Hard1, IsHardLink2 = type.Hard2 };
        }

        public void AddObjectRelationType(ref ObjectRelationType type)
        {
            var name = type.Name;
            if (Store.RelTypes.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Relation type \"{name}\" exists.");
            type.Id = ModelStore.NextId(Store.RelTypes, r => r.Id);
            Store.RelTypes.Add(new ModelStore.RelType { Id = type.Id, Name = type.Name, Caption = type.Caption, Hard1 = type.IsHardLink1, Hard2 = type.IsHardLink2 });
            Store.Save();
        }

        public void UpdateObjectRelationType(ref ObjectRelationType type)
        {
            var id = type.Id;
            var stored = Store.RelTypes.FirstOrDefault(r => r.Id == id) ?? throw new ArgumentException($"No relation type with id {id}.");
            stored.Name = type.Name;
            stored.Caption = type.Caption;
            stored.Hard1 = type.IsHardLink1;
            stored.Hard2 = type.IsHardLink2;
            Store.Save();
        }

        public void LinkObjects(int idObject1, int idObject2, ObjectRelationType type)
        {
            if (Store.FindObject(idObject1) == null || Store.FindObject(idObject2) == null)
                throw new ArgumentException($"No object with id {idObject1} or {idObject2}.");
            if (!Store.Links.Any(l => l.Type == type.Id && l.Id1 == idObject1 && l.Id2 == idObject2))
                Store.Links.Add(new ModelStore.Link { Type = type.Id, Id1 = idObject1, Id2 = idObject2 });
            Store.Save();
        }

        /// <summary>Ids of the objects linked to the object by links of the type, either way.</summary>
        public IEnumerable<int> GetLinkedObjects(int idObject, ObjectRelationType type) =>
            Store.Links.Where(l => l.Type == type.Id && (l.Id1 == idObject || l.Id2 == idObject))
                .Select(l => l.Id1 == idObject ? l.Id2 : l.Id1).ToList();

        // ---- files ----

        /// <param name="idVersion">0 = the current version (the stand-in keeps no other).</param>
        /// <param name="withParameters">The stand-in's result carries files only.</param>
        public CLibObjectData GetObject2(string uid, int idVersion, bool withParameters)
        {
            var id = (int)GetObjectIdByUID(uid, 0);
            if (id <= 0)
                return null;
            var data = new CLibObjectData();
            data.Files.AddRange(Store.Files.Where(f => f.Object == id).Select(f => ToDataFile(f, false)));
            return data;
        }

        public DataFile GetFileByGUID(string uid) => ToDataFile(FindFile(uid), true);

        public int GetFileIdByGUID(string uid) => FindFile(uid)?.Id ?? -1;

        public DataFile GetObjectFileFirst(int idObject, bool withData) =>
            ToDataFile(Store.Files.Where(f => f.Object == idObject).OrderBy(f => f.Id).FirstOrDefault(), withData);

        public void UploadObjectFile(int idObject, DataFile file)
        {
            if (Store.FindObject(idObject) == null)
                throw new ArgumentException($"No object with id {idObject}.");
            Store.Files.Add(new ModelStore.FileRec
            {
                Id = ModelStore.NextId(Store.Files, f => f.Id),
                Uid = file.UID == Guid.Empty ? Guid.NewGuid() : file.UID,
                Name = file.name,
                Category = file.category,
                Object = idObject,
                Data = file.Data ?? new byte[0],
            });
            Store.Save();
        }

        public void DeleteFile(int idFile)
        {
            Store.Files.RemoveAll(f => f.Id == idFile);
            Store.Save();
        }

        private ModelStore.FileRec FindFile(string uid) =>
            Guid.TryParse(uid, out var guid) ? Store.Files.FirstOrDefault(f => f.Uid == guid) : null;

        private static DataFile ToDataFile(ModelStore.FileRec file, bool withData) =>
            file == null ? null : new DataFile { name = file.Name, category = file.Category, UID = file.Uid, Data = withData ? file.Data : null };

        // ---- conversions ----

        internal static CLibObjectInfo ToInfo(ModelStore.Obj o) =>
            new CLibObjectInfo(o.Name) { idObject = o.Id, idParentObject = o.Parent, idObjectCategory = o.Category, UID = o.Uid };

        private static CLibParamDefInfo ToInfo(ModelStore.ParamDef p) =>
            p == null
                ? null
                : new CLibParamDefInfo
                {
                    midParamDef = p.Id,
                    mstrName = p.Name,
                    mstrCaption = p.Caption,
                    midType = p.Type,
                    midMeasureUnit = p.MeasureUnit,
                    midMeasureUnitBase = p.MeasureUnitBase,
                    mstrDefaultValue = p.DefaultValue,
                    mstrDefaultValueComment = p.DefaultComment,
                    mCategories = p.Categories.Select(c => new CLibParamCategoryInfo { mstrName = c }).ToList(),
                };

        private static ParamValue ToParamValue(ModelStore.ParamDef def, ModelStore.Value value)
        {
            if (def == null)
                return null;
            object typed = value.Text;
            if (def.Type == 2 && int.TryParse(value.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                typed = i;
            else if (def.Type == 3 && double.TryParse(value.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                typed = d;
            return new ParamValue
            {
                ParamDef = new ParamDef2 { Id = def.Id, Name = def.Name, Caption = def.Caption },
                Value = typed,
                Comment = value.Comment,
            };
        }
    }
}
