/*
 * Serves as the plugin's gateway to a CADLib database for cost-estimate ("5d") data. It finds
 * structured-data objects of the product group, physical model objects, and norm objects
 * identified by a system-name parameter, and ties them together through one object relation type
 * that the ObjectTo5dRelType property finds or creates on first use. Most queries build
 * CLibFilterItem lists, run them through Library.CreateFilter and GetObjectsList, then match the
 * results against link records from the unmanaged database using id sets. Project metadata and
 * export schedules are stored as parameters of the project object, with long XML values split
 * across numbered chunk parameters plus a count parameter. Project parameters come from a
 * parameter category first, and from the project object's own parameters only when that source
 * yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CADLib;
using CadLib5dPlugin.CadLibExtensions;
using CadLib5dPlugin.CadLibUtils;
using CadLib5dPlugin.Settings;
using CADLibKernel;
using CSProject3D;
using Valbevel.Common;
using Valbevel.Common.Xml;
using Valbevel.Common5d;
using Valbevel.Common5d.Norms;
using Valbevel.Common5d.Norms.Proxy;
using mstManagedAPI;
using Serilog;

namespace CadLib5dPlugin
{
    /// <summary>
    /// Holds a CADLibrary, used for filters, parameters and relation types, and a LibDatabase, used
    /// only to read link records through GetLinkedObjects. The relation type is cached per
    /// instance.
    /// </summary>
    internal class CadLib5dMediator
    {
        /// <summary>
        /// Link reads go through this handle. In most calls the ids passed in are 5d objects, which
        /// come back as nKeyObjectId, and nLinkedObjectId names the object on the other end.
        /// </summary>
        private readonly LibDatabase _unmanagedDb;
        /// <summary>
        /// Backing cache for ObjectTo5dRelType. It stays null until the property is first read.
        /// </summary>
        private CADLibraryBase.ObjectRelationType _objectTo5dRelType;

        public CADLibrary Library { get; }
        /// <summary>
        /// After the first successful return, later reads give the cached value without querying
        /// the library, so a type changed in the database afterwards is not re-read by this
        /// instance.
        /// </summary>
        public CADLibraryBase.ObjectRelationType ObjectTo5dRelType
        {
            get
            {
                if (_objectTo5dRelType != null)
                    return _objectTo5dRelType;

                // Ищем тип по имени
                this._objectTo5dRelType = Library.GetObjectRelationTypeByName(Constants.ObjectTo5dLinkName);

                // An existing type found by name is reused. Only its hard-link flags may be
                // changed, and no new type is added.
                if (_objectTo5dRelType != null)
                {
                    // Очистка состояния жесткой связи (если установлено)
                    if (_objectTo5dRelType.IsHardLink1 || _objectTo5dRelType.IsHardLink2)
                    {
                        // Both flags are cleared together and written back only when one of them
                        // was set, so a type that already has free links causes no update call.
                        _objectTo5dRelType.IsHardLink1 = _objectTo5dRelType.IsHardLink2 = false;
                        // Passed by ref, so any instance the library hands back replaces the
                        // cached field.
                        Library.UpdateObjectRelationType(ref _objectTo5dRelType);
                    }
                    return _objectTo5dRelType;
                }

                // Создаем новый тип со свободной связью
                _objectTo5dRelType = new CADLibraryBase.ObjectRelationType(0)
                {
                    Name = Constants.ObjectTo5dLinkName,
                    Caption = Constants.ProductName,
                    IsHardLink1 = false,
                    IsHardLink2 = false
                };

                // The new instance starts with id 0. The ref argument lets the library write the
                // stored instance back into the field, and every link query later reads
                // ObjectTo5dRelType.Id from it.
                Library.AddObjectRelationType(ref _objectTo5dRelType);

                return _objectTo5dRelType;
            }
        }

        /// <summary>
        /// Only stores both handles. Nothing is queried until a method or ObjectTo5dRelType is
        /// used.
        /// </summary>
        public CadLib5dMediator(CADLibrary library, LibDatabase unmanagedDb)
        {
            this.Library = library;
            this._unmanagedDb = unmanagedDb;
        }

        /// <summary>
        /// Delegates to CadLibDatabaseIdentity. GetMetaData5d uses this value as the metadata
        /// DocumentId.
        /// </summary>
        public string GetDatabaseUid()
        {
            return CadLibDatabaseIdentity.GetDatabaseUid(this.Library);
        }

        public IReadOnlyCollection<string> GetDatabaseUidAliases()
        {
            return CadLibDatabaseIdentity.GetDatabaseUidAliases(this.Library);
        }

        /// <summary>
        /// Возвращает все физические объекты базы, которые могут содержать
        /// пользовательские параметры. Объекты системных групп исключаются.
        /// </summary>
        public List<CLibObjectInfo> GetAllPhysicalObjects(bool withChildren = false)
        {
            // The filter item on -2 uses "!=" against "Структурные данные", the opposite of the
            // first condition in CreateObjects5dFilter, so structured-data entries such as 5d
            // objects are left out of the result.
            var objectFilterList = new List<CLibFilterItem>
            {
                CadLibApiCompatibility.CreateFilterItem(
                    -2,
                    "!=",
                    "Структурные данные")
            };

            // withChildren is passed straight to CreateFilter. Callers pass !TopLevelOnly, or true
            // when child objects are needed as a pool for ExtendSelectionWithChildren.
            var filter = Library.CreateFilter(objectFilterList, withChildren);
            return Library.GetObjectsList(filter);
        }

        /// <summary>
        /// Возвращает пользовательские UID объектов по их внутренним ID.
        /// </summary>
        public Dictionary<int, string> GetObjectUIDsByIds(IEnumerable<int> objectIds)
        {
            // Null input becomes an empty list. Ids of zero or below are dropped and duplicates
            // removed, so [5, 5, 0, -1, 7] queries only 5 and 7.
            var distinctObjectIds = objectIds?.Where(objectId => objectId > 0).Distinct().ToList() ??
                                    new List<int>();

            if (!distinctObjectIds.Any())
                return new Dictionary<int, string>();

            var uids = new Dictionary<int, string>();

            foreach (int objectId in distinctObjectIds)
            {
                try
                {
                    // One library call per id. An id whose lookup throws is simply missing from
                    // the dictionary, and the failure is logged only when diagnostic logging is
                    // on.
                    uids[objectId] = this.Library.GetObjectUIDById(objectId);
                }
                catch (Exception ex)
                {
                    if (XmlSettings.IsDiagnosticLoggingEnabled)
                        Log.Warning(ex, "Failed to get UID for object ID {ObjectId}", objectId);
                }
            }

            return uids;
        }

        /// <summary>
        /// Returns the 5d structured-data objects, optionally narrowed to those linked to objects
        /// whose UIDs appear in requiredUids.
        /// </summary>
        public List<CLibObjectInfo> Get5dObjects(
            bool includeIgnored = true,
            IEnumerable<string> requiredUids = null)
        {
            // With includeIgnored false, the ignore condition is added only if the ignore
            // parameter definition exists.
            var filterList = CreateObjects5dFilter(includeIgnored);
            var filter = Library.CreateFilter(filterList);
            var objects5d = Library.GetObjectsList(filter);

            var requiredUidSet = CreateUidSet(requiredUids);
            // Null, empty or all-blank requiredUids means no narrowing, and the full list is
            // returned.
            if (!requiredUidSet.Any() || !objects5d.Any())
                return objects5d;

            // UIDs are resolved to ids one at a time. If none resolves, the result is empty rather
            // than unfiltered, so a request for unknown UIDs returns nothing.
            var requiredObjectIds = GetObjectIdsByUIDs(requiredUidSet);
            if (!requiredObjectIds.Any())
                return new List<CLibObjectInfo>();

            // The 5d ids are the key side. A link survives when its linked object is required, and
            // its key id marks the 5d object to keep. Example: 5d objects 10 and 11 are linked to
            // 100 and 101, and the required UID resolves to 101, so only 11 is returned.
            var linked5dObjectIds = _unmanagedDb
                .GetLinkedObjects(
                    objects5d.Select(obj => obj.idObject).ToArray(),
                    ObjectTo5dRelType.Id)
                .Where(link => requiredObjectIds.Contains(link.nLinkedObjectId))
                .Select(link => link.nKeyObjectId)
                .ToHashSet();

            return objects5d.Where(obj => linked5dObjectIds.Contains(obj.idObject)).ToList();
        }

        public List<CLibObjectInfo> Get5dObjectsForSelection(
            List<CLibObjectInfo> selectedObjects,
            bool includeIgnored = true)
        {
            // A null selection throws. An empty one returns at once without any database query.
            if (selectedObjects == null)
                throw new ArgumentNullException(nameof(selectedObjects));

            if (!selectedObjects.Any())
                return new List<CLibObjectInfo>();

            // No required UIDs are passed, so every 5d object allowed by includeIgnored is a
            // candidate.
            var objects5d = Get5dObjects(includeIgnored);
            if (!objects5d.Any())
                return new List<CLibObjectInfo>();

            // The selected object ids are passed as the key side here, and each record's
            // nLinkedObjectId is compared with the 5d object ids.
            var linked5dIds = _unmanagedDb
                .GetLinkedObjects(selectedObjects.Select(obj => obj.idObject).ToArray(), ObjectTo5dRelType.Id)
                .Select(l => l.nLinkedObjectId)
                .ToHashSet();

            return objects5d.Where(obj => linked5dIds.Contains(obj.idObject)).ToList();
        }

        public Dictionary<int, CLibObjectInfo> Get5dObjectsByLinkedObjectId()
        {
            // GroupBy and First keep one entry per idObject, so ToDictionary never meets a
            // duplicate 5d id.
            var objects5d = Get5dObjects()
                .GroupBy(o => o.idObject)
                .Select(g => g.First())
                .ToDictionary(obj => obj.idObject);

            if (!objects5d.Any())
                return new Dictionary<int, CLibObjectInfo>();

            // The extra false argument is passed to GetLinkedObjects as in GetObjectsWithNorms.
            // The result maps each linked object id to its 5d object, and ToDictionary throws if
            // two links name the same linked object.
            return _unmanagedDb.GetLinkedObjects(objects5d.Keys.ToArray(),
                ObjectTo5dRelType.Id, false).ToDictionary(lo => lo.nLinkedObjectId, lo => objects5d[lo.nKeyObjectId]);
        }

        /// <summary>
        /// Builds Object5dEx records that pair a linked object id with a 5d object and its
        /// parameter values. Records come from structured data, from norm objects, or from both.
        /// </summary>
        public IEnumerable<Object5dEx> Get5dObjectsEx(List<CLibObjectInfo> selectedObjects = null,
            bool includeNormsFromModelStudio = false,
            IEnumerable<string> requiredObjectUids = null)
        {
            IEnumerable<Object5dEx>? objects5d = null;

            // Without a selection, requiredObjectUids narrows the structured-data part. With a
            // selection they are not applied to it, and Get5dObjectsForSelection runs with
            // includeIgnored left at true.
            var objects5dDict = (selectedObjects == null
                    ? Get5dObjects(requiredUids: requiredObjectUids)
                    : Get5dObjectsForSelection(selectedObjects))
                .ToDictionary(obj => obj.idObject);

            if (objects5dDict.Any())
            {
                // Parameters for all 5d ids are fetched in one batch. Each link's key id indexes
                // both this dictionary and objects5dDict.
                var par5dDict = Library.GetObjectsParameters(objects5dDict.Keys);

                // The Select is deferred, so Object5dEx instances are created only when the result
                // is enumerated.
                objects5d = _unmanagedDb.GetLinkedObjects(objects5dDict.Keys.ToArray(), ObjectTo5dRelType.Id)
                    .Select(lo => new Object5dEx(lo.nLinkedObjectId, objects5dDict[lo.nKeyObjectId],
                        par5dDict[lo.nKeyObjectId]));
            }

            if (includeNormsFromModelStudio)
            {
                IEnumerable<Object5dEx>? model5dObjects = null;
                // Norm objects are requested with ignored ones included and pass through the same
                // selection and required-UID narrowing as GetModelStudioObjectsWithNorms applies.
                var msNorms = this.GetModelStudioObjectsWithNorms(selectedObjects, true,
                    requiredUids: requiredObjectUids);
                if (msNorms.Any())
                {
                    var par5dDict = this.Library.GetObjectsParameters(msNorms.Select(obj => obj.idObject));
                    // For a norm object the link id is its parent, the construction object that
                    // owns it. Its own id indexes the parameter batch.
                    model5dObjects = msNorms.Select(mso => new Object5dEx(mso.idParentObject, mso, par5dDict[mso.idObject]));
                }

                if (model5dObjects != null && model5dObjects.Any())
                {
                    // Union yields the structured-data records before the norm records.
                    if (objects5d != null && objects5d.Count() > 0)
                        objects5d = objects5d.Union(model5dObjects);
                    else
                        objects5d = model5dObjects;
                }
            }

            // Grouping by LinkId keeps the first record. When a physical object has both a
            // structured-data 5d object and a norm object, the structured-data one wins. If
            // nothing was found, the result is an empty list.
            return objects5d?.GroupBy(o => o.LinkId).Select(g => g.First()) ?? new List<Object5dEx>();
        }

        public List<CLibObjectInfo> Get5dIgnoredObjects()
        {
            var filterList = CreateIgnored5dFilter();
            // A null filter list means the ignore parameter definition does not exist, so no
            // object can be ignored and no query runs.
            if (filterList == null)
                return new List<CLibObjectInfo>();
            var filter = Library.CreateFilter(filterList);
            return Library.GetObjectsList(filter);
        }

        public IEnumerable<CLibObjectInfo> GetObjectsWithNorms(List<CLibObjectInfo> selectedObjects = null,
            bool includeIgnored = false)
        {
            // The default candidates are all physical objects, including children unless
            // TopLevelOnly is set.
            var objects = selectedObjects ?? GetAllPhysicalObjects(!XmlSettings.Settings.TopLevelOnly);
            if (!objects.Any())
                return new List<CLibObjectInfo>();

            // With includeIgnored false, 5d objects marked ignored do not count as norms here.
            var objects5d = Get5dObjects(includeIgnored);
            if (!objects5d.Any())
                return new List<CLibObjectInfo>();

            // The 5d ids are the key side. The linked ids collected are the physical objects that
            // carry norms.
            var links5dIds = _unmanagedDb
                .GetLinkedObjects(objects5d.Select(o => o.idObject).ToArray(), ObjectTo5dRelType.Id, false)
                .Select(l => l.nLinkedObjectId);

            if (links5dIds.Any())
            {
                var links5dHash = links5dIds.ToHashSet();
                // Returns a deferred Where over the candidate list, keeping only linked objects.
                return objects.Where(obj => links5dHash.Contains(obj.idObject));
            }

            return new List<CLibObjectInfo>();
        }

        public IEnumerable<CLibObjectInfo> GetObjectsWithoutNorms(List<CLibObjectInfo> selectedObjects = null)
        {
            // A null selection is filled here once, so GetObjectIdsWithNorms below receives this
            // same list instead of querying every physical object again.
            selectedObjects ??= GetAllPhysicalObjects(!XmlSettings.Settings.TopLevelOnly);

            // includeIgnored is true, so an object linked only to an ignored 5d object still
            // counts as having norms and is not reported as lacking them.
            var withNorms = GetObjectIdsWithNorms(selectedObjects, true).ToHashSet();

            // When no object has norms, the selection is returned as is.
            return withNorms.Any() ? selectedObjects.Where(obj => !withNorms.Contains(obj.idObject)) : selectedObjects;
        }

        /// <summary>
        /// Uses the same link matching as GetObjectsWithNorms, but starts from the ignored 5d
        /// objects, so it returns the physical objects whose norms are marked ignored.
        /// </summary>
        public IEnumerable<CLibObjectInfo> GetExcludedObjects(List<CLibObjectInfo> selectedObjects = null)
        {
            var objects = selectedObjects ?? GetAllPhysicalObjects(!XmlSettings.Settings.TopLevelOnly);
            if (!objects.Any())
                return new List<CLibObjectInfo>();

            // An empty list here also covers the case where the ignore parameter was never
            // defined.
            var ignoredObjects = Get5dIgnoredObjects();

            if (!ignoredObjects.Any())
                return new List<CLibObjectInfo>();

            var links5dIds = _unmanagedDb
                .GetLinkedObjects(ignoredObjects.Select(o => o.idObject).ToArray(), ObjectTo5dRelType.Id, false)
                .Select(l => l.nLinkedObjectId);

            if (links5dIds.Any())
            {
                var links5dHash = links5dIds.ToHashSet();
                return objects.Where(obj => links5dHash.Contains(obj.idObject));
            }

            return new List<CLibObjectInfo>();
        }

        public IEnumerable<int> GetObjectIdsWithNorms(List<CLibObjectInfo> selectedObjects = null,
            bool includeIgnored = false)
        {
            // Projects ids from GetObjectsWithNorms. The query stays deferred until enumerated.
            return GetObjectsWithNorms(selectedObjects, includeIgnored).Select(obj => obj.idObject);
        }

        public IEnumerable<int> GetObjectIdsWithoutNorms(List<CLibObjectInfo> selectedObjects = null)
        {
            return GetObjectsWithoutNorms(selectedObjects).Select(obj => obj.idObject);
        }

        /// <summary>
        /// Идентификаторы объектов конструктива, содержащих нормы (сметные объекты).
        /// Нормы без родительского объекта (id = 0) пропускаются.
        /// </summary>
        public IEnumerable<int> GetModelStudioRootObjectIdsWithNorms(List<CLibObjectInfo> selectedObjects = null, bool includeIgnored = false)
        {
            // Each norm object's parent id is its construction object. A parent id of 0 marks a
            // norm without an owner and is dropped.
            return this.GetModelStudioObjectsWithNorms(selectedObjects, includeIgnored)
                .Select(obj => obj.idParentObject)
                .Where(id => id != 0);
        }

        /// <summary>
        /// Идентификаторы родительских объектов для объектов конструктива, не являющихся нормами.
        /// Объекты без родительского объекта (id = 0) пропускаются.
        /// </summary>
        public IEnumerable<int> GetModelStudioRootObjectIdsWithoutNorms(List<CLibObjectInfo> selectedObjects = null, bool includeIgnored = false)
        {
            // Candidates are the selection's children, or every physical object with children,
            // that are not norm objects, counting ignored norms as norms. The result holds their
            // parent ids, one per child, so a parent can repeat.
            return this.GetModelStudioObjectsWithoutNorms(selectedObjects)
                .Select(obj => obj.idParentObject)
                .Where(id => id != 0);
        }

        public IEnumerable<int> GetExcludedModelStudioRootObjectIds()
        {
            // Gives the parents of norm objects marked ignored. The result is empty when the
            // ignore parameter is undefined.
            return this.GetIgnoredModelStudioObjects()
                .Select(obj => obj.idParentObject)
                .Where(id => id != 0);
        }

        //  получаем нормы  (т.е. объекты, имеющие свойство "системное имя" = "СМЕТНЫЙ ОБЪЕКТ") из AutoCAD C3D
        public IEnumerable<CLibObjectInfo> GetModelStudioObjectsWithNorms(
            List<CLibObjectInfo> selectedObjects = null,
            bool includeIgnored = false,
            IEnumerable<string> requiredUids = null)
        {
            // includeIgnored only controls whether the ignore condition is added. The query itself
            // includes children because norm objects are children of construction objects.
            var filterList = CreateObjectsWithModelStudioNormsFilter(includeIgnored);
            var requiredUidSet = CreateUidSet(requiredUids);
            var filter = Library.CreateFilter(filterList, true);
            var objectsWithNorms = Library.GetObjectsList(filter);

            // UID narrowing runs before the selection step and costs one parent UID lookup per
            // norm object that has a parent.
            if (requiredUidSet.Any())
            {
                objectsWithNorms = objectsWithNorms
                    .Where(obj => IsRequiredModelStudioNormObject(obj, requiredUidSet))
                    .ToList();
            }

            // An empty selection list behaves like null and returns every matching norm object.
            if (selectedObjects?.Count > 0 && objectsWithNorms.Count > 0)
            {
                // Returned items come from GetChildObjects of the selected objects, not from the
                // filter result, which only decides which children qualify. Children shared by
                // several selected objects are not deduplicated.
                var selectedObjectsChildren = selectedObjects.SelectMany(obj => CadLibApiCompatibility.GetChildObjects(Library, obj));

                var objectsHash = objectsWithNorms.Select(o => o.idObject).ToHashSet();

                return selectedObjectsChildren.Where(obj => objectsHash.Contains(obj.idObject));
            }

            return objectsWithNorms;
        }

        /// <summary>
        /// Accepts a norm object when no UIDs are required, when its parent's UID is listed, or
        /// when its own UID is listed. Example: a parent UID "ABC" matches a required set {"abc"},
        /// because the set ignores case.
        /// </summary>
        private bool IsRequiredModelStudioNormObject(CLibObjectInfo normsObject, HashSet<string> requiredUidSet)
        {
            if (normsObject == null || requiredUidSet == null || requiredUidSet.Count == 0)
                return true;

            if (normsObject.idParentObject > 0)
            {
                string parentUid = this.TryGetObjectUid(normsObject.idParentObject);
                if (!string.IsNullOrWhiteSpace(parentUid) && requiredUidSet.Contains(parentUid))
                    return true;
            }

            // The object's UID is converted with ToString for both the blank check and the set
            // lookup.
            return !string.IsNullOrWhiteSpace(normsObject.UID.ToString()) && requiredUidSet.Contains(normsObject.UID.ToString());
        }

        private string TryGetObjectUid(int objectId)
        {
            try
            {
                // A failed lookup returns null after optional diagnostic logging, and callers
                // treat null as no match.
                return this.Library.GetObjectUIDById(objectId);
            }
            catch (Exception ex)
            {
                if (XmlSettings.IsDiagnosticLoggingEnabled)
                    Log.Warning(ex, "Failed to get UID for object ID {ObjectId}", objectId);
            }

            return null;
        }

        private HashSet<int> GetObjectIdsByUIDs(IEnumerable<string> objectUids)
        {
            var objectIds = new HashSet<int>();

            // The UIDs go through CreateUidSet again, so blank and case-variant duplicates are
            // resolved only once.
            foreach (string objectUid in CreateUidSet(objectUids))
            {
                try
                {
                    // The second argument is passed as 0. The id comes back as a long and is kept
                    // only when it lies in the range 1 to int.MaxValue, so 0 or a value above
                    // 2147483647 is dropped.
                    long objectId = this.Library.GetObjectIdByUID(objectUid, 0);
                    if (objectId > 0 && objectId <= int.MaxValue)
                        objectIds.Add((int)objectId);
                }
                catch (Exception ex)
                {
                    if (XmlSettings.IsDiagnosticLoggingEnabled)
                        Log.Warning(ex, "Failed to resolve object UID {ObjectUid}", objectUid);
                }
            }

            return objectIds;
        }

        private static HashSet<string> CreateUidSet(IEnumerable<string> objectUids)
        {
            // Drops null, empty and whitespace UIDs and compares the rest with OrdinalIgnoreCase.
            // Null input gives an empty set with the same comparer, so callers can always call Any
            // and Contains.
            return objectUids == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(objectUids.Where(uid => !string.IsNullOrWhiteSpace(uid)),
                    StringComparer.OrdinalIgnoreCase);
        }

        public IEnumerable<CLibObjectInfo> GetModelStudioObjectsWithoutNorms(List<CLibObjectInfo> selectedObjects = null)
        {
            // Ignored norms are included, so an ignored norm object is never reported as an object
            // without norms.
            var filterList = CreateObjectsWithModelStudioNormsFilter(true);
            var filter = Library.CreateFilter(filterList, true);
            var withNorms = Library.GetObjectsList(filter).Select(o => o.idObject).ToHashSet();

            // With a selection the candidates are its child objects. Without one they are all
            // physical objects including children. The returned sequence is deferred.
            var objects = (selectedObjects?.SelectMany(obj => CadLibApiCompatibility.GetChildObjects(Library, obj))) ??
                          GetAllPhysicalObjects(true);

            if (withNorms.Any())
            {
                objects = objects.Where(obj => !withNorms.Contains(obj.idObject));
            }

            return objects;
        }

        // возвращаем нормы конструктива, у которых Norms 5d IGNORE установлено в 1
        public IEnumerable<CLibObjectInfo> GetIgnoredModelStudioObjects()
        {
            // Null when the ignore parameter is not defined: then nothing is ignored.
            var filterList = CreateIgnoredObjectsWithModelStudioNormsFilter();
            if (filterList == null)
                return new List<CLibObjectInfo>();
            var filter = Library.CreateFilter(filterList, true);
            // Children are included, as for every norm-object query, because norm objects sit
            // under construction objects.
            return Library.GetObjectsList(filter);
        }

        public List<CLibObjectInfo> GetCurrentViewObjects(bool withChildren = false)
        {
            // Only a CAD3DLibrary can report view objects. Any other library, or an empty view,
            // gives an empty list.
            var library3D = Library as CAD3DLibrary;
            if (library3D == null)
                return new List<CLibObjectInfo>();

            var currentViewIds = library3D.GetCurrentViewObjects().ToHashSet();
            if (!currentViewIds.Any())
                return new List<CLibObjectInfo>();

            // Physical objects are listed once and serve both to resolve the view ids and as the
            // child pool for expansion.
            var allObjectsList = GetAllPhysicalObjects(withChildren);
            var currentViewObjects = allObjectsList
                .Where(obj => currentViewIds.Contains(obj.idObject))
                .ToList();

            // Expansion happens only when children were asked for and TopLevelOnly is off.
            if (XmlSettings.Settings.TopLevelOnly || !withChildren)
                return currentViewObjects;

            // Seeding the visited set with the view objects stops them from being added again as
            // children of one another.
            var originalIds = currentViewObjects.Select(obj => obj.idObject).ToHashSet();
            var nonBaseObjects = allObjectsList.Where(obj => obj.idParentObject > 0);
            // The parametric and norm dictionaries are required by ExtendSelectionWithChildren but
            // discarded here, so only the expanded list is returned.
            var parametricObjCache = new Dictionary<int, List<CLibObjectInfo>>();
            var msNormObjCache = new Dictionary<int, CLibObjectInfo>();

            return ExtendSelectionWithChildren(currentViewObjects, nonBaseObjects, originalIds, ref parametricObjCache, ref msNormObjCache);
        }

        public IEnumerable<int> GetCurrentViewObjectIds()
        {
            // Children are requested whenever TopLevelOnly is off. The ids are materialised into a
            // list.
            return GetCurrentViewObjects(!XmlSettings.Settings.TopLevelOnly).Select(obj => obj.idObject).ToList();
        }

        /// <summary>
        /// Keys are Object5dEx.LinkId values, meaning the linked physical or construction object
        /// ids, not 5d object ids.
        /// </summary>
        public Dictionary<int, string> GetEstimateNoByObjectId()
        {
            var estimateNoByLinkId = new Dictionary<int, string>();

            // Norm objects take part only when the ModelStudioNorms setting is on.
            var objects5d = Get5dObjectsEx(null, XmlSettings.Settings.ModelStudioNorms);
            // ToDictionary cannot meet a duplicate key, because Get5dObjectsEx already keeps one
            // record per LinkId.
            var objects5dDict = objects5d.ToDictionary(obj => obj.LinkId);

            foreach (var obj5d in objects5dDict.Values)
            {
                var norms = obj5d.GetNorms();
                // An object whose norms are missing, or whose EstimateNo is blank, still gets an
                // entry, holding an empty string.
                if (!string.IsNullOrWhiteSpace(norms?.EstimateNo))
                {
                    estimateNoByLinkId[obj5d.LinkId] = norms.EstimateNo;
                }
                else
                {
                    estimateNoByLinkId[obj5d.LinkId] = string.Empty;
                }
            }

            return estimateNoByLinkId;
        }

        public NormsMetaData GetMetaData5d()
        {
            // Metadata lives on the project object. Simple values are matched by exact,
            // case-sensitive parameter name.
            var projObj = Library.GetProjectObject();
            // First takes the single entry produced by the one-id request.
            var pars = Library.GetObjectsParameters(new List<int> {projObj.idObject}).Values.First();
            var sectionsStr = GetCompositeParameter(projObj, Constants.MetadataSectionsParamName, Constants.MetadataSectionsParamCntName);
            // Null or blank composite text, including the null that GetCompositeParameter returns
            // on error, leaves Sections null instead of being deserialized.
            var sections = string.IsNullOrWhiteSpace(sectionsStr) ? null : XmlUtils.DeserializeFromXml<List<Section>>(sectionsStr);
            // The as string casts give null for a missing parameter or for a value that is not a
            // string.
            return new NormsMetaData()
            {
                DocumentId = this.GetDatabaseUid(),
                NormBase = pars.FirstOrDefault(p => string.Equals(p.ParamDef.Name, Constants.MetadataNormBaseParamName))?.Value as string,
                BaseDate = pars.FirstOrDefault(p => string.Equals(p.ParamDef.Name, Constants.MetadataBaseDateParamName))?.Value as string,
                PriceDate = pars.FirstOrDefault(p => string.Equals(p.ParamDef.Name, Constants.MetadataPriceDateParamName))?.Value as string,
                Sections = sections,
                LegalName = pars.FirstOrDefault(p => string.Equals(p.ParamDef.Name, Constants.MetadataLegalNameParamName))?.Value as string
            };
        }

        public bool SaveMetadata5d(NormsMetaData metaData)
        {
            try
            {
                // Each simple parameter has its definition ensured before it is set. The steps run
                // in order, and an exception at any step returns false with the earlier writes
                // left in place.
                var projObj = Library.GetProjectObject();

                Library.EnsureMetadataParamExists(Constants.MetadataNormBaseParamName,
                    Constants.MetadataNormBaseParamCaption);
                Library.SetParameter(projObj, Constants.MetadataNormBaseParamName, metaData.NormBase);

                Library.EnsureMetadataParamExists(Constants.MetadataBaseDateParamName,
                    Constants.MetadataBaseDateParamCaption);
                Library.SetParameter(projObj, Constants.MetadataBaseDateParamName, metaData.BaseDate);

                Library.EnsureMetadataParamExists(Constants.MetadataPriceDateParamName,
                    Constants.MetadataPriceDateParamCaption);
                Library.SetParameter(projObj, Constants.MetadataPriceDateParamName, metaData.PriceDate);

                Library.EnsureMetadataParamExists(Constants.MetadataLegalNameParamName,
                    Constants.MetadataLegalNameParamCaption);
                Library.SetParameter(projObj, Constants.MetadataLegalNameParamName, metaData.LegalName);

                // Null or empty sections remove every chunk and the count parameter instead of
                // writing an empty value.
                if (metaData.Sections?.Count > 0)
                {
                    // The sections XML may exceed one parameter's size, so it goes through the
                    // chunked composite writer.
                    var sectionsXml = XmlUtils.SerializeToXml(metaData.Sections);
                    SetCompositeParameter(projObj, sectionsXml, Constants.MetadataSectionsParamName, Constants.MetadataSectionsParamCaption, Constants.MetadataSectionsParamCntName);
                }
                else
                {
                    RemoveCompositeParameter(projObj, Constants.MetadataSectionsParamName, Constants.MetadataSectionsParamCntName);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save metadata");
                return false;
            }

            return true;
        }

        public bool RemoveMetadata5d()
        {
            try
            {
                // Only names that resolve to a positive definition id are collected. They are then
                // deleted from the project object in one call, and an empty collection skips the
                // call.
                var projObj = Library.GetProjectObject();

                // Удаляем простые параметры метаданных
                var paramDefs = new List<idParamDef>();

                // Удаляем параметры метаданных по названиям
                var normBaseParamId = Library.GetParamDefId(Constants.MetadataNormBaseParamName);
                if (normBaseParamId > 0)
                    paramDefs.Add(new idParamDef(normBaseParamId));

                var baseDateParamId = Library.GetParamDefId(Constants.MetadataBaseDateParamName);
                if (baseDateParamId > 0)
                    paramDefs.Add(new idParamDef(baseDateParamId));

                var priceDateParamId = Library.GetParamDefId(Constants.MetadataPriceDateParamName);
                if (priceDateParamId > 0)
                    paramDefs.Add(new idParamDef(priceDateParamId));

                var legalNameParamId = Library.GetParamDefId(Constants.MetadataLegalNameParamName);
                if (legalNameParamId > 0)
                    paramDefs.Add(new idParamDef(legalNameParamId));

                if (paramDefs.Any())
                {
                    Library.DeleteObjectParameters(
                        new List<idObject> {new idObject(projObj.idObject)},
                        paramDefs);
                }

                // Удаляем составные параметры (например, разделы)
                RemoveCompositeParameter(projObj, Constants.MetadataSectionsParamName,
                    Constants.MetadataSectionsParamCntName);

                // Удаляем расписания для экспорта
                RemoveCompositeParameter(projObj, Constants.MetadataSchedulesForExportParamName,
                    Constants.MetadataSchedulesForExportParamCntName);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save metadata");
                return false;
            }

            return true;
        }

        public List<Specifications.SpecificationInfo> GetSpecsForExport()
        {
            // Export schedules share the chunked storage used for sections, under their own base
            // and count names.
            var projObj = Library.GetProjectObject();
            var specsStr = GetCompositeParameter(projObj,
                       Constants.MetadataSchedulesForExportParamName,
                       Constants.MetadataSchedulesForExportParamCntName);
            // Null or blank text and a null deserialization result both give an empty list.
            if (!string.IsNullOrWhiteSpace(specsStr))
            {
                var specs = XmlUtils.DeserializeFromXml<List<Specifications.SpecificationInfo>>(specsStr);
                return specs ?? new List<Specifications.SpecificationInfo>();
            }
            return new List<Specifications.SpecificationInfo>();
        }

        public bool SetSpecsForExport(List<Specifications.SpecificationInfo> specs)
        {
            var projObj = Library.GetProjectObject();
            // A null or empty list becomes empty text, which SetCompositeParameter turns into
            // removal of the stored schedules.
            var specsStr = (specs?.Count > 0) ? XmlUtils.SerializeToXml(specs) : string.Empty;
            return SetCompositeParameter(projObj, specsStr,
                Constants.MetadataSchedulesForExportParamName,
                Constants.MetadataSchedulesForExportParamCaption,
                Constants.MetadataSchedulesForExportParamCntName);

        }

        /// <summary>
        /// Stores a long string as consecutive chunk parameters named base, base_1, base_2 and so
        /// on, and records their number in a separate count parameter. Blank input removes the
        /// stored value instead.
        /// </summary>
        private bool SetCompositeParameter(CLibObjectInfo objInfo, string parValue,
        string parBaseName, string parBaseCaption, string parCntName)
        {
            if (string.IsNullOrWhiteSpace(parValue))
            {
                return RemoveCompositeParameter(objInfo, parBaseName, parCntName);
            }

            try
            {
                var paramName = parBaseName;
                var paramCaption = parBaseCaption;

                var totalLength = parValue.Count();
                // Ceiling division. Example with a chunk size of 100 and 250 characters: count =
                // (250 + 99) / 100 = 3 and lastIndex = 50, so the chunks are [0,100), [100,200)
                // and [200,250). For exactly 200 characters, count is 2 and lastIndex is 0, so the
                // last chunk keeps the full size.
                var count = (totalLength + Constants.MaxCharCount - 1) / Constants.MaxCharCount;
                var lastIndex = totalLength % Constants.MaxCharCount;
                
                for (int i = 0; i < count; i++)
                {
                    if (i > 0)
                    {
                        // Chunk 0 keeps the plain base name and caption. Later chunks get "_i"
                        // appended to the name and a space plus i appended to the caption.
                        paramName = parBaseName + string.Format("_{0}", i);
                        paramCaption = parBaseCaption + string.Format(" {0}", i); 
                    }
                    Library.EnsureMetadataParamExists(paramName, paramCaption);

                    var nLen = Constants.MaxCharCount;
                    // Only the final chunk may be shorter, and only when the length is not a
                    // multiple of the chunk size.
                    if(i == count - 1 && lastIndex > 0 )
                    {
                        nLen = lastIndex;
                    }
                    Library.SetParameter(objInfo, paramName, parValue.Substring(Constants.MaxCharCount * i, nLen));
                }
                
                // The count parameter is created with no caption and written as a decimal string,
                // which GetCompositeParameter parses back with int.Parse.
                Library.EnsureMetadataParamExists(parCntName, null);
                // Reading stops at this count, so chunks left from a longer earlier value are
                // never read back.
                Library.SetParameter(objInfo, parCntName, count.ToString());
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to set composite parameter");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reassembles the chunks base, base_1 and so on up to the stored count. Missing chunks are
        /// skipped, and any exception returns null.
        /// </summary>
        private string GetCompositeParameter(CLibObjectInfo objInfo, 
            string parBaseName, string parCntName)
        {
            try
            {
                var pars = Library.GetObjectsParameters(new List<int> { objInfo.idObject }).Values.First();
                var cntPar = pars.FirstOrDefault(p => p.ParamDef.Name == parCntName);
                
                // When the named count parameter is absent, the export-schedules count parameter
                // is used instead, unless that was the one asked for. With neither present, one
                // chunk is read, under the base name alone.
                if (cntPar == null && 
                    parCntName != Constants.MetadataSchedulesForExportParamCntName)
                {
                    cntPar = pars.FirstOrDefault(p => p.ParamDef.Name == Constants.MetadataSchedulesForExportParamCntName);
                }
                
                // A count value that int.Parse rejects throws into the catch, so the method
                // returns null.
                var intervalsCount = cntPar == null ? 1 : int.Parse(cntPar.Value.ToString());

                var str = new System.Text.StringBuilder();

                for(var i = 0; i < intervalsCount; i++)
                {
                    var parName = parBaseName;

                    if(i > 0)
                    {
                        parName += string.Format("_{0}", i);
                    }

                    // Chunk names are compared exactly here, unlike the case-insensitive prefix
                    // match used when removing.
                    var par = pars.Find(p => p.ParamDef.Name == parName);

                    if(par != null)
                    {
                        str.Append(par.Value);
                    }
                }
                
                return str.ToString();
            }
            catch(Exception ex)
            {
                Log.Error(ex, "Failed to get composite parameter");
                return null;
            }
        }

        /// <summary>
        /// Removes the count parameter and every parameter of the object whose name begins with the
        /// base name, ignoring case, in a single delete call.
        /// </summary>
        private bool RemoveCompositeParameter(
            CLibObjectInfo objInfo,
            string parBaseName,
            string parCntName)
        {
            try
            {
                var paramDefs = new List<idParamDef>();

                // Удаляем параметр с количеством
                var pars = Library.GetObjectsParameters(new List<int> { objInfo.idObject }).Values.First();
                // A missing count parameter is not an error. The chunks are still found by prefix.
                var cntPar = pars.FirstOrDefault(p => p.ParamDef.Name == parCntName);

                if (cntPar != null)
                {
                    paramDefs.Add(new idParamDef(cntPar.ParamDef.Id));
                }

                // Удаляем все части составного параметра (напр. "ГЭСН ПРОЕКТ", "ГЭСН ПРОЕКТ_1", "ГЭСН ПРОЕКТ_2"...)
                var intervalPars = pars.Where(
                        p => p.ParamDef.Name.StartsWith(parBaseName,
                            StringComparison.InvariantCultureIgnoreCase));

                paramDefs.AddRange(intervalPars.Select(p => new idParamDef(p.ParamDef.Id)));

                // Nothing to delete returns true without calling the library.
                if (paramDefs.Any())
                {
                    Library.DeleteObjectParameters(
                        new List<idObject> { new idObject(objInfo.idObject) },
                        paramDefs);
                }
                
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to remove composite parameter");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Two base conditions apply: the -2 entry equals "Структурные данные", and the
        /// structure-data group parameter equals the product name. A third condition, excluding an
        /// ignore value of "1", is added only when ignored objects are not wanted and that
        /// definition exists.
        /// </summary>
        public List<CLibFilterItem> CreateObjects5dFilter(bool includeIgnored)
        {
            var filterList = new List<CLibFilterItem>
            {
                CadLibApiCompatibility.CreateFilterItem(
                    -2,
                    "=",
                    "Структурные данные"),
                CadLibApiCompatibility.CreateFilterItem(Library.StructureDataGroupParamId,
                    "=", Constants.ProductName)
            };

            if (!includeIgnored)
            {
                var norms5dIgnoreParamDef = Library.GetParamDef(Constants.Norms5dIgnoreParamName);
                if (norms5dIgnoreParamDef != null)
                {
                    filterList.Add(CadLibApiCompatibility.CreateFilterItem(norms5dIgnoreParamDef.midParamDef,
                        "!=",
                        "1"));
                }
            }

            return filterList;
        }

        public List<CLibFilterItem> CreateIgnored5dFilter()
        {
            // Null when the ignore parameter has never been created.
            var norms5dIgnoreParamDef = Library.GetParamDef(Constants.Norms5dIgnoreParamName);
            // Callers treat null as "nothing ignored" and skip the query.
            if (norms5dIgnoreParamDef == null)
                return null;

            // The two base conditions of CreateObjects5dFilter, plus an ignore parameter equal to
            // "1".
            return new List<CLibFilterItem>
            {
                CadLibApiCompatibility.CreateFilterItem(
                    -2,
                    "=",
                    "Структурные данные"),
                CadLibApiCompatibility.CreateFilterItem(Library.StructureDataGroupParamId,
                    "=", Constants.ProductName),
                CadLibApiCompatibility.CreateFilterItem(norms5dIgnoreParamDef.midParamDef, "=", "1")
            };
        }

        /// <summary>
        /// Builds one filter per cost parameter definition, each pairing the non-structured-data
        /// condition with that parameter being set ("задан"). No cost definitions gives an empty
        /// list.
        /// </summary>
        public List<List<CLibFilterItem>> CreateObjectsWithCostsFilters()
        {
            var filters = new List<List<CLibFilterItem>>();
            foreach (var costParamDefId in GetCostsParamDefIds())
            {
                filters.Add(new List<CLibFilterItem>
                {
                    CadLibApiCompatibility.CreateFilterItem(
                        -2,
                        "!=",
                        "Структурные данные"),
                    CadLibApiCompatibility.CreateFilterItem(costParamDefId, "задан", "")
                });
            }

            return filters;
        }

        public List<CLibFilterItem> CreateObjectsWithModelStudioNormsFilter(bool includeIgnored)
        {
            // в AutoCAD Civil 3D наличие норм определяется по параметру "СИСТЕМНОЕ ИМЯ" = "СМЕТНЫЙ ОБЪЕКТ"
            var systemNamePartDefId = this.Library.GetParamDefIdWithSystem("SYS_OBJECT_NAME");
            // The SYS_OBJECT_NAME definition id is resolved on every call. The ignore handling
            // below mirrors CreateObjects5dFilter, but applies to non-structured-data objects.
            var filterList = new List<CLibFilterItem>
            {
                CadLibApiCompatibility.CreateFilterItem(
                    -2,
                    "!=",
                    "Структурные данные"),
                CadLibApiCompatibility.CreateFilterItem(systemNamePartDefId, "=", Constants.NormsName)
            };

            // добавляем условие, исключающее нормы с параметром Norms5dIgnoreParamName = 1
            if (!includeIgnored)
            {
                var norms5dIgnoreParamDef = Library.GetParamDef(Constants.Norms5dIgnoreParamName);
                if (norms5dIgnoreParamDef != null)
                {
                    filterList.Add(CadLibApiCompatibility.CreateFilterItem(norms5dIgnoreParamDef.midParamDef,
                        "!=",
                        "1"));
                }
            }

            return filterList;
        }

        public List<CLibFilterItem> CreateIgnoredObjectsWithModelStudioNormsFilter()
        {
            // Returns null when the ignore definition is missing, as CreateIgnored5dFilter does,
            // so GetIgnoredModelStudioObjects returns an empty list.
            var norms5dIgnoreParamDef = Library.GetParamDef(Constants.Norms5dIgnoreParamName);
            if (norms5dIgnoreParamDef == null)
                return null;

            // в AutoCAD Civil 3D наличие норм определяется по параметру "СИСТЕМНОЕ ИМЯ" = "СМЕТНЫЙ ОБЪЕКТ"
            var systemNamePartDefId = this.Library.GetParamDefIdWithSystem("SYS_OBJECT_NAME");
            var filterList = new List<CLibFilterItem>
            {
                CadLibApiCompatibility.CreateFilterItem(
                    -2,
                    "!=",
                    "Структурные данные"),
                CadLibApiCompatibility.CreateFilterItem(systemNamePartDefId, "=", Constants.NormsName),
                CadLibApiCompatibility.CreateFilterItem(norms5dIgnoreParamDef.midParamDef, "=", "1")
            };

            return filterList;
        }

        public IEnumerable<int> GetNormsParamDefIds()
        {
            // Projects definition ids from the norms category lookup.
            return GetNormsParamDefs().Select(p => p.midParamDef);
        }

        public IEnumerable<int> GetCostsParamDefIds()
        {
            return GetCostsParamDefs().Select(p => p.midParamDef);
        }

        public void RemoveCostsParamDefs()
        {
            // Deletes each definition found in the costs category, one library call per
            // definition.
            var paramDefs = GetCostsParamDefs();
            foreach (var paramDef in paramDefs)
            {
                Library.DeleteParamDef(paramDef);
            }
        }

        /// <summary>
        /// Runs each cost filter separately with children included and concatenates the results. An
        /// object with several cost parameters matches several filters, so Distinct removes repeats
        /// by CLibObjectInfo equality.
        /// </summary>
        public List<CLibObjectInfo> GetObjectsWithCosts()
        {
            var result = new List<CLibObjectInfo>();

            var filtersList = CreateObjectsWithCostsFilters();
            foreach (var filterList in filtersList)
            {
                var filter = Library.CreateFilter(filterList, true);
                result.AddRange(Library.GetObjectsList(filter));
            }

            return result.Distinct().ToList();
        }

        public List<string> GetClassificatorValuesFromObjects(List<CLibObjectInfo> selectedObjects)
        {
            if (selectedObjects?.Count > 0)
            {
                // Each object contributes its classify parameter value, matched by name ignoring
                // case, or an empty string when absent. The values are then made distinct and
                // sorted.
                return Library
                    .GetObjectsParameters(selectedObjects.Select(o => o.idObject))
                    .Values
                    .Select(vals =>
                        vals.FirstOrDefault(v => string.Equals(v.ParamDef.Name, Constants.Norms5dClassifyParamName,
                            StringComparison.InvariantCultureIgnoreCase))?.Value.ToString() ?? string.Empty)
                    .Distinct()
                    .OrderBy(s => s)
                    .ToList();
            }

            return new List<string>();
        }

        /// <summary>
        /// For each selected object, takes the first child whose Name equals NormsName ignoring
        /// case, reads its parameters, and wraps the resulting norms in a one-item
        /// NormsElementProxyEx. Objects without such a child add nothing.
        /// </summary>
        public List<NormsElementProxyEx> GetNormsFromModelStudioFromObjects(List<CLibObjectInfo> selectedObjects)
        {
            var norms = new List<NormsElementProxyEx>();
            foreach (var obj in selectedObjects)
            {
                var objNorms = new List<NormsElementProxy>();
                var objChildren = CadLibApiCompatibility.GetChildObjects(Library, obj);
                var objChildrenParams = Library.GetObjectsParameters(objChildren.Select(o => o.idObject));
                foreach (var child in objChildren)
                {
                    if (string.Equals(child.Name, Constants.NormsName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (objChildrenParams.TryGetValue(child.idObject, out var paramValues))
                        {
                            var normsProxy = Object5dEx.GetNorms(paramValues);
                            if (normsProxy != null)
                                normsProxy.Id = obj.UID.ToString(); // в этом поле будем хранить id объекта-owner`а
                            // A null proxy is still added. A child with no parameter entry leaves
                            // objNorms empty. In both cases exactly one NormsElementProxyEx is
                            // added for the object.
                            objNorms.Add(normsProxy);
                        }

                        norms.Add(new NormsElementProxyEx(objNorms));
                        break; //выходим из цикла в случае успеха, т.к. смет объект найден
                    }
                }
            }

            return norms;
        }

        public List<CLibObjectInfo> ExtendSelectionWithChildren(
            IEnumerable<CLibObjectInfo> originalSelection,
            out Dictionary<int, List<CLibObjectInfo>> parametricDict, // объекты-основания с их параметрическими "детьми"
            out Dictionary<int, CLibObjectInfo> msNormObjects
        )
        {
            // The child pool is every physical object, children included, whose parent id is above
            // 0.
            var nonBaseObjects = GetAllPhysicalObjects(true).Where(obj => obj.idParentObject > 0);

            // Seeding the visited set with the selection stops selected objects from being added
            // again as someone's child.
            var originalIds = originalSelection.Select(o => o.idObject).ToHashSet();

            parametricDict = new Dictionary<int, List<CLibObjectInfo>>();
            msNormObjects = new Dictionary<int, CLibObjectInfo>();

            return ExtendSelectionWithChildren(
                originalSelection,
                nonBaseObjects,
                originalIds,
                ref parametricDict,
                ref msNormObjects);
        }

        /// <summary>
        /// Recursive step. Keeps the given objects, takes their unvisited direct children and sorts
        /// them: parametric entities go to parametricDict with their whole subtree, norm objects go
        /// to msNormObjects, works entities are dropped, and the rest are added and expanded again.
        /// Example: A with children P (parametric, child P1), N (norms), W (works) and R (child R1)
        /// gives [A, R, R1], parametricDict {P: [P, P1]} and msNormObjects {N}.
        /// </summary>
        private List<CLibObjectInfo> ExtendSelectionWithChildren(
            IEnumerable<CLibObjectInfo> originalSelection,
            IEnumerable<CLibObjectInfo> allChildrenObjects,
            HashSet<int> additionalObjectIds,
            ref Dictionary<int, List<CLibObjectInfo>> parametricDict,
            ref Dictionary<int, CLibObjectInfo> msNormObjects
        )
        {
            var result = originalSelection.ToList();

            var selectedIds = originalSelection.Select(o => o.idObject).ToHashSet();
            // additionalObjectIds.Add doubles as the visited test, returning false for an id
            // already seen. Each object is therefore taken at most once, and a loop in parent
            // links cannot recurse forever. ToList makes this marking happen immediately.
            var childrenObjects = allChildrenObjects.Where(obj => selectedIds.Contains(obj.idParentObject) &&
                                              additionalObjectIds.Add(obj.idObject)).ToList();

            // With no unvisited children, recursion ends and the input is returned unchanged.
            if (!childrenObjects.Any())
                return result;

            // параметрические детали
            var paramEntityChildren =
                childrenObjects.ToLookup(o => string.Equals(o.Name, Constants.PARAMETRIC_ENTITY_NAME,
                    StringComparison.CurrentCultureIgnoreCase));

            // Parametric entities are not added to the result. Each one becomes a dictionary key
            // whose list starts with itself, and Dictionary.Add would throw on a repeat key, which
            // the visited set rules out within one run.
            foreach (var rootObjInfo in paramEntityChildren[true])
            {
                var parentList = new List<CLibObjectInfo> {rootObjInfo};
                parametricDict.Add(rootObjInfo.idObject, parentList);
                ExtendChildrenParametric(allChildrenObjects, additionalObjectIds, ref parentList);
            }

            // другие типы деталей, кроме норм и работ
            childrenObjects = paramEntityChildren[false].ToList();
            if (childrenObjects.Any())
            {
                var childrenObjectsLookup = childrenObjects.ToLookup(o =>
                        string.Equals(o.Name, Constants.NormsName, StringComparison.CurrentCultureIgnoreCase));

                foreach (var normsObjects in childrenObjectsLookup[true])
                {
                    // Norm children are recorded but neither added to the result nor walked
                    // further.
                    msNormObjects.Add(normsObjects.idObject, normsObjects);
                }

                // Works entities were already marked visited, so they and their descendants stay
                // out of the result.
                var childrenResourceObjects = childrenObjectsLookup[false].Where(o =>
                    !string.Equals(o.Name, Constants.WORKS_ENTITY_NAME, StringComparison.CurrentCultureIgnoreCase));

                // The recursive call returns its input plus descendants, so resource children join
                // the result here.
                result.AddRange(ExtendSelectionWithChildren(
                    childrenResourceObjects,
                    allChildrenObjects,
                    additionalObjectIds,
                    ref parametricDict,
                    ref msNormObjects)
                );
            }

            return result;
        }

        /// <summary>
        /// Depth-first walk that appends every unvisited descendant of the list's last item, using
        /// the shared visited set. Example: P with children C1 and C2, where C1 has child D, gives
        /// [P, C1, D, C2].
        /// </summary>
        private void ExtendChildrenParametric(
            IEnumerable<CLibObjectInfo> allChildrenObjects,
            HashSet<int> additionalObjectIds,
            ref List<CLibObjectInfo> parentsList
        )
        {
            // An empty list, or a last item with id 0, stops the walk.
            var selectedId = parentsList.LastOrDefault()?.idObject ?? 0;
            if (selectedId == 0)
                return;

            // selectedId is captured before the loop, so after each recursive call returns, the
            // loop continues with the remaining children of the same parent.
            foreach (var obj in allChildrenObjects
                         .Where(obj => selectedId == obj.idParentObject &&
                                       additionalObjectIds.Add(obj.idObject)))
            {
                parentsList.Add(obj);
                ExtendChildrenParametric(allChildrenObjects, additionalObjectIds, ref parentsList);
            }
        }

        private IEnumerable<CLibParamDefInfo> GetCostsParamDefs()
        {
            return GetParamDefsByCategory(Constants.CostsName);
        }

        private IEnumerable<CLibParamDefInfo> GetNormsParamDefs()
        {
            return GetParamDefsByCategory(Constants.NormsName);
        }

        private IEnumerable<CLibParamDefInfo> GetParamDefsByCategory(string categoryName)
        {
            // Finds the category by its upper-cased name, then keeps definitions that list a
            // category with the same name, compared case-insensitively in the current culture. An
            // unknown category gives an empty list.
            if (Library.GetParamCategoriesList().TryGetValue(categoryName.ToUpper(), out var catInfo))
            {
                return Library.GetParamDefs().Where(p => p.mCategories.Any(c =>
                    string.Equals(c.mstrName, catInfo.mstrName, StringComparison.CurrentCultureIgnoreCase)));
            }

            return new List<CLibParamDefInfo>();
        }

        /// <summary>
        /// Проверка, является ли параметр фактическим параметром (не системным)
        /// </summary>
        /// <param name="param">Параметр для проверки</param>
        /// <returns>True, если параметр фактический</returns>
        private bool CheckParam(Valbevel.Common5d.Norms.Parameter param)
        {
            // Rejects empty names, names starting with "PRJ_" (case-sensitive), null values, text
            // values that are empty or "0", and non-text values that parse as zero. Example: text
            // "0" is rejected, text "0.0" is kept, and a non-text "0.0" is rejected.
            if (string.IsNullOrEmpty(param.Name))
                return false;

            // Проверяем, что это не системный параметр, начинающийся с PRJ_
            // Не добавляем чисто системные параметры проекта
            if (param.Name.StartsWith("PRJ_"))
                return false;

            // Проверяем у параметра значение
            if (param.Value == null) return false;

            // Для строковых параметров проверяем, что значение не является "0" или пустым
            if ("Text" == param.Type)
            {
                if (string.IsNullOrEmpty(param.Value) || param.Value == "0")
                    return false;
            }

            // Исключаем параметры с нулевыми числовыми значениями
            double numericValue = 0;
            if ("Text" != param.Type && double.TryParse(param.Value, out numericValue) && numericValue == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Метод для получения параметров проекта только по категории "ПАРАМЕТРЫ ПРОЕКТА"
        /// </summary>
        /// <param name="allParameters">Список, в который будут добавлены найденные параметры</param>
        /// <param name="parameterNames">Набор уже добавленных имен для избежания дубликатов</param>
        private void GetProjectParamsByCategory(ref List<Valbevel.Common5d.Norms.Parameter> allParameters,
            ref HashSet<string> parameterNames)
        {
            // Reads definitions in the project-parameters category that have a caption and whose
            // upper-cased name starts with "PRJ_", taking each value from the project object.
            // Captions serve as parameter names and dedup keys. An exception is logged, and
            // whatever was already added is kept.
            if (XmlSettings.IsDiagnosticLoggingEnabled)
                Log.Debug("Основные источники не дали результата, используем резервные методы");

            try
            {
                var projectParamDefs = GetParamDefsByCategory("ПАРАМЕТРЫ ПРОЕКТА");

                // Получаем объект проекта
                var projObj = Library.GetProjectObject();
                int foundInBackupCategory = 0;

                // Проверяем параметры по списку определений параметров
                foreach (var paramDef in projectParamDefs)
                {
                    if (!string.IsNullOrEmpty(paramDef.mstrCaption) &&
                        paramDef.mstrName.ToUpper().StartsWith("PRJ_"))
                    {
                        // Для параметров проекта, которые относятся к перечисленным категориям,
                        // берем только их значения из объекта проекта напрямую
                        string caption = paramDef.mstrCaption;
                        if (!parameterNames.Contains(caption))
                        {
                            // Получаем значения параметров напрямую из объекта проекта
                            string paramValue = GetParameterValueForObject(projObj.idObject, paramDef.mstrName);

                            var param = new Valbevel.Common5d.Norms.Parameter
                            {
                                Name = caption,
                                Value = paramValue,
                                Type = "Text",
                                Unit = UnitUtils.GetUnitsFromName(caption)
                            };

                            // Проверяем, является ли параметр фактическим (не системным)
                            if (CheckParam(param))
                            {
                                allParameters.Add(param);
                                parameterNames.Add(caption);
                                foundInBackupCategory++;
                            }

                            // Logged for every candidate, whether accepted or not.
                            if (XmlSettings.IsDiagnosticLoggingEnabled)
                                Log.Debug("Резервный параметр: {ParamName} = {ParamValue}",
                                    caption, paramValue);
                        }
                    }
                }

                if (XmlSettings.IsDiagnosticLoggingEnabled)
                    Log.Information("Из резервных методов получено {Count} параметров", foundInBackupCategory);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при получении параметров через резервные методы");
            }
        }

        /// <summary>
        /// Метод для получения параметров проекта через API CADLib
        /// </summary>
        /// <param name="allParameters">Список, в который будут добавлены найденные параметры</param>
        /// <param name="parameterNames">Набор уже добавленных имен для избежания дубликатов</param>
        private void GetProjectParamsByAPI(ref List<Valbevel.Common5d.Norms.Parameter> allParameters,
            ref HashSet<string> parameterNames)
        {
            // Fallback source. Scans all parameters of the project object and keeps captioned ones
            // whose upper-cased name starts with "PRJ_" or contains "PROJECT" or "ПРОЕКТ",
            // skipping captions already collected.
            if (XmlSettings.IsDiagnosticLoggingEnabled)
                Log.Debug("Получение параметров через API CADLib");

            try
            {
                // Через API CADLib получаем объект проекта
                var projObj = Library.GetProjectObject();

                // Получаем параметры объекта проекта
                var objParams = Library.GetObjectsParameters(new List<int> { projObj.idObject });

                // If the project object is absent from the result dictionary, only a warning is
                // logged and nothing is added.
                if (objParams.ContainsKey(projObj.idObject))
                {
                    var paramValues = objParams[projObj.idObject];
                    int foundThroughApi = 0;

                    // Ищем параметры, которые могут содержать информацию о проекте
                    foreach (var param in paramValues)
                    {
                        if (!string.IsNullOrEmpty(param.ParamDef.Caption))
                        {
                            // Дополнительная проверка - только перечисленные категории параметров проекта
                            // и их наличие в параметрах с префиксом PRJ_
                            if (param.ParamDef.Name.ToUpper().StartsWith("PRJ_") ||
                                param.ParamDef.Name.ToUpper().Contains("PROJECT") ||
                                param.ParamDef.Name.ToUpper().Contains("ПРОЕКТ"))
                            {
                                string caption = param.ParamDef.Caption;
                                if (!parameterNames.Contains(caption))
                                {
                                    // A null value becomes an empty string, which CheckParam then
                                    // rejects.
                                    var param5d = new Valbevel.Common5d.Norms.Parameter
                                    {
                                        Name = caption,
                                        Value = param.Value?.ToString() ?? string.Empty,
                                        Type = "Text",
                                        Unit = UnitUtils.GetUnitsFromName(caption)
                                    };

                                    // Проверяем, является ли параметр фактическим (не системным)
                                    if (CheckParam(param5d))
                                    {
                                        allParameters.Add(param5d);
                                        parameterNames.Add(caption);
                                        foundThroughApi++;

                                        if (XmlSettings.IsDiagnosticLoggingEnabled)
                                            Log.Debug("API параметр: {ParamName} = {ParamValue}",
                                                caption, param5d.Value);
                                    }
                                }
                            }
                        }
                    }

                    if (XmlSettings.IsDiagnosticLoggingEnabled)
                        Log.Information("Из API CADLib получено {Count} параметров", foundThroughApi);
                }
                else
                {
                    if (XmlSettings.IsDiagnosticLoggingEnabled)
                        Log.Warning("API CADLib: не найдены параметры для объекта проекта");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при получении параметров через API CADLib");
            }
        }

        /// <summary>
        /// The name set ignores case in the invariant culture, so captions differing only in case
        /// count once.
        /// </summary>
        private List<Valbevel.Common5d.Norms.Parameter> GetProjectParametersMain()
        {
            if (XmlSettings.IsDiagnosticLoggingEnabled)
                Log.Information("Начало получения параметров проекта из всех источников");

            // Создаем список для хранения всех найденных параметров
            var allParameters = new List<Valbevel.Common5d.Norms.Parameter>();

            // Для отслеживания уже добавленных имен (чтобы не дублировать)
            var addedParameterNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            // Сначала получаем параметры из категории "ПАРАМЕТРЫ ПРОЕКТА"
            GetProjectParamsByCategory(ref allParameters, ref addedParameterNames);


            // Any result from the category source is returned at once, without the API source and
            // without the summary logging below.
            if (allParameters.Count != 0)
                return allParameters;

            // Если не нашли параметров, используем резервные методы
            GetProjectParamsByAPI(ref allParameters, ref addedParameterNames);

            if (XmlSettings.IsDiagnosticLoggingEnabled)
                Log.Information(
                    "Завершено получение параметров проекта. Всего найдено {TotalCount} уникальных параметров",
                    allParameters.Count);


            if (XmlSettings.IsDiagnosticLoggingEnabled && allParameters.Count > 0)
            {
                Log.Debug("Список полученных параметров:");
                foreach (var param in allParameters)
                {
                    Log.Debug("  {ParamName}: {ParamValue} [{ParamUnit}]",
                        param.Name, param.Value, param.Unit);
                }
            }
            else if (XmlSettings.IsDiagnosticLoggingEnabled)
            {
                Log.Warning("Параметры проекта не найдены ни в одном из источников");
            }

            return allParameters;
        }

        /// <summary>
        /// Получает значение параметра для объекта по ID объекта и имени параметра
        /// </summary>
        /// <param name="objectId">ID объекта</param>
        /// <param name="parameterName">Имя параметра</param>
        /// <returns>Значение параметра или пустую строку, если параметр не найден</returns>
        private string GetParameterValueForObject(int objectId, string parameterName)
        {
            // Looks up one parameter by name, ignoring case. A missing object, a missing
            // parameter, a null value and an exception all give an empty string.
            try
            {
                // Получаем параметры объекта
                var objParams = Library.GetObjectsParameters(new List<int> { objectId });

                if (objParams.ContainsKey(objectId))
                {
                    var paramValues = objParams[objectId];

                    // Ищем параметр по имени
                    var param = paramValues.FirstOrDefault(p =>
                        string.Equals(p.ParamDef.Name, parameterName, StringComparison.InvariantCultureIgnoreCase));

                    if (param != null)
                    {
                        return param.Value?.ToString() ?? string.Empty;
                    }
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                if (XmlSettings.IsDiagnosticLoggingEnabled)
                    Log.Debug(ex, "Ошибка при получении значения параметра {ParameterName} для объекта {ObjectId}",
                        parameterName, objectId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Получает все параметры проекта выбранным способом
        /// </summary>
        public List<Valbevel.Common5d.Norms.Parameter> GetAllProjectParametersAsNorms()
        {
            // Copies the collected list into a new one. Any exception is logged and gives an empty
            // list.
            try
            {
                var result = new List<Valbevel.Common5d.Norms.Parameter>();

                // Получаем параметры из всех источников
                var allParamsList = this.GetProjectParametersMain();

                foreach (var param in allParamsList)
                {
                    result.Add(param);
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при получении параметров проекта");
                return new List<Valbevel.Common5d.Norms.Parameter>();
            }
        }
    }
}
