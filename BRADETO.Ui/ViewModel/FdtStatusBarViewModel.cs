/*
 * Builds the bindable state of a device status bar: communication text and icon, data source,
 * dataset state, device health, user role, and a marker for unsaved edits. The constructor stores
 * the DTM info, resources, dispatcher and edit-context manager, then calls UpdateStatusBarInfo.
 * That method maps the DTM state machine onto communication and data-source updates, sets the
 * dataset state, and resets device health to its unknown case. UpdateCommunicationStatus,
 * UpdateDtmDatasetState, UpdateDataSourceState and UpdateDeviceStatus each re-queue themselves
 * with BeginInvoke when called off the dispatcher thread, so setters and change notifications run
 * on that thread. Texts come from the ResourceManager by key, and icons come from pack URIs.
 */
using System;
using System.Resources;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using uDTM.Core;
using uDTM.DataTypes;
using uDTMBase.Common;
using uFdiDtm.DeviceUI.Model;
using uFdiDtm.DeviceUI.ViewModel;


namespace BRADETO.Ui.ViewModel
{
    /// <summary>
    /// Represents the business logic of the status bar text based on the FDT
    ///  state machine and user's role
    /// </summary>
    public class FdtStatusBarViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Supplies the user level, the state machine and the dataset state. UpdateDataSourceState
        /// also reads it to choose between connected and offline texts.
        /// </summary>
        private uDTMBase.Common.DtmInfo _DtmInfo;
        private Dispatcher _Dispatcher;
        /// <summary>
        /// Source of active-context notifications. It is subscribed in UpdateStatusBarInfo and
        /// unsubscribed in Dispose.
        /// </summary>
        private EditContextManager _EditContextManager;
        /// <summary>
        /// The context whose HasChanges decides the ChangesInDevice icon. It is replaced whenever
        /// the manager reports a new active context.
        /// </summary>
        private EditContext _ActiveEditContext;

        /// <summary>
        /// Starts collapsed. Its setter applies a change only while the stored communication text
        /// equals the raw Connected constant.
        /// </summary>
        private Visibility _CommunicationInProgress = Visibility.Collapsed;
        /// <summary>
        /// Every displayed text, including the user role, is looked up here by resource key.
        /// </summary>
        private System.Resources.ResourceManager _Resources;
        /// <summary>
        /// defines CommunicationStatus displayed on the DTM status bar
        /// </summary>
        private string _CommunicationStatus;
        /// <summary>
        /// After UpdateCommunicationStatus runs, this holds localized display text for the ten
        /// known constants, not the constant value itself.
        /// </summary>
        public string CommunicationStatus
        {
            get { return _CommunicationStatus; }
            set
            {
                _CommunicationStatus = value;
                this.OnPropertyChanged("CommunicationStatus");
            }
        }

        /// <summary>
        /// defines CommStatusIcon displayed on the DTM status bar
        /// based on CommunicationStatus.
        /// </summary>
        private ImageSource _CommStatusIcon;
        public ImageSource CommStatusIcon
        {
            get { return _CommStatusIcon; }
            set
            {
                _CommStatusIcon = value;
                this.OnPropertyChanged("CommStatusIcon");
            }
        }

        /// <summary>
        /// defines InstanceDataSetState displayed on the DTM status bar
        /// </summary>
        private ImageSource _InstanceDataSetState;
        /// <summary>
        /// Set to null when all data are loaded, so no icon is shown in that case.
        /// </summary>
        public ImageSource InstanceDataSetState
        {
            get { return _InstanceDataSetState; }
            set
            {
                _InstanceDataSetState = value;
                this.OnPropertyChanged("InstanceDataSetState");
            }
        }


        /// <summary>
        /// defines DatasourceState displayed on the DTM status bar
        /// </summary>
        private ImageSource _DatasourceState;
        public ImageSource DatasourceState
        {
            get { return _DatasourceState; }
            set
            {
                _DatasourceState = value;
                this.OnPropertyChanged("DatasourceState");
            }
        }

        /// <summary>
        /// defines device communication status
        /// </summary>
        private string _DataSourceStatus;
        public string DataSourceStatus
        {
            get { return _DataSourceStatus; }
            set
            {
                _DataSourceStatus = value;
                this.OnPropertyChanged("DataSourceStatus");
            }
        }

        /// <summary>
        /// defines DtmDataSetTooltip status displayed on the DTM status bar
        /// based on InstanceDataSetState.
        /// </summary>
        private string _DtmDatasetTooltip;
        public string DtmDataSetTooltip
        {
            get { return _DtmDatasetTooltip; }
            set
            {
                _DtmDatasetTooltip = value;
                this.OnPropertyChanged("DtmDataSetTooltip");
            }
        }

        /// <summary>
        /// defines the user role displayed on the status bar
        /// </summary>
        private string _User;
        /// <summary>
        /// The setter does not store what it is given.
        /// </summary>
        public string User
        {
            get { return _User; }
            set
            {
                string userLevel = this.GetUserLevel(value);
                // The value is a user-level name that is mapped to a localized role and wrapped in
                // a label. For example, "operator" becomes the Res_UserRole text, then " : {", the
                // Res_Operator text, and "}".
                _User = _Resources.GetString("Res_UserRole") + " : {" + userLevel + "}";
                this.OnPropertyChanged("User");
            }
        }

        /// <summary>
        /// defines DeviceHealth displayed on the status bar
        /// based on device status which is received via device
        /// status event
        /// </summary>
        private ImageSource _DeviceHealth;
        public ImageSource DeviceHealth
        {
            get { return _DeviceHealth; }
            set
            {
                _DeviceHealth = value;
                this.OnPropertyChanged("DeviceHealth");
            }
        }

        /// <summary>
        /// defines DeviceHealth's tool tip string
        /// </summary>
        private string _DeviceHealthTooltip;
        public string DeviceHealthTooltip
        {
            get { return _DeviceHealthTooltip; }
            set
            {
                _DeviceHealthTooltip = value;
                this.OnPropertyChanged("DeviceHealthTooltip");
            }
        }

        /// <summary>
        /// defines visibility to control image source
        /// based on communication state
        /// </summary>
        public Visibility CommunicationInProgress
        {
            get
            {
                return this._CommunicationInProgress;
            }
            set
            {
                // Because UpdateCommunicationStatus replaces the Connected constant with the
                // localized Res_Connected text, this guard passes only while the stored text is
                // exactly "Connected".
                if (_CommunicationStatus == CommunicationStatusConst.Connected)
                {
                    this._CommunicationInProgress = value;
                    this.OnPropertyChanged("CommunicationInProgress");
                }
            }
        }

        /// <summary>
        /// defines ChangesInDevice displayed on the DTM status bar
        /// </summary>
        private ImageSource _ChangesInDevice;
        /// <summary>
        /// Set by OnEditContextChanged from the active context's HasChanges.
        /// </summary>
        public ImageSource ChangesInDevice
        {
            get { return _ChangesInDevice; }
            set
            {
                _ChangesInDevice = value;
                this.OnPropertyChanged("ChangesInDevice");
            }

        }

        /// <summary>
        /// defines DirectMode indication on the status bar
        /// </summary>
        private ImageSource _DirectMode;
        public ImageSource DirectMode
        {
            get { return _DirectMode; }
            set
            {
                _DirectMode = value;
                this.OnPropertyChanged("DirectMode");
            }

        }

        /// <summary>
        /// FdtStatusBarViewModel constructor intializes the viewmodel
        /// </summary>
        /// <param name="dtmInfo"></param>
        /// <param name="resource"></param>
        /// <param name="dispatcher"></param>
        public FdtStatusBarViewModel(DtmInfo dtmInfo, System.Resources.ResourceManager resource, Dispatcher dispatcher, EditContextManager editContextManager)
        {
            _DtmInfo = dtmInfo;
            _Dispatcher = dispatcher;

            _EditContextManager = editContextManager;
            // Assigned before the initial status update runs, because that update reads every text
            // through it.
            _Resources = resource;

            // update status bar info...
            UpdateStatusBarInfo();
        }

        /// <summary>
        /// UpdateStatusBarInfo method updates the DTM statusbar info
        /// based on Dtm statemachine and user role.
        /// </summary>
        public void UpdateStatusBarInfo()
        {

            // The role is set only when the whole user-information chain is present. Otherwise
            // User stays null.
            if (this._DtmInfo != null && this._DtmInfo.UserInfo != null &&
                this._DtmInfo.UserInfo.FDTUserInformation != null)
            {
                // GetUserLevel matches this ToString text against names such as "operator". Any
                // name it does not match falls back to the Administrator text.
                User = this._DtmInfo.UserInfo.FDTUserInformation.UserLevel.ToString();
            }

            switch (this._DtmInfo.StateMachine)
            {
                // All setup and offline states, including connected without process data exchange,
                // show Standby with the dataset as the data source.
                case DTMState.DTM_CREATED:
                case DTMState.DTM_INITIALIZED:
                case DTMState.DTM_INSTANTIATED_WITHOUT_DEVICE:
                case DTMState.DTM_INSTANTIATED_WITH_DEVICE:
                case DTMState.DTM_STANDBY:
                case DTMState.DTM_DISCONNECTED:
                case DTMState.DTM_CONNECTED_BUT_NOT_PROCESSDATAEXCHANGE:
                    UpdateCommunicationStatus(CommunicationStatusConst.Standby);
                    UpdateDataSourceState("Dataset");
                    break;

                // Connecting and Disconnecting change only the communication status and leave the
                // data source as it was.
                case DTMState.DTM_CONNECTING:
                    UpdateCommunicationStatus(CommunicationStatusConst.Connecting);
                    break;

                // Only the fully connected state switches the data source to the device.
                case DTMState.DTM_CONNECTED:
                    UpdateCommunicationStatus(CommunicationStatusConst.Connected);
                    UpdateDataSourceState("Device");
                    break;

                case DTMState.DTM_DISCONNECTING:
                    UpdateCommunicationStatus(CommunicationStatusConst.Disconnecting);
                    break;

                // Any other state is shown the same way as the offline group.
                default:
                    {
                        UpdateCommunicationStatus(CommunicationStatusConst.Standby);
                        UpdateDataSourceState("Dataset");
                    }
                    break;
            }

            

            UpdateDtmDatasetState(_DtmInfo.DtmDataState);

            // -1 matches no health code, so health resets to the passive icon with the
            // Res_NotSupported tooltip.
            UpdateDeviceStatus(-1);

            if (_EditContextManager != null)
            {
                // Each call adds another subscription, so after several calls one context switch
                // runs ActiveEditContextChanged once for each call.
                _EditContextManager.ActiveEditContextChanged += ActiveEditContextChanged;
            }

        }

        /// <summary>
        /// Moves the Changed subscription to the new context. The ChangesInDevice icon is not
        /// refreshed at the switch; it updates on that context's next Changed event.
        /// </summary>
        private void ActiveEditContextChanged(EditContext oldContext, EditContext newContext)
        {
            if (oldContext != null)
            {
                oldContext.Changed -= OnEditContextChanged;
            }

            if (newContext != null)
            {
                newContext.Changed += OnEditContextChanged;
            }

            _ActiveEditContext = newContext;
        }

        /// <summary>
        /// Changed may arrive on any thread. Off the dispatcher thread the method re-queues itself
        /// asynchronously and reads _ActiveEditContext again when it runs, so it reflects the
        /// context that is active at that moment.
        /// </summary>
        private void OnEditContextChanged()
        {
            // With no active context, the icon shown last is left in place.
            if (_ActiveEditContext == null)
                return;

            if (_Dispatcher.CheckAccess())
            {
                // Shows the user-changed marker while the context has changes and sets it to null
                // otherwise.
                ChangesInDevice = _ActiveEditContext.HasChanges
                    ? new BitmapImage(new Uri("pack://application:,,,/BRADETO.Ui;component/Resources/value is changed by user.ico"))
                    : null;
            }
            else
            {
                _Dispatcher.BeginInvoke(new Action(() => { OnEditContextChanged(); }));
            }


        }

        /// <summary>
        /// UpdateCommunicationStatus updates the Communication status and its statusIcon
        /// </summary>
        /// <param name="status"></param>
        public void UpdateCommunicationStatus(string status)
        {
            // A null or empty status leaves every property unchanged.
            if (String.IsNullOrEmpty(status))
                return;

            if (_Dispatcher.CheckAccess())
            {
                // Any status other than Connected tries to collapse the progress indicator. The
                // setter applies this only while the stored text still equals the Connected
                // constant.
                if (status != CommunicationStatusConst.Connected)
                {
                    CommunicationInProgress = System.Windows.Visibility.Collapsed;
                }

                // NotConnected is stored as Disconnected, so it is later shown with the
                // Res_Disconnected text. The NotConnected check further down therefore never
                // matches a stored value.
                CommunicationStatus = status == CommunicationStatusConst.NotConnected
                    ? CommunicationStatusConst.Disconnected
                    : status;

                // The icon is chosen from the raw status before translation. For example,
                // NotConnected gives Disconnected.ico, while a status of Disconnected has no case
                // and gets Standby.ico.
                CommStatusIcon = GetCommStatusIcon(status);

                // This chain replaces the stored constant with its localized text. The checks run
                // in order, and each assignment changes what the later checks compare against. A
                // status outside the ten constants is displayed exactly as given.
                if (CommunicationStatus.Equals(CommunicationStatusConst.Connected))
                    CommunicationStatus = status = _Resources.GetString("Res_Connected");



                if (CommunicationStatus.Equals(CommunicationStatusConst.Disconnected))
                    CommunicationStatus = status = _Resources.GetString("Res_Disconnected");

                if (CommunicationStatus.Equals(CommunicationStatusConst.Aborted))
                    CommunicationStatus = status = _Resources.GetString("Res_Aborted");

                if (CommunicationStatus.Equals(CommunicationStatusConst.Disturbed))
                    CommunicationStatus = status = _Resources.GetString("Res_Disturbed");

                if (CommunicationStatus.Equals(CommunicationStatusConst.InvalidDevice))
                    CommunicationStatus = status = _Resources.GetString("Res_InvalidDevice");

                if (CommunicationStatus.Equals(CommunicationStatusConst.NotConnected))
                    CommunicationStatus = status = _Resources.GetString("Res_NotConnected");

                if (CommunicationStatus.Equals(CommunicationStatusConst.Standby))
                    CommunicationStatus = status = _Resources.GetString("Res_Standby");

                if (CommunicationStatus.Equals(CommunicationStatusConst.Connecting))
                    CommunicationStatus = status = _Resources.GetString("Res_Connecting");

                if (CommunicationStatus.Equals(CommunicationStatusConst.Disconnecting))
                    CommunicationStatus = status = _Resources.GetString("Res_Disconnecting");

                if (CommunicationStatus.Equals(CommunicationStatusConst.Checking))
                    CommunicationStatus = status = _Resources.GetString("Res_Checking");
            }
            else
            {
                _Dispatcher.BeginInvoke(new Action(() => { this.UpdateCommunicationStatus(status); }));
            }
        }

        /// <summary>
        /// UpdateDtmDatasetState updates DtmDataset state and its statusIcon
        /// </summary>
        /// <param name="state"></param>
        public void UpdateDtmDatasetState(string state)
        {
            // Any state other than AllDataLoaded shows the unequal-dataset icon. The tooltip text
            // comes from GetDtmDatasetString.
            if (_Dispatcher.CheckAccess())
            {
                InstanceDataSetState = state == uDTM.DataTypes.DtmDataState.AllDataLoaded ?
                    null : new BitmapImage(new Uri("pack://application:,,,/BRADETO.Ui;component/Resources/DataSetUnequalDevice.ico"));

                DtmDataSetTooltip = GetDtmDatasetString(state);
            }
            else
            {
                _Dispatcher.BeginInvoke(new Action(() => { this.UpdateDtmDatasetState(state); }));
            }


        }

        /// <summary>
        /// UpdateDataSourceState updates datasource state and its statusIcon
        /// </summary>
        /// <param name="datasourceState"></param>
        public void UpdateDataSourceState(string datasourceState)
        {
            // An empty key is ignored.
            if (String.IsNullOrEmpty(datasourceState))
                return;

            if (_Dispatcher.CheckAccess())
            {
                // The raw key is stored first and then overwritten with localized text for the
                // four known keys. An unknown key stays displayed as given, and the previous icon
                // is left unchanged.
                DataSourceStatus = datasourceState;
                if (datasourceState.Equals("Dataset"))
                {
                    DatasourceState = new BitmapImage(new Uri(
                        "pack://application:,,,/BRADETO.Ui;component/Resources/database.ico"));

                    DataSourceStatus = _Resources.GetString("Res_DataSet");
                }
                else if (datasourceState.Equals("Datasetlocked"))
                {
                    DatasourceState = new BitmapImage(new Uri(
                        "pack://application:,,,/BRADETO.Ui;component/Resources/Locked.ico"));

                    // The locked text depends on whether the DTM is connected at this moment:
                    // Res_Devicesetlocked when connected, Res_Datasetlocked otherwise.
                    DataSourceStatus = _DtmInfo.StateMachine == DTMState.DTM_CONNECTED
                        ? _Resources.GetString("Res_Devicesetlocked")
                        : _Resources.GetString("Res_Datasetlocked");
                }
                else if (datasourceState.Equals("Device"))
                {
                    DatasourceState = new BitmapImage(new Uri(
                        "pack://application:,,,/BRADETO.Ui;component/Resources/device.ico"));

                    DataSourceStatus = _Resources.GetString("Res_Device");
                }
                else if (datasourceState.Equals("Datasetunlocked"))
                {
                    // For Datasetunlocked, both the icon and the text follow the connection. For
                    // example, while the DTM is connected it shows device.ico with Res_Device;
                    // otherwise it shows database.ico with Res_DataSet.
                    DatasourceState = _DtmInfo.StateMachine == DTMState.DTM_CONNECTED
                        ? new BitmapImage(new Uri("pack://application:,,,/BRADETO.Ui;component/Resources/device.ico"))
                        : new BitmapImage(
                              new Uri("pack://application:,,,/BRADETO.Ui;component/Resources/database.ico"));

                    DataSourceStatus = _DtmInfo.StateMachine == DTMState.DTM_CONNECTED
                        ? _Resources.GetString("Res_Device")
                        : _Resources.GetString("Res_DataSet");
                }
            }
            else
            {
                _Dispatcher.BeginInvoke(new Action(() => { UpdateDataSourceState(datasourceState); }));
            }



        }

        /// <summary>
        /// UpdateDeviceStatus updates the device health icon and tooltip
        /// </summary>
        /// <param name="status"></param>
        public void UpdateDeviceStatus(int status)
        {
            if (_Dispatcher.CheckAccess())
            {
                // Health codes 0 to 5 each map to an icon and a tooltip. Any other value, such as
                // the -1 sent by UpdateStatusBarInfo, shows the passive icon with
                // Res_NotSupported. Code 0 shares that icon but uses Res_Intermediate.
                switch (status)
                {
                    case 0:
                        DeviceHealth = new BitmapImage(new Uri(
                            "pack://application:,,,/BRADETO.Ui;component/Resources/device diagnosis passiv.ico"));

                        DeviceHealthTooltip = _Resources.GetString("Res_Intermediate");
                        break;
                    case 1:
                        DeviceHealth = new BitmapImage(new Uri(
                            "pack://application:,,,/BRADETO.Ui;component/Resources/device failure.ico"));

                        DeviceHealthTooltip = _Resources.GetString("Res_Failure");
                        break;
                    case 2:
                        DeviceHealth = new BitmapImage(new Uri(
                            "pack://application:,,,/BRADETO.Ui;component/Resources/device under test.ico"));

                        DeviceHealthTooltip = _Resources.GetString("Res_FunctionCheck");
                        break;
                    case 3:
                        DeviceHealth = new BitmapImage(new Uri(
                            "pack://application:,,,/BRADETO.Ui;component/Resources/device off specification.ico"));

                        DeviceHealthTooltip = _Resources.GetString("Res_OutofSpecification");
                        break;
                    case 4:
                        DeviceHealth = new BitmapImage(new Uri(
                            "pack://application:,,,/BRADETO.Ui;component/Resources/device maintenance required.ico"));

                        DeviceHealthTooltip = _Resources.GetString("Res_MaintenanceRequired");
                        break;
                    case 5:
                        DeviceHealth = new BitmapImage(new Uri(
                            "pack://application:,,,/BRADETO.Ui;component/Resources/device ok.ico"));

                        DeviceHealthTooltip = _Resources.GetString("Res_Good");
                        break;
                    default:
                        DeviceHealth = new BitmapImage(new Uri(
                            "pack://application:,,,/BRADETO.Ui;component/Resources/device diagnosis passiv.ico"));

                        DeviceHealthTooltip = _Resources.GetString("Res_NotSupported");
                        break;
                }
            }
            else
            {
                _Dispatcher.BeginInvoke(new Action(() => { this.UpdateDeviceStatus(status); }));
            }
        }

        /// <summary>
        /// GetCommStatusIcon devices commstatus icon base on the communication status
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private ImageSource GetCommStatusIcon(string status)
        {
            // Disturbed and Disconnected have no case here, so like any unknown text they get the
            // Standby icon.
            switch (status)
            {
                case CommunicationStatusConst.Connected:
                    return new BitmapImage(new Uri(
                        "pack://application:,,,/BRADETO.Ui;component/Resources/Connected.ico"));

                case CommunicationStatusConst.NotConnected:
                    return new BitmapImage(new Uri(
                        "pack://application:,,,/BRADETO.Ui;component/Resources/Disconnected.ico"));

                case CommunicationStatusConst.InvalidDevice:
                case CommunicationStatusConst.Aborted:
                    return new BitmapImage(new Uri(
                        "pack://application:,,,/BRADETO.Ui;component/Resources/DisconnectedDisturbed.ico"));

                case CommunicationStatusConst.Checking:
                case CommunicationStatusConst.Connecting:
                    return new BitmapImage(new Uri(
                        "pack://application:,,,/BRADETO.Ui;component/Resources/Connecting.ico"));

                case CommunicationStatusConst.Disconnecting:
                    return new BitmapImage(new Uri(
                        "pack://application:,,,/BRADETO.Ui;component/Resources/Disconnecting.ico"));

                case CommunicationStatusConst.Standby:
                    return new BitmapImage(new Uri(
                        "pack://application:,,,/BRADETO.Ui;component/Resources/Standby.ico"));

                default:
                    return new BitmapImage(new Uri(
                        "pack://application:,,,/BRADETO.Ui;component/Resources/Standby.ico"));
            }

        }

        /// <summary>
        /// Matches case-sensitive dataset state names. Any other value, null included, returns the
        /// initial-data text, the same result as "default".
        /// </summary>
        private string GetDtmDatasetString(string state)
        {
            switch (state)
            {
                case "default":
                    return _Resources.GetString("Res_InitialData");
                case "validModified":
                    return _Resources.GetString("Res_ValidModified");
                case "invalidModified":
                    return _Resources.GetString("Res_InvalidModified");
                case "allDataLoaded":
                    return _Resources.GetString("Res_AllDataLoaded");
                case "zombie":
                    return _Resources.GetString("Res_Zombie");
            }
            return _Resources.GetString("Res_InitialData");
        }

        /// <summary>
        /// devices user level 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string GetUserLevel(string value)
        {
            // The match is case-sensitive, and "Administrator" is capitalized differently from the
            // other names. Any unmatched value, null included, shows the Administrator text.
            switch (value)
            {
                case "planningEngineer":
                    return _Resources.GetString("Res_PlanningEngineer");
                case "operator":
                    return _Resources.GetString("Res_Operator");
                case "observer":
                    return _Resources.GetString("Res_Observer");
                case "maintenance":
                    return _Resources.GetString("Res_Maintenance");
                case "Administrator":
                    return _Resources.GetString("Res_Administrator");
                default:
                    return _Resources.GetString("Res_Administrator");
            }

        }

        /// <summary>
        /// IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                if (_EditContextManager != null)
                {
                    _EditContextManager.ActiveEditContextChanged -= ActiveEditContextChanged;
                    _EditContextManager = null;
                }
                // Runs after _EditContextManager is cleared, so it only unhooks Changed from the
                // last active context and sets the cached context to null.
                ActiveEditContextChanged(_ActiveEditContext, null);

                // Each setter raises a change notification, so bound images go blank.
                this.CommStatusIcon = null;
                this.ChangesInDevice = null;
                this.DirectMode = null;
                this.DeviceHealth = null;
                this.InstanceDataSetState = null;
                this.DatasourceState = null;


                this._DtmInfo = null;
                // The Update methods dereference _Dispatcher, so none of them can be called after
                // Dispose.
                this._Dispatcher = null;
            }
        }
    }

    /// <summary>
    /// Defines Constant strings for FDT communication states
    /// </summary>
    public class CommunicationStatusConst
    {
        /// <summary>
        /// UpdateCommunicationStatus compares the stored status against these exact values before
        /// translating it, and GetCommStatusIcon switches on them to pick an icon.
        /// </summary>
        public const string Connected = "Connected";
        public const string Disconnected = "Disconnected";
        public const string NotConnected = "NotConnected";
        public const string Disturbed = "Disturbed";
        public const string Standby = "Standby";
        public const string Aborted = "Aborted";
        public const string InvalidDevice = "InvalidDevice";
        public const string Connecting = "Connecting";
        public const string Checking = "Checking";
        public const string Disconnecting = "Disconnecting";

    }

    /// <summary>
    /// Defines FDT DeviceHealth constants
    /// </summary>
    public class DeviceHealthConst
    {
        public const string Failure = "Failure";
        public const string Checkfunction = "Check function";
        public const string Outofspecification = "Out of specification";
        public const string Maintenancerequired = "Maintenance required";
        public const string Diagnosisactive = "Diagnosis active";
        public const string Good = "Good";
    }
}
