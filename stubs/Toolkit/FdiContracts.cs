// Stand-in for the FDI client data contracts (uFDI.Infrastructure*, uFdiDtm.DataContracts*) the DTM exchanges with the FDI server.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using uDTM.Common;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.Catalog;
using uFdiDtm.DataContracts.PackageInstanceManagement;

namespace uFDI.Infrastructure.Datatypes
{
    public enum DataType { INVALID, Invalid = INVALID, INT8, UINT8, INT16, INT32, UINT32, INT64, UINT64, FLOAT, DOUBLE, STRING, FLAGS_BySIZE, ENUMERATED, OCTETSTRING, BITSTRING, BOOLEANT, DATETIME, STRUCTURE }

    public class DataValue
    {
        public object Value { get; set; }
        public DataType DataType { get; set; }
    }

    public class ByteValue : DataValue { public ByteValue() { } public ByteValue(byte value) { Value = value; DataType = DataType.UINT8; } }
    public class IntValue : DataValue { public IntValue() { } public IntValue(int value) { Value = value; DataType = DataType.INT32; } }
    public class UIntValue : DataValue { public UIntValue() { } public UIntValue(uint value) { Value = value; DataType = DataType.UINT32; } }
    public class FloatValue : DataValue { public FloatValue() { } public FloatValue(float value) { Value = value; DataType = DataType.FLOAT; } }
    public class DoubleValue : DataValue { public DoubleValue() { } public DoubleValue(double value) { Value = value; DataType = DataType.DOUBLE; } }
    public class StringValue : DataValue { public StringValue() { } public StringValue(string value) { Value = value; DataType = DataType.STRING; } }
    public class DateTimeValue : DataValue { public DateTimeValue() { } public DateTimeValue(DateTime value) { Value = value; DataType = DataType.DATETIME; } }

    public class LocalizedText { public string Text { get; set; } }

    public class EnumItem
    {
        public uint Index { get; set; }
        public LocalizedText Label { get; set; }
    }

    public class EnumValue : DataValue
    {
        public EnumValue() { }
        public EnumValue(EnumItem item) { base.Value = item; DataType = DataType.ENUMERATED; }
        public new EnumItem Value { get { return base.Value as EnumItem; } }
    }

    public class ArrayValue<T> : DataValue
    {
        public ArrayValue() { }
        public ArrayValue(uDTMList<T> items) { base.Value = items; DataType = DataType.STRUCTURE; }
        public new uDTMList<T> Value { get { return base.Value as uDTMList<T>; } }
    }

    public class EUInfo
    {
        public LocalizedText DisplayName { get; set; }
        public int UnitId { get; set; }
    }
}

namespace uFDI.Infrastructure
{
    public enum ParameterClassT { CONTAINED, DYNAMIC }

    public class ParameterT
    {
        [XmlAttribute] public string NodePath { get; set; }
        [XmlAttribute] public ParameterClassT Class { get; set; }
    }

    public class MenuReferenceT
    {
        [XmlAttribute] public string NodePath { get; set; }
    }

    public class MenuT
    {
        [XmlAttribute] public string Label { get; set; }
        [XmlElement("Parameter", typeof(ParameterT)), XmlElement("Menu", typeof(MenuReferenceT))]
        public List<object> ItemList { get; set; }
    }

    /// <summary>The layout of a menu, read as the value of its "UID" node.</summary>
    public class UidLayoutInformation
    {
        [XmlElement("Menu", typeof(MenuT))]
        public object Item { get; set; }
    }
}

namespace uFDI.Infrastructure.DeviceAccess
{
    /// <summary>OPC UA style status codes: 0 is good, the top bit set is bad.</summary>
    public static class StatusCode
    {
        public const uint Good = 0, GOOD = Good, Ok = Good, OK = Good, Success = Good;
        public const uint Bad = 0x80000000u, Aborted = 0x800A0000u;
    }

    public enum AttributeType { Value, Label, Description, Unit, EnumeratorList, EnumVariations, RangeValues }

    public class NodeSpecifier
    {
        public NodeSpecifier() { }
        public NodeSpecifier(string nodePath, bool online) { NodePath = nodePath; Online = online; }
        public string NodePath { get; set; }
        public bool Online { get; set; }
    }

    public class EditContextReference
    {
        public static readonly EditContextReference OnlineParameters = new EditContextReference { Identifier = "OnlineParameters" };
        public static readonly EditContextReference OfflineParameters = new EditContextReference { Identifier = "OfflineParameters" };

        public string Identifier { get; set; }

        public override bool Equals(object obj) { return obj is EditContextReference && ((EditContextReference)obj).Identifier == Identifier; }
        public override int GetHashCode() { return (Identifier ?? string.Empty).GetHashCode(); }
        public static bool operator ==(EditContextReference a, EditContextReference b) { return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b)); }
        public static bool operator !=(EditContextReference a, EditContextReference b) { return !(a == b); }
    }

    public class ReadSpecifier
    {
        public ReadSpecifier() { }
        public ReadSpecifier(NodeSpecifier node, AttributeType attribute) { Node = node; Attribute = attribute; }
        public NodeSpecifier Node { get; set; }
        public AttributeType Attribute { get; set; }
    }

    public class ReadResult
    {
        public uint StatusCode { get; set; }
        public DataValue Value { get; set; }
    }

    public class WriteSpecifier
    {
        public WriteSpecifier() { }
        public WriteSpecifier(NodeSpecifier node, DataValue value) { Node = node; Value = value; }
        public NodeSpecifier Node { get; set; }
        public DataValue Value { get; set; }
    }

    public class WriteResult
    {
        public uint StatusCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class BrowseResult
    {
        public string Name { get; set; }
        public string NodePath { get; set; }
    }

    public class SubscriptionId
    {
        public uint Id { get; set; }
        public override bool Equals(object obj) { return obj is SubscriptionId && ((SubscriptionId)obj).Id == Id; }
        public override int GetHashCode() { return Id.GetHashCode(); }
    }

    public class SubscriptionData
    {
        public SubscriptionId SubscriptionId { get; set; }
    }

    public class MonitoredItemId
    {
        public uint Id { get; set; }
    }

    public class MonitoredItemSpecifier
    {
        public NodeSpecifier Node { get; set; }
    }

    public class SubscribeResult
    {
        public uint StatusCode { get; set; }
        public MonitoredItemId MonitoredItemId { get; set; }
    }

    public class UnsubscribeResult
    {
        public uint StatusCode { get; set; }
    }

    public class ChangeNotificationData
    {
        public MonitoredItemId MonitoredItemId { get; set; }
        public DataValue Value { get; set; }
    }

    public class DataChangeNotifications
    {
        public SubscriptionId SubscriptionId { get; set; }
        public uDTMList<ChangeNotificationData> Values { get; set; }
    }

    public delegate void DataChangeCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values);

    public enum CommitResultCode { Success, Failed }

    public class FailedParameter
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public uint StatusCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class CommitResult
    {
        public CommitResultCode ResultCode { get; set; }
        public List<FailedParameter> FailedParameters { get; set; }
    }
}

namespace uFdiDtm.DataContracts
{
    public enum LicenseType { Unlicensed, Licensed }

    public enum DisableReason { Explicit, Aborted }

    public enum DataSetStatus { DataSetUpdated, OperationInProgress }

    public class FdiParameter
    {
        public string NodePath { get; set; }
        public DataValue Value { get; set; }
    }

    public enum ErrorCode { None, Unknown, DataSetInUse, NodeNotFound, InvalidValue, NotConnected }

    /// <summary>An FDI server error with its code.</summary>
    public class FdiException : Exception
    {
        public FdiException(ErrorCode errorCode, string message) : base(message, new Exception(message)) { ErrorCode = errorCode; }
        public ErrorCode ErrorCode { get; private set; }
    }

    public class PackageInfo
    {
        public CatalogItem CatalogItem { get; set; }
        public InstanceInfo InstanceInfo { get; set; }
        public string Protocol { get; set; }
        public uFdiDtm.DataContracts.Communication.VMRInfo VmrInfo { get; set; }
    }

    public enum FdiResponseTypes
    {
        Browse, Read, Write, CreateSubscription, DeleteSubscription, Subscribe, Unsubscribe, CreateEditContext, CloseEditContext,
        CommitEditContext, InitLock, ExitLock, InitDirectAccess, ExitDirectAccess, Transfer, TransferResponse = Transfer, InvokeAction,
        SendActionResponse, GetUipPackageStream, GetUipPackageStreamResponse = GetUipPackageStream, ItemValueResultCollection
    }

    public class FdiResponse
    {
        public string InvokeId { get; set; }
        public FdiResponseTypes ResponseType { get; set; }
        public bool IsErrorResponse { get; set; }
        public ErrorCode ErrorCode { get; set; }
        public object ResponseData { get; set; }
    }

    public class WarningMessageDialogData
    {
        public string MessageText { get; set; }
        public string Details { get; set; }
    }
}

namespace uFdiDtm.DataContracts.Catalog
{
    public enum PackageType { DEVICE, device = DEVICE, DEVICEWITHHOST, component = DEVICEWITHHOST, HOST, hostApplication = HOST }

    public enum ClassificationId
    {
        Unspecified, Mux, Analyzer, WirelessPressureTransmitter, SingleLoopController, Gateway, ValveActuatorSystem, DigitalBinaryIO,
        AnalogInputOutput, TemperatureTransmitter, TemperatureCombinationInput, PressureTransmitterGage, PressureTransmitterAbsolute,
        PressureTransmitterDifferential, PressureTransmitter, PressureCombinationInput, PressureSwitch, FlowTransmitter, FlowCombinationInput,
        FlowCoriolis, FlowElectromagnetic, FlowVortex, FlowUltrasonic, FlowDifferentialPressure, FlowThermal, Radar, LevelTransmitter,
        PositionTransmitter, ControlValveSystem, Actuator, Drive, DensityTransmitter, PIDController, Positioner, ConductivityTransmitter,
        PhTransmitter, OxygenAnalyzer, IsolatorBarrier, LevelCombinationInput, LevelSwitch, PositionCombinationInput
    }

    public class CommunicationInterface
    {
        public string Manufacturer { get; set; }
        public string DeviceModel { get; set; }
        public List<string> CommunicationProfiles { get; set; }
    }

    public class DeviceTypeItem
    {
        public string DeviceName { get; set; }
        public string SupportedDeviceVersions { get; set; }
        public List<CommunicationInterface> ListOfCommunicationInterfaces { get; set; }
    }

    public class CatalogItem
    {
        public string PackageId { get; set; }
        public string Manufacturer { get; set; }
        public string ManufacturerName { get { return Manufacturer; } }
        public string Version { get; set; }
        public PackageType PackageType { get; set; }
        public List<DeviceTypeItem> DeviceTypes { get; set; }
    }
}

namespace uFdiDtm.DataContracts.Communication
{
    public enum ProtocolType { Undefined, UNSPECIFIED, HART, HART_Wireless, PROFIBUS, FOUNDATION_H1, CC_LINK, MODBUS, DEVICENET, COMPOUND, Proprietary, RCCL3P }

    public class VMRInfo
    {
        public string VendorId { get; set; }
        public string ModelId { get; set; }
        public string Revision { get; set; }
    }

    public class CommunicationProfileInfo
    {
        public CommunicationProfileInfo(VMRInfo vmr, string communicationProfile)
        {
            Vmr = vmr;
            Protocol = communicationProfile.StartsWith("hart") ? ProtocolType.HART : communicationProfile.StartsWith("foundation") ? ProtocolType.FOUNDATION_H1 : communicationProfile.StartsWith("profi") ? ProtocolType.PROFIBUS : ProtocolType.Undefined;
        }

        public VMRInfo Vmr { get; private set; }
        public ProtocolType Protocol { get; private set; }
    }

}

namespace uFdiDtm.DataContracts.PackageInstanceManagement
{
    public class EntryPoint
    {
        public string RootMenuPath { get; set; }
        public string NodePath { get; set; }
    }

    public class InstanceInfo
    {
        public string InstanceId { get; set; }
        public List<EntryPoint> EntryPoints { get; set; }
        public LicenseType LicenseType { get; set; }
        public bool IsLoadConfigurationError { get; set; }
        public string ConfigurationErrorDescription { get; set; }
    }

    public class LoadPackageInfo
    {
        public LoadPackageInfo(string packageId, CommunicationInterface communicationInterface, string communicationProfile, string packagePath, string cultureName)
        {
            PackageId = packageId;
            CommunicationInterface = communicationInterface;
            CommunicationProfile = communicationProfile;
            PackagePath = packagePath;
            CultureName = cultureName;
        }

        public string PackageId { get; private set; }
        public CommunicationInterface CommunicationInterface { get; private set; }
        public string CommunicationProfile { get; private set; }
        public string PackagePath { get; private set; }
        public string CultureName { get; private set; }
    }
}

namespace uFdiDtm.DataContracts.Exceptions
{
    public class InvalidLicenseException : Exception
    {
        public InvalidLicenseException(string message) : base(message) { }
    }
}

namespace uFdiDtm.DataContracts.ActionManagement
{
    /// <summary>A request of a running action to ask the user; answered by SendActionResponse with the same TransactionId.</summary>
    public class BuiltinArgs
    {
        public Guid TransactionId { get; set; }
        public string NodePath { get; set; }
        public string Message { get; set; }
    }

    public class ActionResponseInfo
    {
        public string Response { get; set; }
    }
}

namespace uFdiDtm.DataContracts.UpDownload
{
    public enum DialogRequestType
    {
        DL_PROGRESS, Progress = DL_PROGRESS, DL_ABORT, Abort = DL_ABORT, DL_WARNING, Warning = DL_WARNING, DL_PROCEED_CANCEL, RetryAbort = DL_PROCEED_CANCEL,
        DL_ERROR, Error = DL_ERROR, DL_RETRY_CANCEL, AbortRetry = DL_RETRY_CANCEL, USELECTRONIC_SIGNATURE, DL_INFO, LogInformation = DL_INFO, Question
    }

    public enum DialogResponse { CONTINUE, Ok = CONTINUE, IGNORE, CANCEL, Cancel = CANCEL, No }

    public class DialogRequest
    {
        public DialogRequestType DialogType { get; set; }
        public float ProgressInPercent { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public bool IsLogMessage { get; set; }
    }

    public class UploadResult { public uint ResultCode { get; set; } }
    public class DownloadResult { public uint ResultCode { get; set; } }
}

namespace uFdiDtm.DataContracts.Router
{
    public enum UipStyle { Wpf }

    public class UipDownloadResult
    {
        public UipStyle Style { get; set; }
        public byte[] UipStream { get; set; }
    }
}
