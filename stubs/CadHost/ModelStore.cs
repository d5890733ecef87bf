// Stand-in of the CAD host (not the host itself): the host's model, held in memory and kept in a
// plain XML model file that is written back after every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CADLibWorkMgmt;

namespace CADLibKernel
{
    internal sealed class ModelStore
    {
        internal sealed class Category
        {
            public int Id;
            public string SysName, Caption;
            public readonly Dictionary<int, string> Template = new Dictionary<int, string>();
        }

        internal sealed class ParamDef
        {
            public int Id, Type, MeasureUnit, MeasureUnitBase;
            public string Name, Caption, DefaultValue, DefaultComment;
            public bool System;
            public List<string> Categories = new List<string>();
        }

        internal sealed class Value
        {
            public string Text, Comment;
        }

        internal sealed class Obj
        {
            public int Id, Parent, Category;
            public Guid Uid;
            public string Name;
            public readonly Dictionary<int, Value> Values = new Dictionary<int, Value>();
        }

        internal sealed class RelType
        {
            public int Id;
            public string Name, Caption;
            public bool Hard1, Hard2;
        }

        internal sealed class Link
        {
            public int Type, Id1, Id2;
        }

        internal sealed class FileRec
        {
            public int Id, Object;
            public Guid Uid;
            public string Name, Category;
            public byte[] Data;
        }

        public string Path;
        public string Name, AppVersion, StructureDataGroupParam;
        public int ProjectObjectId;
        public XElement Connection = new XElement("Connection");
        public readonly List<XElement> MeasureUnits = new List<XElement>();
        /// <summary>The columns of the MeasureUnits table; a row leaves out its null ones.</summary>
        public string[] MeasureUnitColumns = new string[0];
        public readonly List<Category> Categories = new List<Category>();
        public readonly List<string> ParamCategories = new List<string>();
        public readonly List<ParamDef> ParamDefs = new List<ParamDef>();
        public readonly List<Obj> Objects = new List<Obj>();
        public readonly List<RelType> RelTypes = new List<RelType>();
        public readonly List<Link> Links = new List<Link>();
        public readonly List<FileRec> Files = new List<FileRec>();
        public readonly List<Project> WorkProjects = new List<Project>();

        /// <summary>Raised after every save, so views of the model can show the change.</summary>
        public event EventHandler Changed;

        public Obj FindObject(int id) => Objects.FirstOrDefault(o => o.Id == id);

        public ParamDef FindParamDef(int id) => ParamDefs.FirstOrDefault(p => p.Id == id);

        public ParamDef FindParamDef(string name) =>
            ParamDefs.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public Category FindCategory(int id) => Categories.FirstOrDefault(c => c.Id == id);

        public static int NextId<T>(IEnumerable<T> items, Func<T, int> id) => items.Select(id).DefaultIfEmpty(0).Max() + 1;

        public static ModelStore Load(string path)
        {
            var root = XDocument.Load(path).Root;
            var store = new ModelStore
            {
                Path = path,
                Name = (string)root.Attribute("name") ?? string.Empty,
                AppVersion = (string)root.Attribute("appVersion") ?? "3.1.0",
                ProjectObjectId = (int?)root.Attribute("projectObject") ?? 0,
                StructureDataGroupParam = (string)root.Attribute("structureDataGroupParam") ?? "SYS_GROUP",
            };
            store.Connection = root.Element("Connection") ?? store.Connection;
            store.MeasureUnits.AddRange(Items(root, "MeasureUnits"));
            store.MeasureUnitColumns = ((string)root.Element("MeasureUnits")?.Attribute("columns") ?? string.Empty)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var e in Items(root, "Categories"))
            {
                var category = new Category { Id = (int)e.Attribute("id"), SysName = (string)e.Attribute("sysName"), Caption = (string)e.Attribute("caption") };
                foreach (var p in e.Elements("Param"))
                    category.Template[(int)p.Attribute("def")] = (string)p.Attribute("value");
                store.Categories.Add(category);
            }
            store.ParamCategories.AddRange(Items(root, "ParamCategories").Select(e => (string)e.Attribute("name")));
            foreach (var e in Items(root, "ParamDefs"))
            {
                store.ParamDefs.Add(new ParamDef
                {
                    Id = (int)e.Attribute("id"),
                    Name = (string)e.Attribute("name"),
                    Caption = (string)e.Attribute("caption"),
                    Type = (int?)e.Attribute("type") ?? 16,
                    MeasureUnit = (int?)e.Attribute("measureUnit") ?? 0,
                    MeasureUnitBase = (int?)e.Attribute("measureUnitBase") ?? 0,
                    DefaultValue = (string)e.Attribute("default"),
                    DefaultComment = (string)e.Attribute("defaultComment"),
                    System = (bool?)e.Attribute("system") ?? false,
                    Categories = ((string)e.Attribute("categories") ?? string.Empty)
                        .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToList(),
                });
            }
            foreach (var e in Items(root, "Objects"))
            {
                var obj = new Obj
                {
                    Id = (int)e.Attribute("id"),
                    Uid = (Guid?)e.Attribute("uid") ?? Guid.NewGuid(),
                    Name = (string)e.Attribute("name"),
                    Parent = (int?)e.Attribute("parent") ?? 0,
                    Category = (int?)e.Attribute("category") ?? 0,
                };
                foreach (var p in e.Elements("Param"))
                    obj.Values[(int)p.Attribute("def")] = new Value { Text = (string)p.Attribute("value"), Comment = (string)p.Attribute("comment") };
                store.Objects.Add(obj);
            }
            foreach (var e in Items(root, "RelationTypes"))
            {
                store.RelTypes.Add(new RelType
                {
                    Id = (int)e.Attribute("id"),
                    Name = (string)e.Attribute("name"),
                    Caption = (string)e.Attribute("caption"),
                    Hard1 = (bool?)e.Attribute("hardLink1") ?? false,
                    Hard2 = (bool?)e.Attribute("hardLink2") ?? false,
                });
            }
            foreach (var e in Items(root, "Links"))
                store.Links.Add(new Link { Type = (int)e.Attribute("type"), Id1 = (int)e.Attribute("id1"), Id2 = (int)e.Attribute("id2") });
            foreach (var e in Items(root, "Files"))
            {
                store.Files.Add(new FileRec
                {
                    Id = (int)e.Attribute("id"),
                    Uid = (Guid?)e.Attribute("uid") ?? Guid.NewGuid(),
                    Name = (string)e.Attribute("name"),
                    Category = (string)e.Attribute("category"),
                    Object = (int?)e.Attribute("object") ?? 0,
                    Data = (string)e.Attribute("encoding") == "base64" ? Convert.FromBase64String(e.Value) : Encoding.UTF8.GetBytes(e.Value),
                });
            }
            foreach (var e in root.Elements("Works"))
                store.WorkProjects.Add(LoadWorks(e));
            return store;
        }

        private static IEnumerable<XElement> Items(XElement root, string name) =>
            root.Element(name)?.Elements() ?? Enumerable.Empty<XElement>();

        private static Project LoadWorks(XElement e)
        {
            var project = new Project { Name = (string)e.Attribute("name") };
            foreach (var a in e.Elements("Attribute"))
            {
                project.CustomAttributes.Add(new CustomAttr
                {
                    Id = (int)a.Attribute("id"),
                    Identity = (Guid?)a.Attribute("identity") ?? Guid.NewGuid(),
                    SysName = (string)a.Attribute("sysName"),
                    Caption = (string)a.Attribute("caption"),
                    DataType = (AttrType)Enum.Parse(typeof(AttrType), (string)a.Attribute("type") ?? "Text"),
                });
            }
            foreach (var w in e.Elements("Work"))
            {
                var work = new Work
                {
                    Id = (int)w.Attribute("id"),
                    Code = (string)w.Attribute("code"),
                    Name = (string)w.Attribute("name"),
                    Start = (DateTime?)w.Attribute("start") ?? DateTime.Today,
                    Finish = (DateTime?)w.Attribute("finish") ?? DateTime.Today,
                    DurationDays = (double?)w.Attribute("duration") ?? 1d,
                    ObjectIds = ((string)w.Attribute("objects") ?? string.Empty)
                        .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList(),
                };
                foreach (var v in w.Elements("Value"))
                {
                    var attribute = project.CustomAttributes.First(a => a.Id == (int)v.Attribute("attribute"));
                    work.CustomValues[attribute.Id] = ParseValue(attribute.DataType, v.Value);
                }
                project.Works.Add(work);
            }
            return project;
        }

        internal static object ParseValue(AttrType type, string text)
        {
            switch (type)
            {
                case AttrType.Real:
                    return double.Parse(text, CultureInfo.InvariantCulture);
                case AttrType.Date:
                    return DateTime.Parse(text, CultureInfo.InvariantCulture);
                default:
                    return text;
            }
        }

        internal static string FormatValue(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>Writes the whole model back to its file and tells the views.</summary>
        public void Save()
        {
            var root = new XElement("Model",
                new XAttribute("name", Name ?? string.Empty),
                new XAttribute("appVersion", AppVersion),
                new XAttribute("projectObject", ProjectObjectId),
                new XAttribute("structureDataGroupParam", StructureDataGroupParam),
                Connection,
                new XElement("MeasureUnits", new XAttribute("columns", string.Join(" ", MeasureUnitColumns)), MeasureUnits),
                new XElement("Categories", Categories.Select(c => new XElement("Category",
                    new XAttribute("id", c.Id), new XAttribute("sysName", c.SysName), new XAttribute("caption", c.Caption ?? string.Empty),
                    c.Template.Select(t => new XElement("Param", new XAttribute("def", t.Key), new XAttribute("value", t.Value ?? string.Empty)))))),
                new XElement("ParamCategories", ParamCategories.Select(c => new XElement("ParamCategory", new XAttribute("name", c)))),
                new XElement("ParamDefs", ParamDefs.Select(p => new XElement("ParamDef",
                    new XAttribute("id", p.Id), new XAttribute("name", p.Name), new XAttribute("caption", p.Caption ?? string.Empty),
                    new XAttribute("type", p.Type),
                    p.MeasureUnit > 0 ? new XAttribute("measureUnit", p.MeasureUnit) : null,
                    p.MeasureUnitBase > 0 ? new XAttribute("measureUnitBase", p.MeasureUnitBase) : null,
                    p.DefaultValue != null ? new XAttribute("default", p.DefaultValue) : null,
                    p.DefaultComment != null ? new XAttribute("defaultComment", p.DefaultComment) : null,
                    p.System ? new XAttribute("system", true) : null,
                    new XAttribute("categories", string.Join(";", p.Categories))))),
                new XElement("Objects", Objects.Select(o => new XElement("Object",
                    new XAttribute("id", o.Id), new XAttribute("uid", o.Uid), new XAttribute("name", o.Name ?? string.Empty),
                    new XAttribute("parent", o.Parent), new XAttribute("category", o.Category),
                    o.Values.Select(v => new XElement("Param", new XAttribute("def", v.Key), new XAttribute("value", v.Value.Text ?? string.Empty),
                        v.Value.Comment != null ? new XAttribute("comment", v.Value.Comment) : null))))),
                new XElement("RelationTypes", RelTypes.Select(r => new XElement("RelationType",
                    new XAttribute("id", r.Id), new XAttribute("name", r.Name ?? string.Empty), new XAttribute("caption", r.Caption ?? string.Empty),
                    new XAttribute("hardLink1", r.Hard1), new XAttribute("hardLink2", r.Hard2)))),
                new XElement("Links", Links.Select(l => new XElement("Link",
                    new XAttribute("type", l.Type), new XAttribute("id1", l.Id1), new XAttribute("id2", l.Id2)))),
                new XElement("Files", Files.Select(SaveFile)),
                WorkProjects.Select(SaveWorks));
            new XDocument(root).Save(Path);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private static XElement SaveFile(FileRec f)
        {
            // Text files stay readable in the model file; anything else is kept as base64.
            var text = Encoding.UTF8.GetString(f.Data ?? new byte[0]);
            var isText = Encoding.UTF8.GetBytes(text).SequenceEqual(f.Data ?? new byte[0])
                         && text.All(ch => ch >= ' ' || ch == '\r' || ch == '\n' || ch == '\t') && text.IndexOf('\uFEFF') < 0;
            return new XElement("File",
                new XAttribute("id", f.Id), new XAttribute("uid", f.Uid), new XAttribute("name", f.Name ?? string.Empty),
                new XAttribute("category", f.Category ?? string.Empty), new XAttribute("object", f.Object),
                isText ? (object)new XCData(text) : new XAttribute("encoding", "base64"),
                isText ? null : Convert.ToBase64String(f.Data));
        }

        private static XElement SaveWorks(Project project)
        {
            return new XElement("Works", new XAttribute("name", project.Name ?? string.Empty),
                project.CustomAttributes.Select(a => new XElement("Attribute",
                    new XAttribute("id", a.Id), new XAttribute("identity", a.Identity), new XAttribute("sysName", a.SysName ?? string.Empty),
                    new XAttribute("caption", a.Caption ?? string.Empty), new XAttribute("type", a.DataType))),
                project.Works.Select(w => new XElement("Work",
                    new XAttribute("id", w.Id), new XAttribute("code", w.Code ?? string.Empty), new XAttribute("name", w.Name ?? string.Empty),
                    new XAttribute("start", w.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    new XAttribute("finish", w.Finish.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    new XAttribute("duration", FormatValue(w.DurationDays)),
                    new XAttribute("objects", string.Join(" ", w.ObjectIds)),
                    w.CustomValues.Select(v => new XElement("Value", new XAttribute("attribute", v.Key), FormatValue(v.Value))))));
        }
    }
}
