/*
 * Name/value string pair written as a Setting XML element; the empty constructor lets
 * XmlSerializer create instances.
 */
using System;
using System.Xml.Serialization;

namespace ELBELIA.Gnss.Plugin;

[Serializable]
[XmlRoot("Setting", IsNullable = false)]
[XmlType("Setting")]
public class Setting
{
    public Setting()
    {

    }

    public Setting(string name, string stringValue)
    {
        Name = name;
        Value = stringValue;
    }

    public string? Name { get; set; }

    public string? Value { get; set; }
}
