// Stand-in for the toolkit's device UI view models (uFdiDtm.DeviceUI.ViewModel): ViewModelBase, the device UI host base, the identification header, the menu groups.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using uDTM.Common;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DeviceUI.Model;

namespace uFdiDtm.DeviceUI.ViewModel
{
    public enum MenuGroup { OnlineMenuGroup, OfflineMenuGroup }

    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class DeviceIdentificationHeaderViewModel : ViewModelBase
    {
        private string _DeviceName;
        private string _Description;
        private string _Vendor;
        private string _Version;
        private LicenseType _LicenseType;
        private string _DeviceIcon;
        private string _ManufactureIcon;

        public string DeviceName { get { return _DeviceName; } set { _DeviceName = value; OnPropertyChanged("DeviceName"); } }
        public string Description { get { return _Description; } set { _Description = value; OnPropertyChanged("Description"); } }
        public string Vendor { get { return _Vendor; } set { _Vendor = value; OnPropertyChanged("Vendor"); } }
        public string Version { get { return _Version; } set { _Version = value; OnPropertyChanged("Version"); } }
        public LicenseType LicenseType { get { return _LicenseType; } set { _LicenseType = value; OnPropertyChanged("LicenseType"); } }
        public string DeviceIcon { get { return _DeviceIcon; } set { _DeviceIcon = value; OnPropertyChanged("DeviceIcon"); } }
        public string ManufactureIcon { get { return _ManufactureIcon; } set { _ManufactureIcon = value; OnPropertyChanged("ManufactureIcon"); } }
    }

    /// <summary>The base of a device UI host's view model: keeps the handler, package, dispatcher and logger, owns the edit context manager.</summary>
    public abstract class DeviceUiHostViewModelBase : ViewModelBase
    {
        protected IUiDmsHandler _UiDmsHandler;
        protected PackageInfo _PackageInfo;
        protected Dispatcher _Dispatcher;
        protected ILogger _Log;
        protected EditContextManager _EditContextManager;
        protected string _PackagePath;
        private readonly List<EntryPoint> _RootMenuList;
        private List<EntryPoint> _RootMenus;
        private bool _IsNotObserverMode;
        private bool _IsActionInProgress;
        private bool _IsShowProgressView;

        protected DeviceUiHostViewModelBase(IUiDmsHandler uiDmsHandler, PackageInfo packageInfo, Dispatcher dispatcher, List<EntryPoint> rootMenuList, ILogger log)
        {
            _UiDmsHandler = uiDmsHandler;
            _PackageInfo = packageInfo;
            _Dispatcher = dispatcher;
            _RootMenuList = rootMenuList;
            _Log = log;
            _EditContextManager = new EditContextManager();
        }

        public EditContextManager EditContextManager { get { return _EditContextManager; } }

        /// <summary>The root menus the navigation shows.</summary>
        public List<EntryPoint> RootMenus { get { return _RootMenus; } private set { _RootMenus = value; OnPropertyChanged("RootMenus"); } }

        public bool IsNotObserverMode { get { return _IsNotObserverMode; } set { _IsNotObserverMode = value; OnPropertyChanged("IsNotObserverMode"); } }
        public bool IsActionInProgress { get { return _IsActionInProgress; } set { _IsActionInProgress = value; OnPropertyChanged("IsActionInProgress"); } }
        public bool IsShowProgressView { get { return _IsShowProgressView; } set { _IsShowProgressView = value; OnPropertyChanged("IsShowProgressView"); } }

        /// <summary>Fills the navigation with the host's root menus.</summary>
        protected void Initialize(int languageId)
        {
            RootMenus = _RootMenuList;
        }

        public abstract MessageBoxResult ShowMessageBox(string title, string messageBoxText, MessageBoxImage icon, MessageBoxButton buttons);

        protected virtual void OnDispose(bool isDisposable)
        {
        }
    }
}
