// Stand-in for smaller uFdiDtm toolkit parts: EDD variable types, the print report definition, the INI file reader.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace uFdiDtm.DataContracts
{
    public enum EDDVariableType
    {
        None, Value8, Value16, Value32, Value64, Value128, ValueUnsigned8, ValueUnsigned16, ValueUnsigned32, Float, Double, String, AsciiString,
        EbcdicString, Bitstring, Enumerated, Value40, Value40TimeOfDay, Value24Days, Duration, DateAndTime, ComplexVariable, Interdependence
    }
}

namespace uFdiDtm.DeviceBO.Common
{
    /// <summary>A report definition: prints of groups of parameters (AppData/Report/*.xml).</summary>
    public class Report
    {
        [XmlElement("Print")] public List<Print> Print { get; set; }
    }

    public class Print
    {
        [XmlAttribute] public int ID { get; set; }
        [XmlAttribute] public string Label { get; set; }
        [XmlElement("PrintGroup")] public List<PrintGroup> PrintGroup { get; set; }
    }

    public class PrintGroup
    {
        [XmlAttribute] public string Label { get; set; }
        [XmlElement("PrintItem")] public List<PrintItem> PrintItem { get; set; }
    }

    public class PrintItem
    {
        [XmlAttribute] public string Name { get; set; }
    }
}

namespace uFdiDtm.Common.Utility
{
    public class IniFileParser
    {
        private readonly string[] _Lines;

        public IniFileParser(string fileName) { _Lines = File.ReadAllLines(fileName); }

        public string ReadValue(string section, string key)
        {
            string current = null;
            foreach (string raw in _Lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2);
                }
                else if (current == section && line.StartsWith(key + "="))
                {
                    return line.Substring(key.Length + 1);
                }
            }
            return null;
        }
    }
}
