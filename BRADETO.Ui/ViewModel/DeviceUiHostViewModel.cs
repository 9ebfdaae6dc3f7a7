/*
 * Builds the view model that hosts a device's user interface. The constructor picks a localized
 * string table from the DTM's language ID and uses it to fill the button captions and the
 * identification labels. It fills the identification header from the package and DTM info, and
 * looks for icon files in the package folder under the application data path. It then calls
 * Initialize with the same language ID and creates the status bar model, which shares the resource
 * manager, dispatcher and edit context manager. The Apply and Revert commands are created on first
 * read; OnDispose disposes and clears them and the status bar model before the base class
 * disposes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using uDTM.Common;
using uDTM.Core;
using uDTMBase.Common;
using uDTMBase.DataTypes;
using uDTMBase.EModule;
using uDTMBase.Protocols;
using uFdiDtm.Common;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DeviceUI;
using uFdiDtm.DeviceUI.Command;
using uFdiDtm.DeviceUI.ViewModel;
namespace BRADETO.Ui.ViewModel
{
    public class DeviceUiHostViewModel : DeviceUiHostViewModelBase
    {
        /// <summary>
        /// Stays null until ApplyCommand is first read, so OnDispose only disposes it if the view
        /// asked for it.
        /// </summary>
        private ICommand _ApplyCommand;
        private ICommand _RevertCommand;
        /// <summary>
        /// Kept for the package path, the language ID passed to Initialize and the status bar
        /// model.
        /// </summary>
        private DtmInfo _DtmInfo;
        public DeviceIdentificationHeaderViewModel IdentificationHeader
        {
            get { return this._IdentificationHeader; }
            set
            {
                this._IdentificationHeader = value;
                OnPropertyChanged("IdentificationHeader");
            }
        }
        /// <summary>
        /// IsNavigationPinned starts true and this flag starts false; neither setter updates the
        /// other, so a caller must set both to keep them opposite.
        /// </summary>
        private bool _IsNavigationUnpinned;
        private DeviceIdentificationHeaderViewModel _IdentificationHeader;
        public FdtStatusBarViewModel FdtStatusBarViewModel
        {
            get { return this._FdtStatusBarViewModel; }
            set
            {
                this._FdtStatusBarViewModel = value;
                OnPropertyChanged("FdtStatusBarViewModel");
            }
        }
        private FdtStatusBarViewModel _FdtStatusBarViewModel;
        public bool IsNavigationPinned
        {
            get { return this._IsNavigationPinned; }
            set { this._IsNavigationPinned = value; this.OnPropertyChanged("IsNavigationPinned"); }
        }
        private bool _IsNavigationPinned = true;
        public bool IsNavigationUnpinned
        {
            get { return this._IsNavigationUnpinned; }
            set { this._IsNavigationUnpinned = value; this.OnPropertyChanged("IsNavigationUnpinned"); }
        }
        /// <summary>
        /// Set in the constructor through this setter, so its change notification fires there.
        /// </summary>
        public string MenuName
        {
            get { return this._MenuName; }
            set { this._MenuName = value; this.OnPropertyChanged("MenuName"); }
        }
        private string _MenuName = string.Empty;
        /// <summary>
        /// The caption texts are read-only and fixed for the life of the instance; a key absent
        /// from the chosen table gives null.
        /// </summary>
        private readonly string _RevertText;
        public string RevertText => this._RevertText;
        private readonly string _ApplyText;
        public string ApplyText => this._ApplyText;
        private readonly string _CancelText;
        public string CancelText => this._CancelText;
        private readonly string _CloseText;
        public string CloseText => this._CloseText;
        /// <summary>
        /// Chosen once in the constructor and also handed to the status bar model, so both show the
        /// same language.
        /// </summary>
        private ResourceManager _Resources;

        /// <summary>
        /// language
        /// </summary>
        private string _IdentificationDeviceName;
        /// <summary>
        /// The constructor writes the backing field directly, so no change notification fires for
        /// the initial value.
        /// </summary>
        public string IdentificationDeviceName
        {
            get { return _IdentificationDeviceName; }
            set { _IdentificationDeviceName = value; OnPropertyChanged("IdentificationDeviceName"); }
        }
        /// <summary>
        /// language
        /// </summary>
        private string _IdentificationDescription;
        public string IdentificationDescription
        {
            get { return _IdentificationDescription; }
            set { _IdentificationDescription = value; OnPropertyChanged("IdentificationDescription"); }
        }
        /// <summary>
        /// The base constructor runs first, so the header code below can read _PackageInfo; Vendor,
        /// Version and LicenseType fall back to an empty string or the default license type when
        /// the package or the part they read is null.
        /// </summary>
        public DeviceUiHostViewModel(IUiDmsHandler uiDmsHandler,PackageInfo packageInfo, DtmInfo dtmInfo, Dispatcher dispatcher,
            List<EntryPoint> rootMenuList, ILogger log)
            : base(uiDmsHandler, packageInfo, dispatcher, rootMenuList, log)
        {
            this._DtmInfo = dtmInfo;
            // LanguageID is used as a Windows locale ID; for example 1031 gives de-DE and
            // therefore the German table.
            this._Resources = GetResourceManager(CultureInfo.GetCultureInfo((int)dtmInfo.LanguageID));
            this._ApplyText = this._Resources.GetString("Res_Apply");
            this._CloseText = this._Resources.GetString("Res_Close");
            this._RevertText = this._Resources.GetString("Res_Revert");
            this._CancelText = this._Resources.GetString("Res_Cancel");
            this._IdentificationDescription = this._Resources.GetString("Res_Description");
            this._IdentificationDeviceName = this._Resources.GetString("Res_Device_Name");
            this.MenuName = this._Resources.GetString("Res_Navigation_Menu");
            this.IdentificationHeader = new DeviceIdentificationHeaderViewModel();
            // The device name is fixed text, while the description comes from the DTM info.
            this.IdentificationHeader.DeviceName = "CYRIVO";
            this.IdentificationHeader.Description = dtmInfo.Descriptor;
            this.IdentificationHeader.Vendor = this._PackageInfo == null ? string.Empty : this._PackageInfo.CatalogItem == null ? string.Empty : _PackageInfo.CatalogItem.ManufacturerName;
            this.IdentificationHeader.Version = this._PackageInfo == null ? string.Empty : this._PackageInfo.CatalogItem == null ? string.Empty : _PackageInfo.CatalogItem.Version;
            this.IdentificationHeader.LicenseType = _PackageInfo == null ? default(LicenseType) : _PackageInfo.InstanceInfo == null ? default(LicenseType) : _PackageInfo.InstanceInfo.LicenseType;
            // The path ends in a separator so the package ID can be appended directly; an
            // AppDataPath of X gives X\Package\, and the icon check becomes
            // X\Package\<PackageId>\Resources\Device.ico.
            this._PackagePath = Path.Combine(_DtmInfo.AppDataPath, "Package\\");
            // If the file is absent, DeviceIcon is left unset.
            if (File.Exists(string.Format("{0}{1}\\Resources\\Device.ico", this._PackagePath, packageInfo.CatalogItem.PackageId)))
            {
                this.IdentificationHeader.DeviceIcon = string.Format("{0}{1}\\Resources\\Device.ico", this._PackagePath, packageInfo.CatalogItem.PackageId);
            }
            // A PNG is preferred over a JPG; if neither exists, ManufactureIcon stays unset.
            if (File.Exists(string.Format("{0}{1}\\Resources\\Manufacturer.png", this._PackagePath, packageInfo.CatalogItem.PackageId)))
            {
                this.IdentificationHeader.ManufactureIcon = string.Format("{0}{1}\\Resources\\Manufacturer.png", this._PackagePath, packageInfo.CatalogItem.PackageId);
            }
            else if (File.Exists(string.Format("{0}{1}\\Resources\\Manufacturer.jpg", this._PackagePath, packageInfo.CatalogItem.PackageId)))
            {
                this.IdentificationHeader.ManufactureIcon = string.Format("{0}{1}\\Resources\\Manufacturer.jpg", this._PackagePath, packageInfo.CatalogItem.PackageId);
            }
            // Runs with the same language ID that chose the resource table, after the header is
            // filled and before the status bar model is built.
            this.Initialize((int)this._DtmInfo.LanguageID);
            this.FdtStatusBarViewModel = new FdtStatusBarViewModel(this._DtmInfo,this._Resources,_Dispatcher, base.EditContextManager);
        }

        /// <summary>
        /// Compares the exact culture name, so a neutral culture such as "de" or a regional variant
        /// such as "en-GB" matches none of the branches and gets the English table.
        /// </summary>
        private ResourceManager GetResourceManager(CultureInfo culture)
        {
            if (culture.Name == "en-US")
            {
                return new ResourceManager("BRADETO.Ui.Resources.Strings.Resources-EN", typeof(DeviceUiHostViewModel).Assembly);
            }
            else if (culture.Name == "ru-RU")
            {
                return new ResourceManager("BRADETO.Ui.Resources.Strings.Resources-RU", typeof(DeviceUiHostViewModel).Assembly);
            }
            else if (culture.Name == "zh-CN")
            {
                return new ResourceManager("BRADETO.Ui.Resources.Strings.Resources-ZH", typeof(DeviceUiHostViewModel).Assembly);
            }
            else if (culture.Name == "fr-FR")
            {
                return new ResourceManager("BRADETO.Ui.Resources.Strings.Resources-FR", typeof(DeviceUiHostViewModel).Assembly);
            }
            else if (culture.Name == "de-DE")
            {
                return new ResourceManager("BRADETO.Ui.Resources.Strings.Resources-DE", typeof(DeviceUiHostViewModel).Assembly);
            }
            else if (culture.Name == "ja-JP")
            {
                return new ResourceManager("BRADETO.Ui.Resources.Strings.Resources-JA", typeof(DeviceUiHostViewModel).Assembly);
            }
            else if (culture.Name == "es-ES")
            {
                return new ResourceManager("BRADETO.Ui.Resources.Strings.Resources-ES", typeof(DeviceUiHostViewModel).Assembly);
            }
            else if (culture.Name == "it-IT")
            {
                return new ResourceManager("BRADETO.Ui.Resources.Strings.Resources-IT", typeof(DeviceUiHostViewModel).Assembly);
            }
            // Fallback for every culture name not listed above.
            return new ResourceManager("BRADETO.Ui.Resources.Strings.Resources-EN", typeof(DeviceUiHostViewModel).Assembly);
        }

        /// <summary>
        /// Built on first read and returned unchanged afterwards; it shares the dispatcher, edit
        /// context manager and log with the host.
        /// </summary>
        public ICommand RevertCommand
        {
            get
            {
                if (this._RevertCommand == null)
                {
                    this._RevertCommand = new BRADETO.Ui.ViewModel.Commands.RevertCommand(this._Dispatcher, this._EditContextManager, this._Log);
                }
                return this._RevertCommand;
            }
        }
        /// <summary>
        /// Same lazy pattern as RevertCommand: the instance is created once and reused on every
        /// later read.
        /// </summary>
        public ICommand ApplyCommand
        {
            get
            {
                if (this._ApplyCommand == null)
                {
                    this._ApplyCommand = new BRADETO.Ui.ViewModel.Commands.ApplyCommand(this._Dispatcher, this._EditContextManager, this._Log);
                }
                return this._ApplyCommand;
            }
        }

        /// <summary>
        /// Passes the dialog request to the DMS handler's ShowUserDialog and returns whatever
        /// result that call gives.
        /// </summary>
        public override MessageBoxResult ShowMessageBox(string title, string messageBoxText, MessageBoxImage icon, MessageBoxButton buttons)
        {
            return this._UiDmsHandler.ShowUserDialog(title, messageBoxText, icon, buttons);
        }
        /// <summary>
        /// Owned objects are released only when isDisposable is true, but the base class is called
        /// in both cases.
        /// </summary>
        protected override void OnDispose(bool isDisposable)
        {
            if (isDisposable)
            {
                if (this._ApplyCommand != null)
                {
                    (this._ApplyCommand as BRADETO.Ui.ViewModel.Commands.ApplyCommand).Dispose();
                    // Clearing the field makes a second dispose skip this command, and a later
                    // read of ApplyCommand would build a new one.
                    this._ApplyCommand = null;
                }
                if (this._RevertCommand != null)
                {
                    (this._RevertCommand as BRADETO.Ui.ViewModel.Commands.RevertCommand).Dispose();
                    this._RevertCommand = null;
                }
                if (this.FdtStatusBarViewModel != null)
                {
                    this.FdtStatusBarViewModel.Dispose();
                    // Assigned through the property, so listeners get a change notification with a
                    // null value.
                    this.FdtStatusBarViewModel = null;
                }
            }
            base.OnDispose(isDisposable);
        }
    }

}
