/*
 * Exposes a device's operations to a DTM over an FDI service proxy, sending most of them through a
 * job manager. The constructor wires the online and offline channels, creates the job manager and
 * gets the proxy from a uFdiDtmService built on the online channel. BeginInitialize runs a
 * DeviceInitializationJob whose completion callback stores the PackageInfo, and nearly every later
 * operation reads the package instance id from it, so initialization must finish first. Most Begin
 * methods create a job, start it and return its async result; the matching End or Cancel method
 * takes the job Guid from the AsyncOperation back to the job manager, while enabling and disabling
 * communication go straight to the proxy. Dispose stops the trial-licence timer, unloads the
 * package instance and releases the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRADETO.Bo.DTMBO.Jobs;
using BRADETO.Bo.DTMBO.Services;
using BRADETO.Bo.Utility;
using uFDI.Client.Hosting.Proxy;
using uFDI.Client;
using uDTMBase.Common;
using uDTMBase.DeviceDtm.DeviceModel;
using uDTM.Common.DtmCommunication;
using uDTM.Common.JobManager;
using System.Threading;
using uDTM.DataTypes;
using uFdiDtm.DeviceBO;
using uFdiDtm.DeviceBO.Interfaces;
using uDTM.Common;
using uFdiDtm.Common;
using uFdiDtm.DataContracts;
using uFdiDtm.Common.Utility;

namespace BRADETO.Bo.DTMBO.DeviceModel
{
    /// <summary>
    /// This class is device specific implementation of IDeviceDtmBOModel, located in uDTM assembly.
    /// </summary>
    public class DeviceDtmBOModel : IUDeviceDtmBOModel, IDisposable
    {
        #region Attributes
        /// <summary>
        /// Supplies AppDataPath, under which BeginInitialize builds the package unpack folder.
        /// </summary>
        protected DtmInfo _DtmInfo;
        /// <summary>
        /// Creates, starts, ends and cancels every job here and is also passed into the jobs;
        /// Dispose sets it to null, so any job-based call after Dispose fails when it reaches the
        /// manager.
        /// </summary>
        private JobManager _JobManager = null;
        private IOnlineCommunication _OnlineCommunication;
        private IOfflineCommunication _OfflineCommunication;
        /// <summary>
        /// This default is replaced by the constructor's languageId argument.
        /// </summary>
        private int _LanguageID = 1033;
        /// <summary>
        /// Created empty by InitializeExportItemMap and emptied in Dispose.
        /// </summary>
        Dictionary<String, String> _ExportItemMap;
        private IFdiService _FdiService = null;
        /// <summary>
        /// Owns the proxy held in _FdiService; Dispose uninitializes and disposes it.
        /// </summary>
        private uFdiDtmService _UFdiDtmService = null;
        private uDTM.Common.ILogger _Log = null;
        /// <summary>
        /// Guards only the read of the proxy reference in the FdiService getter.
        /// </summary>
        private object _ServiceProxyLock = new object();
        /// <summary>
        /// Assigned only by OnDeviceInitialized, so it stays null until the initialization job
        /// reports completion; methods that read InstanceInfo from it throw before then.
        /// </summary>
        private PackageInfo _PackageInfo;
        /// <summary>
        /// Null when the online communication object does not implement IUDtmUIConnector; it is
        /// used only to show the licence-expiry dialog.
        /// </summary>
        private uDTM.Core.IUDtmUIConnector _UIConnector = null;
        /// <summary>
        /// Set true only when the initialization job reports completion, not when BeginInitialize
        /// is called, so two BeginInitialize calls made before completion each start a job.
        /// </summary>
        bool _IsInitialized = false;
        /// <summary>
        /// The interval is in milliseconds: 36,000,000 ms is 10 hours. The timer is armed only for
        /// an unlicensed instance after communication is enabled.
        /// </summary>
        System.Timers.Timer _LicenseExpiryNotificationTimer = new System.Timers.Timer(36000000);
        /// <summary>
        /// Backing delegate for the OnDeviceModelInitialized event, raised from
        /// OnDeviceInitialized.
        /// </summary>
        DeviceModelInitialized _OnDeviceModelInitialized = null;
        #endregion

        #region Constructors
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="deviceDtmCommunication"></param>
        /// <param name="dtmInfo"></param>
        /// <param name="languageId"></param>
        public DeviceDtmBOModel(IOnlineCommunication deviceDtmCommunication, IOfflineCommunication offlineCommunication, DtmInfo dtmInfo, int languageId, uDTM.Common.ILogger logger)
        {
            // Get handle for device DTM communication
            _OnlineCommunication = deviceDtmCommunication;
            // The as-cast yields null rather than throwing when the channel lacks the UI
            // interface.
            _UIConnector = _OnlineCommunication as uDTM.Core.IUDtmUIConnector;

            _OfflineCommunication = offlineCommunication;

            // Retrieve any device specific attributes from the passed DtmInfo object
            _DtmInfo = dtmInfo;
            _JobManager = new JobManager();
            _Log = logger;
            _LanguageID = languageId;

            //Initialize hardware item map
            InitializeExportItemMap();
            // Created after _Log is assigned because the logger is handed to the service.
            _UFdiDtmService = new uFdiDtmService(_Log);
            // The proxy returned here, bound to the online channel, is the one every later service
            // call and job uses.
            _FdiService = _UFdiDtmService.Initialize(_OnlineCommunication);
        }

        #endregion

        #region Properties
        /// <summary>
        /// Indicates whether any online service that accesses the device communication channel in progress
        /// </summary>
        public bool IsActionInProgress
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the device information. This includes Manufacturer ID, Device Type, UniqueID and any
        /// other device attribute that could be useful while using the EDD
        /// </summary>
        public CommunicationStatus DeviceInfo
        {
            get;
            set;
        }


        /// <summary>
        /// BeginInitialize copies the value into the job's arguments, so a change after the job
        /// starts does not reach that job.
        /// </summary>
        public int LanguageId
        {
            get
            {
                return _LanguageID;
            }
            set
            {
                _LanguageID = value;
            }
        }

        /// <summary>
        /// Used to acccess EDD item Paths'
        /// </summary>
        public List<string> OfflineParameterMap
        {
            get;
            set;
        }

        /// <summary>
        /// Returns null until OnDeviceInitialized has run.
        /// </summary>
        public PackageInfo PackageInfo
        {
            get
            {
                return _PackageInfo;
            }
        }


        /// <summary>
        /// Service proxy for interacting with device
        /// </summary>
        public IFdiService FdiService
        {
            get
            {
                // The lock serializes reads of the reference; it does not serialize calls made
                // through the returned proxy.
                lock (_ServiceProxyLock)
                {
                    return _FdiService;
                }
            }
        }
        #endregion

        #region Implementation

        /// <summary>
        /// Handlers are invoked asynchronously from OnDeviceInitialized after PackageInfo has been
        /// stored.
        /// </summary>
        internal event DeviceModelInitialized OnDeviceModelInitialized
        {
            add
            {
                _OnDeviceModelInitialized += value;
            }
            remove
            {
                _OnDeviceModelInitialized -= value;
            }
        }
        /// <summary>
        /// Takes one of two paths. Before initialization it starts a DeviceInitializationJob and
        /// returns its async result, or null if CreateJob does not yield that job type. Once
        /// _IsInitialized is true it returns an operation already completed with true, so callers
        /// can always pair this with EndInitialize.
        /// </summary>
        public IAsyncResult BeginInitialize(string dtmName, ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel::BeginInitialize: (+) BeginInitialize");
            IAsyncResult initializeOperation = null;
            if (!_IsInitialized)
            {
                // For an AppDataPath of "X", the unpack folder becomes "X\Package".
                string tempUnpackPath = System.IO.Path.Combine(_DtmInfo.AppDataPath, "Package");
                DeviceInitializationJob initJob = _JobManager.CreateJob(typeof(DeviceInitializationJob), new object[] { dtmName, tempUnpackPath, _LanguageID, _FdiService, errorCallback, _JobManager, _Log }) as DeviceInitializationJob;
                if (initJob != null)
                {
                    // Subscribing before BeginJob ensures the completion notification cannot be
                    // raised before this model is listening.
                    initJob.OnDeviceInitialized += OnDeviceInitialized;
                    initializeOperation = _JobManager.BeginJob(initJob.JobId, callback, asyncState);
                }
                _Log.Info(string.Format("DeviceDtmBOModel :: BeginInitialize: Returning asyncOperation {0} ", initializeOperation));
                return initializeOperation;
            }
            else
            {
                // The operation completes itself with true as soon as it executes, so
                // EndInitialize returns immediately for an already initialized model.
                ManualAsyncOperation<bool> initCompleteOperation = new ManualAsyncOperation<bool>(
                    (result, cancelToken) =>
                    {
                        result.SetComplete(true);
                    }, null, null, _Log);
                initCompleteOperation.Execute();
                initializeOperation = initCompleteOperation as IAsyncResult;
                return initializeOperation;
            }
        }

        /// <summary>
        /// Callback from the initialization job. The flag and package are stored before subscribers
        /// are notified, so handlers can already read PackageInfo. It then detaches itself from the
        /// job, so the job no longer refers to this model.
        /// </summary>
        void OnDeviceInitialized(object sender, PackageInfo packageInfo)
        {
            _IsInitialized = true;
            _PackageInfo = packageInfo;
            if (_OnDeviceModelInitialized != null)
            {
                // BeginInvoke runs the handlers on a thread-pool thread with no completion
                // callback, so this method does not wait for them.
                _OnDeviceModelInitialized.BeginInvoke(null, null);
            }
            if (sender is DeviceInitializationJob)
            {
                (sender as DeviceInitializationJob).OnDeviceInitialized -= OnDeviceInitialized;
            }
        }

        /// <summary>
        /// Chooses by the type of operation returned from BeginInitialize. The manual operation is
        /// waited on and its Result read; otherwise the job Guid is taken from the AsyncOperation
        /// and the job manager's result is cast to bool.
        /// </summary>
        public bool EndInitialize(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndInitialize");
            bool result = false;
            if (asyncResult is ManualAsyncOperation<bool>)
            {
                asyncResult.AsyncWaitHandle.WaitOne();
                result = (asyncResult as ManualAsyncOperation<bool>).Result;
            }
            else
            {
                System.Guid jobId = (asyncResult as AsyncOperation).Id;
                result = (bool)_JobManager.EndJobWithResult(jobId);
            }
            _Log.Info(string.Format("DeviceDtmBOModel :: EndInitialize: Returning result {0}", result));
            return result;
        }

        /// <summary>
        /// Goes straight to the proxy rather than through a job, and needs PackageInfo to be set.
        /// </summary>
        public IAsyncResult BeginEnableCommunication(AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel :: BeginEnableCommunication: Returning asyncOperation ");
            return _FdiService.BeginEnableCommunication(PackageInfo.InstanceInfo.InstanceId, callback, asyncState);
        }

        public bool EndEnableCommunication(IAsyncResult asyncResult)
        {
            try
            {
                // On success with an unlicensed instance, the 10-hour timer is started and a trial
                // notice is logged.
                bool result = _FdiService.EndEnbleCommunication(asyncResult);
                if (result && _PackageInfo.InstanceInfo.LicenseType == uFdiDtm.DataContracts.LicenseType.Unlicensed)
                {
                    _Log.Info("You are using trial version of uFdiDtm!.DTM will work for ten hour and after that it stops the communication with device.");
                    _LicenseExpiryNotificationTimer.Elapsed += OnLicenseExpiryNotificationTimer_Elapsed;
                    _LicenseExpiryNotificationTimer.Enabled = true;
                }
                return result;
            }
            catch (Exception ex)
            {
                // Any exception from the proxy is logged and reported as false rather than
                // rethrown.
                _Log.Info(string.Format("DeviceDtmBOModel :: EndEnableCommunication: Exception occured {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// When the online channel is a UDeviceDtm, the status bar is updated first; then a
        /// JobDeviceValidation runs against the package instance with this model passed in. Returns
        /// null if CreateJob does not yield that job type.
        /// </summary>
        public IAsyncResult BeginValidateDevice(System.Guid invokeId, ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginValidateDevice");
            IAsyncResult deviceValidationAsyncResult = null;
            if (_OnlineCommunication != null && _OnlineCommunication is uDTMBase.DeviceDtm.UDeviceDtm)
            {
                (_OnlineCommunication as uDTMBase.DeviceDtm.UDeviceDtm).NotifyStatusbarInfo(uDTM.Core.StatusBarEventTypes.ShowDTMRequestInfo, "Checking");
            }
            //not providing CancelCallback as we will be calling last call from DTM.
            JobDeviceValidation deviceValidationJob = _JobManager.CreateJob(typeof(JobDeviceValidation), new object[] { _JobManager, _PackageInfo.InstanceInfo.InstanceId, _FdiService, errorCallback, _Log, this }) as JobDeviceValidation;
            if (deviceValidationJob != null)
            {
                deviceValidationAsyncResult = _JobManager.BeginJob(deviceValidationJob.JobId, callback, asyncState);
            }
            _Log.Info("DeviceDtmBOModel :: BeginValidateDevice: Returning asyncResult IAsyncResult");
            return deviceValidationAsyncResult;
        }

        /// <summary>
        /// Any result that is not an AsyncOperation, null included, yields false instead of an
        /// exception.
        /// </summary>
        public bool EndValidateDevice(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndValidateDevice");
            if (asyncResult is AsyncOperation)
            {
                System.Guid jobId = (asyncResult as AsyncOperation).Id;
                return (bool)_JobManager.EndJobWithResult(jobId);
            }
            else
            {
                _Log.Info("DeviceDtmBOModel :: EndValidateDevice: Returning bool");
                return false;
            }
        }

        /// <summary>
        /// Cancellation is by job Guid through the job manager; a result that is not an
        /// AsyncOperation causes a NullReferenceException at the cast.
        /// </summary>
        public void CancelValidateDevice(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginCloseEditContext");
            //Basic parameters for check. To be Error Free.
            System.Guid jobId = (asyncResult as AsyncOperation).Id;
            _JobManager.CancelJob(jobId);
            _Log.Info("DeviceDtmBOModel (-) BeginCloseEditContext");
        }

        public IAsyncResult BeginDisableCommunication(AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel :: BeginDisableCommunication: Returning  IAsyncResult");
            // The disable is requested with DisableReason.Explicit for the current package
            // instance.
            return _FdiService.BeginDisableCommunication(PackageInfo.InstanceInfo.InstanceId, DisableReason.Explicit, callback, asyncState);
        }

        public bool EndDisableCommunication(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel :: EndDisableCommunication: Returning bool");
            return _FdiService.EndDisableCommunication(asyncResult);
        }


        /// <summary>
        /// Unlike the other Cancel methods, this one cancels the operation object directly rather
        /// than going through the job manager. It accepts only a non-null
        /// AsyncOperation&lt;bool&gt; and throws ArgumentNullException or InvalidCastException
        /// otherwise.
        /// </summary>
        public void CancelDisconnect(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) CancelDisconnect");
            if (asyncResult == null)
            {
                throw new ArgumentNullException("CancelDisConnect : Argument asyncResult  is null.");
            }

            if (!(asyncResult is AsyncOperation<bool>))
            {
                throw new InvalidCastException("CancelDisConnect : Argument asyncResult is not a AsyncOperation<bool> type.");
            }

            AsyncOperation<bool> offlineCommunicationAsyncOperation = asyncResult as AsyncOperation<bool>;
            offlineCommunicationAsyncOperation.Cancel();
            _Log.Info("DeviceDtmBOModel (-) CancelDisconnect");
        }

        /// <summary>
        /// funcCallID and operationMode are forwarded to the print job along with the progress,
        /// abort and error callbacks.
        /// </summary>
        public IAsyncResult BeginPrint(int funcCallID, OperationMode operationMode, ProgressCallback progressCallBack, uDTM.Common.AbortCallback abortCallBack, ErrorCallback errorCallBack, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginPrint");
            IAsyncResult printAsyncResult = null;
            JobPrintParameters printJob = _JobManager.CreateJob(typeof(JobPrintParameters), new object[] { _JobManager, PackageInfo.InstanceInfo.InstanceId, funcCallID, _FdiService, operationMode, _Log, progressCallBack, abortCallBack, errorCallBack }) as JobPrintParameters;
            if (printJob != null)
            {
                printAsyncResult = _JobManager.BeginJob(printJob.JobId, callback, asyncState);
            }
            _Log.Info("DeviceDtmBOModel :: BeginPrint: Returning asyncResult IAsyncResult ");
            return printAsyncResult;
        }

        /// <summary>
        /// Like the other End methods here, this recovers the job Guid and casts the job manager's
        /// result; the cast succeeds only when the job produced a DocumentVariables.
        /// </summary>
        public DocumentVariables EndPrint(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel  (+) EndPrint");
            System.Guid jobId = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _Log.Info("DeviceDtmBOModel :: EndPrint: Returning DocumentVariables");
            return (DocumentVariables)_JobManager.EndJobWithResult(jobId);
        }

        public void CancelPrint(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) CancelPrint");
            Guid jobId = (asyncResult as AsyncOperation).Id;
            _JobManager.CancelJob(jobId);
            _Log.Info("DeviceDtmBOModel (-) CancelPrint");
        }

        /// <summary>
        /// The compare job receives this model as well as the proxy and the package instance id.
        /// </summary>
        public IAsyncResult BeginOnlineCompare(ProgressCallback progressCallBack, uDTM.Common.AbortCallback abortCallBack, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginOnlineCompare");
            IAsyncResult onlineCompareAsyncResult = null;
            JobOnlineCompare onlineCompareJob = _JobManager.CreateJob(typeof(JobOnlineCompare), new object[] { _JobManager, this, _FdiService, _PackageInfo.InstanceInfo.InstanceId, _Log, progressCallBack, abortCallBack }) as JobOnlineCompare;
            if (onlineCompareJob != null)
            {
                onlineCompareAsyncResult = _JobManager.BeginJob(onlineCompareJob.JobId, callback, asyncState);
            }
            _Log.Info("DeviceDtmBOModel :: BeginOnlineCompare: Returning IAsyncResult");
            return onlineCompareAsyncResult;
        }

        /// <summary>
        /// Blocks or returns according to EndJobWithResult, then casts the result to
        /// OnlineCompareResult.
        /// </summary>
        public OnlineCompareResult EndOnlineCompare(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndOnlineCompare");
            System.Guid jobId = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _Log.Info("DeviceDtmBOModel Returning OnlineCompareResult ");
            return (OnlineCompareResult)_JobManager.EndJobWithResult(jobId);
        }

        public void CancelOnlineCompare(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) CancelOnlineCompare");
            Guid jobId = (asyncResult as AsyncOperation).Id;
            _JobManager.CancelJob(jobId);
            _Log.Info("DeviceDtmBOModel (-) CancelOnlineCompare");
        }

        public IAsyncResult BeginRead(string context, string itemsToRead, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginRead");
            IAsyncResult valueToReturn = null;
            _Log.Info("DeviceDtmBOModel :: BeginRead: Returning IAsyncResult ");
            return valueToReturn;

        }

        public string EndRead(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndRead");
            System.Guid jobId = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _Log.Info("DeviceDtmBOModel :: EndRead: Returning string");
            return (string)_JobManager.EndJobWithResult(jobId);
        }

        public void CancelRead(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel::CancelRead: (+) CancelRead");
            System.Guid jobId = (asyncResult as AsyncOperation).Id;
            _JobManager.CancelJob(jobId);
            _Log.Info("DeviceDtmBOModel::CancelRead: (-) CancelRead");
        }

        public IAsyncResult BeginWrite(string context, string itemToWrite, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginWrite");
            IAsyncResult valueToReturn = null;
            _Log.Info("DeviceDtmBOModel :: BeginWrite: Returning IAsyncResult");
            return valueToReturn;
        }

        public string EndWrite(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndWrite");
            System.Guid jobId = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _Log.Info("DeviceDtmBOModel :: EndWrite: Returning asyncOperation string");
            return (string)_JobManager.EndJobWithResult(jobId);
        }

        public void CancelWrite(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) CancelWrite");
            System.Guid jobId = (asyncResult as AsyncOperation).Id;
            _JobManager.CancelJob(jobId);
            _Log.Info("DeviceDtmBOModel (-) CancelWrite");
        }

        /// <summary>
        /// Only this job gets the offline communication channel and the caller's applicationDomain.
        /// </summary>
        public IAsyncResult BeginGetParameters(string applicationDomain, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginGetParameters");
            IAsyncResult dtmJobAsyncResult = null;
            JobGetParameters getParametersJob = _JobManager.CreateJob(typeof(JobGetParameters), new object[] { _JobManager, this, _OfflineCommunication, applicationDomain, _FdiService, _Log }) as JobGetParameters;
            if (getParametersJob != null)
            {
                dtmJobAsyncResult = _JobManager.BeginJob(getParametersJob.JobId, callback, asyncState);
            }
            _Log.Info("DeviceDtmBOModel :: BeginGetParameters: Returning IAsyncResult");
            return dtmJobAsyncResult;
        }

        /// <summary>
        /// The job's result must be a DtmVariables for this cast to succeed.
        /// </summary>
        public uDTM.DataTypes.DtmVariables EndGetParameters(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndGetParameters");
            System.Guid jobId = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _Log.Info("DeviceDtmBOModel :: EndGetParameters: Returning DtmVariables ");
            return (uDTM.DataTypes.DtmVariables)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// The caller's variables and error callback are handed to a JobSetParameters, together
        /// with this model.
        /// </summary>
        public IAsyncResult BeginSetParameters(DtmVariables dtmVariables, ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginSetParameters");
            IAsyncResult dtmJobAsyncResult = null;
            JobSetParameters setParametersJob = _JobManager.CreateJob(typeof(JobSetParameters), new object[] { _JobManager, this, dtmVariables, _FdiService, errorCallback, _Log }) as JobSetParameters;
            if (setParametersJob != null)
            {
                dtmJobAsyncResult = _JobManager.BeginJob(setParametersJob.JobId, callback, asyncState);
            }
            _Log.Info("DeviceDtmBOModel :: BeginSetParameters: Returning IAsyncResult");
            return dtmJobAsyncResult;
        }

        /// <summary>
        /// Returns the job's boolean outcome; a job result of null would make the unboxing cast
        /// throw.
        /// </summary>
        public bool EndSetParameters(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndSetParameters");
            System.Guid jobId = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _Log.Info("DeviceDtmBOModel :: EndSetParameters: Returning bool");
            return (bool)_JobManager.EndJobWithResult(jobId);
        }


        /// <summary>
        /// The status job runs against the current package instance and needs PackageInfo to be
        /// set.
        /// </summary>
        public IAsyncResult BeginGetDeviceStatus(AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginGetDeviceStatus");
            IAsyncResult valueToReturn = null;
            JobGetDeviceStatus getDeviceStatusJob = _JobManager.CreateJob(typeof(JobGetDeviceStatus), new object[] { _JobManager, PackageInfo.InstanceInfo.InstanceId, _FdiService, _Log }) as JobGetDeviceStatus;
            if (getDeviceStatusJob != null)
            {
                valueToReturn = _JobManager.BeginJob(getDeviceStatusJob.JobId, callback, asyncState);
            }
            _Log.Info("DeviceDtmBOModel :: BeginGetDeviceStatus: Returning asyncResult IAsyncResult");
            return valueToReturn;
        }

        public DeviceStatusConfiguration EndGetDeviceStatus(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndGetDeviceStatus");
            System.Guid jobId = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _Log.Info("DeviceDtmBOModel :: EndGetDeviceStatus: Returning DeviceStatusConfiguration ");
            return (DeviceStatusConfiguration)_JobManager.EndJobWithResult(jobId);
        }

        /// <summary>
        /// An upload job for the current package instance is started with the caller's progress,
        /// abort and error callbacks.
        /// </summary>
        public IAsyncResult BeginUploadRequest(System.Guid invokeId, ProgressCallback progressCallBack, AbortCallback abortCallBack, ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginUploadRequest");
            IAsyncResult valueToReturn = null;
            JobUploadParameters uploadParametersJob = _JobManager.CreateJob(typeof(JobUploadParameters), new object[] { _JobManager, PackageInfo.InstanceInfo.InstanceId, _FdiService, progressCallBack, abortCallBack, errorCallback, _Log }) as JobUploadParameters;
            if (uploadParametersJob != null)
            {
                valueToReturn = _JobManager.BeginJob(uploadParametersJob.JobId, callback, asyncState);
            }
            _Log.Info("DeviceDtmBOModel :: BeginUploadRequest: Returning IAsyncResult");
            return valueToReturn;
        }

        public bool EndUploadRequest(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndUploadRequest");
            System.Guid jobId = (asyncResult as uDTM.Common.AsyncOperation).Id;
            bool result = (bool)_JobManager.EndJobWithResult(jobId);
            _Log.Info("DeviceDtmBOModel :: BeginCloseEditContext: Returning bool.");
            return result;
        }

        /// <summary>
        /// Mirrors BeginUploadRequest but starts a JobDownloadParameters.
        /// </summary>
        public IAsyncResult BeginDownloadRequest(System.Guid invokeId, ProgressCallback progressCallBack, AbortCallback abortCallBack, ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginDownloadRequest");
            IAsyncResult valueToReturn = null;
            JobDownloadParameters downloadParametersJob = _JobManager.CreateJob(typeof(JobDownloadParameters), new object[] { _JobManager, PackageInfo.InstanceInfo.InstanceId, _FdiService, progressCallBack, abortCallBack, errorCallback, _Log }) as JobDownloadParameters;
            if (downloadParametersJob != null)
            {
                valueToReturn = _JobManager.BeginJob(downloadParametersJob.JobId, callback, asyncState);
            }
            _Log.Info("DeviceDtmBOModel :: BeginDownloadRequest: Returning IAsyncResult");
            return valueToReturn;
        }

        public bool EndDownloadRequest(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndDownloadRequest");
            System.Guid jobId = (asyncResult as uDTM.Common.AsyncOperation).Id;
            bool result = (bool)_JobManager.EndJobWithResult(jobId);
            _Log.Info("DeviceDtmBOModel :: EndDownloadRequest: Returning bool");
            return result;
        }

        /// <summary>
        /// Upload and download are both jobs keyed by Guid, so one cancel path serves both.
        /// </summary>
        public void CancelUploadDownloadOperation(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) CancelUploadDownloadOperation");
            System.Guid jobId = (asyncResult as uDTM.Common.AsyncOperation).Id;

            _JobManager.CancelJob(jobId);
            _Log.Info("DeviceDtmBOModel (-) CancelUploadDownloadOperation");
        }

        /// <summary>
        /// Runs once: the handler detaches and disables the timer before building the notice. The
        /// message is titled with the device name from the package catalog item, has one text line
        /// and an OK button, and is serialized to XML for the UI connector. System.Timers.Timer
        /// raises this on a thread-pool thread unless a synchronizing object is set.
        /// </summary>
        void OnLicenseExpiryNotificationTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _LicenseExpiryNotificationTimer.Elapsed -= OnLicenseExpiryNotificationTimer_Elapsed;
            _LicenseExpiryNotificationTimer.Enabled = false;
            FDTUserMessage dtmMessage = new FDTUserMessage()
            {
                Title = _PackageInfo.CatalogItem.GetDeviceName(),
                TextLine = new List<TextLine>()
                {
                    new TextLine()
                    {
                        String = "Your trial license session has ended! \n\nTo continue with trial license, please disconnect and connect the DTM.\n\nTo continue with valid license session, please contact Ixtalio for the license."
                    }
                },
                MessageButtons = MessageButtons.OK,
                MessageType = MessageType.Info,
                ResultMessage = ResultMessage.NotApplicable
            };
            string xmlData = Serializer<FDTUserMessage>.Serialize(dtmMessage, null, null);
            _UIConnector.ShowUserDialog(xmlData);
        }


        #endregion

        #region Private Methods

        /// <summary>
        /// Starts the map empty; nothing in this class adds entries.
        /// </summary>
        private void InitializeExportItemMap()
        {
            _ExportItemMap = new Dictionary<string, string>();
        }

        #endregion

        #region IDisposable Methods
        /// <summary>
        /// Delegates to the protected overload with true, so the managed teardown below runs.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Order matters: the timer is stopped first so the dialog cannot fire during teardown, the
        /// package instance is unloaded while the proxy's service still exists, and only then is
        /// the service uninitialized and disposed. The unload is tried only if initialization
        /// produced an instance.
        /// </summary>
        protected virtual void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                if (_LicenseExpiryNotificationTimer != null)
                {
                    _LicenseExpiryNotificationTimer.Elapsed -= OnLicenseExpiryNotificationTimer_Elapsed;
                    _LicenseExpiryNotificationTimer.Enabled = false;
                }
                if (_PackageInfo != null && _PackageInfo.InstanceInfo != null)
                {
                    try
                    {
                        // Blocks the disposing thread for 4000 ms before the unload request.
                        Thread.Sleep(4000);
                        // The unload is run synchronously by pairing Begin and End with no
                        // callback; any exception is swallowed so the rest of the teardown still
                        // runs.
                        IAsyncResult asyncResult = _FdiService.BeginUnloadPackageInstance(_PackageInfo.InstanceInfo.InstanceId, null, null);
                        _FdiService.EndUnloadPackageInstance(asyncResult);
                    }
                    catch (Exception)
                    {
                    }
                }
                if (_UFdiDtmService != null)
                {
                    _UFdiDtmService.Uninitialize();
                    _UFdiDtmService.Dispose();
                    _UFdiDtmService = null;
                }

                if (_ExportItemMap != null)
                {
                    _ExportItemMap.Clear();
                    _ExportItemMap = null;
                }
                _PackageInfo = null;

                //Uninitialize JobManger
                _JobManager = null;

                _OnlineCommunication = null;
                _OfflineCommunication = null;
            }
        }
        #endregion
    }
}
