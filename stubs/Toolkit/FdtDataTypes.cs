// Stand-in for the FDT 1.2 XML data types of the uDTM toolkit (uDTM.DataTypes): DTM information, functions, messages, variables, documents.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace uDTM.DataTypes
{
    public enum BooleanType { No, Yes, False = No, True = Yes }
    public enum OperationMode { Both, Online, Offline }
    public enum FdtApplicationIds { online, offline }
    public enum CommunicationStatus { Unknown, Fine, Online = Fine, Alarm }

    public enum FdtDataType
    {
        None, Object, Boolean, BOOLEAN = Boolean, Byte, UnsignedByte, Short, Int, Integer = Int, INTEGER = Int, Unsigned, UNSIGNED_INTEGER = Unsigned,
        Long, Decimal, Float, FLOAT_WITH_UNIT = Float, Double, DOUBLE = Double, Index, INDEX = Index, Enum, Enumerator = Enum, ENUMERATED = Enum,
        BitEnumerator, BITENUMERATED = BitEnumerator, SPARSE_ENUMERATED, Ascii, String = Ascii, ASCII = Ascii, PackedAscii, PACKED_ASCII = PackedAscii,
        VIEW_STRING, Bit, BitString, HexString, HEX_DATA = HexString, ByteArray, Password, Date, Time, DateAndTime, DateTime = DateAndTime,
        DATE_TIME = DateAndTime, Duration, DURATION = Duration, Binary, DtmSpecific, Structured, UDT, LANG_STRINGS, FILE_UDT, XDD
    }

    public enum MessageButtons { OK, ButtonOk = OK, OK_Cancel, ButtonOkCancel = OK_Cancel, ButtonYesNo, ButtonYesNoCancel }
    public enum MessageType { Info, MessageInformation = Info, Warning, MessageWarning = Warning, MessageQuestion, MessageError }
    public enum ResultMessage
    {
        buttonCancel, ResultButtonCancel = buttonCancel, buttonNo, ResultButtonNo = buttonNo, buttonYes, ResultButtonYes = buttonYes, buttonOK,
        NotApplicable, NoResult, ResultUndefined
    }

    public enum StatusFlag { StatusFalse, ErrorString, Collect_Diagnostic, Warning, Error_Condition, Failed }

    public class TextLine
    {
        [XmlAttribute("string")] public string String { get; set; }
    }

    public class FDTUserMessage
    {
        [XmlAttribute] public string Title { get; set; }
        public List<TextLine> TextLine { get; set; }
        [XmlAttribute] public MessageButtons MessageButtons { get; set; }
        [XmlAttribute] public MessageType MessageType { get; set; }
        [XmlAttribute] public ResultMessage ResultMessage { get; set; }
        [XmlAttribute] public MessageDefault MessageDefault { get; set; }
    }

    public enum MessageDefault { OkDefault, DefaultButton2 }

    public enum UserLevel { observer, @operator, maintenance, planningEngineer, Administrator }

    public class FDTUserInformation
    {
        [XmlAttribute] public UserLevel UserLevel { get; set; }
    }

    /// <summary>FDT dtmDataState values, as DtmInfo.DtmDataState carries them.</summary>
    public static class DtmDataState
    {
        public const string AllDataLoaded = "allDataLoaded";
    }

    public class DtmDeviceType
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Protocol { get; set; }
        [XmlAttribute] public uint ManufacturerId { get; set; }
        [XmlAttribute] public uint DeviceTypeId { get; set; }
    }

    public class DtmDeviceTypes
    {
        [XmlElement] public List<DtmDeviceType> DtmDeviceType { get; set; }
    }

    public class DtmInformation
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Vendor { get; set; }
        [XmlAttribute] public string Version { get; set; }
        [XmlElement] public List<DtmDeviceTypes> DtmDeviceTypes { get; set; }
    }

    /// <summary>The FDT DTM information document returned by GetInformation.</summary>
    public class FDTDtmInformation
    {
        public DtmInformation DtmInfo { get; set; }

        public override string ToString()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(FDTDtmInformation)).Serialize(writer, this);
                return writer.ToString();
            }
        }
    }

    public class Status { [XmlAttribute] public BooleanType Enabled { get; set; } }
    public class FdtApplicationId { [XmlAttribute] public FdtApplicationIds ApplicationId { get; set; } }

    public class Function
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Label { get; set; }
        [XmlAttribute] public string Help { get; set; }
        [XmlAttribute] public BooleanType HasGUI { get; set; }
        [XmlAttribute] public int FunctionId { get; set; }
        [XmlAttribute] public BooleanType Resizable { get; set; }
        [XmlAttribute] public BooleanType Printable { get; set; }
        public Status Status { get; set; }
        [XmlAttribute] public OperationMode OperationMode { get; set; }
    }

    public class StandardFunction
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Help { get; set; }
        [XmlAttribute] public int FunctionId { get; set; }
        [XmlAttribute] public BooleanType PrintableStandardFunction { get; set; }
        [XmlAttribute] public OperationMode OperationMode { get; set; }
        public Status Status { get; set; }
        public FdtApplicationId ApplicationId { get; set; }
    }

    public class Functions
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Label { get; set; }
        [XmlAttribute] public string Help { get; set; }
        public List<StandardFunction> StandardFunctionList { get; set; }
        public List<Function> FunctionList { get; set; }
    }

    public class FdtDtmFunctions
    {
        public Functions Functions { get; set; }
        [XmlAttribute] public int DefaultFunctionId { get; set; }
        [XmlAttribute] public int OfflinedefaultFunctionId { get; set; }
        [XmlAttribute] public int OnlinedefaultFunctionId { get; set; }
    }

    public class NumberData { public string Number { get; set; } }
    public class StringData { public string String { get; set; } }
    public class TimeData { public DateTime Time { get; set; } }
    public class BinaryData { public string Binary { get; set; } }

    public class Variant
    {
        public FdtDataType DataType { get; set; }
        public NumberData NumberData { get; set; }
        public StringData StringData { get; set; }
        public TimeData TimeData { get; set; }
        public BinaryData BinaryData { get; set; }
        public List<StructElement> StructElements { get; set; }
    }

    public class VariableValue { public Variant Variant { get; set; } }

    public class StructElement
    {
        public string Name { get; set; }
        public Variant Variant { get; set; }
    }

    public class SemanticInformation
    {
        public string ApplicationDomain { get; set; }
        public string SemanticId { get; set; }
    }

    public class DtmVariable
    {
        public string Name { get; set; }
        public VariableValue Value { get; set; }
        public List<SemanticInformation> SemanticInformation { get; set; }

        private static DtmVariable Create(string name, FdtDataType dataType, Action<Variant> fill)
        {
            var variant = new Variant { DataType = dataType };
            fill(variant);
            return new DtmVariable { Name = name, Value = new VariableValue { Variant = variant } };
        }

        public static DtmVariable CreateNumberVariable(string name, FdtDataType dataType, object value, string unit, string range)
        {
            return Create(name, dataType, v => v.NumberData = new NumberData { Number = Convert.ToString(value, CultureInfo.InvariantCulture) });
        }

        public static DtmVariable CreateStringVariable(string name, FdtDataType dataType, string value)
        {
            return Create(name, dataType, v => v.StringData = new StringData { String = value });
        }

        public static DtmVariable CreateDateTimeVariable(string name, FdtDataType dataType, DateTime value)
        {
            return Create(name, dataType, v => v.TimeData = new TimeData { Time = value });
        }

        public static DtmVariable CreateBinaryVariable(string name, FdtDataType dataType, string value)
        {
            return Create(name, dataType, v => v.BinaryData = new BinaryData { Binary = value });
        }

        public static DtmVariable CreateStructuredVariable(string name, FdtDataType dataType, string value, List<StructElement> elements)
        {
            return Create(name, dataType, v => { v.StringData = new StringData { String = value }; v.StructElements = elements; });
        }
    }

    public class DtmVariables
    {
        public string Name { get; set; }
        public List<DtmVariable> DtmVariable { get; set; }
        public List<DtmVariables> DtmVariableList { get; set; }
    }

    public class EnumeratorEntry
    {
        [XmlAttribute] public uint Index { get; set; }
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Descriptor { get; set; }
    }

    public enum CompareStatusFlag { ValuesDifferent, ValuesEqual }
    public enum CommunicationErrorsEnum { IncorrectParameters }

    public class StatusInformation { public List<EnumeratorEntry> EnumeratorEntries { get; set; } }

    public class CompareResult
    {
        [XmlAttribute] public CompareStatusFlag StatusFlag { get; set; }
        public StatusInformation StatusInformation { get; set; }
    }

    public class FdtCommunicationError
    {
        [XmlAttribute] public CommunicationErrorsEnum CommunicationErrorAttr { get; set; }
        [XmlAttribute] public string Tag { get; set; }
    }

    public class OnlineCompareResult
    {
        public CompareResult CompareResult { get; set; }
        public FdtCommunicationError CommunicationError { get; set; }
    }

    public class InstanceDataParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class DtmDeviceStatus
    {
        [XmlAttribute] public StatusFlag StatusFlag { get; set; }
        [XmlAttribute] public BooleanType Valid { get; set; }
        [XmlAttribute] public string Descriptor { get; set; }
        [XmlAttribute] public string Help { get; set; }

        public DtmDeviceStatus GetDtmDeviceStatus(StatusFlag statusFlag, BooleanType valid, string descriptor, string help)
        {
            return new DtmDeviceStatus { StatusFlag = statusFlag, Valid = valid, Descriptor = descriptor, Help = help };
        }
    }

    public class DeviceStatusConfiguration { public DtmDeviceStatus DtmDeviceStatus { get; set; } }

    public class FdtVariable { public EnumeratorEntry EnumeratorEntry { get; set; } }
    public class EnumeratorVariable { public FdtVariable Variable { get; set; } }
    public class Unit { public EnumeratorVariable EnumeratorVariable { get; set; } }
    public class RangeType { public NumberData NumberData { get; set; } }

    public class Range
    {
        public RangeType LowerRange { get; set; }
        public RangeType UpperRange { get; set; }
    }

    public class Ranges { [XmlElement] public List<Range> Range { get; set; } }
    public class GraphicReference { [XmlAttribute] public string Path { get; set; } }

    public class DocumentVariable
    {
        [XmlAttribute] public StatusFlag StatusFlag { get; set; }
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Descriptor { get; set; }
        [XmlAttribute] public string Display { get; set; }
        public Unit Unit { get; set; }
        public Ranges Ranges { get; set; }
    }

    public class DocumentVariables
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlElement] public List<DocumentVariable> DocumentVariable { get; set; }
        [XmlElement] public List<DocumentVariables> ChildDocumentVariables { get; set; }
        [XmlElement] public List<GraphicReference> GraphicReference { get; set; }
    }

    public enum BusProtocols
    {
        [Description("{036D1498-387B-11D4-86E1-00E0987270B9}")] HART,
        [Description("{036D1498-387B-11D4-86E1-00E0987270B9}")] FSK,
        [Description("{036D1495-387B-11D4-86E1-00E0987270B9}")] PROFIBUS,
        [Description("{036D1497-387B-11D4-86E1-00E0987270B9}")] FOUP,
        [Description("{036D1496-387B-11D4-86E1-00E0987270B9}")] DEVICENET
    }

    public enum CommunicationType { Master }
    public class CommunicationTypeEntry { public CommunicationType CommunicationType { get; set; } }

    public class BusCategory
    {
        public string BusCategoryName { get; set; }
        public string BusCategoryAttr { get; set; }
        public List<CommunicationTypeEntry> CommunicationTypeEntry { get; set; }
    }

    public enum ClassificationIdEnum
    {
        Process_Transmitters, Controller, Valve_Actuator_Systems, IO_Devices, Temperature_Transmitters, Pressure_Transmitters, Flow_Transmitters,
        Radars, Level_Transmitters, Position_Transmitters, Control_Valves, Actuators, Drive_Systems, DensityTransmitters, PIDController,
        Positioners, Analytical_Instruments, Others
    }
}
