/*
 * Receives events from the DTM business-object side and forwards them to a UIDeviceModel. Enable
 * and unload events switch the UI's enabled state, while data-change, action and warning events go
 * to the model's Invoke methods. Status bar events go to the model's DeviceUiHost, and NotifyUI
 * hands FDI responses over on a thread-pool thread. The only state it holds is the model and
 * logger given at construction.
 */
using System;
using uDTM.Core;
using uDTM.Core2;
using uDTM.Common;
using uFdiDtm.Common;
using BRADETO.Ui.ViewModel;

namespace BRADETO.Ui
{
    public class uFDIDTMBOConnector : IUDtmBOConnector, IUDtmBOConnector2, IStatusBarNotifier
    {
        #region Private Field
        /// <summary>
        /// The model that every event is forwarded to. Set once in the constructor.
        /// </summary>
        private UIDeviceModel _UIDeviceModel;
        private ILogger _Log = null;


        #endregion
        #region Constructor

        public uFDIDTMBOConnector(UIDeviceModel uiDeviceModel, ILogger log)
        {
            _UIDeviceModel = uiDeviceModel;
            _Log = log;
        }

        #endregion


        /// <summary>
        /// Handles the first event set. Only the enable and unload-master-data events act, and the
        /// method returns true for every event.
        /// </summary>
        public bool NotifyDtmEvent(EventTypes eventType, string eventArg)
        {
            bool retVal = true;

            switch (eventType)
            {
                case EventTypes.FdtDtmEnableDevice:
                    {
                        bool result = false;
                        // An eventArg that does not parse as a boolean is ignored. "true" enables
                        // the UI and "false" disables it, unless the offline menu is loaded.
                        if (bool.TryParse(eventArg, out result))
                        {
                            if (result)
                            {
                                _UIDeviceModel.DisableUserInterface(true);                                
                            }
                            else
                            {
                                _UIDeviceModel.DisableUserInterface(false);
                            }
                        }
                    }
                    break;
                case EventTypes.FdtDtmUnloadMasterData:
                    {
                        // Unloading master data disables the UI regardless of the argument.
                        _UIDeviceModel.DisableUserInterface(false);
                    }
                    break;
                // These events are accepted without any action in this set. Data-change, action
                // and warning traffic is routed through the EventTypes2 overload instead.
                case EventTypes.FdtDtmResponse:
                case EventTypes.FdtLogData:
                case EventTypes.FdtDtmWarningDialogMessage:
                case EventTypes.FdtDtmActionRequest:
                case EventTypes.FdtDtmActionNotification:
                case EventTypes.FdtDtmMatchCommDeviceChanged:
                    break;
                default:
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Routes the second event set to the model's Invoke methods. It returns false for every
        /// event, handled or not.
        /// </summary>
        public bool NotifyDtmEvent(EventTypes2 eventType, object eventArg)
        {
            bool retVal = false;

            switch (eventType)
            {
                case EventTypes2.FdtDtmDataChangeCallback:
                    _UIDeviceModel.InvokeDataChangeCallback(eventArg);
                    break;
                case EventTypes2.FdtDtmActionRequest:
                    _UIDeviceModel.InvokeHandleActionRequest(eventArg);
                    break;
                case EventTypes2.FdtDtmWarningDialogMessage:
                    _UIDeviceModel.InvokeWarningDialogMessage(eventArg);
                    break;
                case EventTypes2.FdtDtmActionNotification:
                    _UIDeviceModel.InvokeActionNotification(eventArg);
                    break;
                default:
                    break;
            }

            return retVal;
        }

        public void NotifyUI(string response)
        {
            Action constructFdiResponse = () =>
            {
                if (_UIDeviceModel == null)
                {
                    _Log.Error("uFDIDTMBOConnector :: NotifyUI: _UIDeviceModel is null");
                    return;
                }
                else
                {
                    if (_UIDeviceModel != null)
                    {
                        _UIDeviceModel.InvokeFdiResponse(response);
                    }
                }
            };

            // The response is processed on a thread-pool thread, so this call returns before
            // InvokeFdiResponse runs.
            constructFdiResponse.BeginInvoke(null, null);
        }

        public void Notify(uDTM.Core.StatusBarEventTypes eventType, string eventArg)
        {
            // Status events that arrive before a host has been loaded are dropped.
            if (_UIDeviceModel == null || _UIDeviceModel.DeviceUiHost == null)
            {
                return;
            }

            switch (eventType)
            {
                case uDTM.Core.StatusBarEventTypes.CommunicationStatus:
                    _UIDeviceModel.DeviceUiHost.NotifyCommunicationStatus(eventArg);

                    // An InvalidDevice communication status is shown first, and then the UI is
                    // disabled.
                    if (eventArg == "InvalidDevice")
                    {
                        _UIDeviceModel.DisableUserInterface(false);
                    }

                    break;
                case uDTM.Core.StatusBarEventTypes.DtmDatasetState:
                    _UIDeviceModel.DeviceUiHost.NotifyDtmDatasetState(eventArg);
                    break;
                case uDTM.Core.StatusBarEventTypes.DatasourceState:
                    _UIDeviceModel.DeviceUiHost.NotifyDatasourceState(eventArg);
                    break;
                // Fast key, device characteristic and progress information events are accepted but
                // ignored.
                case uDTM.Core.StatusBarEventTypes.FastKeyCallback:
                    break;
                case uDTM.Core.StatusBarEventTypes.DeviceCharacteristicStatus:
                    break;
                case uDTM.Core.StatusBarEventTypes.DeviceStatus:
                    _UIDeviceModel.DeviceUiHost.NotifyDeviceStatus(eventArg);
                    break;
                case uDTM.Core.StatusBarEventTypes.ProgressInformation:
                    break;
                default:
                    break;
            }
        }
        
    }
}
