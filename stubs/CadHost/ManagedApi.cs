// Stand-in of the CAD host (not the host itself): the low-level database API.
using System.Collections.Generic;
using System.Linq;
using CADLibKernel;

namespace mstManagedAPI
{
    public class idObject
    {
        public readonly int Id;

        public idObject(int id)
        {
            Id = id;
        }
    }

    public class idParamDef
    {
        public readonly int Id;

        public idParamDef(int id)
        {
            Id = id;
        }
    }

    /// <summary>A link seen from a queried object: nKeyObjectId is the queried one.</summary>
    public class ObjectLink
    {
        public int nKeyObjectId;
        public int nLinkedObjectId;
    }

    public class LibDatabase
    {
        private readonly ModelStore _store;

        internal LibDatabase(ModelStore store)
        {
            _store = store;
        }

        /// <summary>Links of the relation type that touch the given objects, in either direction.</summary>
        /// <param name="useCache">The stand-in reads its model directly and keeps no cache.</param>
        public List<ObjectLink> GetLinkedObjects(int[] objectIds, int idRelationType, bool useCache = true)
        {
            var ids = new HashSet<int>(objectIds);
            var result = new List<ObjectLink>();
            foreach (var link in _store.Links.Where(l => l.Type == idRelationType))
            {
                if (ids.Contains(link.Id1))
                    result.Add(new ObjectLink { nKeyObjectId = link.Id1, nLinkedObjectId = link.Id2 });
                if (ids.Contains(link.Id2))
                    result.Add(new ObjectLink { nKeyObjectId = link.Id2, nLinkedObjectId = link.Id1 });
            }

            return result;
        }
    }
}
