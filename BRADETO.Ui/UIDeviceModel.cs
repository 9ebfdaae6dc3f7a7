/*
 * Serves as the device DTM's UI model: it loads either an About view or a DeviceUiHost for the
 * requested menu, and relays notifications from the business-object side to that host and to a
 * UiDmsHandler. InitializeLogger has to run before most members, because it creates both the
 * logger and the ProgressBar whose dispatcher carries out the load work and the action
 * notifications. BeginLoadDeviceUI reads package instance info through the connector and sorts its
 * entry points into online and offline root menu lists. It then hands the list that matches the
 * menu to a new host. The Invoke methods deserialize the string form of incoming payloads and
 * forward them. Dispose clears the lists and disposes the handler.
 */
using System;
using System.Xml.Serialization;
using System.Reflection;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using uDTMBase.Common;
using uDTMBase.DeviceDtm.DeviceModel;
using uDTM.Common;
using uDTM.DataTypes;
using uDTM.Core;
using uDTM.Core2;
using uFdiDtm.DeviceUI.ViewModel;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.Common.Utility;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ParameterManagement;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.Common;
using BRADETO.Ui.View;
using BRADETO.Ui.ViewModel;
using System.Linq;
using System.Windows.Threading;

namespace BRADETO.Ui
{
    /// <summary>
    /// This class represents the Device ModelView (MVVM) Pattern for the device.
    /// </summary>
    public class UIDeviceModel : IUDeviceDtmUIModel, IDisposable
    {
        #region Private Variables

        /// <summary>
        /// The hosting-side connector. It supplies package info, backs the About view and message
        /// dialogs, and is passed to the UiDmsHandler.
        /// </summary>
        private IUDtmUIConnector2 _DtmUIConnector;

        /// <summary>
        /// Null until InitializeLogger runs, and set back to null by Dispose. Most methods log
        /// through it without checking it first.
        /// </summary>
        private ILogger _Log;

        /// <summary>
        /// This property holds the Device UiHost.
        /// </summary>
        public DeviceUiHost DeviceUiHost { get { return _DeviceUiHost; } }
        /// <summary>
        /// Replaced on each non-About load. The notification methods check it for null before use.
        /// </summary>
        private DeviceUiHost _DeviceUiHost = null;


        /// <summary>
        /// Online entry points chosen by AddDeviceRootMenuList. Cleared at the start of each
        /// non-About load.
        /// </summary>
        private List<EntryPoint> _OnlineRootMenus = null;

        /// <summary>
        /// Offline entry points, meaning the two offline root menu paths. Cleared together with the
        /// online list.
        /// </summary>
        private List<EntryPoint> _OfflineRootMenus = null;

        /// <summary>
        /// Not placed in any view here. Its Dispatcher belongs to the thread that ran
        /// InitializeLogger and marshals load work and action notifications onto that thread.
        /// </summary>
        private ProgressBar _ProgressBar = null;

        /// <summary>
        /// Created the first time a non-About menu is loaded and reused afterwards. It receives
        /// data-change, action-request and FDI response traffic.
        /// </summary>
        private UiDmsHandler _UiDmsHandler = null;

        /// <summary>
        /// Menu name from the latest load. DisableUserInterface leaves the host's enabled state
        /// alone while this equals the offline menu group name.
        /// </summary>
        private string _MenuType = string.Empty;

        #endregion

        #region Constructor

        /// <summary>
        /// Only stores the connector and creates empty lists. InitializeLogger must still be called
        /// before any member that logs.
        /// </summary>
        public UIDeviceModel(IUDtmUIConnector2 dtmUIConnector)
        {
            _DtmUIConnector = dtmUIConnector;

            _OfflineRootMenus = new List<EntryPoint>();

            _OnlineRootMenus = new List<EntryPoint>();
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Appends entry points to the two lists, adding to whatever they already hold. A legacy
        /// root menu is dropped when its newer equivalent is in the same input. For example, input
        /// {/root_menu, /device_root_menu, /offline_root_menu} adds /device_root_menu to the online
        /// list and /offline_root_menu to the offline list, and skips /root_menu.
        /// </summary>
        public void AddDeviceRootMenuList(IEnumerable<EntryPoint> rootMenuList, string menu)
        {
            _Log.Info("UIDeviceModel (+) AddDeviceRootMenuList");
            try
            {
                // A null list is logged and ignored, and both lists stay unchanged.
                if (rootMenuList == null)
                {
                    _Log.Error("AddDeviceRootMenuList - return");
                    return;
                }

                // The loop runs over a copied list, while the Where queries below scan the
                // original sequence again for each legacy entry.
                foreach (EntryPoint rootMenu in rootMenuList.ToList())
                {
                    if (rootMenu == null)
                    {
                        continue;
                    }

                    // Skip the legacy root menu when dedicated online root menus exist
                    if (rootMenu.RootMenuPath.Equals("/Legacy_root_menu") || rootMenu.RootMenuPath.Equals("/root_menu"))
                    {
                        // Any one of the four dedicated online root menus in the input is enough
                        // to skip both /Legacy_root_menu and /root_menu.
                        IEnumerable<EntryPoint> onlineMenu = rootMenuList.Where(ep => ep.RootMenuPath.Equals("/process_variables_root_menu") ||
                        ep.RootMenuPath.Equals("/diagnostic_root_menu") || ep.RootMenuPath.Equals("/device_root_menu") ||
                        ep.RootMenuPath.Equals("/maintenance_root_menu"));

                        if (onlineMenu != null && onlineMenu.Count() > 0)
                        {
                            continue;
                        }
                    }

                    // Skip the legacy offline root menu when an offline root menu exists
                    if (rootMenu.RootMenuPath.Equals("/Legacy_offline_root_menu"))
                    {
                        // Only /offline_root_menu in the input causes /Legacy_offline_root_menu to
                        // be skipped.
                        IEnumerable<EntryPoint> offlineMenu = rootMenuList.Where(ep => ep.RootMenuPath.Equals("/offline_root_menu"));

                        if (offlineMenu != null && offlineMenu.Count() > 0)
                        {
                            continue;
                        }
                    }

                    // Every surviving entry that is not one of the two offline paths counts as
                    // online, unknown paths included.
                    if (IsOnline(rootMenu))
                    {
                        _OnlineRootMenus.Add(rootMenu);
                    }
                    else
                    {
                        _OfflineRootMenus.Add(rootMenu);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an entry with a null RootMenuPath reaching Equals, ends
                // the loop. Entries added before it stay in the lists.
                _Log.Exception($"UIDeviceModel :: AddDeviceRootMenuList: Exception Occured {ex.Message}",ex);
                _Log.Error(ex.Message);
            }

            _Log.Info("UIDeviceModel (-) AddDeviceRootMenuList");
        }

        /// <summary>
        /// This method enables/disables the UiHost(Main And LeftPane View) according to the passed value.
        /// </summary>
        /// <param name="value">If true enables the UiHost(Main And LeftPane View) otherwise disables it.</param>
        /// <returns>True if successfull.</returns>
        public bool DisableUserInterface(bool value)
        {
            bool retVal = false;

            // The change is only queued on the host's dispatcher, so true means it was queued, not
            // that it was applied. If no host is loaded yet, reading Dispatcher throws inside this
            // try and the method returns false.
            try
            {
                _DeviceUiHost.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        // While the last loaded menu is the offline group, the host's IsEnabled is
                        // not changed by enable or disable events.
                        if (!_MenuType.Equals(MenuGroup.OfflineMenuGroup.ToString()))
                        {
                            _DeviceUiHost.IsEnabled = value;
                        }
                    }));
                retVal = true;
            }
            catch (Exception ex)
            {
                _Log.Error(string.Format("UIDeviceModel::DisableUserInterface : Failed to disable User Interface Exception is {0}", ex.Message));
            }

            return retVal;
        }

        /// <summary>
        /// This method returns if the ep is Online
        /// </summary>
        /// <param name="entryPoint">EntryPoint root menu.</param>
        /// <returns>retVal.</returns>
        private bool IsOnline(EntryPoint entryPoint)
        {
            if (entryPoint == null)
            {
                return false;
            }

            // Only these two paths count as offline. For example, /diagnostic_root_menu returns
            // true.
            if (entryPoint.RootMenuPath.Equals("/offline_root_menu") || entryPoint.RootMenuPath.Equals("/Legacy_offline_root_menu"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// This Method initializes the Logger for UIDllModel.
        /// </summary>
        /// <returns>Logger for UIDllModel</returns>
        public ILogger InitializeLogger()
        {
            // The logging configuration is read from Logging.Config in the directory of this
            // assembly.
            string configFileDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string configFilePath = Path.Combine(configFileDirectory, "Logging.Config");
            // This must run on the UI thread, because BeginLoadDeviceUI and
            // InvokeActionNotification dispatch their work through this control's Dispatcher.
            _ProgressBar = new ProgressBar();

            // Stores the logger in _Log and also returns it to the caller.
            return _Log = new Logger("uDTM", configFileDirectory, configFilePath);
        }

        public void InvokeDataChangeCallback(object data)
        {
            // A null payload and a failed deserialization are both only logged. Nothing is
            // forwarded in either case.
            if (data == null)
            {
                _Log.Error("UIDeviceModel :: InvokeDataChangeCallback: Data is null");
            }
            else
            {
                DataChangeNotifications subscriptionResult = DataContractSerializer<DataChangeNotifications>.Deserialize(data.ToString(), null);

                if (subscriptionResult == null)
                {
                    _Log.Error("UIDeviceModel :: InvokeDataChangeCallback: subscriptionResult is null");
                }
                else
                {
                    if (_DeviceUiHost != null)
                    {
                        // Communication progress is signalled to the host before the values reach
                        // the handler.
                        _DeviceUiHost.NotifyCommunicationProgress(true);
                    }

                    if (_UiDmsHandler != null)
                    {
                        // Values go to the handler keyed by subscription id. Before the first
                        // non-About load there is no handler, and the notification is dropped.
                        _UiDmsHandler.InvokeDataChangeCallback(subscriptionResult.SubscriptionId, subscriptionResult.Values);
                    }
                }
            }
        }

        public void InvokeHandleActionRequest(object data)
        {
            _Log.Info("UIDeviceModel (+) InvokeHandleActionRequest");
            if (data == null)
            {
                _Log.Error("UIDeviceModel :: InvokeHandleActionRequest: Data is null");
            }
            else
            {
                // Deserializes the payload's string form. The closing log line below is written
                // only when this succeeds.
                BuiltinArgs builtInArgs = DataContractSerializer<BuiltinArgs>.Deserialize(data.ToString(), null);

                if (builtInArgs == null)
                {
                    _Log.Error("UIDeviceModel :: InvokeHandleActionRequest: builtInArgs is null");
                }
                else
                {
                    if (_UiDmsHandler != null)
                    {
                        // Action requests go only to the handler, so they are dropped until a
                        // non-About menu has been loaded.
                        _UiDmsHandler.InvokeActionRequest(builtInArgs);
                    }

                    _Log.Info("UIDeviceModel (-) InvokeHandleActionRequest");
                }
            }
        }

        public void InvokeWarningDialogMessage(object data)
        {
            _Log.Info("UIDeviceModel (+) InvokeWarningDialogMessage");
            if (data == null)
            {
                _Log.Error("UIDeviceModel :: InvokeWarningDialogMessage: data is null");
            }
            else
            {
                // Same pattern as the action request, except the dialog data goes to the host
                // rather than the handler.
                WarningMessageDialogData warningDialogData = DataContractSerializer<WarningMessageDialogData>.Deserialize(data.ToString(), null);

                if (warningDialogData == null)
                {
                    _Log.Error("UIDeviceModel :: InvokeWarningDialogMessage: warningDialogData is null");
                }
                else
                {
                    if (_DeviceUiHost != null)
                    {
                        _DeviceUiHost.InvokeWarningDialogMessage(warningDialogData);
                    }

                    _Log.Info("UIDeviceModel (-) InvokeWarningDialogMessage");
                }
            }
        }

        /// <summary>
        /// This method sends the dms response to Device Ui.
        /// </summary>
        /// <param name="response">Response to during DMS actions</param>
        public void InvokeFdiResponse(string response)
        {
            // The response is either the DataSetUpdated status name or a serialized FdiResponse.
            if (string.IsNullOrEmpty(response))
            {
                _Log.Error("UIDeviceModel :: InvokeDmsResponse: response is null");
            }
            else
            {
                // A DataSetUpdated notice is not deserialized. It switches the view model's
                // IsNotObserverMode to false on the UI thread.
                if (response == DataSetStatus.DataSetUpdated.ToString())
                {
                    if (_DeviceUiHost != null)
                    {
                        _DeviceUiHost.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                (_DeviceUiHost.DataContext as DeviceUiHostViewModelBase).IsNotObserverMode = false;
                            }));
                    }
                }
                else
                {
                    // Any other text is deserialized and passed to the handler. A failed
                    // deserialization is logged.
                    FdiResponse dmsResponse = DataContractSerializer<FdiResponse>.Deserialize(response, null);

                    if (dmsResponse == null)
                    {
                        _Log.Error("DeviceUiHostViewModel::InvokeFdiResponse : FdiResponse is NULL ");
                    }
                    else
                    {
                        if (_UiDmsHandler != null)
                        {
                            _UiDmsHandler.InvokeFdiResponse(dmsResponse);
                        }
                    }
                }
            }
        }

        public void InvokeActionNotification(Object response)
        {
            // Runs on the ProgressBar's dispatcher, so InitializeLogger must have run first. The
            // payload's string form is parsed as a boolean.
            _ProgressBar.Dispatcher.BeginInvoke(
                          new Action(() =>
                          {
                              bool val = false;
                              // Text that is not a boolean is ignored. "true" sets
                              // IsNotObserverMode to false, and "false" sets it to true.
                              if (bool.TryParse(response.ToString(), out val))
                              {
                                  if (_DeviceUiHost != null && _DeviceUiHost.DataContext != null && _DeviceUiHost.DataContext is DeviceUiHostViewModelBase)
                                  {
                                      DeviceUiHostViewModelBase viewModel = _DeviceUiHost.DataContext as DeviceUiHostViewModelBase;
                                      // While the view model reports an action in progress, the
                                      // flag is left as it is.
                                      if (!viewModel.IsActionInProgress)
                                      {
                                          (_DeviceUiHost.DataContext as DeviceUiHostViewModelBase).IsNotObserverMode = !val;
                                      }
                                  }
                              }
                          }));
        }

        /// <summary>
        /// This method Loads The device Ui asynchronously.
        /// </summary>
        /// <param name="invokeId">Invokeid.</param>
        /// <param name="dtmInfo">Dtm information.</param>
        /// <param name="loadViewCallback">Device Ui host callback.</param>
        /// <param name="callBack">The asynchronous operation is complete.</param>
        /// <param name="asyncState">A user-provided object that distinguishes this particular asynchronous operation from other asynchronous operations.</param>
        /// <returns>An IAsyncResult that represents the asynchronous operation, which could still be pending.</returns>
        public IAsyncResult BeginLoadDeviceUI(string invokeId, DtmInfo dtmInfo, string menu, LoadViewCallback loadViewCallback, AsyncCallback callBack, object asyncState)
        {
            _Log.Info("UIDeviceModel (+) BeginLoadDeviceUI");

            // The delegate runs on a thread-pool thread through BeginInvoke. Inside it,
            // Dispatcher.Invoke blocks that thread while the view is built on the UI thread, so
            // result is only read after the UI work has finished.
            Func<bool> beginLoadDeviceUiActionHandler = () =>
            {
                bool result = false;

                // _MenuType is set before any view exists, so DisableUserInterface sees the new
                // menu straight away.
                _MenuType = menu;
                _ProgressBar.Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(() =>
                {
                    // The About menu builds a fresh AboutView and leaves the host, the handler and
                    // the menu lists untouched.
                    if (menu == "About")
                    {
                        AboutView aboutView = new AboutView(_Log, dtmInfo, _DtmUIConnector);

                        result = aboutView.Initialize();

                        if (!result)
                        {
                            _Log.Error("UIDeviceModel::BeginLoadDeviceUI:Failed to initialize the Device UiHost, returning false.");
                        }

                        // The callback receives the view even when Initialize failed. The failure
                        // shows only in the returned result.
                        loadViewCallback(aboutView);
                    }
                    else
                    {
                        if (_UiDmsHandler == null)
                        {
                            _UiDmsHandler = new UiDmsHandler(_DtmUIConnector, _Log);
                        }

                        // Package instance info is fetched on every load. When it is empty, no
                        // view is created, loadViewCallback is not called, and the result stays
                        // false.
                        string response = _UiDmsHandler.DtmUIConnector.GetPackageInstanceInfo();

                        if (string.IsNullOrEmpty(response))
                        {
                            _Log.Error("DeviceUiHost::BeginLoadDeviceUI:Failed to initialize the view, PackageInstanceInfo is null or invalid");
                        }
                        else
                        {
                            PackageInfo packageInfo = DataContractSerializer<PackageInfo>.Deserialize(response, null);

                            // The lists are cleared before new entry points are added, so a reload
                            // does not duplicate menus. A null packageInfo leaves them empty, but
                            // a host is still created.
                            _OnlineRootMenus.Clear();
                            _OfflineRootMenus.Clear();
                            if (packageInfo !=null && packageInfo.InstanceInfo !=null && packageInfo.InstanceInfo.EntryPoints !=null)
                            {
                                AddDeviceRootMenuList(packageInfo.InstanceInfo.EntryPoints,menu);
                            }

                            // The offline menu group name selects the offline list. Any other menu
                            // text gets the online list.
                            _DeviceUiHost = new DeviceUiHost(_UiDmsHandler, packageInfo, dtmInfo, menu == MenuGroup.OfflineMenuGroup.ToString() ? _OfflineRootMenus : _OnlineRootMenus, _Log);

                            // Observer and operator levels start with IsNotObserverMode false, and
                            // all other levels with true. The test is a case-sensitive match
                            // against the level's ToString text.
                            if (dtmInfo.UserInfo.FDTUserInformation.UserLevel.ToString().Equals("observer") || dtmInfo.UserInfo.FDTUserInformation.UserLevel.ToString().Equals("operator"))
                            {
                                if (_DeviceUiHost != null)
                                {
                                    (_DeviceUiHost.DataContext as DeviceUiHostViewModelBase).IsNotObserverMode = false;
                                }
                            }
                            else
                            {
                                if (_DeviceUiHost != null)
                                {
                                    (_DeviceUiHost.DataContext as DeviceUiHostViewModelBase).IsNotObserverMode = true;
                                }
                            }


                            result = _DeviceUiHost.Initialize();

                            if (!result)
                            {
                                _Log.Error("UIDeviceModel::BeginLoadDeviceUI:Failed to initialize the Device UiHost, returning false.");
                            }

                            // As with the About view, the host is handed to the callback whether
                            // or not Initialize succeeded.
                            loadViewCallback(_DeviceUiHost);
                        }
                    }
                }));

                return result;
            };
            _Log.Info("UIDeviceModel (-) BeginLoadDeviceUI Returning IAsyncResult");
            // The delegate itself is passed as the async state, and EndLoadDeviceUI casts it back
            // to call EndInvoke.
            return beginLoadDeviceUiActionHandler.BeginInvoke(callBack, beginLoadDeviceUiActionHandler);
        }

        /// <summary>
        /// This methos ends the BeginLoadDeviceUI asynchronous call and returns the result.
        /// </summary>
        /// <param name="asyncResult">An IAsyncResult that represents the asynchronous operation.</param>
        /// <returns>The return value of the method being called.</returns>
        public bool EndLoadDeviceUI(IAsyncResult asyncResult)
        {
            _Log.Info("UIDeviceModel (+) EndLoadDeviceUI");
            // Recovers the delegate stored as the async state. EndInvoke then blocks until the
            // load finishes and rethrows any exception the load raised.
            Func<bool> action = asyncResult.AsyncState as Func<bool>;

            if (action == null)
            {
                _Log.Error("UIDeviceModel::EndLoadDeviceUI: result is null");
                return false;
            }
            _Log.Info("UIDeviceModel (-) EndLoadDeviceUI  Returning bool");
            return action.EndInvoke(asyncResult);
        }

        /// <summary>
        /// This method Unloads the device Ui asynchronously.
        /// </summary>
        /// <param name="invokeId">Invoked id.</param>
        /// <param name="callBack">The asynchronous operation is complete.</param>
        /// <param name="asyncState">A user-provided object that distinguishes this particular asynchronous operation from other asynchronous operations.</param>
        /// <returns>An IAsyncResult that represents the asynchronous operation, which could still be pending.</returns>
        public IAsyncResult BeginUnloadDeviceUI(Guid invokeId, AsyncCallback callBack, object asyncState)
        {
            // Unloading does no work. The delegate only reports true asynchronously, using the
            // same state pattern as loading.
            Func<bool> beginUnloadDeviceUiActionHandler = () =>
            {
                return true;
            };

            return beginUnloadDeviceUiActionHandler.BeginInvoke(callBack, beginUnloadDeviceUiActionHandler);
        }

        /// <summary>
        /// This methos ends the BeginUnloadDeviceUI asynchronous call and returns the result.
        /// </summary>
        /// <param name="asyncResult">An IAsyncResult that represents the asynchronous operation.</param>
        /// <returns>The return value of the method being called.</returns>
        public bool EndUnloadDeviceUI(IAsyncResult asyncResult)
        {
            // Same recovery as EndLoadDeviceUI. An IAsyncResult whose state is not a Func<bool>
            // yields false.
            Func<bool> action = asyncResult.AsyncState as Func<bool>;

            if (action == null)
            {
                _Log.Error("UIDeviceModel::EndUnloadDeviceUI: result is null");
                return false;
            }

            return action.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Gets a new instance of IUDtmBOConnector implementation.
        /// </summary>
        /// <returns>IUDtmBOConnector representing device dtm implementation.</returns>
        public IUDtmBOConnector GetDtmBOConnector()
        {
            // Each call creates a new connector bound to this model and the current logger. It
            // only gets a logger if InitializeLogger has already run.
            return new uFDIDTMBOConnector(this, _Log);
        }

        /// <summary>
        /// Gets a new instance of IUDtmBOConnector implementation.
        /// </summary>
        /// <returns>IUDtmBOConnector representing device dtm implementation.</returns>
        public IUDtmBOConnector2 GetDtmBOConnector2()
        {
            // Returns the same type as GetDtmBOConnector, because uFDIDTMBOConnector implements
            // both interfaces.
            return new uFDIDTMBOConnector(this, _Log);
        }

        public MessageBoxResult ShowMessageBox(string title, string messageBoxText, MessageBoxImage icon, MessageBoxButton buttons)
        {

            // Builds an FDT user message from the WPF arguments, shows it through the connector
            // and maps the answer back.
            FDTUserMessage msg = new FDTUserMessage();
            msg.Title = title;
            msg.TextLine = new List<TextLine>() { new TextLine { String = messageBoxText } };
            msg.MessageButtons = Extensions.ConvertToFdtMessageButtons(buttons);
            msg.MessageType = Extensions.ConvertToFdtMessageType(icon);
            msg.MessageDefault = MessageDefault.DefaultButton2;
            string userMsgXml = Serializer<FDTUserMessage>.Serialize(msg, null, null);
            // A connector that does not also implement IUDtmUIConnector yields an empty result
            // string.
            string result = _DtmUIConnector is IUDtmUIConnector ? (_DtmUIConnector as IUDtmUIConnector).ShowUserDialog(userMsgXml) : string.Empty;
            // The result text has to name a ResultMessage member for the parse to succeed.
            object resObject = Enum.Parse(typeof(ResultMessage), result);
            if (resObject == null)
            {
                resObject = ResultMessage.ResultUndefined;
            }

            // For example, ResultButtonYes gives Yes. Anything other than yes, no or cancel gives
            // Cancel.
            return Extensions.ConvertToWinMsgBoxResult((ResultMessage)resObject);
        }

        /// <summary>
        /// This Method To Implement Dispose Method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool isDisposable)
        {

            // Clears and drops both menu lists, disposes the handler, and drops the progress bar
            // and logger. The DeviceUiHost is left as it is. After this the model must not be
            // loaded or notified again, because those paths use the nulled fields.
            if (isDisposable)
            {
                if (_OnlineRootMenus != null)
                {
                    _OnlineRootMenus.Clear();
                    _OnlineRootMenus = null;
                }

                if (_OfflineRootMenus != null)
                {
                    _OfflineRootMenus.Clear();
                    _OfflineRootMenus = null;
                }

                if(_UiDmsHandler != null)
                {
                    _UiDmsHandler.Dispose();
                    _UiDmsHandler = null;
                }

                _ProgressBar = null;

                _UiDmsHandler = null;

                _Log = null;
            }
        }
        #endregion

    }
}
