using System.Collections.Generic;
using CADLib;
using CADLibKernel;

namespace CadLib5dPlugin.CadLibUtils
{
    /// <summary>
    /// The host calls that the plug-in makes in one form whatever the host's version.
    /// </summary>
    internal static class CadLibApiCompatibility
    {
        /// <summary>
        /// One filter condition: a parameter id (-2 is the object's category caption), an operator
        /// ("=", "!=", "задан") and a value.
        /// </summary>
        public static CLibFilterItem CreateFilterItem(int paramDefId, string operation, string value)
        {
            return new CLibFilterItem(paramDefId, operation, value);
        }

        /// <summary>
        /// The direct children of the object.
        /// </summary>
        public static IEnumerable<CLibObjectInfo> GetChildObjects(CADLibrary library, CLibObjectInfo parent)
        {
            return library.GetChildObjects(parent);
        }
    }
}
