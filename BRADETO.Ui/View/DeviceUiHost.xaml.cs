/*
 * Hosts the device UI. It builds a DeviceUiHostViewModel from the package, DTM and root menu data,
 * binds it as DataContext, and forwards status notifications from its owner to the view model's
 * FDT status bar. Initialize only reports whether that status bar exists. The Notify methods call
 * through it without checking, so they should be used only after Initialize returned true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using uDTM.Common;
using uDTMBase.Common;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using BRADETO.Ui.ViewModel;

namespace BRADETO.Ui.View
{
    /// <summary>
    /// The device UI host: identification header, navigation of the root menus, Apply/Revert and the FDT status bar.
    /// </summary>
    public partial class DeviceUiHost : UserControl
    {
        private DeviceUiHostViewModel _ViewModel;
        private ILogger _Log;

        public DeviceUiHost(UiDmsHandler uiDmsHandler, PackageInfo packageInfo, DtmInfo dtmInfo, List<EntryPoint> rootMenuList, ILogger log)
        {
            InitializeComponent();
            _Log = log;
            _ViewModel = new DeviceUiHostViewModel(uiDmsHandler, packageInfo, dtmInfo, Dispatcher, rootMenuList, log);
            DataContext = _ViewModel;
        }

        /// <summary>
        /// This method tells whether the host has its view model and status bar.
        /// </summary>
        /// <returns>True if the host can be shown.</returns>
        public bool Initialize()
        {
            return _ViewModel.FdtStatusBarViewModel != null;
        }

        public void NotifyCommunicationStatus(string status)
        {
            _ViewModel.FdtStatusBarViewModel.UpdateCommunicationStatus(status);
        }

        public void NotifyDtmDatasetState(string state)
        {
            _ViewModel.FdtStatusBarViewModel.UpdateDtmDatasetState(state);
        }

        public void NotifyDatasourceState(string state)
        {
            _ViewModel.FdtStatusBarViewModel.UpdateDataSourceState(state);
        }

        public void NotifyDeviceStatus(string status)
        {
            int deviceStatus;
            // A status that is not an integer, such as null or "n/a", is passed on as -1; "3"
            // becomes 3.
            if (!int.TryParse(status, out deviceStatus))
            {
                deviceStatus = -1;
            }

            _ViewModel.FdtStatusBarViewModel.UpdateDeviceStatus(deviceStatus);
        }

        public void NotifyCommunicationProgress(bool inProgress)
        {
            // Only this update is posted to the view's Dispatcher; the other Notify methods call
            // the status bar directly on the caller's thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _ViewModel.FdtStatusBarViewModel.CommunicationInProgress = inProgress ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        public void InvokeWarningDialogMessage(WarningMessageDialogData warningDialogData)
        {
            // Details, when present, go on a new line after the message text.
            string text = string.IsNullOrEmpty(warningDialogData.Details)
                ? warningDialogData.MessageText
                : warningDialogData.MessageText + Environment.NewLine + warningDialogData.Details;

            // The device name from the identification header is used as the box title.
            _ViewModel.ShowMessageBox(_ViewModel.IdentificationHeader.DeviceName, text, MessageBoxImage.Warning, MessageBoxButton.OK);
        }
    }
}
