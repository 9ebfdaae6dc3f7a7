// Stand-in for the toolkit's device UI contracts (uFdiDtm.DeviceUI, uDTMBase.DeviceDtm.DeviceModel): the DMS handler a UI host talks through and the UI model an ActiveX start drives.
using System;
using System.Windows;
using uDTM.Common;
using uDTM.Core;
using uDTM.Core2;
using uDTMBase.Common;
using uFDI.Infrastructure.DeviceAccess;

namespace uFdiDtm.DeviceUI
{
    /// <summary>The device services a UI host uses; implemented by the DTM's UiDmsHandler.</summary>
    public interface IUiDmsHandler
    {
        IAsyncResult BeginCommitEditContext(string instanceId, EditContextReference editContextReference, bool applyChanges, AsyncCallback asyncCallback, object asyncState);
        CommitResult EndCommitEditContext(IAsyncResult asyncResult);
        MessageBoxResult ShowUserDialog(string title, string messageBoxText, MessageBoxImage icon, MessageBoxButton buttons);
    }
}

namespace uDTMBase.DeviceDtm.DeviceModel
{
    /// <summary>Receives the view a UI model has loaded.</summary>
    public delegate void LoadViewCallback(UIElement view);

    /// <summary>The UI model of a device DTM, as its ActiveX start drives it.</summary>
    public interface IUDeviceDtmUIModel : IDisposable
    {
        ILogger InitializeLogger();
        IUDtmBOConnector GetDtmBOConnector();
        IUDtmBOConnector2 GetDtmBOConnector2();
        IAsyncResult BeginLoadDeviceUI(string invokeId, DtmInfo dtmInfo, string menu, LoadViewCallback loadViewCallback, AsyncCallback callBack, object asyncState);
        bool EndLoadDeviceUI(IAsyncResult asyncResult);
    }
}
