using System.Collections.Generic;
using System.Linq;
using CADLibKernel;

namespace CadLib5dPlugin.CadLibUtils
{
    /// <summary>
    /// Picks the heading of the project's disciplines hierarchy that an object belongs to.
    /// </summary>
    internal static class CadLibHierarchyResolver
    {
        /// <summary>
        /// The name of the deepest of the linked headings: one that is no ancestor of another
        /// linked heading (ancestors are followed through idParentObject in headingsById). Null
        /// when no linked heading is known.
        /// </summary>
        public static string FindLowestHierarchyName(int[] linkedHeadingIds, Dictionary<int, CLibObjectInfo> headingsById)
        {
            var linked = linkedHeadingIds.Where(headingsById.ContainsKey).Distinct().ToList();
            var ancestors = new HashSet<int>();
            foreach (var id in linked)
            {
                // The visited set ends the walk on a cycle in the parent chain.
                var visited = new HashSet<int> { id };
                var parentId = headingsById[id].idParentObject;
                while (headingsById.ContainsKey(parentId) && visited.Add(parentId))
                {
                    ancestors.Add(parentId);
                    parentId = headingsById[parentId].idParentObject;
                }
            }

            return linked.Where(id => !ancestors.Contains(id)).Select(id => headingsById[id].Name).FirstOrDefault();
        }
    }
}
