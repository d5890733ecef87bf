// Stand-in of the CAD host (not the host itself): the library facade that the plug-in is given.
using System.Collections.Generic;
using System.Linq;
using CADLibKernel;
using CSAppServices;

namespace CADLib
{
    public class CADLibrary : CADLibraryBase
    {
        /// <summary>Opens the model file; every change is written back to it.</summary>
        public CADLibrary(string modelFile) : base(modelFile)
        {
        }

        public string AppVersion => Store.AppVersion;

        /// <summary>The connection parameters of the library's database, from the model file. The
        /// stand-in's database is the model file itself: Database is its full path.</summary>
        public dbcp Dbcp
        {
            get
            {
                var c = Store.Connection;
                return new dbcpDBMSAuthentication
                {
                    DriverOrProviderName = (string)c.Attribute("driver") ?? string.Empty,
                    Server = new dbcpValue<string> { Value = (string)c.Attribute("server") ?? string.Empty },
                    Database = new dbcpValue<string> { Value = System.IO.Path.GetFullPath(Store.Path) },
                    NormUserName = (string)c.Attribute("user") ?? string.Empty,
                    Port = new dbcpValue<int> { Value = (int?)c.Attribute("port") ?? 0 },
                    Password = (string)c.Attribute("password"),
                };
            }
        }

        /// <summary>Object categories keyed by their caption.</summary>
        public SortedList<string, CLibCategoryInfo> GetCategoriesList()
        {
            var list = new SortedList<string, CLibCategoryInfo>();
            foreach (var category in Store.Categories)
                list.Add(category.Caption, new CLibCategoryInfo { idCategory = category.Id, mSysName = category.SysName });
            return list;
        }

        /// <param name="withParams">The stand-in's category info carries names only.</param>
        /// <param name="withTemplates">The stand-in's category info carries names only.</param>
        /// <param name="withIcon">The stand-in's category info carries names only.</param>
        public CLibCategoryFullInfo GetCategoryInfo(int idCategory, bool withParams, bool withTemplates, bool withIcon)
        {
            var category = Store.FindCategory(idCategory);
            return category == null ? null : new CLibCategoryFullInfo { mSysName = category.SysName, mCaption = category.Caption };
        }
    }

    /// <summary>The library of a 3D window: it knows which objects the window shows.</summary>
    public class CAD3DLibrary : CADLibrary
    {
        internal HashSet<int> ShownObjectIds = new HashSet<int>();

        public CAD3DLibrary(string modelFile) : base(modelFile)
        {
        }

        public IEnumerable<int> GetCurrentViewObjects() => ShownObjectIds.ToList();
    }
}

namespace CADLib.Forms
{
    /// <summary>Marks a form that the host may dock; the id names its place.</summary>
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class DockableFormAttribute : System.Attribute
    {
        public DockableFormAttribute(string guid)
        {
            Guid = guid;
        }

        public string Guid { get; }
    }
}
