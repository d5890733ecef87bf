/*
 * XML-serializable model of a report profile: a named report whose datasets each pair a
 * ProfileTable of fields with a ProfileView of group and sort fields. The converter matches a
 * dataset to a report table by the table caption. It asks GetGroupFields for the grouping columns
 * and reads IsSum and IsGroup on each field to flag 5d columns.
 */
namespace CadLib5dPlugin.Specifications;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

[Serializable]
[XmlRoot("Report")]
public class SpecificationReportProfile
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    public DatasetProfile DatasetProfile { get; set; }
}

[Serializable]
public class DatasetProfile
{
    [XmlElement("Dataset")]
    public List<Dataset> Datasets { get; set; }
}

[Serializable]
public class Dataset
{
    [XmlAttribute("assemblyGrouping")]
    public string AssemblyGrouping { get; set; }

    [XmlAttribute("assemblyFilter")]
    public string AssemblyFilter { get; set; }

    [XmlAttribute("binding")]
    public string Binding { get; set; }

    [XmlAttribute("relationType")]
    public string RelationType { get; set; }

    [XmlAttribute("join")]
    public string Join { get; set; }

    public ProfileTable Table { get; set; }

    public ProfileView View { get; set; }

    /// <summary>
    /// Resolves each GroupField.Id as a zero-based index into Table.Fields. It returns an empty
    /// list when the view has no group fields or the table has no fields.
    /// </summary>
    public IReadOnlyList<ProfileField> GetGroupFields()
    {
        var groupFields = new List<ProfileField>();

        if (View?.GroupFields?.Any() == true && Table?.Fields?.Any() == true)
        {
            // Append group fields
            // Sort keys that are numbers are ordered as numbers (2 before 10).
            foreach (var group in View.GroupFields.OrderBy(f => int.TryParse(f.IdSort, out var sort) ? sort : int.MaxValue).ThenBy(f => f.IdSort))
            {
                if (int.TryParse(group.Id, out int id))
                {
                    // Ids that are out of range or not numeric are skipped silently, so the result
                    // can be shorter than View.GroupFields.
                    if (id >= 0 && id < Table.Fields.Count)
                    {
                        groupFields.Add(Table.Fields[id]);
                    }
                }
            }
        }

        return groupFields;
    }
}

[Serializable]
public class ProfileTable
{
    [XmlAttribute("caption")]
    public string Caption { get; set; }

    [XmlAttribute("filter")]
    public string Filter { get; set; }

    [XmlAttribute("result.filter")]
    public string ResultFilter { get; set; }

    [XmlAttribute("aggregated")]
    public string Aggregated { get; set; }

    [XmlArray]
    [XmlArrayItem("Field")]
    public List<ProfileField> Fields { get; set; }
}

[Serializable]
public class ProfileField
{
    [XmlAttribute("caption")]
    public string Caption { get; set; }

    [XmlAttribute("data")]
    public string Data { get; set; }

    [XmlAttribute("type")]
    public string Type { get; set; }

    [XmlAttribute("aggregate")]
    public string Aggregate { get; set; }

    [XmlAttribute("visible")]
    public string Visible { get; set; }

    [XmlAttribute("format")]
    public string Format { get; set; }

    /// <summary>
    /// True only when Aggregate parses to 1, 2 or 8; a missing or non-numeric value gives false.
    /// </summary>
    public bool IsSum
    {
        get
        {
            if (int.TryParse(Aggregate, out int val))
            {
                return val is 1 or 2 or 8;
            }

            return false;
        }
    }

    /// <summary>
    /// True only when Aggregate parses to 0; a missing or non-numeric value gives false for both
    /// flags.
    /// </summary>
    public bool IsGroup
    {
        get
        {
            if (int.TryParse(Aggregate, out int val))
            {
                return val == 0;
            }

            return false;
        }
    }
}

[Serializable]
public class ProfileView
{
    [XmlArray]
    [XmlArrayItem("GroupField")]
    public List<GroupField> GroupFields { get; set; }

    [XmlArray]
    [XmlArrayItem("SortField")]
    public List<SortField> SortFields { get; set; }
}

[Serializable]
public class GroupField
{
    [XmlAttribute("id")]
    public string Id { get; set; }

    [XmlAttribute("idsort")]
    public string IdSort { get; set; }

    [XmlAttribute("direction")]
    public string Direction { get; set; }
}

public class SortField
{
    [XmlAttribute("id")]
    public string Id { get; set; }

    [XmlAttribute("direction")]
    public string Direction { get; set; }
}
