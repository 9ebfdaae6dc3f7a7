/*
 * Converts values from the uFdiDtm and uDTM enums into their FDT counterparts: variable and data
 * types become FdtDataType, a protocol becomes a BusCategory, a device classification becomes
 * ClassificationIdEnum, and a uint becomes a single byte. Each conversion is a stateless switch
 * over its source enum with a fallback branch. The methods share nothing except the STARTINDEX
 * constant used for byte extraction, so they can be called in any order. Unlisted type values fall
 * back to Integer and unlisted classifications to Others, while unmapped protocols give null, so
 * callers of GetBusCategory must handle a missing result.
 */
using System;
using uDTM.DataTypes;
using uFdiDtm.DataContracts.Catalog;
using uDTM.Common;
using System.Collections.Generic;
using uFdiDtm.DataContracts.Communication;
using uFDI.Infrastructure.Datatypes;

namespace BRADETO.Bo.DTMBO
{
    /// <summary>
    /// Holds only static mappings. The DataType, ProtocolType, ClassificationId and uint
    /// conversions are extension methods, while the EDDVariableType overload must be called as a
    /// plain static method because its parameter lacks this.
    /// </summary>
    internal static class Extension
    {
        /// <summary>
        /// Chooses the FDT type by direct case matching, and several sources share a target.
        /// Value32, ValueUnsigned16 and ValueUnsigned32 all become Integer, Value24Days and
        /// DateAndTime both become DateTime, and AsciiString and EbcdicString both become
        /// ByteArray. Any value without a case, such as an enum member added later, returns
        /// Integer.
        /// </summary>
        internal static FdtDataType GetFdtDataType(uFdiDtm.DataContracts.EDDVariableType dtmDataType)
        {
            switch (dtmDataType)
            {
                // An unset variable type yields Float, the same result as the Float case below,
                // not FdtDataType.None.
                case uFdiDtm.DataContracts.EDDVariableType.None:
                    return FdtDataType.Float;

                case uFdiDtm.DataContracts.EDDVariableType.Value32:
                    return FdtDataType.Integer;

                case uFdiDtm.DataContracts.EDDVariableType.Float:
                    return FdtDataType.Float;

                case uFdiDtm.DataContracts.EDDVariableType.String:
                    return FdtDataType.String;

                case uFdiDtm.DataContracts.EDDVariableType.Double:
                    return FdtDataType.Double;

                case uFdiDtm.DataContracts.EDDVariableType.Value8:
                    return FdtDataType.Byte;

                case uFdiDtm.DataContracts.EDDVariableType.Value16:
                    return FdtDataType.Short;

                case uFdiDtm.DataContracts.EDDVariableType.Value64:
                    return FdtDataType.Long;

                case uFdiDtm.DataContracts.EDDVariableType.Value128:
                    return FdtDataType.Decimal;

                case uFdiDtm.DataContracts.EDDVariableType.Value40:
                    return FdtDataType.Date;

                case uFdiDtm.DataContracts.EDDVariableType.Bitstring:
                    return FdtDataType.Bit;

                case uFdiDtm.DataContracts.EDDVariableType.ValueUnsigned8:
                    return FdtDataType.UnsignedByte;

                case uFdiDtm.DataContracts.EDDVariableType.Value40TimeOfDay:
                    return FdtDataType.Time;

                case uFdiDtm.DataContracts.EDDVariableType.Value24Days:
                    return FdtDataType.DateTime;

                case uFdiDtm.DataContracts.EDDVariableType.Enumerated:
                    return FdtDataType.Enum;

                case uFdiDtm.DataContracts.EDDVariableType.Duration:
                    return FdtDataType.Duration;

                case uFdiDtm.DataContracts.EDDVariableType.ValueUnsigned16:
                    return FdtDataType.Integer;

                case uFdiDtm.DataContracts.EDDVariableType.AsciiString:
                case uFdiDtm.DataContracts.EDDVariableType.EbcdicString:
                    return FdtDataType.ByteArray;

                case uFdiDtm.DataContracts.EDDVariableType.DateAndTime:
                    return FdtDataType.DateTime;

                case uFdiDtm.DataContracts.EDDVariableType.ComplexVariable:
                    return FdtDataType.Object;

                // Interdependence is the only case in this method that yields FdtDataType.None.
                case uFdiDtm.DataContracts.EDDVariableType.Interdependence:
                    return FdtDataType.None;

                case uFdiDtm.DataContracts.EDDVariableType.ValueUnsigned32:
                    return FdtDataType.Integer;

                default:
                    return FdtDataType.Integer;
            }
        }
        /// <summary>
        /// Extension counterpart for uDTM DataType values. The listed integer kinds up to 32 bits
        /// collapse to Integer, while both 64-bit kinds map to Decimal rather than an integer type.
        /// OCTETSTRING and BITSTRING give None, INVALID gives Object, and anything unlisted falls
        /// through to Integer.
        /// </summary>
        internal static FdtDataType GetFdtDataType(this DataType dtmDataType)
        {
            switch (dtmDataType)
            {
                case DataType.INVALID: return FdtDataType.Object;
                case DataType.INT8:
                case DataType.UINT8:
                case DataType.INT16:
                case DataType.UINT32:
                case DataType.INT32://Converts UInt32 data type to equivalent FDT DataType(Integer)
                    return FdtDataType.Integer;
                case DataType.FLOAT:
                    return FdtDataType.Float;
                case DataType.STRING:
                    return FdtDataType.String;
                case DataType.DOUBLE:
                    return FdtDataType.Double;
                case DataType.FLAGS_BySIZE:
                    return FdtDataType.Byte;
                case DataType.UINT64:
                case DataType.INT64:
                    return FdtDataType.Decimal;
                case DataType.ENUMERATED:
                    return FdtDataType.Enum;
                case DataType.OCTETSTRING:
                case DataType.BITSTRING:
                    return FdtDataType.None;
                case DataType.BOOLEANT:
                    return FdtDataType.Boolean;
                default:
                    return FdtDataType.Integer;
            }
        }

        /// <summary>
        /// Index of the byte that ConversionOfBytes takes from the BitConverter output; nothing
        /// else in this class uses it.
        /// </summary>
        private const byte STARTINDEX = 0;

        /// <summary>
        /// Builds a new BusCategory for HART, PROFIBUS, FOUNDATION_H1 and DEVICENET. Each takes its
        /// name from the BusProtocols member's ToString, its attribute from that member's enum
        /// description, and a one-entry list declaring the Master communication type. Undefined,
        /// CC_LINK, MODBUS and any other value leave the result null. A fresh object is built on
        /// every call, so changing one result does not affect later calls.
        /// </summary>
        internal static BusCategory GetBusCategory(this ProtocolType protocol)
        {
            BusCategory busCategory = null;
            switch (protocol)
            {
                case ProtocolType.Undefined:
                    break;
                // HART is reported under the FSK bus protocol member.
                case ProtocolType.HART:
                    busCategory = new BusCategory()
                    {
                        BusCategoryName = BusProtocols.FSK.ToString(),
                        BusCategoryAttr = EnumUtility.GetEnumDescription(BusProtocols.FSK),
                        CommunicationTypeEntry = new List<CommunicationTypeEntry>() { new CommunicationTypeEntry { CommunicationType = CommunicationType.Master } }
                    };
                    break;
                case ProtocolType.PROFIBUS:
                    busCategory = new BusCategory()
                    {
                        BusCategoryName = BusProtocols.PROFIBUS.ToString(),
                        BusCategoryAttr = EnumUtility.GetEnumDescription(BusProtocols.PROFIBUS),
                        CommunicationTypeEntry = new List<CommunicationTypeEntry>() { new CommunicationTypeEntry { CommunicationType = CommunicationType.Master } }
                    };
                    break;
                // FOUNDATION_H1 is reported under BusProtocols.FOUP.
                case ProtocolType.FOUNDATION_H1:
                    busCategory = new BusCategory()
                    {
                        BusCategoryName = BusProtocols.FOUP.ToString(),
                        BusCategoryAttr = EnumUtility.GetEnumDescription(BusProtocols.FOUP),
                        CommunicationTypeEntry = new List<CommunicationTypeEntry>() { new CommunicationTypeEntry { CommunicationType = CommunicationType.Master } }
                    };
                    break;
                // CC_LINK and MODBUS break without assigning, so they return null just like
                // Undefined.
                case ProtocolType.CC_LINK:
                    break;
                case ProtocolType.MODBUS:
                    break;
                case ProtocolType.DEVICENET:
                    busCategory = new BusCategory()
                    {
                        BusCategoryName = BusProtocols.DEVICENET.ToString(),
                        BusCategoryAttr = EnumUtility.GetEnumDescription(BusProtocols.DEVICENET),
                        CommunicationTypeEntry = new List<CommunicationTypeEntry>() { new CommunicationTypeEntry { CommunicationType = CommunicationType.Master } }
                    };
                    break;
            }
            return busCategory;
        }

        /// <summary>
        /// Folds the detailed classification into coarser FDT categories, with several sources
        /// sharing one target. For example, all eight flow variants become Flow_Transmitters, and
        /// six pressure variants, including PressureSwitch, become Pressure_Transmitters.
        /// Unspecified is grouped with Mux, Analyzer and WirelessPressureTransmitter under
        /// Process_Transmitters, not under Others.
        /// </summary>
        internal static ClassificationIdEnum GetFdtClassificationId(this ClassificationId fdiClassificationId)
        {
            switch (fdiClassificationId)
            {
                case ClassificationId.Unspecified:
                case ClassificationId.Mux:
                case ClassificationId.Analyzer:
                case ClassificationId.WirelessPressureTransmitter:
                    return ClassificationIdEnum.Process_Transmitters;
                case ClassificationId.SingleLoopController:
                case ClassificationId.Gateway:
                    return ClassificationIdEnum.Controller;
                case ClassificationId.ValveActuatorSystem:
                    return ClassificationIdEnum.Valve_Actuator_Systems;
                case ClassificationId.DigitalBinaryIO:
                case ClassificationId.AnalogInputOutput:
                    return ClassificationIdEnum.IO_Devices;
                case ClassificationId.TemperatureTransmitter:
                case ClassificationId.TemperatureCombinationInput:
                    return ClassificationIdEnum.Temperature_Transmitters;
                case ClassificationId.PressureTransmitterGage:
                case ClassificationId.PressureTransmitterAbsolute:
                case ClassificationId.PressureTransmitterDifferential:
                case ClassificationId.PressureTransmitter:
                case ClassificationId.PressureCombinationInput:
                case ClassificationId.PressureSwitch:
                    return ClassificationIdEnum.Pressure_Transmitters;
                case ClassificationId.FlowTransmitter:
                case ClassificationId.FlowCombinationInput:
                case ClassificationId.FlowCoriolis:
                case ClassificationId.FlowElectromagnetic:
                case ClassificationId.FlowVortex:
                case ClassificationId.FlowUltrasonic:
                case ClassificationId.FlowDifferentialPressure:
                case ClassificationId.FlowThermal:
                    return ClassificationIdEnum.Flow_Transmitters;
                case ClassificationId.Radar:
                    return ClassificationIdEnum.Radars;
                case ClassificationId.LevelTransmitter:
                    return ClassificationIdEnum.Level_Transmitters;
                case ClassificationId.PositionTransmitter:
                    return ClassificationIdEnum.Position_Transmitters;
                case ClassificationId.ControlValveSystem:
                    return ClassificationIdEnum.Control_Valves;
                case ClassificationId.Actuator:
                    return ClassificationIdEnum.Actuators;
                case ClassificationId.Drive:
                    return ClassificationIdEnum.Drive_Systems;
                case ClassificationId.DensityTransmitter:
                    return ClassificationIdEnum.DensityTransmitters;
                case ClassificationId.PIDController:
                    return ClassificationIdEnum.PIDController;
                case ClassificationId.Positioner:
                    return ClassificationIdEnum.Positioners;
                case ClassificationId.ConductivityTransmitter:
                case ClassificationId.PhTransmitter:
                case ClassificationId.OxygenAnalyzer:
                    return ClassificationIdEnum.Analytical_Instruments;
                // These four listed values and every unlisted value end in Others, so a new case
                // here only matters if it returns a different category.
                case ClassificationId.IsolatorBarrier:
                case ClassificationId.LevelCombinationInput:
                case ClassificationId.LevelSwitch:
                case ClassificationId.PositionCombinationInput:
                    return ClassificationIdEnum.Others;
                default:
                    return ClassificationIdEnum.Others;
            }
        }

        /// <summary>
        /// Returns the byte at STARTINDEX of the BitConverter representation. BitConverter follows
        /// the machine's byte order, so on a little-endian machine this is the low-order byte:
        /// 0x1234 gives bytes 34 12 00 00 and the result 0x34. Higher bytes are dropped, so 0x0100
        /// gives 0 and 0xFF gives 255.
        /// </summary>
        internal static byte ConversionOfBytes(this uint twoByteData)
        {
            byte[] bytes = BitConverter.GetBytes(twoByteData);
            return bytes[STARTINDEX];
        }
    }
}
