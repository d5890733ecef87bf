/*
 * Builds the norms and cost parameters of each object, keyed by object UID, for the work schedule.
 * CollectObjectCosts first takes the norms of each 5D object, then adds cost parameters read
 * directly from object parameters. For objects that already have norms, those parameters are
 * appended as user parameters; for the rest, a new proxy element holding only them is created.
 * UIDs are compared case-insensitively throughout, and an optional UID filter limits both passes.
 * The helpers resolve IDs to UIDs, name the parameters and format their values as
 * invariant-culture strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CADLibKernel;
using Valbevel.Common5d;
using Valbevel.Common5d.Norms;
using Valbevel.Common5d.Norms.Proxy;
using Serilog;

namespace CadLib5dPlugin.WorkSchedule
{
    internal static class WorkScheduleCostsProvider
    {
        public static List<WorkScheduleObjectCosts> CollectObjectCosts(CadLib5dMediator mediator, IEnumerable<string> requiredObjectUids = null)
        {
            // A null filter means all objects. Blank UIDs are dropped and UIDs that differ only in
            // case collapse, e.g. "A1", "a1" and " " leave one entry.
            var requiredUids = requiredObjectUids == null
                ? null
                : new HashSet<string>(
                    requiredObjectUids.Where(uid => !String.IsNullOrWhiteSpace(uid)),
                    StringComparer.InvariantCultureIgnoreCase);
            // A filter with no usable UIDs returns an empty list before mediator is checked, so a
            // null mediator does not throw in that case.
            if (requiredUids != null && requiredUids.Count == 0)
                return new List<WorkScheduleObjectCosts>();

            if (mediator == null)
                throw new ArgumentNullException(nameof(mediator));

            // Objects with a blank UID or null norms are skipped; when several objects share a
            // UID, ignoring case, only the norms of the first one enumerated are kept.
            var result = mediator.Get5dObjectsEx(null, true, requiredUids)
                .Select(obj => new WorkScheduleObjectCosts
                {
                    ObjectUid = mediator.Library.GetObjectUIDById(obj.LinkId),
                    Norms = obj.GetNorms()
                })
                .Where(c => !String.IsNullOrWhiteSpace(c.ObjectUid) && c.Norms != null)
                .GroupBy(c => c.ObjectUid, StringComparer.InvariantCultureIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);

            var directCostParameters = CollectDirectCostParameters(mediator, requiredUids);

            // The direct parameters are merged after the norms map is complete, so an object that
            // has both keeps its norms and gains the parameters.
            foreach (var directParameters in directCostParameters)
            {
                if (result.TryGetValue(directParameters.Key, out var existingItem))
                {
                    AppendUserParameters(existingItem.Norms, directParameters.Value);
                }
                else
                {
                    result[directParameters.Key] = new WorkScheduleObjectCosts
                    {
                        ObjectUid = directParameters.Key,
                        Norms = CreateProxy(directParameters.Key, directParameters.Value),
                    };
                }
            }

            return result.Values.ToList();
        }

        /// <summary>
        /// Returns the cost parameter values of each object, keyed by UID; the result is empty when
        /// there are no cost parameter definitions or no matching objects.
        /// </summary>
        private static Dictionary<string, List<Parameter>> CollectDirectCostParameters(CadLib5dMediator mediator,
            HashSet<string> requiredSet)
        {
            var result = new Dictionary<string, List<Parameter>>(StringComparer.InvariantCultureIgnoreCase);
            // A null list of definition IDs is treated as no cost definitions.
            var costParameters = mediator.GetCostsParamDefIds()?.ToList() ?? new List<int>();
            if (!costParameters.Any())
                return result;

            var objectUids = GetCostObjectUids(mediator, requiredSet);
            if (!objectUids.Any())
                return result;

            // One call fetches the parameters of all objects, keyed by object ID, and objectUids
            // maps each ID back to its UID.
            var objectParameters = mediator.Library.GetObjectsParameters(objectUids.Keys, costParameters);
            foreach (var objectParameter in objectParameters)
            {
                if (!objectUids.TryGetValue(objectParameter.Key, out var objectUid) ||
                    String.IsNullOrWhiteSpace(objectUid))
                    continue;

                foreach (var paramValue in objectParameter.Value ?? Enumerable.Empty<CADLibraryBase.ParamValue>())
                {
                    // Null values are skipped, so an object whose cost values are all null gets no
                    // entry at all.
                    if (paramValue == null || paramValue.Value == null)
                        continue;

                    var name = GetCostParameterName(paramValue.ParamDef);
                    if (String.IsNullOrWhiteSpace(name))
                        continue;

                    if (!result.TryGetValue(objectUid, out var objectCosts))
                    {
                        objectCosts = new List<Parameter>();
                        result[objectUid] = objectCosts;
                    }

                    // Each value becomes a user parameter (User "1") with no unit, typed Text only
                    // when its Comment says so and Number otherwise.
                    objectCosts.Add(new Parameter
                    {
                        Name = name,
                        Value = FormatValue(paramValue.Value),
                        Type = IsTextCostParameter(paramValue) ? "Text" : "Number",
                        Unit = String.Empty,
                        User = "1",
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Maps object IDs to UIDs. Without a filter it lists the objects that have costs and looks
        /// up each UID, dropping failed or blank lookups; with a filter it resolves each required
        /// UID to an ID instead.
        /// </summary>
        private static Dictionary<int, string> GetCostObjectUids(CadLib5dMediator mediator, HashSet<string> requiredSet)
        {
            if (requiredSet == null)
            {
                // Distinct is needed because ToDictionary throws on a duplicate key.
                return mediator.GetObjectsWithCosts()
                    .Select(obj => obj.idObject)
                    .Distinct()
                    .ToDictionary(id => id, id => GetObjectUid(mediator, id))
                    .Where(item => !String.IsNullOrWhiteSpace(item.Value))
                    .ToDictionary(item => item.Key, item => item.Value);
            }

            var result = new Dictionary<int, string>();
            foreach (var objectUid in requiredSet)
            {
                try
                {
                    var objectId = mediator.Library.GetObjectIdByUID(objectUid, 0);
                    // IDs of zero or less are skipped, and so are IDs above Int32.MaxValue,
                    // because the result is keyed by int.
                    if (objectId > 0 && objectId <= Int32.MaxValue)
                        result[(int)objectId] = objectUid;
                }
                catch (Exception error)
                {
                    // A failed lookup is logged and skips only that UID instead of aborting the
                    // whole collection.
                    Log.Warning(error, "Failed to resolve object UID {ObjectUid}", objectUid);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null instead of throwing, so a bad ID is logged here and then filtered out by
        /// the caller.
        /// </summary>
        private static string GetObjectUid(CadLib5dMediator mediator, int objectId)
        {
            try
            {
                return mediator.Library.GetObjectUIDById(objectId);
            }
            catch (Exception error)
            {
                Log.Warning(error, "Failed to get UID for object ID {ObjectId}", objectId);
                return null;
            }
        }

        /// <summary>
        /// Used for objects that have cost parameters but no norms: the parameters go into a bare
        /// element whose Id is the UID.
        /// </summary>
        private static NormsElementProxy CreateProxy(string objectUid, List<Parameter> parameters)
        {
            return new NormsElementProxy(new Element
            {
                Id = objectUid,
                Parameters = parameters,
            }, null);
        }

        /// <summary>
        /// Adds only parameters whose names are not yet present, ignoring case, e.g. existing
        /// "Price" plus incoming "price", "Labor", "Labor" adds only the first "Labor".
        /// </summary>
        private static void AppendUserParameters(NormsElementProxy proxy, List<Parameter> parameters)
        {
            if (proxy == null || parameters == null)
                return;

            if (proxy.UserParameters == null)
                proxy.UserParameters = new List<Parameter>();

            var names = new HashSet<string>(
                proxy.UserParameters
                    .Select(parameter => parameter?.Name)
                    .Where(name => !String.IsNullOrWhiteSpace(name)),
                StringComparer.InvariantCultureIgnoreCase);

            // names.Add both tests and records each name, so this filter also drops repeats within
            // the incoming list.
            foreach (var parameter in parameters.Where(parameter => names.Add(parameter.Name)))
                proxy.UserParameters.Add(parameter);
        }

        /// <summary>
        /// Prefers the caption; otherwise it uses the definition name with the base-name prefix and
        /// its underscore stripped, ignoring case. A null definition yields an empty name, which
        /// the caller skips.
        /// </summary>
        private static string GetCostParameterName(CADLibraryBase.ParamDef2 paramDef)
        {
            if (!String.IsNullOrWhiteSpace(paramDef?.Caption))
                return paramDef.Caption;

            var name = paramDef?.Name ?? String.Empty;
            var prefix = Constants.Costs5dParamBaseName + "_";
            return name.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)
                ? name.Substring(prefix.Length)
                : name;
        }

        private static bool IsTextCostParameter(CADLibraryBase.ParamValue paramValue)
        {
            // A null value or comment counts as a number.
            return String.Equals(paramValue?.Comment, "Text", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The listed numeric types use the invariant culture, so the decimal separator does not
        /// follow the user's locale. G17 and G9 keep enough digits for a double or float to
        /// round-trip, e.g. a double 0.1 becomes "0.10000000000000001". Other types fall back to
        /// their own ToString.
        /// </summary>
        private static string FormatValue(object value)
        {
            switch (value)
            {
                case null:
                    return String.Empty;
                case double doubleValue:
                    return doubleValue.ToString("G17", CultureInfo.InvariantCulture);
                case float floatValue:
                    return floatValue.ToString("G9", CultureInfo.InvariantCulture);
                case decimal decimalValue:
                    return decimalValue.ToString(CultureInfo.InvariantCulture);
                case int intValue:
                    return intValue.ToString(CultureInfo.InvariantCulture);
                case long longValue:
                    return longValue.ToString(CultureInfo.InvariantCulture);
                case short shortValue:
                    return shortValue.ToString(CultureInfo.InvariantCulture);
                case uint uintValue:
                    return uintValue.ToString(CultureInfo.InvariantCulture);
                case ulong ulongValue:
                    return ulongValue.ToString(CultureInfo.InvariantCulture);
                case ushort ushortValue:
                    return ushortValue.ToString(CultureInfo.InvariantCulture);
                case byte byteValue:
                    return byteValue.ToString(CultureInfo.InvariantCulture);
                case sbyte sbyteValue:
                    return sbyteValue.ToString(CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }
    }

    /// <summary>
    /// Result item of CollectObjectCosts, pairing an object UID with its norms proxy.
    /// </summary>
    public class WorkScheduleObjectCosts
    {
        public string ObjectUid { get; set; }
        public NormsElementProxy Norms { get; set; }
    }
}
