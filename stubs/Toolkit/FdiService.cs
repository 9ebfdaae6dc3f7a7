// Stand-in for the FDI client service interface (uFdiDtm.DeviceBO.Interfaces.IFdiService) and its helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using uDTM.Common;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Catalog;
using uFdiDtm.DataContracts.Communication;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DataContracts.Router;
using uFdiDtm.DataContracts.UpDownload;

namespace uFdiDtm.DeviceBO.Interfaces
{
    public delegate void HandleActionRequest(object sender, BuiltinArgs args);
    public delegate void WarningMessageDialog(string messageText, string details);
    public delegate void UpDownloadDialogRequest(Guid transactionId, DialogRequest dialogRequest);

    public interface IFdiService
    {
        event DataChangeCallback DataChanged;
        event HandleActionRequest OnHandleActionRequest;
        event WarningMessageDialog OnWarningMessageDialog;
        event UpDownloadDialogRequest OnHandleUpDownloadDialogRequest;

        IEnumerable<CatalogItem> GetCatalogs(string packagePath);
        IAsyncResult BeginLoadPackageInstance(LoadPackageInfo loadPackageInfo, AsyncCallback callback, object asyncState);
        InstanceInfo EndLoadPackageInstance(IAsyncResult asyncResult);
        IAsyncResult BeginUnloadPackageInstance(string instanceId, AsyncCallback callback, object asyncState);
        void EndUnloadPackageInstance(IAsyncResult asyncResult);
        IAsyncResult BeginEnableCommunication(string instanceId, AsyncCallback callback, object asyncState);
        bool EndEnbleCommunication(IAsyncResult asyncResult);
        IAsyncResult BeginDisableCommunication(string instanceId, DisableReason reason, AsyncCallback callback, object asyncState);
        bool EndDisableCommunication(IAsyncResult asyncResult);
        IAsyncResult BeginValidateDeviceType(string instanceId, AsyncCallback callback, object asyncState);
        string EndValidateDeviceType(IAsyncResult asyncResult);
        IAsyncResult BeginBrowse(string instanceId, EditContextReference editContext, NodeSpecifier node, AsyncCallback callback, object asyncState);
        uDTMList<BrowseResult> EndBrowse(IAsyncResult asyncResult);
        IAsyncResult BeginRead(string instanceId, EditContextReference editContext, uDTMList<ReadSpecifier> attributesToRead, bool returnInnerErrorInfo, uint maxAge, AsyncCallback callback, object asyncState);
        uDTMList<ReadResult> EndRead(IAsyncResult asyncResult);
        IAsyncResult BeginWrite(string instanceId, EditContextReference editContext, uDTMList<WriteSpecifier> variablesToWrite, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState);
        uDTMList<WriteResult> EndWrite(IAsyncResult asyncResult);
        IAsyncResult BeginCreateSubscription(string instanceId, EditContextReference editContext, uint requestedUpdateRate, AsyncCallback callback, object asyncState);
        SubscriptionData EndCreateSubscription(IAsyncResult asyncResult);
        IAsyncResult BeginDeleteSubscription(string instanceId, SubscriptionId subscriptionId, AsyncCallback callback, object asyncState);
        void EndDeleteSubscription(IAsyncResult asyncResult);
        IAsyncResult BeginSubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemSpecifier> monitoredItemsToAdd, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState);
        uDTMList<SubscribeResult> EndSubscribe(IAsyncResult asyncResult);
        IAsyncResult BeginUnsubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemId> monitoredItemIds, AsyncCallback callback, object asyncState);
        uDTMList<UnsubscribeResult> EndUnsubscribe(IAsyncResult asyncResult);
        IAsyncResult BeginCreateEditContext(string instanceId, EditContextReference parentEditContext, AsyncCallback callback, object asyncState);
        EditContextReference EndCreateEditContext(IAsyncResult asyncResult);
        IAsyncResult BeginCloseEditContext(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState);
        void EndCloseEditContext(IAsyncResult asyncResult);
        IAsyncResult BeginCommitEditContext(string instanceId, EditContextReference editContext, bool applyChanges, AsyncCallback callback, object asyncState);
        CommitResult EndCommitEditContext(IAsyncResult asyncResult);
        IAsyncResult BeginInitLock(string instanceId, NodeSpecifier node, string context, AsyncCallback callback, object asyncState);
        void EndInitLock(IAsyncResult asyncResult);
        IAsyncResult BeginExitLock(string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState);
        void EndExitLock(IAsyncResult asyncResult);
        IAsyncResult BeginInitDirectAccess(string instanceId, string context, AsyncCallback callback, object asyncState);
        void EndInitDirectAccess(IAsyncResult asyncResult);
        IAsyncResult BeginExitDirectAccess(string instanceId, bool invalidateCache, AsyncCallback callback, object asyncState);
        void EndExitDirectAccess(IAsyncResult asyncResult);
        IAsyncResult BeginTransfer(string instanceId, string sendData, AsyncCallback callback, object asyncState);
        string EndTransfer(IAsyncResult asyncResult);
        IAsyncResult BeginInvokeAction(string instanceId, EditContextReference editContext, Guid invokeActionId, NodeSpecifier node, AsyncCallback callback, object asyncState);
        DataValue EndInvokeAction(IAsyncResult asyncResult);
        void SendActionResponse(string instanceId, Guid transactionId, ActionResponseInfo response);
        IAsyncResult BeginGetUipPackageStream(Guid uuid, string packageId, string packagePath, AsyncCallback callback, object asyncState);
        UipDownloadResult EndGetUipPackageStream(IAsyncResult asyncResult);
        IAsyncResult BeginUpload(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState);
        UploadResult EndUpload(IAsyncResult asyncResult);
        IAsyncResult BeginDownload(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState);
        DownloadResult EndDownload(IAsyncResult asyncResult);
        void SendUpDownloadDialogResponse(string instanceId, Guid transactionId, DialogResponse response);
        void Cancel(string instanceId, IAsyncResult asyncResult);
    }
}

namespace uFdiDtm.Common
{
    public static class FdiExtensions
    {
        public static string GetDeviceName(this CatalogItem catalogItem)
        {
            return catalogItem.DeviceTypes == null || catalogItem.DeviceTypes.Count == 0 ? null : catalogItem.DeviceTypes[0].DeviceName;
        }

        public static ErrorCode ToErrorCode(this Exception exception)
        {
            return exception is FdiException ? ((FdiException)exception).ErrorCode : ErrorCode.Unknown;
        }

        public static Exception ToException(this FdiResponse response)
        {
            return new FdiException(response.ErrorCode, response.ResponseData as string ?? response.ErrorCode.ToString());
        }
    }
}

namespace uFdiDtm.DeviceBO.Uitility
{
    public static class CultureExtensions
    {
        public static string ToCultureName(this int languageId)
        {
            return CultureInfo.GetCultureInfo(languageId).Name;
        }
    }
}
