/*
 * XML-serializable shape of a generated specification report. A Table holds rows directly and may
 * also hold nested Groups, each with a caption and value and its own subgroups and rows, so rows
 * can sit at any depth. Each Row carries primary keys and an ordered list of fields.
 */
namespace CadLib5dPlugin.Specifications;

using System;
using System.Collections.Generic;
using System.Xml.Serialization;

[Serializable]
public class Row
{
    [XmlArray("primary")]
    [XmlArrayItem("key")]
    public List<Key> Primary { get; set; }

    [XmlElement("field")]
    public List<Field> Fields { get; set; }
}

[Serializable]
public class Group
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    [XmlAttribute("caption")]
    public string Caption { get; set; }

    [XmlAttribute("value")]
    public string Value { get; set; }

    [XmlElement("group")]
    public List<Group> Groups { get; set; }

    [XmlElement("row")]
    public List<Row> Rows { get; set; }
}

[Serializable]
public class Table
{
    [XmlAttribute("tableId")]
    public string TableId { get; set; }

    [XmlElement("group")]
    public List<Group> Groups { get; set; }

    [XmlElement("row")]
    public List<Row> Rows { get; set; }
}
