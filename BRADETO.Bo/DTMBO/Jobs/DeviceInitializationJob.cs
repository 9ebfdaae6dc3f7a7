/*
 * Runs as a job that opens one device package for a named DTM and reports the outcome. Execute
 * reads the catalogs at the package path and picks the item whose device name matches. It then
 * chooses a communication interface and profile, loads the package instance synchronously, grants
 * read access on the extracted package folder, and derives the protocol and vendor, model and
 * revision data. On success it raises OnDeviceInitialized with the assembled PackageInfo and
 * completes the job with true. Each failure path logs, some also report through the error
 * callback, and the job completes with false. GetSupportedCommunicationProfile runs twice on the
 * same catalog item, once for the load request and once inside GetCommProfileInfo, and both runs
 * pick the same interface.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using uDTM.Common;
using uDTM.Common.JobManager;
using uFdiDtm.Common;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.Catalog;
using uFdiDtm.DataContracts.Communication;
using uFdiDtm.DataContracts.Exceptions;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DeviceBO.Interfaces;
using uFdiDtm.DeviceBO.Uitility;

namespace BRADETO.Bo.DTMBO.Jobs
{
    /// <summary>
    /// All inputs are stored in fields set once by the constructor. The outcome is signalled
    /// through _AsyncResult and, on success, through the OnDeviceInitialized event.
    /// </summary>
    public class DeviceInitializationJob : Job
    {
        private string _DtmName = string.Empty;
        private string _PackagePath = string.Empty;
        private IFdiService _FdiService = null;
        private DeviceInitialized _DeviceInitialized = null;
        private ILogger _Log;
        private ErrorCallback _ErrorCallback;
        /// <summary>
        /// Turned into a culture name with ToCultureName when the load request is built.
        /// </summary>
        private int _LanguageId;
        #region Constructor
        public DeviceInitializationJob(string dtmName, string packagePath, int languageId, IFdiService fdiService, ErrorCallback errorCallback, IJobManager jobManager, ILogger log)
            : base(jobManager)
        {
            _Log = log;
            _DtmName = dtmName;
            _PackagePath = packagePath;
            _FdiService = fdiService;
            _ErrorCallback = errorCallback;
            _LanguageId = languageId;
        }
        #endregion
        #region Events
        /// <summary>
        /// Explicit accessors add handlers to and remove them from _DeviceInitialized. Execute
        /// invokes it once, with this job as sender, just before completing with true.
        /// </summary>
        internal event DeviceInitialized OnDeviceInitialized
        {
            add
            {
                _DeviceInitialized += value;
            }
            remove
            {
                _DeviceInitialized -= value;
            }
        }
        #endregion

        #region Job
        protected override void Execute()
        {
            // A missing or empty catalog list ends the job with false without calling the error
            // callback.
            IEnumerable<CatalogItem> catalogs = _FdiService.GetCatalogs(_PackagePath);
            if (catalogs == null || catalogs.Count() == 0)
            {
                _Log.Error("DeviceInitializationJob::Execute : catalogs is NULL.");
                _AsyncResult.Complete(false);
                return;
            }
            // Uses string.Equals, which is an ordinal, case-sensitive comparison, and Find keeps
            // the first match if several items share the name.
            CatalogItem catalogItem = catalogs.ToList().Find(catalog => catalog.GetDeviceName().Equals(_DtmName));
            if (catalogItem == null)
            {
                _Log.Error("DeviceInitializationJob::Execute : catalogItem is NULL.");
                _AsyncResult.Complete(false);
                return;
            }

            PackageInfo deviceInfo = new PackageInfo();
            deviceInfo.CatalogItem = catalogItem;
            // hart_fsk is only the starting value. GetSupportedCommunicationProfile overwrites it
            // when it finds a supported profile, so it stays hart_fsk when none is found.
            string selectedCommProfile = "hart_fsk";
            CommunicationInterface supportedInterface = GetSupportedCommunicationProfile(catalogItem, ref selectedCommProfile);

            // The request carries the package id, the chosen interface and profile, the package
            // path, and the language id turned into a culture name.
            LoadPackageInfo loadPackageInfo = new LoadPackageInfo(catalogItem.PackageId, supportedInterface, selectedCommProfile, _PackagePath, _LanguageId.ToCultureName());
            try
            {
                // The begin/end pair is used synchronously: no callback is passed, and the thread
                // blocks on the wait handle before EndLoadPackageInstance collects the instance
                // info.
                IAsyncResult asyncResult = _FdiService.BeginLoadPackageInstance(loadPackageInfo, null, null);
                asyncResult.AsyncWaitHandle.WaitOne();
                deviceInfo.InstanceInfo = _FdiService.EndLoadPackageInstance(asyncResult);

                //installed FDT package DTMpath

                string dtmLocation = Path.Combine(_PackagePath, catalogItem.PackageId);
                //validate the folder is available
                if (Directory.Exists(dtmLocation))
                {
                    // The folder is the package id under the package path. Access is granted only
                    // if it exists after loading; a missing folder is skipped without any message.
                    GrantAccess(dtmLocation);
                }
                // A configuration error from the load is reported and logged but does not stop the
                // job, which can still complete with true.
                if (deviceInfo.InstanceInfo.IsLoadConfigurationError)
                {
                    _ErrorCallback.Invoke(string.Format("Error!!! Load Package - {0}", deviceInfo.InstanceInfo.ConfigurationErrorDescription));
                    _Log.Error(string.Format("DeviceInitializationJob::Execute:Error!!! Load Package - {0}", deviceInfo.InstanceInfo.ConfigurationErrorDescription));
                }
                // The profile data comes from the catalog item, not from the loaded instance. A
                // null result means no interface offered a supported profile.
                CommunicationProfileInfo commInfo = GetCommProfileInfo(catalogItem);
                if (commInfo == null)
                {
                    _Log.Error("DeviceInitializationJob::Execute :Communication Profile is not found for the selected Dtm.");
                    _AsyncResult.Complete(false);
                    return;
                }
                deviceInfo.Protocol = commInfo.Protocol.ToString();
                deviceInfo.VmrInfo = commInfo.Vmr;
            }
            catch (InvalidLicenseException exLicense)
            {
                // A license failure reports a fixed message instead of the exception text.
                _ErrorCallback.Invoke("Invalid license!! Unable to initialize the DTM.");
                _Log.Error(string.Format("DeviceInitializationJob::Execute: Invalid License exception{0}", exLicense.ToString()));
                (_AsyncResult as AsyncOperation<object>).Complete(false);
                return;
            }
            catch (Exception ex)
            {
                // Any other failure passes the exception message to the error callback and logs
                // the full exception text.
                _ErrorCallback.Invoke(ex.Message);
                _Log.Error(string.Format("DeviceInitializationJob::Execute :{0}", ex.ToString()));
                _AsyncResult.Complete(false);
                return;
            }

            if (deviceInfo == null)
            {
                _ErrorCallback.Invoke("Invalid license!! Unable to initialize the DTM.");

                AsyncOperation<Object> operation = _AsyncResult as AsyncOperation<Object>;
                operation.Complete(false);

            }
            // Handlers run only if some are attached, and the job completes with true either way
            // once it reaches this point.
            if (_DeviceInitialized != null)
            {
                _DeviceInitialized(this, deviceInfo);
            }
            _AsyncResult.Complete(true);
        }

        //Gets the Comm profile informaton from the device package.
        private CommunicationProfileInfo GetCommProfileInfo(CatalogItem catalogItem)
        {
            // Re-selects the interface and profile for the catalog item and turns its manufacturer
            // and device model into VMR strings whose format depends on the profile and the
            // package type. HOST packages keep an empty VMRInfo, and every other branch takes
            // Revision from the first device type's SupportedDeviceVersions.
            VMRInfo vmrInfo = new VMRInfo();
            string commProfile = "hart_fsk";
            CommunicationInterface supportedInterface = GetSupportedCommunicationProfile(catalogItem, ref commProfile);
            if (supportedInterface == null)
            {
                return null;
            }
            if (catalogItem.PackageType == PackageType.DEVICE || catalogItem.PackageType == PackageType.DEVICEWITHHOST)
            {
                switch (commProfile)
                {
                    case "hart_fsk":
                        {
                            // The hex strings are parsed to integers and reformatted as uppercase
                            // hex with a 0X prefix, padded to four digits.
                            int deviceModel = HexStringToDecimal(supportedInterface.DeviceModel);
                            int manufacturer = HexStringToDecimal(supportedInterface.Manufacturer);


                            vmrInfo.ModelId = string.Format("0X{0:X04}", deviceModel);
                            // Device models below 255 get the manufacturer as a prefix:
                            // manufacturer 0x26 with model 0x10 gives ModelId 0X2610, while model
                            // 0x1234 (4660) keeps 0X1234. X02 pads but never truncates, so a
                            // manufacturer above 0xFF yields more digits.
                            if (deviceModel < 255)
                            {
                                vmrInfo.ModelId = string.Format("0X{0:X02}{1:X02}", manufacturer, deviceModel);
                            }
                            vmrInfo.VendorId = string.Format("0X{0:X04}", manufacturer);

                            vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
                        }
                        break;
                    case "foundation_hse":
                    case "foundation_h1":
                    case "profinet_io":
                    case "profibus_pa":
                    case "profibus_dp":
                        {
                            int deviceModel = HexStringToDecimal(supportedInterface.DeviceModel);
                            int manufacturer = HexStringToDecimal(supportedInterface.Manufacturer);

                            vmrInfo.ModelId = string.Format("0X{0:X04}", deviceModel);
                            vmrInfo.VendorId = string.Format("0X{0:X04}", manufacturer);

                            vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
                        }
                        break;
                    case "ISA100_Wireless":
                        {
                            int deviceModel = HexStringToDecimal(supportedInterface.DeviceModel);
                            int manufacturer = HexStringToDecimal(supportedInterface.Manufacturer);

                            vmrInfo.ModelId = string.Format("0X{0:X04}", deviceModel);
                            // ISA100_Wireless pads the vendor id to six hex digits, so 0x1234
                            // becomes 0X001234.
                            vmrInfo.VendorId = string.Format("0X{0:X06}", manufacturer);

                            vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
                        }
                        break;
                    // Of the profiles IsValidCommProfile accepts, only hart_ip reaches this
                    // branch, which copies the strings without parsing them.
                    default:
                        vmrInfo.VendorId = supportedInterface.Manufacturer;
                        vmrInfo.ModelId = supportedInterface.DeviceModel;
                        vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
                        break;
                }
            }
            else if (catalogItem.PackageType != PackageType.HOST)
            {
                // Package types other than DEVICE, DEVICEWITHHOST and HOST take the raw strings,
                // whatever the profile.
                vmrInfo.VendorId = supportedInterface.Manufacturer;
                vmrInfo.ModelId = supportedInterface.DeviceModel;
                vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
            }
            return new CommunicationProfileInfo(vmrInfo, commProfile);

        }
        #region private methods
        /// <summary>
        /// Searches only the first device type. Interfaces are scanned in list order, and the
        /// profiles inside each in order. It returns the first interface that has any profile
        /// IsValidCommProfile accepts and writes that profile into commProfile. A null catalog item
        /// or a null device type list throws ArgumentNullException. An empty list, a null first
        /// device, or no match returns null and leaves commProfile unchanged.
        /// </summary>
        private CommunicationInterface GetSupportedCommunicationProfile(CatalogItem catalogItem, ref string commProfile)
        {
            //Read package information
            if (catalogItem == null)
            {
                throw new ArgumentNullException("catalogItem");
            }
            if (catalogItem.DeviceTypes == null)
            {
                throw new ArgumentNullException("catalogItem.DeviceTypes");
            }
            if (catalogItem.DeviceTypes.Count > 0)
            {
                DeviceTypeItem device = catalogItem.DeviceTypes.First();
                if (device != null)
                {
                    if (device.ListOfCommunicationInterfaces != null && device.ListOfCommunicationInterfaces.Count > 0)
                    {
                        foreach (CommunicationInterface commInterface in device.ListOfCommunicationInterfaces)
                        {
                            bool supportedProfileFound = false;
                            if (commInterface != null && commInterface.CommunicationProfiles != null)
                            {
                                foreach (string commProf in commInterface.CommunicationProfiles)
                                {
                                    if (IsValidCommProfile(commProf))
                                    {
                                        commProfile = commProf;
                                        supportedProfileFound = true;
                                        break;
                                    }
                                }
                            }
                            if (supportedProfileFound)
                            {
                                return commInterface;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts exactly eight profile names by exact, case-sensitive match; anything else,
        /// including null, returns false.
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
            }
            return false;
        }
        /// <summary>
        /// Throws for null or empty input. Otherwise it lowercases the text, removes every 0x, and
        /// parses the rest as hex. A parse failure is ignored and yields 0, so 0x1A gives 26 while
        /// zz gives 0.
        /// </summary>
        private int HexStringToDecimal(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                throw new ArgumentNullException("hex");
            }
            hex = hex.ToLower().Replace("0x", "");
            int dec;
            int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InstalledUICulture, out dec);
            return dec;
        }

        //This method grant permission folder/file which is created when the package is extracted.
        private void GrantAccess(string fullPath)
        {
            // Adds an allow rule that grants the Everyone SID read and execute on the folder, with
            // flags that let subfolders and files inherit it. The modified security is then
            // written back with SetAccessControl.
            DirectoryInfo dirInfo = new DirectoryInfo(fullPath);
            DirectorySecurity dirSecurity = dirInfo.GetAccessControl();
            dirSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dirInfo.SetAccessControl(dirSecurity);
        }
        #endregion private methods
        #endregion
    }
}
