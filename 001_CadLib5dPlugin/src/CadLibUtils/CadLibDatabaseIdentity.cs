using System;
using System.Collections.Generic;
using System.Linq;
using CADLib;

namespace CadLib5dPlugin.CadLibUtils
{
    /// <summary>
    /// The identity of the open CADLib database: the UID of its project object. It is written into
    /// 5D documents and database records, and records are matched to the project by it.
    /// </summary>
    internal static class CadLibDatabaseIdentity
    {
        public static string GetDatabaseUid(CADLibrary library)
        {
            return library.GetProjectObject().UID.ToString();
        }

        /// <summary>
        /// The forms the identity may have been written in: plain and in braces.
        /// </summary>
        public static IReadOnlyCollection<string> GetDatabaseUidAliases(CADLibrary library)
        {
            var uid = library.GetProjectObject().UID;
            return new[] { uid.ToString("D"), uid.ToString("B") };
        }

        /// <summary>
        /// Equal when both name the same identity, ignoring case, braces and surrounding blanks; a
        /// blank identity equals nothing.
        /// </summary>
        public static bool IdentifiersEqual(string first, string second)
        {
            var a = Normalize(first);
            var b = Normalize(second);
            return a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string id)
        {
            return (id ?? string.Empty).Trim().Trim('{', '}').Trim();
        }
    }
}
