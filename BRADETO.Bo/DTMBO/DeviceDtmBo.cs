/*
 * Acts as a COM-visible HART device DTM that relays user-interface requests to an FDI service and
 * relays service events back. A UI registers an IUDtmBOConnector2 in OnActiveXInit. Browse, Read,
 * Write, subscription, edit-context, lock and action calls arrive as serialized strings and start
 * asynchronously on the model's FdiService. Each one finishes by broadcasting an FdiResponse to
 * every registered connector. Save, Load, Export and Import store keyed PersistantStorage entries,
 * including DtmInfo and the "OfflineData" parameter set. Under the IsDtmCatalogManagerRunningInAMS
 * host, the language comes from fms.ini and applying loaded data waits for SetLanguage.
 */
using Jigfdt.COMInterop;
using Jigfdt.Fdt100;
using BRADETO.Bo.DTMBO.DeviceModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using uDTM.Common;
using uDTM.Common.DataContracts;
using uDTM.Core;
using uDTM.Core2;
using uDTM.DataTypes;
using uDTM.Hart;
using uDTMBase.Common;
using uDTMBase.DeviceDtm;
using uDTMBase.DeviceDtm.DeviceModel;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Datatypes;
using uFdiDtm.Common;
using uFdiDtm.Common.Utility;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Catalog;
using uFdiDtm.DataContracts.Communication;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DataContracts.Router;

namespace BRADETO.Bo.DTMBO
{
    /// <summary>
    /// COM exposes the class under this ProgId and Guid. With ClassInterfaceType.None no class
    /// interface is generated, so callers reach the object only through the interfaces it
    /// implements. The same Guid becomes _DtmInfo.DtmDevTypeID in the constructor.
    /// </summary>
    [ComVisible(true)]
    [ProgId("BRADAZO-BRITEBEXD.BO.V10")]
    [Guid("3730de95-dd27-407a-bf85-9c5d20d9c88b")]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    public class DeviceDtmBo : UDeviceDtm, IUDtmUIConnector2
    {
        #region Private Members

        /// <summary>
        /// Concrete model created by CreateDeviceModel; LoadPersistedData also stores the same
        /// object in the base class field. Its FdiService carries every asynchronous request. It is
        /// null until CreateDeviceModel runs and again after Dispose.
        /// </summary>
        private DeviceDtmBOModel _DeviceModel = null;
        /// <summary>
        /// UI connectors keyed by the invokeId given to OnActiveXInit. Every response and event is
        /// broadcast to all values, so each connector also receives responses to requests it did
        /// not send. Dispose sets it to null, and the notification methods check for that.
        /// </summary>
        private Dictionary<string, IUDtmBOConnector2> _ActiveXMap2;
        /// <summary>
        /// Maps subscriptions created through CreateSubscription to the callback that forwards
        /// their data changes. OnServiceClientDataChanged drops changes for any subscription not in
        /// this map.
        /// </summary>
        private Dictionary<SubscriptionId, DataChangeCallback> _DataChangeCallbackMap;

        /// <summary>
        /// Pending asynchronous results of Browse, Read, Write and InvokeAction, keyed by the
        /// caller's invokeId so that Cancel can find them. The dictionary is also the lock object
        /// shared by the starting thread and the completion callback.
        /// </summary>
        private Dictionary<string, IAsyncResult> _InvokeIdMap;
        /// <summary>
        /// Localized string table chosen from _DtmInfo.LanguageID. InitializeDtmFunctions rebuilds
        /// it each time the language changes.
        /// </summary>
        private ResourceManager _Resources;
        /// <summary>
        /// Edit context passed to the latest InvokeAction. Write compares against it, and the
        /// commit callback clears it.
        /// </summary>
        private EditContextReference _ActionEditContext = null;
        /// <summary>
        /// True when the latest newly tracked write used the action edit context. CommitEditContext
        /// then skips the loop warning dialog, and the flag is reset after each commit.
        /// </summary>
        private bool _IsActionEditContext = false;
        /// <summary>
        /// Set only by LoadPersistedData under the IsDtmCatalogManagerRunningInAMS host. It tells
        /// SetLanguage that loaded data still has to be applied to the instance.
        /// </summary>
        private bool _IsDtmLoaded = false;
        /// <summary>
        /// Browse result of /ParameterSet/loop_warning_variables, filled asynchronously by
        /// OnActiveXInit when connected. It stays empty until that browse finishes.
        /// </summary>
        private uDTMList<BrowseResult> _LoopWarningVariables;
        /// <summary>
        /// Write specifiers sent since the last commit, one per distinct node path.
        /// CommitEditContext matches them against the loop warning names and then clears the list.
        /// </summary>
        private uDTMList<WriteSpecifier> _ModifiedVariables;
        /// <summary>
        /// Entries last restored by LoadPersistedData, kept so SetLanguage can replay them later.
        /// </summary>
        private List<PersistantStorage> _PersistantStorageMap;
        #endregion

        #region Constructor

        /// <summary>
        /// Fills the install and identity fields of the inherited _DtmInfo and creates the empty
        /// collections. The model, package and protocol implementation are built later, for example
        /// by LoadPersistedData.
        /// </summary>
        public DeviceDtmBo()
        {
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;

            // LoadPersistedData later combines Path and AssemblyName to locate the package file.
            // InitializeLogger also reads Logging.Config from Path.
            _DtmInfo.Path = Path.GetDirectoryName(assemblyLocation);
            _DtmInfo.AssemblyName = Path.GetFileName(assemblyLocation);
            _DtmInfo.ActivexProgId = "BRADAZO-BRITEBEXD.UI.V10";
            // Type.GUID reads the Guid attribute above, so the device type id is the same value as
            // the registered COM class id.
            _DtmInfo.DtmDevTypeID = typeof(DeviceDtmBo).GUID.ToString();

            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Per-machine CommonApplicationData folder with a fixed subfolder appended.
            _DtmInfo.AppDataPath = Path.Combine(folderPath, @"BRADAZO\BRITEBEX DTM\");

            _ActiveXMap2 = new Dictionary<string, IUDtmBOConnector2>();
            _InvokeIdMap = new Dictionary<string, IAsyncResult>();
            _DataChangeCallbackMap = new Dictionary<SubscriptionId, DataChangeCallback>();
            // Uses whatever LanguageID _DtmInfo carries at construction. SetLanguage later
            // replaces the table through InitializeDtmFunctions.
            _Resources = GetResourceManager(CultureInfo.GetCultureInfo((int)_DtmInfo.LanguageID));
            _LoopWarningVariables = new uDTMList<BrowseResult>();
            _ModifiedVariables = new uDTMList<WriteSpecifier>();
            _PersistantStorageMap = new List<PersistantStorage>();
        }

        #endregion

        #region UDeviceDtm Method Overrides

        /// <summary>
        /// Creates the logger with serial logs rooted in the per-user LocalApplicationData folder
        /// and its configuration read from Logging.Config beside the DTM assembly. Both Load
        /// overloads call this before writing any log line.
        /// </summary>
        protected override void InitializeLogger()
        {
            var serialLoggerPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var logConfigFilePath = Path.Combine(_DtmInfo.Path, "Logging.Config");
            _Log = new Logger("uDTM", serialLoggerPath, logConfigFilePath);
        }

        /// <summary>
        /// Refuses the release while an action runs or while the UI objects, and only otherwise
        /// lets the base class decide.
        /// </summary>
        public override bool PrepareToReleaseCommunication()
        {
            _Log.Info("DeviceDtmBo (+) PrepareToReleaseCommunication");
            // InvokeAction sets this flag, and its completion callback or start failure clears it,
            // so a running action blocks the release.
            if (_DeviceModel.IsActionInProgress)
            {
                _Log.Error("DeviceDtmBo::PrepareToReleaseCommunication:Failed to release communication, Method/Action in progress");
                return false;
            }

            // The UI receives OnCommunicationReleased with the text "True". A false return from
            // NotifyDtmEvent ends the release before the base class is asked.
            if (!NotifyDtmEvent(EventTypes.OnCommunicationReleased, true.ToString()))
            {
                _Log.Error("DeviceDtmBo::PrepareToReleaseCommunication:Failed to release communication, UI Component rejects the release communication");
                return false;
            }

            _Log.Info("DeviceDtmBo :: PrepareToReleaseCommunication: Returning boolean value ");
            return base.PrepareToReleaseCommunication();
        }

        /// <summary>
        /// Detects the host by looking, next to the current process executable, for a file whose
        /// path contains "fmsfrm32". It returns false when the main module or its folder is
        /// missing, or when the folder holds no files. The folder is rescanned on every call, and
        /// SetLanguage, GetInformation and LoadPersistedData all call this method.
        /// </summary>
        private bool IsDtmCatalogManagerRunningInAMS()
        {
            Process currentProcess = Process.GetCurrentProcess();
            if (currentProcess == null)
            {
                return false;
            }

            if (currentProcess.MainModule == null)
            {
                return false;
            }

            _Log.Info(string.Format("DeviceDtmBo::IsDtmCatalogManagerRunningInAMS :: Process name {0}", currentProcess.MainModule.FileName));
            // Folder of the running executable, for example C:\Host\app.exe gives C:\Host. Only
            // files directly in that folder are scanned, not files in subfolders.
            string strAmsLocation = Path.GetDirectoryName(currentProcess.MainModule.FileName);
            _Log.Info(string.Format("DeviceDtmBo::IsDtmCatalogManagerRunningInAMS ::AMS path {0}", strAmsLocation));

            if (Directory.Exists(strAmsLocation))
            {
                // Files in Directory
                string[] files = Directory.GetFiles(strAmsLocation);

                if (files.Count<string>() > 0)
                {
                    // Contains is case-sensitive and runs on full paths, so a file named
                    // FMSFRM32.EXE would not match while fmsfrm32.exe would.
                    return Array.Exists<string>(files, s => s.Contains("fmsfrm32"));
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Uses the same executable-folder scan as the check above, but looks for a file path
        /// containing "HCMClient".
        /// </summary>
        private bool IsDtmCatalogManagerRunningInFDM()
        {
            _Log.Info(string.Format("DeviceDtmBo(+)IsDtmCatalogManagerRunningInFDM "));
            Process currentProcess = Process.GetCurrentProcess();
            if (currentProcess == null)
            {
                return false;
            }

            if (currentProcess.MainModule == null)
            {
                return false;
            }

            _Log.Info(string.Format("DeviceDtmBo::IsDtmCatalogManagerRunningInFDM :: Process name {0}", currentProcess.MainModule.FileName));
            string strFdmLocation = Path.GetDirectoryName(currentProcess.MainModule.FileName);
            _Log.Info(string.Format("DeviceDtmBo::IsDtmCatalogManagerRunningInFDM :: FDM path {0}", strFdmLocation));

            if (Directory.Exists(strFdmLocation))
            {
                // Files in Directory
                string[] files = Directory.GetFiles(strFdmLocation);

                if (files.Count<string>() > 0)
                {
                    // Case-sensitive substring test on full file paths, as in the other host
                    // check.
                    return Array.Exists<string>(files, s => s.Contains("HCMClient"));
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Reads the country code from fms.ini in the Windows folder, section INSTALLATION, key
        /// DdsCountryCode. Any failure, including a missing file or a parser exception, yields
        /// "en", which GetLanguageID maps to 1033.
        /// </summary>
        private string GetAMSConfiguredLanguage()
        {
            try
            {
                string filename = Path.Combine(Environment.GetEnvironmentVariable("windir"), @"fms.ini");
                //Check for file existence
                if (!File.Exists(filename))
                {
                    return "en";
                }

                IniFileParser fmsINIFile = new IniFileParser(filename);
                // The raw value is passed on unchanged; GetLanguageID lowercases it before
                // matching.
                return fmsINIFile.ReadValue("INSTALLATION", "DdsCountryCode");
            }
            catch (Exception e)
            {
                // Default culture code for DTM framework
                _Log.Error(string.Format("DeviceDtmBo :: GetAMSConfiguredLanguage: Error in reading fms.ini file Returning default language code {0}", e.ToString()));
                return "en";
            }
        }

        /// <summary>
        /// Maps a two-letter or regional culture code to a Windows locale id, ignoring case through
        /// ToLower. Unlisted codes fall back to 1033, the same value as "en". Example: "PT-BR"
        /// becomes "pt-br" and returns 1046, while "pt-PT" becomes "pt-pt", which is not listed,
        /// and returns 1033.
        /// </summary>
        private int GetLanguageID(string cultureName)
        {
            _Log.Info(string.Format("DeviceDtmBo::GetLanguageID :: Culture Name {0}", cultureName));
            // Only exact matches count: "zh" and "zh-tw" are separate entries, and "en-us" reaches
            // the default.
            switch (cultureName.ToLower())
            {
                case "ru":
                    return 1049;
                case "en":
                    return 1033;
                case "de":
                    return 1031;
                case "es":
                    return 3082;
                case "zh":
                    return 2052;
                case "zh-tw":
                    return 1028;
                case "fr":
                    return 1036;
                case "it":
                    return 1040;
                case "ja":
                    return 1041;
                case "pt":
                    return 2070;
                case "pt-br":
                    return 1046;
                case "sv":
                    return 1053;
                case "ko":
                    return 1042;
                case "nl":
                    return 1043;
            }

            //Default Language
            return 1033;
        }

        /// <summary>
        /// Resolves the effective language and stores it in the model and in _DtmInfo. It then
        /// rebuilds the function list and resources and lets the base class apply the language.
        /// Under the IsDtmCatalogManagerRunningInAMS host, the argument is replaced by the fms.ini
        /// language, and data restored by LoadPersistedData is applied here after the base call.
        /// OnFunctionChanged is raised at the end on every path.
        /// </summary>
        public override bool SetLanguage(int languageId)
        {
            bool retVal;

            if (IsDtmCatalogManagerRunningInAMS())
            {
                // Read fms.ini configured language
                var cultureCode = GetAMSConfiguredLanguage();
                _Log.Info(string.Format("DeviceDtmBo::SetLanguage: AMS Configured Language {0}", cultureCode));
                // Example: DdsCountryCode "de" gives 1031, whatever languageId the host passed in.
                languageId = GetLanguageID(cultureCode);
            }

            retVal = false;

            // The model and _DtmInfo must hold the new id before InitializeDtmFunctions runs,
            // because it reads _DtmInfo.LanguageID to choose the string table for the function
            // labels.
            _DeviceModel.LanguageId = languageId;            
            _DtmInfo.LanguageID = (uint)languageId;

            _Log.Info(string.Format("DeviceDtmBo::SetLanguage: Language ID : {0}", languageId));

            // Rebuilding restores both the online and the offline menu entries. Only a later
            // OnDeviceModelInitialized prunes them again.
            InitializeDtmFunctions();

            if (IsDtmCatalogManagerRunningInAMS())
            {
                // The replay below has to come after this call, because the data is meant for the
                // instance that exists once the base class has applied the language.
                retVal = base.SetLanguage(languageId);

                // TIPS: We need to persist/depersist the device TAG, if DTM is currently running in AMS
                // Desciption: When user comes out from AMS either by removing DTM or by shutting down AMS, AMS will automatically call SetLanguage
                // later we cannot get the persisted data as SetLanguage method wipes the persisiting instance of DTM
                if (_IsDtmLoaded)
                {
                    // Restores the protocol implementation's own entries from the map kept by
                    // LoadPersistedData.
                    if (_DeviceDtmImpl != null)
                    {
                        _DeviceDtmImpl.Load(_PersistantStorageMap);
                    }

                    // The key lookup is case-sensitive and returns the first match. A missing
                    // entry is only logged, and the parameters stay as the instance already holds
                    // them.
                    PersistantStorage offlineData = _PersistantStorageMap.Find(K => K.Key.Equals("OfflineData"));
                    if (offlineData == null)
                    {
                        _Log.Info(string.Format("DeviceDtmBo::Load:offlineData not available in the persisted stream or property bag object"));
                    }

                    if (offlineData != null)
                    {
                        DtmVariables dtmVariableSet = DataContractSerializer<DtmVariables>.Deserialize(offlineData.Value.ToString());
                        // Without package instance info there is nothing to receive the values, so
                        // they are skipped.
                        if (_DeviceModel.PackageInfo != null && _DeviceModel.PackageInfo.InstanceInfo != null)
                        {
                            // EndSetParameters is called right away on the returned result. Its
                            // exceptions are logged and SetLanguage continues. Both callbacks are
                            // empty because the outcome is taken from EndSetParameters.
                            IAsyncResult asyncResult = _DeviceModel.BeginSetParameters(dtmVariableSet, failedString => { }, result => { }, null);
                            try
                            {
                                _DeviceModel.EndSetParameters(asyncResult);
                            }
                            catch (Exception e)
                            {
                                _Log.Error(string.Format("DeviceDtmBo::Load: Persisted data for the offline is failed to set to the instance data set. \n {0}", e.ToString()));
                            }
                        }
                    }
                }

            }
            else
            {
                // Outside that host nothing is replayed here, because LoadPersistedData already
                // applied the persisted data.
                retVal = base.SetLanguage(languageId);
            }

            // Raised on every path with the system tag, after the function list has been rebuilt.
            _DtmEvents.OnFunctionChanged(_DtmInfo.SystemTag);
            return retVal;
        }

        /// <summary>
        /// Outside the IsDtmCatalogManagerRunningInAMS host, parses the base XML information,
        /// rewrites every DtmDeviceType.DeviceTypeId through ConversionOfBytes and returns the
        /// result's ToString. If the XML does not deserialize, the base text is returned untouched.
        /// Under that host the base text is returned directly.
        /// </summary>
        public override string GetInformation()
        {
            if (!IsDtmCatalogManagerRunningInAMS())
            {
                FDTDtmInformation infoRes = null;
                string fdtInfo = base.GetInformation();
                // The XmlSerializer for FDTDtmInformation reads the base text through an
                // XmlReader. A parse error is logged and leaves infoRes null.
                XmlSerializer xse = new XmlSerializer(typeof(FDTDtmInformation));

                using (StringReader stringReader = new StringReader(fdtInfo))
                {
                    try
                    {
                        using (System.Xml.XmlReader xtr = System.Xml.XmlReader.Create(stringReader))
                        {
                            infoRes = (FDTDtmInformation)xse.Deserialize(xtr);
                        }
                    }
                    catch (Exception e)
                    {
                        _Log.Error(string.Format("DeviceDtmBo::GetInformation:{0}", e.ToString()));
                    }
                }

                if (infoRes == null)
                {
                    return fdtInfo;
                }

                // Walks every DtmDeviceTypes group and every device type inside it. Each
                // conversion result is cast to uint before it is stored back.
                foreach (DtmDeviceTypes item in infoRes.DtmInfo.DtmDeviceTypes)
                {
                    foreach (uDTM.DataTypes.DtmDeviceType devItem in item.DtmDeviceType)
                    {
                        devItem.DeviceTypeId = (uint)devItem.DeviceTypeId.ConversionOfBytes();
                    }
                }
                return infoRes.ToString();
            }
            else
            {
                return base.GetInformation();
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Chooses the embedded string table by exact culture name. Only eight names have tables.
        /// Any other culture, for example pt-BR from locale 1046 or zh-TW from 1028, gets the
        /// English table.
        /// </summary>
        private ResourceManager GetResourceManager(CultureInfo culture)
        {
            if (culture.Name == "en-US")
            {
                return new ResourceManager("BRADETO.Bo.AppData.Resources.Strings.Resources-EN", typeof(DeviceDtmBo).Assembly);
            }
            else if (culture.Name == "ru-RU")
            {
                return new ResourceManager("BRADETO.Bo.AppData.Resources.Strings.Resources-RU", typeof(DeviceDtmBo).Assembly);
            }
            else if (culture.Name == "zh-CN")
            {
                return new ResourceManager("BRADETO.Bo.AppData.Resources.Strings.Resources-ZH", typeof(DeviceDtmBo).Assembly);
            }
            else if (culture.Name == "fr-FR")
            {
                return new ResourceManager("BRADETO.Bo.AppData.Resources.Strings.Resources-FR", typeof(DeviceDtmBo).Assembly);
            }
            else if (culture.Name == "de-DE")
            {
                return new ResourceManager("BRADETO.Bo.AppData.Resources.Strings.Resources-DE", typeof(DeviceDtmBo).Assembly);
            }
            else if (culture.Name == "es-ES")
            {
                return new ResourceManager("BRADETO.Bo.AppData.Resources.Strings.Resources-ES", typeof(DeviceDtmBo).Assembly);
            }
            else if (culture.Name == "it-IT")
            {
                return new ResourceManager("BRADETO.Bo.AppData.Resources.Strings.Resources-IT", typeof(DeviceDtmBo).Assembly);
            }
            else if (culture.Name == "ja-JP")
            {
                return new ResourceManager("BRADETO.Bo.AppData.Resources.Strings.Resources-JA", typeof(DeviceDtmBo).Assembly);
            }
            else
            {
                // Default Culture
                return new ResourceManager("BRADETO.Bo.AppData.Resources.Strings.Resources-EN", typeof(DeviceDtmBo).Assembly);
            }
        }

        /// <summary>
        /// Handles the model's OnDeviceModelInitialized event by trimming the standard functions
        /// built by InitializeDtmFunctions to the menus the package offers. Nothing happens unless
        /// both the package entry points and the function list exist.
        /// </summary>
        private void OnDeviceModelInitialized()
        {
            if (_DeviceModel.PackageInfo != null &&
                _DeviceModel.PackageInfo.InstanceInfo != null &&
                _DeviceModel.PackageInfo.InstanceInfo.EntryPoints != null)
            {
                if (_DtmFunctions != null &&
                    _DtmFunctions.Functions != null &&
                    _DtmFunctions.Functions.StandardFunctionList != null)
                {
                    // Find returns null when an entry was already removed. List.Remove(null) then
                    // finds nothing and returns false, so repeated removals are harmless.
                    StandardFunction onlineMenuFunction = _DtmFunctions.Functions.StandardFunctionList.Find(x => x.ApplicationId.ApplicationId.Equals(FdtApplicationIds.online));
                    StandardFunction offlineMenuFunction = _DtmFunctions.Functions.StandardFunctionList.Find(x => x.ApplicationId.ApplicationId.Equals(FdtApplicationIds.offline));

                    // With no entry points at all, both menus go. The two checks below would
                    // remove them as well, since an empty list matches neither.
                    if (_DeviceModel.PackageInfo.InstanceInfo.EntryPoints.Count() == 0)
                    {
                        _DtmFunctions.Functions.StandardFunctionList.Remove(offlineMenuFunction);
                        _DtmFunctions.Functions.StandardFunctionList.Remove(onlineMenuFunction);
                    }

                    // Example: entry points holding only /device_root_menu keep the online menu,
                    // while entry points holding only /offline_root_menu lose it.
                    if (!HasOnlineMenu(_DeviceModel.PackageInfo.InstanceInfo.EntryPoints))
                    {
                        _DtmFunctions.Functions.StandardFunctionList.Remove(onlineMenuFunction);
                    }

                    // The offline menu survives only with an exact /offline_root_menu or
                    // /Legacy_offline_root_menu entry point. The match is case-sensitive.
                    if (!_DeviceModel.PackageInfo.InstanceInfo.EntryPoints.Any(x => x.RootMenuPath.Equals("/offline_root_menu")) &&
                        !_DeviceModel.PackageInfo.InstanceInfo.EntryPoints.Any(x => x.RootMenuPath.Equals("/Legacy_offline_root_menu")))
                    {
                        _DtmFunctions.Functions.StandardFunctionList.Remove(offlineMenuFunction);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when at least one entry point has one of six exact root menu paths. Null or
        /// empty input gives false. RootMenuPath is compared with string.Equals, so case and any
        /// trailing slash must match.
        /// </summary>
        private bool HasOnlineMenu(IEnumerable<EntryPoint> entryPoints)
        {
            if (entryPoints == null || entryPoints.Count() == 0)
            {
                return false;
            }

            if (!entryPoints.Any(x => x.RootMenuPath.Equals("/process_variables_root_menu")) &&
                !entryPoints.Any(x => x.RootMenuPath.Equals("/maintenance_root_menu")) &&
                !entryPoints.Any(x => x.RootMenuPath.Equals("/diagnostic_root_menu")) &&
                !entryPoints.Any(x => x.RootMenuPath.Equals("/device_root_menu")) &&
                !entryPoints.Any(x => x.RootMenuPath.Equals("/Legacy_root_menu")) &&
                !entryPoints.Any(x => x.RootMenuPath.Equals("/root_menu")))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs during COM registration. The key arrives as a full registry path beginning with
        /// HKEY_CLASSES_ROOT\, and that prefix is removed so the rest can be opened under
        /// Registry.ClassesRoot. Three subkeys are created under Implemented Categories: two
        /// category GUIDs labelled "FDT DTM" and "FDT DTM Device", and one named after the HART
        /// description.
        /// </summary>
        [ComRegisterFunction]
        public static void ComRegister(string key)
        { 
            StringBuilder s = new StringBuilder(key);
            // Example: "HKEY_CLASSES_ROOT\CLSID\{guid}" becomes "CLSID\{guid}".
            s.Replace(@"HKEY_CLASSES_ROOT\", "");

            // Open the CLSID\{guid} key for write access
            RegistryKey k = Registry.ClassesRoot.OpenSubKey(s.ToString() + "\\Implemented Categories", true);

            //And create the sub-key
            RegistryKey key1 = k.CreateSubKey("{036D1490-387B-11D4-86E1-00E0987270B9}", RegistryKeyPermissionCheck.ReadWriteSubTree);
            key1.SetValue("", "FDT DTM");
            key1.Close();
            RegistryKey key2 = k.CreateSubKey("{036D1491-387B-11D4-86E1-00E0987270B9}", RegistryKeyPermissionCheck.ReadWriteSubTree);
            key2.SetValue("", "FDT DTM Device");
            key2.Close();
            // The subkey name comes from EnumUtility.GetEnumDescription for BusProtocols.HART. Its
            // default value is the member name "HART".
            string strProtocol = EnumUtility.GetEnumDescription(BusProtocols.HART);
            RegistryKey key3 = k.CreateSubKey(strProtocol, RegistryKeyPermissionCheck.ReadWriteSubTree);
            key3.SetValue("", BusProtocols.HART.ToString());
            key3.Close();
            k.Close();
        }

        /// <summary>
        /// On COM unregistration, removes the whole class key subtree after stripping the same
        /// prefix as ComRegister. DeleteSubKeyTree(string) throws ArgumentException when the key
        /// does not exist.
        /// </summary>
        [ComUnregisterFunction]
        public static void ComUnregister(string key)
        { 
            StringBuilder s = new StringBuilder(key);
            s.Replace("HKEY_CLASSES_ROOT\\", "");
            RegistryKey k = Registry.ClassesRoot.OpenSubKey(s.ToString(), true);
            k?.Close();

            Registry.ClassesRoot.DeleteSubKeyTree(s.ToString());
        }

        /// <summary>
        /// Picks the protocol implementation. For HART it builds UHartDeviceDtmImpln, sharing this
        /// object's info, model, container, package and logger, and records HartDtmChannels.xml as
        /// the channel file. Any other protocol returns null and leaves _ChannelConfigurationFile
        /// as it was.
        /// </summary>
        protected override UDeviceDtmImpl GetProtocolSpecificDeviceDtmImpln(Protocols protocol)
        {
            _Log.Info("DeviceDtmBo (+) GetProtocolSpecificDeviceDtmImpln");
            UDeviceDtmImpl deviceDtmImpl = null;
            if (protocol == Protocols.HART)
            {
                deviceDtmImpl = new UHartDeviceDtmImpln(_DtmInfo, _FrameInfo, _ParentDtmnfo, _DeviceModel, _FdtContainer, _Package, _Log, this);
                _ChannelConfigurationFile = "HartDtmChannels.xml";
            }

            _Log.Info("DeviceDtmBo :: GetProtocolSpecificDeviceDtmImpln: Returning Device DtmImpl");
            return deviceDtmImpl;
        }

        /// <summary>
        /// Rebuilds the function tree from scratch in the current language: one About function with
        /// a GUI, plus two standard menu functions, online and offline. Their FunctionIds 1230,
        /// 1231 and 1232 become the default, the online default and the offline default.
        /// </summary>
        protected override void InitializeDtmFunctions()
        {
            // Resources are reloaded first because the About label is fetched from them below.
            _Resources = GetResourceManager(CultureInfo.GetCultureInfo((int)_DtmInfo.LanguageID));
            _DtmFunctions = new FdtDtmFunctions();
            Functions group = new Functions()
            {
                Label = "Functions",
                Name = "Functions",
                Help = string.Empty
            };

            Function about = new Function()
            {
                Name = "About",
                Label = _Resources.GetString("Res_About"),
                Help = "Help text for About",
                HasGUI = BooleanType.Yes,
                FunctionId = 1230,
                Resizable = BooleanType.Yes,
                Printable = BooleanType.No,
                Status = new Status { Enabled = BooleanType.Yes },
                OperationMode = OperationMode.Both
            };

            // OnDeviceModelInitialized identifies this entry by its online ApplicationId when
            // pruning, and the offline entry below by its offline id.
            StandardFunction onlineMenu = new StandardFunction()
            {
                Name = "OnlineMenuGroup",
                Help = " text for Configuration",
                FunctionId = 1231,
                PrintableStandardFunction = BooleanType.No,
                OperationMode = OperationMode.Online,
                Status = new Status { Enabled = BooleanType.Yes },
                ApplicationId = new FdtApplicationId { ApplicationId = FdtApplicationIds.online }
            };

            StandardFunction offLineMenu = new StandardFunction()
            {
                Name = "OfflineMenuGroup",
                Help = " text for Configuration",
                FunctionId = 1232,
                PrintableStandardFunction = BooleanType.No,
                OperationMode = OperationMode.Offline,
                Status = new Status { Enabled = BooleanType.Yes },
                ApplicationId = new FdtApplicationId { ApplicationId = FdtApplicationIds.offline }
            };

            _DtmFunctions = new FdtDtmFunctions();
            _DtmFunctions.Functions = new Functions()
            {
                Name = "ExFuns1",
                Label = "External Functions",
                Help = "Help text for External Functions 1"
            };

            _DtmFunctions.Functions.StandardFunctionList = new List<StandardFunction>();
            _DtmFunctions.Functions.StandardFunctionList.Add(onlineMenu);
            _DtmFunctions.Functions.StandardFunctionList.Add(offLineMenu);

            _DtmFunctions.Functions.FunctionList = new List<Function>();
            _DtmFunctions.Functions.FunctionList.Add(about);

            // If OnDeviceModelInitialized later removes a menu, these default ids are left
            // unchanged.
            _DtmFunctions.DefaultFunctionId = about.FunctionId;
            _DtmFunctions.OfflinedefaultFunctionId = offLineMenu.FunctionId;
            _DtmFunctions.OnlinedefaultFunctionId = onlineMenu.FunctionId;
        }

        /// <summary>
        /// Creates the model in the DTM's current language and subscribes this object to its
        /// initialization event and to three FdiService events. Dispose unsubscribes the same four.
        /// LoadPersistedData calls this on each load, so every load gets a fresh model.
        /// </summary>
        protected override IUDeviceDtmBOModel CreateDeviceModel()
        {
            _DeviceModel = new DeviceDtmBOModel(this, this, _DtmInfo, (int)_DtmInfo.LanguageID, _Log);
            _DeviceModel.OnDeviceModelInitialized += OnDeviceModelInitialized;
            _DeviceModel.FdiService.DataChanged += OnServiceClientDataChanged;
            _DeviceModel.FdiService.OnHandleActionRequest += OnHandleActionRequested;
           _DeviceModel.FdiService.OnWarningMessageDialog += OnWarningMessageDialog;
            return _DeviceModel;
        }

        /// <summary>
        /// Classifies a profile's protocol. HART, FOUNDATION_H1 and HART_Wireless are accepted and
        /// return false; every other value, listed or not, counts as invalid and returns true.
        /// </summary>
        private bool IsInvalidFdtProtocol(CommunicationProfileInfo commProfileInfo)
        {
            ProtocolType protocolType = commProfileInfo.Protocol;
            switch (protocolType)
            {
                case ProtocolType.HART:
                case ProtocolType.FOUNDATION_H1:
                case ProtocolType.HART_Wireless:
                    return false;

                case ProtocolType.COMPOUND:
                case ProtocolType.UNSPECIFIED:
                case ProtocolType.Proprietary:
                case ProtocolType.RCCL3P:
                    return true;
            }

            return true;
        }

        /// <summary>
        /// Builds vendor, model and revision strings for a catalog item from the first
        /// communication interface that has a profile. Device and component packages get
        /// hexadecimal ids formatted per profile. Other packages, except hostApplication, copy the
        /// raw strings. For hostApplication the strings are left unset. The chosen profile name is
        /// returned with them.
        /// </summary>
        public CommunicationProfileInfo GetCommProfileInfo(CatalogItem catalogItem)
        {
            VMRInfo vmrInfo = new VMRInfo();
            // This default is kept when no interface supplies a profile.
            string commProfile = "hart_fsk";
            CommunicationInterface supportedProp = GetSupportedCommunicationProfile(catalogItem, ref commProfile);
            if (catalogItem.PackageType == PackageType.device || catalogItem.PackageType == PackageType.component)
            {
                switch (commProfile)
                {
                    case "hart_fsk":
                        // Example: DeviceModel "0x1A" and Manufacturer "0x26" give 26 and 38.
                        int hartDevModelID = HexStringToDecimal(supportedProp.DeviceModel);
                        int hartManufacturer = HexStringToDecimal(supportedProp.Manufacturer);
                        vmrInfo.ModelId = string.Format("0X{0:X04}", hartDevModelID);
                        // Model ids below 255 are prefixed with the manufacturer byte, so 26 and
                        // 38 give ModelId "0X261A". Ids of 255 and above keep four digits, so 300
                        // gives "0X012C". VendorId always has four digits, here "0X0026".
                        if (hartDevModelID < 255)
                        {
                            vmrInfo.ModelId = string.Format("0X{0:X02}{1:X02}", hartManufacturer, hartDevModelID);
                        }

                        vmrInfo.VendorId = string.Format("0X{0:X04}", hartManufacturer);
                        // SupportedDeviceVersions of the first device type is copied as it is.
                        vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
                        break;

                    case "foundation_h1":
                    case "foundation_hse":
                    case "profinet_io":
                    case "profibus_pa":
                    case "profibus_dp":
                        int devModelID = HexStringToDecimal(supportedProp.DeviceModel);
                        int manufacturer = HexStringToDecimal(supportedProp.Manufacturer);
                        // These fieldbus profiles use four-digit ids for both values, for example
                        // 0x1A gives "0X001A".
                        vmrInfo.ModelId = string.Format("0X{0:X04}", devModelID);
                        vmrInfo.VendorId = string.Format("0X{0:X04}", manufacturer);
                        vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
                        break;

                    case "ISA100_Wireless":
                        int devID = HexStringToDecimal(supportedProp.DeviceModel);
                        int manufacturerId = HexStringToDecimal(supportedProp.Manufacturer);
                        vmrInfo.ModelId = string.Format("0X{0:X04}", devID);
                        // ISA100_Wireless widens the vendor id to six digits, so 0x1234 gives
                        // "0X001234".
                        vmrInfo.VendorId = string.Format("0X{0:X06}", manufacturerId);
                        vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
                        break;

                    default:
                        // Profiles not named above, such as hart_ip, copy the catalog strings
                        // without conversion.
                        vmrInfo.VendorId = supportedProp.Manufacturer;
                        vmrInfo.ModelId = supportedProp.DeviceModel;
                        vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
                        break;
                }
            }
            else if (catalogItem.PackageType != PackageType.hostApplication)
            {
                vmrInfo.VendorId = supportedProp.Manufacturer;
                vmrInfo.ModelId = supportedProp.DeviceModel;
                vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
            }

            return new CommunicationProfileInfo(vmrInfo, commProfile);
        }

        /// <summary>
        /// Returns the first communication interface of the first device type that lists a profile
        /// accepted by IsValidCommProfile, and writes that profile into commProfile. A null catalog
        /// item or device type list throws. An empty list, a null first entry or missing interfaces
        /// return null and leave commProfile unchanged.
        /// </summary>
        private CommunicationInterface GetSupportedCommunicationProfile(CatalogItem catalogItem, ref string commProfile)
        {
            if (catalogItem == null)
            {
                throw new ArgumentNullException("catalogItem");
            }

            if (catalogItem.DeviceTypes == null)
            {
                throw new ArgumentNullException("catalogItem.DeviceTypes");
            }

            if (catalogItem.DeviceTypes.Count <= 0)
            {
                return null;
            }

            DeviceTypeItem deviceTypeItem = catalogItem.DeviceTypes.First();
            if (deviceTypeItem == null)
            {
                return null;
            }

            if (deviceTypeItem.ListOfCommunicationInterfaces == null || deviceTypeItem.ListOfCommunicationInterfaces.Count <= 0)
            {
                return null;
            }

            List<CommunicationInterface> commInterface = deviceTypeItem.ListOfCommunicationInterfaces;
            if (commInterface == null)
            {
                return null;
            }

            // Interfaces are checked in order, and so are the profiles within each. The first
            // accepted profile wins, and null interfaces or profile lists are skipped.
            foreach (CommunicationInterface inter in commInterface)
            {
                bool isCommProfileAvailable = false;
                if (inter != null && inter.CommunicationProfiles != null)
                {
                    foreach (string profile in inter.CommunicationProfiles)
                    {
                        if (IsValidCommProfile(profile))
                        {
                            commProfile = profile;
                            isCommProfileAvailable = true;
                            break;
                        }
                    }
                }

                if (isCommProfileAvailable)
                {
                    return inter;
                }
            }

            return null;
        }

        /// <summary>
        /// Every input gets true, listed or not, so GetSupportedCommunicationProfile takes the
        /// first profile it sees.
        /// </summary>
        private bool IsValidCommProfile(string commProfile)
        {
            switch (commProfile)
            {
                case "foundation_h1":
                case "foundation_hse":
                case "ISA100_Wireless":
                case "hart_fsk":
                case "profibus_dp":
                case "profibus_pa":
                case "profinet_io":
                case "hart_ip":
                    return true;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Parses a hex id with or without a 0x or 0X prefix. Null or empty input throws
        /// ArgumentNullException. Text that does not parse gives 0, because the result of TryParse
        /// is ignored. Example: "0X1A" becomes "1a" and then 26.
        /// </summary>
        private int HexStringToDecimal(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                throw new ArgumentNullException("hex");
            }

            // Replace removes every "0x" in the string, not only a leading one.
            hex = hex.ToLower().Replace("0x", "");
            int val;
            // HexNumber accepts no sign or prefix. Up to eight hex digits parse, with "FFFFFFFF"
            // giving -1; longer text fails and gives 0.
            Int32.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InstalledUICulture, out val);
            return val;
        }

        /// <summary>
        /// Collects everything Save writes, in this order: a DtmInfo copy without UserInfo, the
        /// protocol implementation's own entries, then the offline parameter set as "OfflineData".
        /// It returns null if either serialization or the implementation save fails. It blocks the
        /// calling thread until the model's GetParameters completes.
        /// </summary>
        private List<PersistantStorage> GetDataToPersist()
        {
            List<PersistantStorage> persistantStorageMap = new List<PersistantStorage>();
            // Clearing UserInfo on the clone leaves the live _DtmInfo's UserInfo in place.
            uDTMBase.Common.DtmInfo tmpDtmInfo = _DtmInfo.Clone();
            tmpDtmInfo.UserInfo = null;
            string serializedDtmInfo = Serializer<DtmInfo>.Serialize(tmpDtmInfo, null, null);
            if (serializedDtmInfo == null)
            {
                _Log.Error(string.Format("DeviceDtmBo::GetDataToPersist: Failed to serialize the DtmInfo. "));
                return null;
            }

            persistantStorageMap.Add(new PersistantStorage
            {
                Key = "DtmInfo",
                Value = serializedDtmInfo
            });

            // Save receives the list by ref and appends its entries after DtmInfo. _DeviceDtmImpl
            // must exist here.
            bool bResult = _DeviceDtmImpl.Save(ref persistantStorageMap);
            if (!bResult)
            {
                _Log.Error("DeviceDtmBo::GetDataToPersist: Result is null");
                return null;
            }

            // The wait below turns the asynchronous call into a blocking one before
            // EndGetParameters reads the result.
            IAsyncResult asyncResult = _DeviceModel.BeginGetParameters(string.Empty, callback => { }, null);

            // Waiting for GetParameters to be succeeded
            asyncResult.AsyncWaitHandle.WaitOne();

            DtmVariables dtmVariableSet = _DeviceModel.EndGetParameters(asyncResult);
            string serializedData = DataContractSerializer<DtmVariables>.Serialize(dtmVariableSet);

            if (serializedData == null)
            {
                _Log.Error(string.Format("DeviceDtmBo::GetDataToPersist: Failed to serialize the Offline Dataset information. "));
                return null;
            }

            // OfflineData goes last. Readers find entries by key, so the order matters only when
            // keys repeat.
            persistantStorageMap.Add(new PersistantStorage
            {
                Key = "OfflineData",
                Value = serializedData
            });

            return persistantStorageMap;
        }

        /// <summary>
        /// Writes the collected entries into a COM stream as one serialized string under the name
        /// PersistenceData. A null stream or a failed collection is logged and returns without
        /// writing. A successful write ends by notifying the implementation through
        /// OnParameterChanged.
        /// </summary>
        public override void Save(UCOMIStream pStream, bool fClearDirty)
        {
            _Log.Info(string.Format("DeviceDtmBo:: (+) Save (UCOMIStream pStream, bool fClearDirty)"));
            if (pStream == null)
            {
                _Log.Error("DeviceDtmBo:: (-) Save(UCOMIStream pStream, bool fClearDirty): Failed to save the data. pStream object is null");
                return;
            }

            // The using block disposes the persist manager on every early return as well.
            using (WritePersistManager persistMgr = new WritePersistManager(
                pStream, fClearDirty, _Log))
            {
                var strStorage = GetDataToPersist();

                if (strStorage == null)
                {
                    _Log.Error("DeviceDtmBo:: (-) Save(UCOMIStream pStream, bool fClearDirty): Failed to collect the dtm instance data");
                    return;
                }

                var content = Serializer<List<PersistantStorage>>.Serialize(strStorage, null, null);
                // This name must match the one that both Load overloads and Import read.
                bool bResult = persistMgr.Write("PersistenceData", content);
                if (!bResult)
                {
                    _Log.Error("DeviceDtmBo:: (-) Save(UCOMIStream pStream, bool fClearDirty): Failed to save the dtm instance data to the stream");
                    return;
                }

                // OnParameterChanged runs only after the write has succeeded.
                if (bResult)
                {
                   _DeviceDtmImpl.OnParameterChanged();
                }
            }

            _Log.Info("DeviceDtmBo:: (-) Save(UCOMIStream pStream, bool fClearDirty): Success");
        }

        /// <summary>
        /// Property bag counterpart of the stream Save, with the same content and the same name.
        /// Unlike the stream version, it logs the full serialized content and rethrows any
        /// exception after logging it.
        /// </summary>
        public override void Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties)
        {
            _Log.Info(string.Format("DeviceDtmBo:: (+) Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties)"));
            if (pPropBag == null)
            {
                _Log.Error("DeviceDtmBo:: (-) Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties): Failed to save the data. pPropBag object is null");
                return;
            }

            try
            {
                using (WritePersistManager persistMgr = new WritePersistManager(
                    pPropBag, fClearDirty, fSaveAllProperties, _Log))
                {
                    var strStorage = GetDataToPersist();
                    if (strStorage == null)
                    {
                        _Log.Error("DeviceDtmBo:: (-) Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties): Failed to collect the dtm instance data");
                        return;
                    }

                    var content = Serializer<List<PersistantStorage>>.Serialize(strStorage, null, null);
                    _Log.Info("DeviceDtmBo::Save::Persisted data => " + content);
                    bool bResult = persistMgr.Write("PersistenceData", content);
                    if (!bResult)
                    {
                        _Log.Error("DeviceDtmBo:: (-) Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties): Failed to save the dtm instance data to the Propertybag stream");
                        return;
                    }

                    if (bResult)
                    {
                        _DeviceDtmImpl.OnParameterChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                // throw; keeps the original stack trace for the COM caller.
                _Log.Error($"DeviceDtmBo::(X) Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties): {ex.ToString()}");
                throw;
            }

            _Log.Info("DeviceDtmBo:: (-) Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties): Success");
        }

        /// <summary>
        /// Reads the PersistenceData string from a COM stream, strips NUL characters from both
        /// ends, deserializes the entry list and hands it to LoadPersistedData. It stops with a log
        /// entry on a null stream, a failed read, or a list with no DtmInfo entry.
        /// </summary>
        public override void Load(UCOMIStream pStream)
        {
            //As Initialize is not available for FDT 2.0, this public override is added(Have to extend UCOMI Interfaces)
            //Loading the Serilogger directly (ex: Persistant storage is not working in AMS)
            InitializeLogger();

            _Log.Info(string.Format("DeviceDtmBo::(+) Load(UCOMIStream pStream)"));

            if (pStream == null)
            {
                _Log.Error("DeviceDtmBo::Load(UCOMIStream pStream) (-) Failed: pStream is NULL.");
                return;
            }

            List<PersistantStorage> persistantStorageMap = null;
            using (ReadPersistManager persistenceManager = new ReadPersistManager(pStream, _Log))
            {
                object ob = null;
                bool bResult = persistenceManager.Read("PersistenceData", ref ob);
                if (!bResult)
                {
                    _Log.Error("DeviceDtmBo::Load(UCOMIStream pStream) (-) Failed: Failed to get the date from the stream");
                    return;
                }

                string str = ob as string;
                // Trim removes NUL padding at either end, so "abc\0\0" becomes "abc". The property
                // bag Load does not trim.
                str = str.Trim('\0');
                persistantStorageMap = Serializer<List<PersistantStorage>>.Deserialize(str);
            }

            // Same check that LoadPersistedData makes. Doing it here stops the load before that
            // method replaces _PersistantStorageMap.
            PersistantStorage tmpDtmInfo = persistantStorageMap.Find(K => K.Key.Equals("DtmInfo"));
            if (tmpDtmInfo == null)
            {
                _Log.Error("DeviceDtmBo::Load(UCOMIStream pStream) (-) Failed: Failed to get Dtm Info from the stream");
                return;
            }

            LoadPersistedData(persistantStorageMap);
            _Log.Info("DeviceDtmBo::Load(UCOMIStream pStream): Success");
        }

        /// <summary>
        /// Restores an instance from loaded entries. It replaces _DtmInfo and recreates the model,
        /// package and protocol implementation. It then applies the implementation entries and the
        /// offline parameters, or defers both to SetLanguage under the
        /// IsDtmCatalogManagerRunningInAMS host. The state becomes Loaded on both paths. An early
        /// return for a missing DtmInfo leaves the state unchanged, although _PersistantStorageMap
        /// already holds the new list.
        /// </summary>
        private void LoadPersistedData(List<PersistantStorage> persistantStorageMap)
        {
            _PersistantStorageMap = persistantStorageMap;
            PersistantStorage tmpDtmInfo =
                persistantStorageMap.Find(K => K.Key.Equals("DtmInfo"));

            if (tmpDtmInfo == null)
            {
                _Log.Error(
                    "DeviceDtmBo::Load (-) Failed: Failed to get Dtm Info from the stream or Property Bag");
                return;
            }

            // From here on _DtmInfo is the saved one. The model created next therefore uses the
            // saved LanguageID, and the implementation follows the saved Protocol.
            _DtmInfo = Serializer<DtmInfo>.Deserialize(tmpDtmInfo.Value.ToString());

            //Preferably Following Calling functions should be called in all the UDeviceDtm APIs[Save, Load, Import, Export]
            base._DeviceModel = CreateDeviceModel();
            // The package file is located from the restored Path and AssemblyName, which the
            // constructor first set from the running assembly.
            _Package = new FdtDtmPackage(Path.Combine(_DtmInfo.Path, _DtmInfo.AssemblyName), _Log);
            _Package.Load();

            // For any protocol other than HART this is null.
            _DeviceDtmImpl = GetProtocolSpecificDeviceDtmImpln(_DtmInfo.Protocol);
            _DeviceDtmImpl.IsInterpreterDtm = _IsInterpreterDtm;

            // TIPS to follow while loading data into DTM insatnce
            // If we load the persisited data foreach SetLanguage called while running in AMS current implementation fails of device tag
            // All translation function will be called, which will remove older instance of DTM and create a new one
            // persisted data is lost as the new DTM instance has no data
            // so that Load will be called after language change is completly over in AMS, i.e with in Setlangugae API

            if (IsDtmCatalogManagerRunningInAMS())
            {
                // Only the flag is set here. SetLanguage performs the same two restore steps as
                // the else branch once the host calls it.
                _IsDtmLoaded = true;
            }
            else
            {
                if (_DeviceDtmImpl != null)
                {
                    // Implementation entries are applied before the offline parameters, the same
                    // order that SetLanguage uses.
                    _DeviceDtmImpl.Load(_PersistantStorageMap);
                }

                PersistantStorage offlineData = _PersistantStorageMap.Find(K => K.Key.Equals("OfflineData"));
                if (offlineData == null)
                {
                    _Log.Info(string.Format("DeviceDtmBo::Load:offlineData not available in the persisted stream or property bag object"));
                }

                if (offlineData != null)
                {
                    DtmVariables dtmVariableSet = DataContractSerializer<DtmVariables>.Deserialize(offlineData.Value.ToString());
                    // Offline values are skipped silently when the new model has no package
                    // instance info.
                    if (_DeviceModel.PackageInfo != null && _DeviceModel.PackageInfo.InstanceInfo != null)
                    {
                        IAsyncResult asyncResult = _DeviceModel.BeginSetParameters(dtmVariableSet, failedString => { }, result => { }, null);
                        try
                        {
                            _DeviceModel.EndSetParameters(asyncResult);
                        }
                        catch (Exception e)
                        {
                            _Log.Error(string.Format("DeviceDtmBo::Load: Persisted data for the offline is failed to set to the instance data set. \n {0}", e.ToString()));
                        }
                    }
                }
            }

            // Set on both branches, even when the offline data could not be applied.
            _DtmInfo.StateMachine = DTMState.Loaded;
        }

        /// <summary>
        /// Property bag counterpart of the stream Load. A null bag returns without logging, the
        /// read string is deserialized without NUL trimming, and any exception is logged and
        /// rethrown.
        /// </summary>
        public override void Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog)
        {
            InitializeLogger();
            _Log.Info(string.Format("DeviceDtmBo::Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog):(+) Load "));

            if (pPropBag == null)
            {
                return;
            }

            try
            {
                List<PersistantStorage> persistantStorageMap = null;
                using (ReadPersistManager persistenceManager = new ReadPersistManager(pPropBag, pErrorLog, _Log))
                {
                    object ob = null;
                    bool bResult = persistenceManager.Read("PersistenceData", ref ob);
                    if (!bResult)
                    {
                        _Log.Error("UDeviceDtm::Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog): Reading PersistenceData from UCOMIPropertyBag Failed");
                        return;
                    }

                    persistantStorageMap = Serializer<List<PersistantStorage>>.Deserialize(ob as string);
                }

                PersistantStorage tmpDtmInfo =
                    persistantStorageMap.Find(K => K.Key.Equals("DtmInfo"));
                if (tmpDtmInfo == null)
                {
                    _Log.Error("DeviceDtmBo::Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog) (-) Failed: Failed to get Dtm Info from the UCOMIPropertyBag");
                    return;
                }

                LoadPersistedData(persistantStorageMap);
            }
            catch (Exception e)
            {
                _Log.Error($"DeviceDtmBo::Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog) (-) Failed: {e.ToString()}");
                throw;
            }

            _Log.Info("DeviceDtmBo::Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog) (-) Success");
        }

        /// <summary>
        /// Writes an export stream holding the implementation's export entries and the current
        /// offline parameters under PersistenceData. Unlike Save, it writes no DtmInfo entry, and
        /// with no implementation only OfflineData is written. It returns false on a null stream, a
        /// failed implementation export or a failed write.
        /// </summary>
        public override bool Export(UCOMIStream stream)
        {
            _Log.Info(string.Format("DeviceDtmBo:: (+) Export (UCOMIStream stream)"));

            bool bResult = false;
            if (stream == null)
            {
                _Log.Error(string.Format("DeviceDtmBo:: (-) Export (UCOMIStream stream): Failed to export dtm instance data,stream object is null"));
                return bResult;
            }

            // The second argument is false here, where Save passes fClearDirty.
            using (WritePersistManager persistMgr = new WritePersistManager(stream, false, _Log))
            {
                List<PersistantStorage> persistedData = new List<PersistantStorage>();
                if (_DeviceDtmImpl != null)
                {
                    bResult = _DeviceDtmImpl.Export(ref persistedData);
                    if (!bResult)
                    {
                        _Log.Error(string.Format("DeviceDtmBo::Export (-):  Failed to write to the stream"));
                        return bResult;
                    }
                }
                
            // Blocks until GetParameters completes, as in GetDataToPersist.
            IAsyncResult asyncResult = _DeviceModel.BeginGetParameters(string.Empty, callback => { }, null);

                // Waiting for GetParameters to be succeeded
                asyncResult.AsyncWaitHandle.WaitOne();

                DtmVariables dtmVariablesSet = _DeviceModel.EndGetParameters(asyncResult);
                string serializedData = DataContractSerializer<DtmVariables>.Serialize(dtmVariablesSet);
                persistedData.Add(new PersistantStorage
                {
                    Key = "OfflineData",
                    Value = serializedData
                });

                var content = Serializer<List<PersistantStorage>>.Serialize(persistedData, null, null);
                bResult = persistMgr.Write("PersistenceData", content);
                if (!bResult)
                {
                    _Log.Error(string.Format("DeviceDtmBo::Export (-):  Failed to write to the stream"));
                    return bResult;
                }
            }

            _Log.Info(string.Format("DeviceDtmBo::Export (-): Returning {0}", bResult));
            return bResult;
        }

        /// <summary>
        /// Reads an export stream, hands its entries to the implementation's Import, then applies
        /// OfflineData. The parameter set is started asynchronously and ended in its callback, so
        /// Import can return true before the values are in place, and a failure there is only
        /// logged. A missing OfflineData entry returns false after the implementation has already
        /// imported.
        /// </summary>
        public override bool Import(UCOMIStream stream)
        {
            _Log.Info(string.Format("DeviceDtmBo:: (+) Import (UCOMIStream stream)"));

            bool bResult = false;
            if (stream == null)
            {
                _Log.Error(string.Format("DeviceDtmBo:: (-) Import (UCOMIStream stream): Failed to import dtm instance data,stream object is null"));
                return bResult;
            }

            List<PersistantStorage> persistedData = null;
            using (ReadPersistManager persistenceManager = new ReadPersistManager(stream, _Log))
            {
                object deviceData = null;
                bResult = persistenceManager.Read("PersistenceData", ref deviceData);
                if (!bResult)
                {
                    _Log.Error(string.Format("DeviceDtmBo:: (-) Import (UCOMIStream stream): Failed to import dtm instance data,persistance data is null"));
                    return false;
                }

                // Deserialized without trimming NUL characters, as in the property bag Load.
                persistedData = Serializer<List<PersistantStorage>>.Deserialize(deviceData as string);
                if (_DeviceDtmImpl != null)
                {
                    // Skipped without failing when no implementation exists. bResult then keeps
                    // the true from the successful read.
                    bResult = _DeviceDtmImpl.Import(persistedData);
                    if (!bResult)
                    {
                        _Log.Error(string.Format("DeviceDtmBo:: (-) Import (UCOMIStream stream): Failed to import dtm instance data"));
                        return false;
                    }
                }

                // ?. gives null when no OfflineData entry exists, which the check below treats as
                // failure.
                deviceData = persistedData.Find(item => item.Key.Equals("OfflineData"))?.Value;
                if (deviceData == null)
                {
                    _Log.Error("DeviceDtmBo::(-) Import: Reading OfflineData from Stream Persist Failed ");
                    return false;
                }

                DtmVariables dtmVariablesSet = DataContractSerializer<DtmVariables>.Deserialize(deviceData.ToString());
                IAsyncResult asyncResult = _DeviceModel.BeginSetParameters(dtmVariablesSet, failedString => { }, setResult =>
                {
                    try
                    {
                        _DeviceModel.EndSetParameters(setResult);
                    }
                    catch (Exception e)
                    {
                        _Log.Error(string.Format("DeviceDtmBo::(-) Import:Failed to set Offline parameters to the dtm instance data set. \n{0}", e.ToString()));
                    }
                }, null);
            }

            _Log.LeaveBlockMessage(string.Format("DeviceDtmBo::Import : Returning {0}", bResult));
            return bResult;
        }

        /// <summary>
        /// Lets the base class handle the abort, then starts disabling communication without
        /// waiting. Exceptions from either step, or from EndDisableCommunication in the callback,
        /// are logged and not rethrown.
        /// </summary>
        public override void OnAbort(string communicationReference)
        {
            try
            {
                base.OnAbort(communicationReference);
                IAsyncResult asyncResult = _DeviceModel.BeginDisableCommunication(result =>
                {
                    try
                    {
                        _DeviceModel.EndDisableCommunication(result);
                    }
                    catch (Exception e)
                    {
                        _Log.Error(string.Format("DeviceDtmBo::OnAbort:Error in Disable Commmunication to disconnect DMS server connection Exception is {0}", e.ToString()));
                    }
                }, null);
            }
            catch (Exception e)
            {
                _Log.Error(string.Format("DeviceDtmBo::OnAbort:Error in Disable Commmunication to disconnect DMS server connection Exception is {0}", e.ToString()));
            }
        }

        #endregion

        #region IUDeviceDtmUI2 Method Overrides

        /// <summary>
        /// Delegates to the implementation with a lowercased invokeId, so the implementation must
        /// be set. The ids stored in _InvokeIdMap keep the caller's case, so this path and Cancel
        /// see ids differently.
        /// </summary>
        public override bool CancelAction(string invokeId)
        {
            _Log.EnterBlockMessage(string.Format("DeviceDtmBo::CancelAction : Received parameter => invokeId {0}", invokeId));

            bool bResult = _DeviceDtmImpl.CancelAction(invokeId.ToLower());

            _Log.LeaveBlockMessage(string.Format("DeviceDtmBo::CancelAction : Returning {0}", bResult));
            return bResult;
        }

        /// <summary>
        /// Passes this object as the third argument, with invokeId lowercased as in CancelAction.
        /// </summary>
        public override bool DownloadRequest(string invokeId, string parameterPath)
        {
            _Log.EnterBlockMessage(string.Format("DeviceDtmBo::DownloadRequest : Received parameters => invokeId {0} and parameterPath {1}",
                invokeId, parameterPath));

            bool bResult = _DeviceDtmImpl.DownloadRequest(invokeId.ToLower(), parameterPath, this);

            _Log.LeaveBlockMessage(string.Format("DeviceDtmBo::DownloadRequest : Returning {0}", bResult));
            return bResult;
        }

        /// <summary>
        /// Same shape as DownloadRequest, using the implementation's UploadRequest.
        /// </summary>
        public override bool UploadRequest(string invokeId, string parameterPath)
        {
            _Log.EnterBlockMessage(string.Format("DeviceDtmBo::UploadRequest : Received parameter => invokeId {0} and parameterPath {1}", invokeId, parameterPath));

            bool bResult = _DeviceDtmImpl.UploadRequest(invokeId.ToLower(), parameterPath, this);

            _Log.LeaveBlockMessage(string.Format("DeviceDtmBo::UploadRequest : Returning {0}", bResult));

            return bResult;
        }

        #endregion

        #region uDTM.FDI.Core2.IDeviceDtmActiveX2 Method Members

        /// <summary>
        /// Posts "Connecting" to the status bar before the base class sets up the communication, so
        /// the text appears even if the base call fails.
        /// </summary>
        public override bool SetCommunication(IFdtCommunication communication)
        {
            NotifyStatusbarInfo(StatusBarEventTypes.CommunicationStatusMessage, "Connecting");

            return base.SetCommunication(communication);
        }

        /// <summary>
        /// Registers a UI connector and tells it whether the data set is busy. When the DTM is
        /// connected, it also loads the loop warning list and refreshes the device status.
        /// Registering an existing invokeId replaces its connector, so each id holds at most one.
        /// </summary>
        public void OnActiveXInit(string invokeId, IUDtmBOConnector2 uDTMBOConnector)
        {
            _Log.Info("DeviceDtmBo (+) OnActiveXInit");

            if (_ActiveXMap2.ContainsKey(invokeId))
            {
                _ActiveXMap2[invokeId] = uDTMBOConnector;
            }
            else
            {
                _ActiveXMap2.Add(invokeId, uDTMBOConnector);
            }
            _Log.Info("DeviceDtmBo (-) OnActiveXInit");
            
            if(_DeviceDtmImpl != null)
            {
                // This is only a probe. A successful lock is released at once. A failed one means
                // another operation holds the data set, and the new UI is told
                // OperationInProgress.
                bool result = _DeviceDtmImpl.LockDataSet();
                if (!result)
                {
                    uDTMBOConnector.NotifyUI(DataSetStatus.OperationInProgress.ToString());
                }
                else
                {
                    _DeviceDtmImpl.UnlockDataSet();
                }
            }

            // Only a connected DTM browses the device. Otherwise _LoopWarningVariables keeps its
            // previous contents.
            if (_DtmInfo.StateMachine == DTMState.Connected)
            {
                EditContextReference editContextReference = EditContextReference.OnlineParameters;
                try
                {
                    // The browse result replaces _LoopWarningVariables from the callback thread
                    // whenever it arrives, so a commit made before then uses the older list.
                    // Missing package or instance info throws here and is caught below.
                    IAsyncResult asyncResult = _DeviceModel.FdiService.BeginBrowse(_DeviceModel.PackageInfo.InstanceInfo.InstanceId, editContextReference, new NodeSpecifier("/ParameterSet/loop_warning_variables", true), asyncCallback =>
                    {
                        try
                        {
                            _LoopWarningVariables = _DeviceModel.FdiService.EndBrowse(asyncCallback);
                        }
                        catch (Exception e)
                        {
                            _Log.Error(e.ToString());
                        }
                    }, null);
                }
                catch (Exception e)
                {
                    _Log.Error(e.ToString());
                }
                // Runs even when the browse could not start.
                UpdateDeviceStatus();
            }
        }

        /// <summary>
        /// Removes the connector for invokeId; an unknown id is ignored. Afterwards that UI no
        /// longer receives responses or events.
        /// </summary>
        public void OnActiveXRelease2(string invokeId)
        {
            _Log.Info("DeviceDtmBo (+) OnActiveXRelease2");
            if (_ActiveXMap2.ContainsKey(invokeId))
            {
                _ActiveXMap2.Remove(invokeId);
            }
            _Log.Info("DeviceDtmBo (-) OnActiveXRelease2");
        }

        /// <summary>
        /// Returns the serialized PackageInfo for the UI, or an empty string before a model exists.
        /// </summary>
        public string GetPackageInstanceInfo()
        {
            if (_DeviceModel == null)
            {
                return string.Empty;
            }

            return DataContractSerializer<PackageInfo>.Serialize(_DeviceModel.PackageInfo);
        }

        /// <summary>
        /// Cancels a pending Browse, Read, Write or InvokeAction by invokeId. Only those four
        /// record their results in _InvokeIdMap, and only while the call is still pending. Empty
        /// ids and unknown or finished ids log and return. The instance id is taken from the model,
        /// or is null when package or instance info is missing.
        /// </summary>
        public void Cancel(string invokeId)
        {
            _Log.Info("DeviceDtmBo (+) Cancel");
            if (string.IsNullOrEmpty(invokeId))
            {
                _Log.Error("DeviceDtmBo::Cancel : invokeId is NULL or Empty.");
                return;
            }

            // _InvokeIdMap is null only after Dispose.
            if (_InvokeIdMap == null || !_InvokeIdMap.ContainsKey(invokeId))
            {
                _Log.Error(string.Format("DeviceDtmBo::Cancel : InvokeId Map is null, Map does not contain the InvokeId {0}", invokeId));
                return;
            }

            try
            {
                IAsyncResult result = _InvokeIdMap[invokeId];
                // The nested conditionals pass null as the instance id when package or instance
                // info is missing. The service receives the stored IAsyncResult to cancel.
                _DeviceModel.FdiService.Cancel(_DeviceModel.PackageInfo == null ? null : _DeviceModel.PackageInfo.InstanceInfo == null ? null : _DeviceModel.PackageInfo.InstanceInfo.InstanceId, result);
            }
            catch (Exception e)
            {
                _Log.Exception(string.Format("DeviceDtmBo::Cancel:Exception occured. Additional Info : {0}", e.Message), e);
            }
            _Log.Info("DeviceDtmBo (-) Cancel");
        }

        /// <summary>
        /// Starts an asynchronous browse of one node and answers through InvokeUiResponse with
        /// ResponseType Browse. Deserialization runs before the try, so malformed input throws to
        /// the caller instead of producing an error response. Browse, Read, Write and InvokeAction
        /// all record the pending result in _InvokeIdMap for Cancel in this way.
        /// </summary>
        public void Browse(string instanceId, string invokeId,
          string editContextReference, string nodeToBrowse)
        {
            _Log.Info("DeviceDtmBo (+) Browse - Invoke Id {invokeId}");

            NodeSpecifier node = DataContractSerializer<NodeSpecifier>.Deserialize(nodeToBrowse);
            EditContextReference editContextReferenceForBrowse = DataContractSerializer<EditContextReference>.Deserialize(editContextReference);

            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.BeginBrowse(instanceId,
                 editContextReferenceForBrowse, node, result =>
                 {
                     FdiResponse response = new FdiResponse
                     {
                         InvokeId = invokeId,
                         ResponseType = FdiResponseTypes.Browse
                     };

                     try
                     {
                         // If the result is an AsyncOperation whose cancellation was requested,
                         // this throws, so a cancelled call is reported as an error response
                         // instead of data.
                         AsyncOperation taskResult = result as AsyncOperation;

                         if (taskResult != null)
                         {
                             taskResult.ThrowIfCancellationRequested();
                         }

                         response.ResponseData = _DeviceModel.FdiService.EndBrowse(result);
                         InvokeUiResponse(response);
                     }
                     catch (Exception e)
                     {
                         _Log.Exception("DeviceDtmBo::Browse:Failed to browse the request,  Exception Occured {ex.Message}", e);
                         response.IsErrorResponse = true;
                         response.ErrorCode = e.ToErrorCode();
                         // The error text is the inner exception's message. An exception with no
                         // inner exception sends null as data, leaving the ErrorCode from
                         // ToErrorCode as the only detail.
                         response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                         InvokeUiResponse(response);
                     }
                     finally
                     {
                         // The removal in finally runs after success or error, under the same lock
                         // as the add below.
                         lock (_InvokeIdMap) _InvokeIdMap.Remove(invokeId);
                     }
                 }, null);

                // The entry is added only while the call is still pending. If the callback has
                // already run its removal, adding the id now would leave an entry that nothing
                // removes. A second pending call with the same invokeId makes Add throw into the
                // catch below, which sends an error response while that call keeps running.
                lock (_InvokeIdMap) if (!asyncResult.IsCompleted) _InvokeIdMap.Add(invokeId, asyncResult);
            }
            catch (Exception ex)
            {
                // Reached when BeginBrowse or the map add throws, so the UI still gets one
                // response for the invokeId.
                _Log.Exception("DeviceDtmBo::Browse:Failed to browse the request,  Exception Occured {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.Browse,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) Browse");
        }

        /// <summary>
        /// Same flow as Browse, for a list of ReadSpecifier items. returnInnerErrorInfo and maxAge
        /// are passed to the service unchanged, and the EndRead result becomes the response data.
        /// </summary>
        public void Read(string instanceId, string invokeId, string editContextReference, string attributesToRead,
            bool returnInnerErrorInfo, uint maxAge)
        {
            _Log.Info("DeviceDtmBo (+) Read - Invoke Id {invokeId}");

            EditContextReference editContext = DataContractSerializer<EditContextReference>.Deserialize(editContextReference);

            uDTMList<ReadSpecifier> attributesToReadCollection = DataContractSerializer<uDTMList<ReadSpecifier>>.Deserialize(attributesToRead);

            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.BeginRead(instanceId,
                editContext, attributesToReadCollection, returnInnerErrorInfo, maxAge, result =>
                {
                    FdiResponse response = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.Read
                    };

                    try
                    {
                        AsyncOperation taskResult = result as AsyncOperation;

                        if (taskResult != null)
                        {
                            taskResult.ThrowIfCancellationRequested();
                        }

                        response.ResponseData =
                        _DeviceModel.FdiService.EndRead(result);
                        InvokeUiResponse(response);
                    }
                    catch (Exception e)
                    {
                        _Log.Exception("DeviceDtmBo::Read:Failed to read the request,  Exception Occured {ex.Message}", e);
                        response.IsErrorResponse = true;
                        response.ErrorCode = e.ToErrorCode();
                        response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                        InvokeUiResponse(response);
                    }
                    finally
                    {
                        lock (_InvokeIdMap) _InvokeIdMap.Remove(invokeId);
                    }
                }, null);

                lock (_InvokeIdMap) if (!asyncResult.IsCompleted) _InvokeIdMap.Add(invokeId, asyncResult);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::Read:Failed to read the request,  Exception Occured {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.Read,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) Read");
        }

        /// <summary>
        /// Tracks the written node for the loop warning check, then writes through the service as
        /// Browse does. A null write result sends a response with no data and no error flag.
        /// </summary>
        public void Write(string instanceId, string invokeId, string editContextReference, string variablesToWrite, bool returnInnerErrorInfo)
        {
            _Log.Info("DeviceDtmBo (+) Write - Invoke Id {invokeId}");

            EditContextReference editContext = DataContractSerializer<EditContextReference>.Deserialize(editContextReference);
            uDTMList<WriteSpecifier> writeRequest = DataContractSerializer<uDTMList<WriteSpecifier>>.Deserialize(variablesToWrite);
            // Only the first WriteSpecifier of the request is looked at, and only if its NodePath
            // is not yet tracked. A repeated path changes neither the list nor
            // _IsActionEditContext.
            if (!_ModifiedVariables.Any(item => item.Node.NodePath == writeRequest.FirstOrDefault().Node.NodePath))
            {
               _ModifiedVariables.Add(writeRequest.FirstOrDefault());
               if (_ActionEditContext != null)
                {
                    // Compares identifiers with the edit context of the latest InvokeAction. With
                    // no action context, the flag keeps its value.
                    _IsActionEditContext = editContext.Identifier == _ActionEditContext.Identifier;
                }
            }
            
            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.BeginWrite(instanceId,
               editContext, writeRequest, returnInnerErrorInfo, result =>
               {
                   FdiResponse response = new FdiResponse()
                   {
                       InvokeId = invokeId,
                       ResponseType = FdiResponseTypes.Write
                   };

                   try
                   {
                       AsyncOperation taskResult = result as AsyncOperation;
                       if (taskResult != null)
                       {
                           taskResult.ThrowIfCancellationRequested();
                       }

                       uDTMList<WriteResult> writeResult =
                       _DeviceModel.FdiService.EndWrite(result);

                       if (writeResult == null)
                       {
                           _Log.Error("DeviceDtmBo::Write : writeResult is NULL.");
                           InvokeUiResponse(response);
                           return;
                       }

                       response.ResponseData = writeResult;
                       InvokeUiResponse(response);
                   }
                   catch (Exception e)
                   {
                       _Log.Exception("DeviceDtmBo::Write:Failed to write the request, Exception Occured {ex.Message}", e);
                       response.IsErrorResponse = true;
                       response.ErrorCode = e.ToErrorCode();
                       response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                       InvokeUiResponse(response);
                   }
                   finally
                   {
                       lock (_InvokeIdMap) _InvokeIdMap.Remove(invokeId);
                   }
               }, null);

                lock (_InvokeIdMap) if (!asyncResult.IsCompleted) _InvokeIdMap.Add(invokeId, asyncResult);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::Write:Failed to write the request, Exception Occured {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.Write,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }

            _Log.Info("DeviceDtmBo (-) Write");
        }

        /// <summary>
        /// Creates a subscription and, on success, maps its SubscriptionId to OnDataChangedCallback
        /// so that service data changes reach the UI. Unlike Browse, it does not record the pending
        /// result, so Cancel cannot find this invokeId. A null subscription result sends a response
        /// with no data and registers nothing.
        /// </summary>
        public void CreateSubscription(string instanceId, string invokeId, string editContextReference, uint requestedUpdateRate)
        {
            _Log.Info("DeviceDtmBo (+) CreateSubscription - Invoke Id {invokeId}");

            EditContextReference editContext = DataContractSerializer<EditContextReference>.Deserialize(editContextReference);

            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.BeginCreateSubscription(instanceId,
                editContext, requestedUpdateRate, result =>
                {
                    FdiResponse response = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.CreateSubscription
                    };

                    try
                    {
                        AsyncOperation taskResult = result as AsyncOperation;

                        if (taskResult != null)
                        {
                            taskResult.ThrowIfCancellationRequested();
                        }

                        SubscriptionData subscriptionData =
                        _DeviceModel.FdiService.EndCreateSubscription(result);

                        if (subscriptionData == null)
                        {
                            _Log.Error("DeviceDtmBo::CreateSubscription : subscriptionData is NULL.");
                            InvokeUiResponse(response);
                            return;
                        }
                        // A duplicate id keeps its existing entry instead of throwing.
                        if (!_DataChangeCallbackMap.ContainsKey(subscriptionData.SubscriptionId))
                        { _DataChangeCallbackMap.Add(subscriptionData.SubscriptionId, OnDataChangedCallback); }

                        response.ResponseData = subscriptionData;
                        InvokeUiResponse(response);
                    }
                    catch (Exception e)
                    {
                        _Log.Exception("DeviceDtmBo::CreateSubscription:Failed to create subscription, Exception Occured {ex.Message}", e);
                        response.IsErrorResponse = true;
                        response.ErrorCode = e.ToErrorCode();
                        response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                        InvokeUiResponse(response);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::CreateSubscription:Failed to create subscription, Exception Occured {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.CreateSubscription,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) CreateSubscription");
        }

        /// <summary>
        /// Deletes a subscription and, once the service confirms, drops its callback so later
        /// changes for it are ignored. On failure the callback stays registered.
        /// </summary>
        public void DeleteSubscription(string instanceId, string invokeId, string subscriptionId)
        {
            _Log.Info("DeviceDtmBo (+) DeleteSubscription - Invoke Id {invokeId}");

            SubscriptionId subscriptionID = DataContractSerializer<SubscriptionId>.Deserialize(subscriptionId);

            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.BeginDeleteSubscription(instanceId,
                subscriptionID, result =>
                {
                    FdiResponse response = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.DeleteSubscription
                    };

                    try
                    {
                        AsyncOperation taskResult = result as AsyncOperation;

                        if (taskResult != null)
                        {
                            taskResult.ThrowIfCancellationRequested();
                        }

                        _DeviceModel.FdiService.EndDeleteSubscription(result);

                        if (_DataChangeCallbackMap.ContainsKey(subscriptionID))
                        {
                            _DataChangeCallbackMap.Remove(subscriptionID);
                        }
                        InvokeUiResponse(response);
                    }
                    catch (Exception e)
                    {
                        _Log.Exception("DeviceDtmBo::DeleteSubscription:Failed to delete subscription, Exception Occured {ex.Message}", e);
                        response.IsErrorResponse = true;
                        response.ErrorCode = e.ToErrorCode();
                        response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                        InvokeUiResponse(response);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::DeleteSubscription:Failed to delete subscription, Exception Occured {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.DeleteSubscription,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) DeleteSubscription");
        }

        /// <summary>
        /// Adds monitored items to a subscription and passes the EndSubscribe result to the UI as
        /// it is. The call is not recorded for Cancel.
        /// </summary>
        public void Subscribe(string instanceId, string invokeId, string subscriptionId, string monitoredItemsToAdd,
            bool returnInnerErrorInfo)
        {
            _Log.Info("DeviceDtmBo (+) Subscribe - Invoke Id {invokeId}");

            SubscriptionId subscriptionID = DataContractSerializer<SubscriptionId>.Deserialize(subscriptionId);
            uDTMList<MonitoredItemSpecifier> monitoringItems = DataContractSerializer<uDTMList<MonitoredItemSpecifier>>.Deserialize(monitoredItemsToAdd);
            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.BeginSubscribe(instanceId,
                    subscriptionID, monitoringItems, returnInnerErrorInfo, result =>
                    {
                        FdiResponse response = new FdiResponse()
                        {
                            InvokeId = invokeId,
                            ResponseType = FdiResponseTypes.Subscribe
                        };

                        try
                        {
                            AsyncOperation taskResult = result as AsyncOperation;

                            if (taskResult != null)
                            {
                                taskResult.ThrowIfCancellationRequested();
                            }

                            response.ResponseData = _DeviceModel.FdiService.EndSubscribe(result);
                            InvokeUiResponse(response);
                        }
                        catch (Exception e)
                        {
                            _Log.Exception("DeviceDtmBo::Subscribe:Failed to subscribe the items, Exception Occured {ex.Message}", e);
                            response.IsErrorResponse = true;
                            response.ErrorCode = e.ToErrorCode();
                            response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                            InvokeUiResponse(response);
                        }
                    }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::Subscribe:Failed to subscribe the items, Exception Occured {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.Subscribe,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) DeleteSubscription");
        }

        /// <summary>
        /// Removes monitored items by id, following the same flow as Subscribe.
        /// </summary>
        public void Unsubscribe(string instanceId, string invokeId, string subscriptionId, string monitoredItemIds)
        {
            _Log.Info("DeviceDtmBo (+) Unsubscribe - Invoke Id {invokeId}");
            SubscriptionId subscriptionID = DataContractSerializer<SubscriptionId>.Deserialize(subscriptionId);
            uDTMList<MonitoredItemId> monitoringItems = DataContractSerializer<uDTMList<MonitoredItemId>>.Deserialize(monitoredItemIds);
            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.BeginUnsubscribe(instanceId,
                subscriptionID, monitoringItems, result =>
                {
                    FdiResponse response = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.Unsubscribe
                    };

                    try
                    {
                        AsyncOperation taskResult = result as AsyncOperation;

                        if (taskResult != null)
                        {
                            taskResult.ThrowIfCancellationRequested();
                        }

                        response.ResponseData = _DeviceModel.FdiService.EndUnsubscribe(result);
                        InvokeUiResponse(response);
                    }
                    catch (Exception e)
                    {
                        _Log.Exception("DeviceDtmBo::Unsubscribe:Failed to unsubscribe the items, Exception Occured {ex.Message}", e);
                        response.IsErrorResponse = true;
                        response.ErrorCode = e.ToErrorCode();
                        response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                        InvokeUiResponse(response);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::Unsubscribe:Failed to unsubscribe the items, Exception Occured {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.Unsubscribe,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) Unsubscribe");
        }

        /// <summary>
        /// Creates a child of the given parent edit context and returns the service's result to the
        /// UI.
        /// </summary>
        public void CreateEditContext(string instanceId, string invokeId, string parentEditContext)
        {
            // Blocks the calling thread for half a second before any work starts.
            Thread.Sleep(500);
            _Log.Info("DeviceDtmBo (+) CreateEditContext - Invoke Id {invokeId}");

            EditContextReference editContext = DataContractSerializer<EditContextReference>.Deserialize(parentEditContext);

            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.
                    BeginCreateEditContext(instanceId, editContext, result =>
                    {
                        FdiResponse response = new FdiResponse()
                        {
                            InvokeId = invokeId,
                            ResponseType = FdiResponseTypes.CreateEditContext
                        };

                        try
                        {
                            AsyncOperation taskResult = result as AsyncOperation;

                            if (taskResult != null)
                            {
                                taskResult.ThrowIfCancellationRequested();
                            }

                            response.ResponseData = _DeviceModel.FdiService.EndCreateEditContext(result);
                            InvokeUiResponse(response);
                        }
                        catch (Exception e)
                        {
                            _Log.Exception("DeviceDtmBo::CreateEditContext:Failed to create editContext, Exception Occured {ex.Message}", e);
                            response.IsErrorResponse = true;
                            response.ErrorCode = e.ToErrorCode();
                            response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                            InvokeUiResponse(response);
                        }
                    }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::CreateEditContext:Failed to create editContext, Exception Occured {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.CreateEditContext,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) CreateEditContext");
        }

        /// <summary>
        /// Closes an edit context. On success the response carries no data.
        /// </summary>
        public void CloseEditContext(string instanceId, string invokeId, string editContext)
        {
            _Log.Info("DeviceDtmBo (+) CloseEditContext - Invoke Id {invokeId}");
            _Log.Info("DeviceDtmBo (+) CloseEditContext - Instance Id {instanceId}");

            EditContextReference editContextReference = DataContractSerializer<EditContextReference>.Deserialize(editContext);

            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.
                    BeginCloseEditContext(instanceId, editContextReference, result =>
                    {
                        FdiResponse response = new FdiResponse()
                        {
                            InvokeId = invokeId,
                            ResponseType = FdiResponseTypes.CloseEditContext
                        };

                        try
                        {
                            AsyncOperation taskResult = result as AsyncOperation;

                            if (taskResult != null)
                            {
                                taskResult.ThrowIfCancellationRequested();
                            }

                            _DeviceModel.FdiService.EndCloseEditContext(result);
                            InvokeUiResponse(response);
                        }
                        catch (Exception e)
                        {
                            _Log.Exception("DeviceDtmBo::CloseEditContext:Failed to close editContext, Exception Occured {ex.Message}", e);
                            response.IsErrorResponse = true;
                            response.ErrorCode = e.ToErrorCode();
                            response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                            InvokeUiResponse(response);
                        }
                    }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::CloseEditContext:Failed to close editContext, Exception Occured {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.CloseEditContext,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) CloseEditContext");
        }

        /// <summary>
        /// Commits or discards an edit context. If a tracked write hit a loop warning variable
        /// outside an action context and changes are being applied, the user must confirm first,
        /// and a cancel answers without committing. The data set is then locked for the commit and
        /// released in the callback, together with the per-commit state. A failed commit shows a
        /// dialog, pushes the failure text to every UI, and still returns the commit result as
        /// data.
        /// </summary>
        public void CommitEditContext(string instanceId, string invokeId, string editContext, bool applyChanges)
        {
            _Log.Info("DeviceDtmBo (+) CommitEditContext - Invoke Id {invokeId}"); 

            FdiResponse response = new FdiResponse()
            {
                InvokeId = invokeId,
                ResponseType = FdiResponseTypes.CommitEditContext
            };

            // Compares the last path segment of each tracked node with the browsed names. Example:
            // in "/ParameterSet/abc" the last '/' is at index 13, so Substring(14, 17 - 14) gives
            // "abc", which matches a warning variable named "abc".
            List<WriteSpecifier> loopWarningModifiedVariables = _ModifiedVariables.Where(item => _LoopWarningVariables.Any(warningVariable => warningVariable.Name == item.Node.NodePath.Substring(item.Node.NodePath.LastIndexOf('/') + 1, item.Node.NodePath.Count() - (item.Node.NodePath.LastIndexOf('/') + 1)))).ToList();
            if (loopWarningModifiedVariables.Count > 0 && applyChanges)
            {
                // Writes made in the edit context of the latest InvokeAction skip the dialog.
                if (!_IsActionEditContext)
                {
                    FDTUserMessage confirmMessage = new FDTUserMessage
                    {
                        Title = _Resources.GetString("Res_LoopWarningTitle"),
                        TextLine = new List<TextLine>(new[] { new TextLine { String = string.Format(_Resources.GetString("Res_LoopWarningMessage"), "\n", "\n", "\n", "\n", "\n", "\n", "\n") } }),
                        MessageButtons = MessageButtons.OK_Cancel,
                        MessageType = MessageType.Warning,
                        ResultMessage = ResultMessage.buttonCancel
                    };

                    string result = _DeviceDtmImpl.ShowUserDialog(confirmMessage);
                    // Either answer ends the call with a plain response. The commit is not
                    // started, the data set stays unlocked, and _ModifiedVariables keeps its
                    // entries for the next commit.
                    if (result == "buttonNo" || result == "buttonCancel")
                    {
                        InvokeUiResponse(response);
                        return;
                    }
                }
            }
            // A failed lock means another operation holds the data set. The UI gets DataSetInUse
            // and nothing is committed.
            bool getLock = _DeviceDtmImpl.LockDataSet();
            if (!getLock)
            {
                _Log.Error("DeviceDtmBo::CommitEditContext:Failed to lock the Dtm dataset, commit values failed");

                response.IsErrorResponse = true;
                response.ErrorCode = ErrorCode.DataSetInUse;
                response.ResponseData = "";
                InvokeUiResponse(response);
            }
            else
            {
                EditContextReference editContextReference = DataContractSerializer<EditContextReference>.Deserialize(editContext);
                try
                {
                    IAsyncResult asyncResult = _DeviceModel.FdiService.BeginCommitEditContext(instanceId,
                     editContextReference, applyChanges, result =>
                     {
                         // The handling runs through the delegate's BeginInvoke on a thread-pool
                         // thread, so the service callback returns while the dialog and
                         // notifications are still pending.
                         Action act = new Action(() =>
                         {
                             try
                             {
                                 AsyncOperation taskResult = result as AsyncOperation;

                                 if (taskResult != null)
                                 {
                                     taskResult.ThrowIfCancellationRequested();
                                 }

                                 CommitResult commitResult =
                                 _DeviceModel.FdiService.EndCommitEditContext(result);

                                 if (commitResult == null)
                                 {
                                     _Log.Error("DeviceDtmBo::CommitEditContext : commitResult is NULL.");
                                     InvokeUiResponse(response);
                                     return;
                                 }

                                 // Any code other than Success counts as failure. The user sees a
                                 // warning titled with the device name that lists the failed
                                 // parameters.
                                 if (commitResult.ResultCode != CommitResultCode.Success)
                                 {
                                     FDTUserMessage commitResultMessage = new FDTUserMessage
                                     {
                                         Title = _DeviceModel.PackageInfo.CatalogItem.GetDeviceName(),
                                         TextLine = new List<TextLine>(new[] { new TextLine { String = ToFailedParameterString(commitResult.FailedParameters) } }),
                                         MessageButtons = MessageButtons.OK,
                                         MessageType = MessageType.Warning,
                                         ResultMessage = ResultMessage.buttonCancel
                                     };

                                     //Invoke Custom UI
                                     string serializedResultString = Serializer<FDTUserMessage>.Serialize(commitResultMessage);
                                     // This dialog goes through ShowUserDialog with a serialized
                                     // FDTUserMessage, while the loop warning above calls the
                                     // implementation's dialog directly.
                                     ShowUserDialog(serializedResultString);

                                     //Show Failed Parameter in UI
                                     foreach (IUDtmBOConnector2 boConnector in _ActiveXMap2.Values)
                                     {
                                         if (boConnector == null)
                                         {
                                             _Log.Error("uFDIDTM::CommitEditContext:InvokeUiResponse : boConnector is NULL.");
                                             continue;
                                         }

                                         // Each UI gets the same text as the dialog, sent raw
                                         // instead of wrapped in an FdiResponse.
                                         boConnector.NotifyUI(ToFailedParameterString(commitResult.FailedParameters));
                                     }
                                 }
                                 // The commit result is sent even after a failure, without the
                                 // error flag. Only exceptions set IsErrorResponse.
                                 response.ResponseData = commitResult;
                                 InvokeUiResponse(response);
                             }
                             catch (Exception e)
                             {
                                 _Log.Exception("DeviceDtmBo::CommitEditContext:Failed to commit the requested editContext Item, Exception Occured {ex.Message}", e);
                                 response.IsErrorResponse = true;
                                 response.ErrorCode = e.ToErrorCode();
                                 response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                                 InvokeUiResponse(response);
                             }
                             finally
                             {
                                 // Runs after success, failure or exception. The lock taken above
                                 // is therefore released every time, and the next commit starts
                                 // with no tracked writes and no action context.
                                 _DeviceDtmImpl.UnlockDataSet();
                                 _ModifiedVariables.Clear();
                                 _IsActionEditContext = false;
                                 if (_ActionEditContext != null)
                                {
                                    _ActionEditContext = null;
                                }
                             }
                         });

                         act.BeginInvoke(null, null);
                     }, null);
                }
                catch (Exception ex)
                {
                    _Log.Exception("DeviceDtmBo::CommitEditContext:Failed to commit the requested editContext Item, Exception Occured {ex.Message}", ex);
                    // The Begin call failed, so no callback will release the lock, and it is
                    // released here. The tracked writes remain.
                    _DeviceDtmImpl.UnlockDataSet();
                    response.IsErrorResponse = true;
                    response.ErrorCode = ex.ToErrorCode();
                    response.ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message;
                    InvokeUiResponse(response);
                }
                _Log.Info("DeviceDtmBo (-) CommitEditContext");
            }
        }

        /// <summary>
        /// Releases a lock on a node. There is no cancellation check and no tracking for Cancel,
        /// and on success the response carries no data.
        /// </summary>
        public void ExitLock(string instanceId, string invokeId, string node)
        {
            _Log.Info("DeviceDtmBo (+) ExitLock - Invoke Id {invokeId}");

            NodeSpecifier nodeSpecifier = DataContractSerializer<NodeSpecifier>.Deserialize(node);

            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.
                    BeginExitLock(instanceId, nodeSpecifier, result =>
                    {
                        FdiResponse response = new FdiResponse()
                        {
                            InvokeId = invokeId,
                            ResponseType = FdiResponseTypes.ExitLock
                        };

                        try
                        {
                            _DeviceModel.FdiService.EndExitLock(result);

                            InvokeUiResponse(response);
                        }
                        catch (Exception e)
                        {
                            _Log.Exception("DeviceDtmBo::ExitLock:Failed to Exit the lock requested, Exception Occured {ex.Message}", e);
                            response.IsErrorResponse = true;
                            response.ErrorCode = e.ToErrorCode();
                            response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                            InvokeUiResponse(response);
                        }
                    }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::ExitLock:Failed to Exit the lock requested, Exception Occured {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.ExitLock,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) ExitLock");
        }

        /// <summary>
        /// Requests a lock on a node with a context string, following the same flow as ExitLock.
        /// </summary>
        public void InitLock(string instanceId, string invokeId, string node, string context)
        {
            _Log.Info("DeviceDtmBo (+) InitLock - Invoke Id {invokeId}");

            NodeSpecifier nodeSpecifier = DataContractSerializer<NodeSpecifier>.Deserialize(node);

            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.
                    BeginInitLock(instanceId, nodeSpecifier, context, result =>
                    {
                        FdiResponse response = new FdiResponse()
                        {
                            InvokeId = invokeId,
                            ResponseType = FdiResponseTypes.InitLock
                        };

                        try
                        {
                            _DeviceModel.FdiService.EndInitLock(result);
                            InvokeUiResponse(response);
                        }
                        catch (Exception e)
                        {
                            _Log.Exception("DeviceDtmBo::InitLock:Failed to Init the lock requested, Exception Occured  {ex.Message}", e);
                            response.IsErrorResponse = true;
                            response.ErrorCode = e.ToErrorCode();
                            response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                            InvokeUiResponse(response);
                        }
                    }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::InitLock:Failed to Init the lock requested, Exception Occured  {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.InitLock,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) InitLock");
        }

        /// <summary>
        /// Ends direct access and passes invalidateCache to the service. On success the response
        /// has no data.
        /// </summary>
        public void ExitDirectAccess(string instanceId, string invokeId, bool invalidateCache)
        {
            _Log.Info("DeviceDtmBo (+) ExitDirectAccess - Invoke Id {invokeId}");

            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.
                    BeginExitDirectAccess(instanceId, invalidateCache, result =>
                    {
                        FdiResponse response = new FdiResponse()
                        {
                            InvokeId = invokeId,
                            ResponseType = FdiResponseTypes.ExitDirectAccess
                        };

                        try
                        {
                            _DeviceModel.FdiService.EndExitDirectAccess(result);
                            InvokeUiResponse(response);
                        }
                        catch (Exception e)
                        {
                            _Log.Exception("DeviceDtmBo::ExitDirectAccess:Failed to exit the Direct access request, ExceptionOccured {ex.Message}", e);
                            response.IsErrorResponse = true;
                            response.ErrorCode = e.ToErrorCode();
                            response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                            InvokeUiResponse(response);
                        }
                    }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::ExitDirectAccess:Failed to exit the Direct access request, ExceptionOccured {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.ExitDirectAccess,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) ExitDirectAccess");
        }

        /// <summary>
        /// Starts direct access with a context string, following the same flow as ExitDirectAccess.
        /// </summary>
        public void InitDirectAccess(string instanceId, string invokeId, string context)
        {
            _Log.Info("DeviceDtmBo (+) InitDirectAccess - Invoke Id {invokeId}");

            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.
                    BeginInitDirectAccess(instanceId, context, result =>
                    {
                        FdiResponse response = new FdiResponse()
                        {
                            InvokeId = invokeId,
                            ResponseType = FdiResponseTypes.InitDirectAccess
                        };

                        try
                        {
                            _DeviceModel.FdiService.EndInitDirectAccess(result);
                            InvokeUiResponse(response);
                        }
                        catch (Exception e)
                        {
                            _Log.Exception("DeviceDtmBo::InitDirectAccess:Failed to Init the Direct access request, ExceptionOccured {ex.Message}", e);
                            response.IsErrorResponse = true;
                            response.ErrorCode = e.ToErrorCode();
                            response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                            InvokeUiResponse(response);
                        }
                    }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::InitDirectAccess:Failed to Init the Direct access request, ExceptionOccured {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.InitDirectAccess,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) InitDirectAccess");
        }

        public override bool ReleaseCommunication()
        {
            _Log.Info("DeviceDtmBo (+) ReleaseCommunication");
            bool result = base.ReleaseCommunication();
            _Log.Info("DeviceDtmBo (-) ReleaseCommunication" + result.ToString());
            return result;
        }

        /// <summary>
        /// Sends raw data over direct access and returns the EndTransfer result as response data.
        /// The call is not checked for cancellation.
        /// </summary>
        public void Transfer(string instanceId, string invokeId, string sendData)
        {
            _Log.Info("DeviceDtmBo (+) Transfer - Invoke Id {invokeId}");

            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.
                    BeginTransfer(instanceId, sendData, result =>
                    {
                        FdiResponse response = new FdiResponse()
                        {
                            InvokeId = invokeId,
                            ResponseType = FdiResponseTypes.Transfer
                        };

                        try
                        {
                            response.ResponseData = _DeviceModel.FdiService.EndTransfer(result);
                            InvokeUiResponse(response);
                        }
                        catch (Exception e)
                        {
                            _Log.Exception("DeviceDtmBo::Transfer:Failed to Transfer the Direct access  request,  Exception Occured {ex.Message}", e);
                            response.IsErrorResponse = true;
                            response.ErrorCode = e.ToErrorCode();
                            response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                            InvokeUiResponse(response);
                        }
                    }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::Transfer:Failed to Transfer the Direct access  request,  Exception Occured {ex.Message}", ex);
                FdiResponse response = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.Transfer,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) Transfer");
        }

        /// <summary>
        /// Runs a device action on a node. It remembers the edit context for the loop warning rule,
        /// marks the model busy and sends ActionInProgress true to every UI. The callback, or the
        /// catch when starting fails, resets both. Like Browse, it is recorded in _InvokeIdMap, so
        /// Cancel can reach it.
        /// </summary>
        public void InvokeAction(string invokeId, string instanceId, string editContext, Guid invokeActionId, string node)
        {
            _Log.Info("DeviceDtmBo (+) InvokeAction - Invoke Id {invokeId}");
            EditContextReference editContextReference = DataContractSerializer<EditContextReference>.Deserialize(editContext);
            // Set before the action starts, so later writes in this context skip the loop warning.
            // Only the commit callback clears it.
            _ActionEditContext = editContextReference;
            NodeSpecifier nodeSpecifier = DataContractSerializer<NodeSpecifier>.Deserialize(node);

            if (_DeviceModel != null)
            {
                // mark action executions in progress
                _DeviceModel.IsActionInProgress = true;
                // While IsActionInProgress is true, PrepareToReleaseCommunication refuses to
                // release communication.
                InvokeActionNotification(true);
            }

            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService?.
                    BeginInvokeAction(instanceId, editContextReference, invokeActionId, nodeSpecifier, result =>
                    {
                        FdiResponse response = new FdiResponse
                        {
                            InvokeId = invokeId,
                            ResponseType = FdiResponseTypes.InvokeAction
                        };

                        try
                        {
                            AsyncOperation taskResult = result as AsyncOperation;

                            if (taskResult != null)
                            {
                                taskResult.ThrowIfCancellationRequested();
                            }

                            response.ResponseData = _DeviceModel.FdiService.EndInvokeAction(result);
                            InvokeUiResponse(response);
                        }
                        catch (Exception e)
                        {
                            _Log.Exception("DeviceDtmBo::InvokeAction:Failed to invoke the requested action, Exception Occured {ex.Message}", e);
                            response.IsErrorResponse = true;
                            response.ErrorCode = e.ToErrorCode();
                            response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                            InvokeUiResponse(response);
                        }
                        finally
                        {
                            // The busy flag and the UI notice are reset whatever the outcome, so a
                            // failed or cancelled action does not keep communication from being
                            // released.
                            lock (_InvokeIdMap) _InvokeIdMap.Remove(invokeId);
                            if (_DeviceModel != null)
                            {
                                // mark action executions in completed.
                                _DeviceModel.IsActionInProgress = false;
                                InvokeActionNotification(false);
                            }
                        }
                    }, null);

                // Same pending-only add as in Browse.
                lock (_InvokeIdMap) if (!asyncResult.IsCompleted) _InvokeIdMap.Add(invokeId, asyncResult);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::Transfer:Failed to Transfer the Direct access  request,  Exception Occured {ex.Message}", ex);
                FdiResponse response = new FdiResponse
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.InvokeAction,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                // Starting failed, so the callback never runs. The busy state is reset here before
                // the error response is sent.
                if (_DeviceModel != null)
                {
                    _DeviceModel.IsActionInProgress = false;
                    InvokeActionNotification(false);
                }
                InvokeUiResponse(response);
            }
            _Log.Info("DeviceDtmBo (-) InvokeAction");
        }

        /// <summary>
        /// Passes the UI's answer to a pending action request back to the service synchronously,
        /// then confirms with an empty response. An empty instanceId or response returns with only
        /// a log entry and no response to the UI.
        /// </summary>
        public void SendActionResponse(string instanceId, string invokeId, Guid transactionId, string response)
        {
            _Log.Info("DeviceDtmBo (+) SendActionResponse - Invoke Id {invokeId}");

            if (string.IsNullOrEmpty(instanceId) || string.IsNullOrEmpty(response))
            {
                _Log.Error("DeviceDtmBo::SendActionResponse : instanceId is NULL or Empty or response is null.");
                return;
            }

            FdiResponse fdiResponse = new FdiResponse
            {
                InvokeId = invokeId,
                ResponseType = FdiResponseTypes.SendActionResponse
            };

            try
            {
                // Deserialization sits inside the try, so malformed text becomes an error
                // response.
                ActionResponseInfo responseInfo = DataContractSerializer<ActionResponseInfo>.Deserialize(response);
                _DeviceModel.FdiService.SendActionResponse(instanceId, transactionId, responseInfo);
                InvokeUiResponse(fdiResponse);
            }
            catch (Exception e)
            {
                _Log.Exception("DeviceDtmBo::SendActionResponse:Failed to send the actionresponse, Exception Occured {ex.Message}", e);
                fdiResponse.IsErrorResponse = true;
                fdiResponse.ErrorCode = e.ToErrorCode();
                fdiResponse.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                InvokeUiResponse(fdiResponse);
            }

            _Log.Info("DeviceDtmBo (-) SendActionResponse");
        }

        /// <summary>
        /// Downloads a UI plug-in package stream and returns it to the UI as a serialized
        /// UipDownloadResult string. A null result sends an error response with no ErrorCode or
        /// data.
        /// </summary>
        public void GetUipPackageStream(string invokeId, Guid uuid, string packageId, string packagePath)
        {
            _Log.Info("DeviceDtmBo (+) GetUipPackageStream - Invoke Id {invokeId} - UUID - {uuid} - PackageId - {packageId}");

            try
            {
                IAsyncResult asyncResult = _DeviceModel.FdiService.
                    BeginGetUipPackageStream(uuid, packageId, packagePath, result =>
                    {
                        FdiResponse response = new FdiResponse
                        {
                            InvokeId = invokeId,
                            ResponseType = FdiResponseTypes.GetUipPackageStream
                        };

                        try
                        {
                            UipDownloadResult downloadResult = _DeviceModel.FdiService.EndGetUipPackageStream(result);
                            if (downloadResult == null)
                            {
                                _Log.Error("DeviceDtmBo::GetUipPackageStream : result is NULL.");
                                response.IsErrorResponse = true;
                                InvokeUiResponse(response);
                                return;
                            }

                            // The runtime types of the result, its Style and its UipStream are
                            // passed as known types, so the serializer accepts derived types in
                            // those members. A null Style or UipStream throws here and turns into
                            // an error response.
                            List<Type> knownTypes = new List<Type>()
                                {
                                    downloadResult.GetType(),
                                    downloadResult.Style.GetType(),
                                    downloadResult.UipStream.GetType()
                                };
                            response.ResponseData = DataContractSerializer<UipDownloadResult>.Serialize(downloadResult, knownTypes);
                            InvokeUiResponse(response);
                        }
                        catch (Exception e)
                        {
                            _Log.Exception("DeviceDtmBo::GetUipPackageStream:Failed to invoke the requested action, Exception Occured {ex.Message}", e);
                            response.IsErrorResponse = true;
                            response.ErrorCode = e.ToErrorCode();
                            response.ResponseData = e == null ? null : e.InnerException == null ? null : e.InnerException.Message;
                            InvokeUiResponse(response);
                        }
                    }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::GetUipPackageStream:Failed to invoke the requested action, Exception Occured {ex.Message}", ex);
                FdiResponse response = new FdiResponse
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.GetUipPackageStream,
                    IsErrorResponse = true,
                    ErrorCode = ex.ToErrorCode(),
                    ResponseData = ex == null ? null : ex.InnerException == null ? null : ex.InnerException.Message
                };
                InvokeUiResponse(response);
            }
        }

        #endregion

        #region Data Event Notifications

        /// <summary>
        /// Serializes the response once and passes the same string to every registered connector,
        /// skipping null entries. Before any UI registers, the response goes nowhere. After
        /// Dispose, the null map is logged.
        /// </summary>
        private void InvokeUiResponse(FdiResponse response)
        {
            if (_ActiveXMap2 == null)
            {
                _Log.Error("DeviceDtmBo::InvokeUiResponse:Failed to invoke the response, No User interface is running");
                return;
            }

            string serializedResponseString = DataContractSerializer<FdiResponse>.Serialize(response);
            foreach (IUDtmBOConnector2 boConnector in _ActiveXMap2.Values)
            {
                if (boConnector == null)
                {
                    _Log.Error("DeviceDtmBo::InvokeUiResponse : boConnector is NULL.");
                    continue;
                }

                boConnector.NotifyUI(serializedResponseString);
            }
        }

        /// <summary>
        /// CreateSubscription stores this callback for each subscription. It wraps the id and
        /// values into DataChangeNotifications and raises OnDataValueChanged on every connector.
        /// </summary>
        private void OnDataChangedCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values)
        {
            _Log.Info("DeviceDtmBo (+) OnDataChangedCallback - SubscriptionId {subscriptionId.Id}");

            if (_ActiveXMap2 == null)
            {
                _Log.Error("DeviceDtmBo::OnInstanceDataChangeCallback:Failed to invoke the data change callback, No User interface is running");
                return;
            }

            DataChangeNotifications dataChange = new DataChangeNotifications()
            {
                SubscriptionId = subscriptionId,
                Values = values
            };

            string serializeData = DataContractSerializer<DataChangeNotifications>.Serialize(dataChange);
            foreach (IUDtmBOConnector2 boConnector in _ActiveXMap2.Values)
            {
                if (boConnector == null)
                {
                    _Log.Error("DeviceDtmBo::OnDataChangedCallback : boConnector is NULL.");
                    continue;
                }

                boConnector.NotifyDtmEvent(EventTypes2.OnDataValueChanged, serializeData);
            }
        }

        /// <summary>
        /// Handles the service's OnWarningMessageDialog event by forwarding the text and details to
        /// every connector as an event.
        /// </summary>
        protected void OnWarningMessageDialog(string messageText, string details)
        {
            if (_ActiveXMap2 == null)
            {
                _Log.Error("DeviceDtmBo::OnWarningMessageDialog:Failed to invoke the Warning Message dialog, No User interface is running");
                return;
            }

            WarningMessageDialogData warningData = new WarningMessageDialogData()
            {
                MessageText = messageText,
                Details = details
            };

            string serializeData = DataContractSerializer<WarningMessageDialogData>.Serialize(warningData);
            foreach (IUDtmBOConnector2 boConnector in _ActiveXMap2.Values)
            {
                if (boConnector == null)
                {
                    _Log.Error("DeviceDtmBo::OnWarningMessageDialog : boConnector is NULL.");
                    continue;
                }

                boConnector.NotifyDtmEvent(EventTypes2.OnWarningMessageDialog, serializeData);
            }
            _Log.Info("DeviceDtmBo (-) OnWarningMessageDialog");
        }

        #endregion

        #region DeviceModel Event Notifications

        /// <summary>
        /// Handles every data change from the service. Only subscriptions created through
        /// CreateSubscription and not yet deleted are forwarded; changes for any other subscription
        /// are dropped.
        /// </summary>
        private void OnServiceClientDataChanged(
            SubscriptionId subscriptionId,
            uDTMList<ChangeNotificationData> values)
        {
            if (_DataChangeCallbackMap == null ||
                !_DataChangeCallbackMap.ContainsKey(subscriptionId))
            {
                return;
            }

            DataChangeCallback func = _DataChangeCallbackMap[subscriptionId];
            if (func != null)
            {
                // BeginInvoke runs the callback on a thread-pool thread, so this handler returns
                // without waiting for the UI notifications.
                func.BeginInvoke(subscriptionId, values, null, null);
            }
        }
        #endregion

        #region FDI Response Handlers

        /// <summary>
        /// Forwards a service action request, serialized as BuiltinArgs, to every connector as an
        /// OnHandleActionRequested event.
        /// </summary>
        private void OnHandleActionRequested(object sender, BuiltinArgs args)
        {
            _Log.Info("DeviceDtmBo (+) OnHandleActionRequested");
            string serializedArgs = DataContractSerializer<BuiltinArgs>.Serialize(args);
            foreach (IUDtmBOConnector2 boConnector in _ActiveXMap2.Values)
            {
                if (boConnector == null)
                {
                    _Log.Error("DeviceDtmBo::OnHandleActionRequested : boConnector is NULL.");
                    continue;
                }

                boConnector.NotifyDtmEvent(EventTypes2.OnHandleActionRequested, serializedArgs);
            }

            _Log.Info("DeviceDtmBo (+) OnHandleActionRequested");
        }

        #endregion

        #region Private Helper Functions

        /// <summary>
        /// Builds the text for a failed commit: a localized header, one line per failed parameter,
        /// then a section listing aborted parameters. Good parameters and null entries add nothing.
        /// </summary>
        private string ToFailedParameterString(IEnumerable<FailedParameter> failedParameters)
        {
            string detailsParameters = string.Empty;
            string failedString = string.Empty;

            failedString += string.Format(_Resources.GetString("Res_FailedparameterMessage"), "\n", "\n");
            foreach (FailedParameter parameter in failedParameters)
            {
                if (parameter == null)
                {
                    continue;
                }

                // Aborted parameters appear only at the end, listed as Label (Name).
                if (parameter.StatusCode == StatusCode.Aborted)
                {
                    detailsParameters += string.Format("{0} ({1})\n", parameter.Label, parameter.Name);
                    continue;
                }

                if (parameter.StatusCode != StatusCode.Good)
                {
                    // Messages containing "Failed to write parameter" are used word for word. The
                    // check is case-sensitive.
                    if (parameter.ErrorMessage.Contains("Failed to write parameter"))
                    {
                        failedString += string.Format("{0}\n", parameter.ErrorMessage);
                    }
                    else if (parameter.ErrorMessage.Contains("HART command"))
                    {
                        // Example: "HART command 48: busy" splits into "HART command 48" and "
                        // busy", so the line reads "Label :  busy". With several colons, only the
                        // text after the last one is kept.
                        string[] splitstring = parameter.ErrorMessage.Split(':');

                        if (splitstring != null && splitstring.Length > 0)
                        {
                            string subErrorMessage = splitstring[splitstring.Length - 1];
                            failedString += string.Format("{0} : {1}\n", parameter.Label, subErrorMessage);
                        }
                    }
                    else
                    {
                        // Any other failure shows the label, name, status code name and message,
                        // after a blank line.
                        failedString += string.Format("\n{0} ({1}) {2}: {3}\n", parameter.Label, parameter.Name, parameter.StatusCode.ToString(), parameter.ErrorMessage);
                    }
                }
            }

            string message = string.Empty;

            // failedString starts with the header, so unless that resource text is empty it is
            // always included, even when only aborted parameters exist.
            if (failedString != string.Empty)
            { message += failedString; }

            if (detailsParameters != string.Empty)
            {
                // Append Aborted Parameters
                message += "\nWrite for some parameters are failed or aborted:\n\n";
                message += detailsParameters;
            }

            return message;
        }

        /// <summary>
        /// Fetches the device health through three service calls in a chain: lock the
        /// /ActionSet/GetHealthStatus node, invoke its action, then release the lock. The action's
        /// value is shown as a status bar warning. Each step logs its own failure. The action is
        /// still attempted after a failed lock, and the lock release runs after the action or when
        /// starting it throws.
        /// </summary>
        private void UpdateDeviceStatus()
        {
            if (_DeviceModel == null ||
              _DeviceModel.PackageInfo == null ||
              _DeviceModel.PackageInfo.InstanceInfo == null)
            {
                _Log.Error("DeviceDtmBo::UpdateDeviceStatus:Failed to update the devicestatus, PackageInfo or InstanceInfo is null");
                return;
            }

            if (_DeviceModel.FdiService == null)
            {
                _Log.Error("DeviceDtmBo::UpdateDeviceStatus:Failed to update the devicestatus, Service Client proxy is null");
                return;
            }

            try
            {
                NodeSpecifier node = new NodeSpecifier("/ActionSet/GetHealthStatus", true);
                _DeviceModel.FdiService.BeginInitLock(_DeviceModel.PackageInfo.InstanceInfo.InstanceId, node, "GetHealthStatus", result =>
                {
                    try
                    {
                        _DeviceModel.FdiService.EndInitLock(result);
                    }
                    catch (Exception ex)
                    {
                        _Log.Exception("DeviceDtmBo::UpdateDeviceStatus:Exception occured in EndInitLock", ex);
                    }

                    try
                    {
                        // Guid.Empty and OnlineParameters are used as the action id and the edit
                        // context. Only a non-null value is shown.
                        _DeviceModel.FdiService.BeginInvokeAction(_DeviceModel.PackageInfo.InstanceInfo.InstanceId, EditContextReference.OnlineParameters, Guid.Empty, node, resultCallback =>
                        {
                            try
                            {
                                DataValue statusResult = _DeviceModel.FdiService.EndInvokeAction(resultCallback);
                                if (statusResult != null &&
                                statusResult.Value != null)
                                {
                                    NotifyStatusbarInfo(StatusBarEventTypes.WarningMessage, statusResult.Value.ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                                _Log.Exception("DeviceDtmBo::UpdateDeviceStatus:Exception occured in EndInvokeAction", ex);
                            }

                            // The release follows every action outcome, success or logged failure.
                            DeviceStatusExitLock(node);
                        }, null);
                    }
                    catch (Exception ex)
                    {
                        _Log.Exception("DeviceDtmBo::UpdateDeviceStatus:Exception occured in BeginInvokeAction", ex);
                        DeviceStatusExitLock(node);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::UpdateDeviceStatus:Exception occured in BeginInitLock", ex);
            }
        }

        /// <summary>
        /// Releases the health status lock without waiting. Failures from the start or the end of
        /// the call are only logged.
        /// </summary>
        private void DeviceStatusExitLock(NodeSpecifier node)
        {
            try
            {
                _DeviceModel.FdiService.BeginExitLock(_DeviceModel.PackageInfo.InstanceInfo.InstanceId, node, asyncResult =>
                {
                    try
                    {
                        _DeviceModel.FdiService.EndExitLock(asyncResult);
                    }
                    catch (Exception ex)
                    {
                        _Log.Exception("DeviceDtmBo::UpdateDeviceStatus:Exception occured in EndExitLock", ex);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBo::UpdateDeviceStatus:Exception occured in BeginExitLock", ex);
            }
        }

        /// <summary>
        /// Sends the busy state of InvokeAction to every connector as a boolean ActionInProgress
        /// event.
        /// </summary>
        private void InvokeActionNotification(bool response)
        {
            foreach (IUDtmBOConnector2 boConnector in _ActiveXMap2.Values)
            {
                if (boConnector == null)
                {
                    _Log.Error("DeviceDtmBo::InvokeActionNotification: boConnector is NULL.");
                    continue;
                }
                boConnector.NotifyDtmEvent(EventTypes2.ActionInProgress, response);
            }
        }

        #endregion

        #region Dispose Handlers

        /// <summary>
        /// When called with true, clears and nulls the three maps so that later notifications log
        /// instead of sending. It detaches all four model and service handlers, so service events
        /// no longer reach this object. It then drops the model before base disposal.
        /// </summary>
        protected override void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                if (_ActiveXMap2 != null)
                {
                    _ActiveXMap2.Clear();
                    _ActiveXMap2 = null;
                }

                if (_DataChangeCallbackMap != null)
                {
                    _DataChangeCallbackMap.Clear();
                    _DataChangeCallbackMap = null;
                }

                if (_InvokeIdMap != null)
                {
                    _InvokeIdMap.Clear();
                    _InvokeIdMap = null;
                }

                if (_DeviceModel != null)
                {
                    if (_DeviceModel.FdiService != null)
                    {
                        // These must match the subscriptions made in CreateDeviceModel. A handler
                        // left attached would keep calling into this disposed object.
                        _DeviceModel.FdiService.DataChanged -= OnServiceClientDataChanged;
                        _DeviceModel.FdiService.OnHandleActionRequest -= OnHandleActionRequested;
                        _DeviceModel.FdiService.OnWarningMessageDialog -= OnWarningMessageDialog;
                    }

                    _DeviceModel.OnDeviceModelInitialized -= OnDeviceModelInitialized;
                }

                // Resets the deferred-load flag together with the model reference.
                _DeviceModel = null;
                _IsDtmLoaded = false;
            }

            base.Dispose(isDisposable);
        }

        #endregion
    }
}
