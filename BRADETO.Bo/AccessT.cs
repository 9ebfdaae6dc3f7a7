using System;
using System.Xml.Serialization;
using uDTMBase.Common;



/// <summary>
/// This enum defines access types, identifies in which access type the constraints are defined
/// </summary>
[Serializable]
[XmlType(Namespace = "http://fdi.org/2010/client")]
public enum AccessT
{
    /// <summary>
    /// Default value; XML stores member names, so renaming breaks documents.
    /// </summary>
    ONLINE,
    OFFLINE,
}
