// Stand-in for the FDT 1.2 interop (Jigfdt.*) and the uDTM connector interfaces between the DTM business object, its UI and the frame.
using System;
using uDTM.Core2;

namespace Jigfdt.Fdt100
{
    /// <summary>The frame's event sink (FDT IDtmEvents), as far as this DTM raises events.</summary>
    public interface IDtmEvents
    {
        void OnFunctionChanged(string systemTag);
        void OnErrorMessage(string systemTag, string errorMessage);
        void OnProgress(string systemTag, string title, int percent, bool show);
        void OnStateChanged(string systemTag, string state);
        void OnParameterChanged(string systemTag);
        void OnUploadFinished(string systemTag, string invokeId, bool success);
        void OnDownloadFinished(string systemTag, string invokeId, bool success);
    }

    /// <summary>The frame's dialog service (FDT IFdtDialog): shows an FDTUserMessage document, returns the button pressed.</summary>
    public interface IFdtDialog
    {
        string UserDialog(string systemTag, string userMessageXml);
    }

    /// <summary>The frame as handed to the DTM by Environment.</summary>
    public interface IFdtContainer : IDtmEvents, IFdtDialog
    {
    }

    /// <summary>The DTM as the frame sees it; Environment hands it the frame, Config the user.</summary>
    public interface IDtm
    {
        bool Environment(string systemTag, IFdtContainer frame);
        bool Config(string userInformation);
    }

    /// <summary>A communication channel of the frame.</summary>
    public interface IFdtCommunication
    {
    }
}

namespace Jigfdt.COMInterop
{
    public interface UCOMIErrorLog
    {
        void AddError(string propertyName, string description);
    }

    public interface UCOMIPropertyBag
    {
        void Read(string propertyName, out object value, UCOMIErrorLog errorLog);
        void Write(string propertyName, ref object value);
    }
}

namespace uDTM.Core
{
    public enum EventTypes
    {
        OnCommunicationReleased, FdtDtmEnableDevice, FdtDtmUnloadMasterData, FdtDtmResponse, FdtLogData, FdtDtmWarningDialogMessage,
        FdtDtmActionRequest, FdtDtmActionNotification, FdtDtmMatchCommDeviceChanged
    }

    public enum StatusBarEventTypes
    {
        CommunicationStatus, CommunicationStatusMessage = CommunicationStatus, ShowDTMRequestInfo = CommunicationStatus, DtmDatasetState,
        DatasourceState, FastKeyCallback, DeviceCharacteristicStatus, DeviceStatus, WarningMessage = DeviceStatus, ProgressInformation
    }

    public interface IUDtmBOConnector
    {
        bool NotifyDtmEvent(EventTypes eventType, string eventArg);
    }

    public interface IStatusBarNotifier
    {
        void Notify(StatusBarEventTypes eventType, string eventArg);
    }

    public interface IUDtmUIConnector
    {
        string ShowUserDialog(string userMessageXml);
        void OnActiveXInit(string invokeId, IUDtmBOConnector uDTMBOConnector);
        void OnActiveXRelease(string invokeId);
        uDTMBase.Common.DtmInfo GetDtmInfo();
    }
}

namespace uDTM.Core2
{
    public enum EventTypes2
    {
        OnDataValueChanged, FdtDtmDataChangeCallback = OnDataValueChanged, OnHandleActionRequested, FdtDtmActionRequest = OnHandleActionRequested,
        OnWarningMessageDialog, FdtDtmWarningDialogMessage = OnWarningMessageDialog, ActionInProgress, FdtDtmActionNotification = ActionInProgress
    }

    public interface IUDtmBOConnector2
    {
        bool NotifyDtmEvent(EventTypes2 eventType, object eventArg);
        void NotifyUI(string response);
    }

    public interface IUDtmUIConnector2 : uDTM.Core.IUDtmUIConnector
    {
        void OnActiveXInit(string invokeId, IUDtmBOConnector2 uDTMBOConnector);
        void OnActiveXRelease2(string invokeId);
        string GetPackageInstanceInfo();
        void Cancel(string invokeId);
        void Browse(string instanceId, string invokeId, string editContextReference, string nodeToBrowse);
        void Read(string instanceId, string invokeId, string editContextReference, string attributesToRead, bool returnInnerErrorInfo, uint maxAge);
        void Write(string instanceId, string invokeId, string editContextReference, string variablesToWrite, bool returnInnerErrorInfo);
        void CreateSubscription(string instanceId, string invokeId, string editContextReference, uint requestedUpdateRate);
        void DeleteSubscription(string instanceId, string invokeId, string subscriptionId);
        void Subscribe(string instanceId, string invokeId, string subscriptionId, string monitoredItemsToAdd, bool returnInnerErrorInfo);
        void Unsubscribe(string instanceId, string invokeId, string subscriptionId, string monitoredItemIds);
        void CreateEditContext(string instanceId, string invokeId, string parentEditContext);
        void CloseEditContext(string instanceId, string invokeId, string editContext);
        void CommitEditContext(string instanceId, string invokeId, string editContext, bool applyChanges);
        void ExitLock(string instanceId, string invokeId, string node);
        void InitLock(string instanceId, string invokeId, string node, string context);
        void ExitDirectAccess(string instanceId, string invokeId, bool invalidateCache);
        void InitDirectAccess(string instanceId, string invokeId, string context);
        void Transfer(string instanceId, string invokeId, string sendData);
        void InvokeAction(string invokeId, string instanceId, string editContext, Guid invokeActionId, string node);
        void SendActionResponse(string instanceId, string invokeId, Guid transactionId, string response);
        void GetUipPackageStream(string invokeId, Guid uuid, string packageId, string packagePath);
    }
}

namespace uDTM.Common.DtmCommunication
{
    /// <summary>The DTM side that owns the device's online channel.</summary>
    public interface IOnlineCommunication
    {
    }

    /// <summary>The DTM side that owns the offline data set.</summary>
    public interface IOfflineCommunication
    {
    }
}
