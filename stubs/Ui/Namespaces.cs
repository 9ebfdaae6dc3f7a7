// Stand-in for toolkit namespaces the UI files import but take no type from (uDTMBase.DataTypes, uDTMBase.EModule, uDTMBase.Protocols, uFdiDtm.DeviceUI.Command, uFdiDtm.DataContracts.ParameterManagement): one internal marker each, so the imports resolve.
namespace uDTMBase.DataTypes { internal static class NamespaceMarker { } }
namespace uDTMBase.EModule { internal static class NamespaceMarker { } }
namespace uDTMBase.Protocols { internal static class NamespaceMarker { } }
namespace uFdiDtm.DeviceUI.Command { internal static class NamespaceMarker { } }
namespace uFdiDtm.DataContracts.ParameterManagement { internal static class NamespaceMarker { } }
