// Stand-in for the uDTM device DTM base (uDTMBase.*, uDTM.Hart): DtmInfo, persistence managers, the DTM package, UDeviceDtm with the FDT entry points.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Jigfdt.COMInterop;
using Jigfdt.Fdt100;
using uDTM.Common;
using uDTM.Common.DataContracts;
using uDTM.Common.DtmCommunication;
using uDTM.Core;
using uDTM.DataTypes;
using uDTMBase.Common;
using uDTMBase.DeviceDtm.DeviceModel;

namespace uDTMBase.Common
{
    public enum Protocols { HART }

    public enum DTMState
    {
        DTM_CREATED, DTM_INITIALIZED, Loaded = DTM_INITIALIZED, DTM_INSTANTIATED_WITHOUT_DEVICE, DTM_INSTANTIATED_WITH_DEVICE, DTM_STANDBY,
        DTM_DISCONNECTED, DTM_CONNECTED_BUT_NOT_PROCESSDATAEXCHANGE, DTM_CONNECTING, DTM_CONNECTED, Connected = DTM_CONNECTED, DTM_DISCONNECTING
    }

    public class UserInfo
    {
        public FDTUserInformation FDTUserInformation { get; set; }
    }

    public class DtmInfo
    {
        public string Path { get; set; }
        public string AssemblyName { get; set; }
        public string ActivexProgId { get; set; }
        public string DtmDevTypeID { get; set; }
        public string AppDataPath { get; set; }
        public uint LanguageID { get; set; }
        public string SystemTag { get; set; }
        public DTMState StateMachine { get; set; }
        public Protocols Protocol { get; set; }
        public UserInfo UserInfo { get; set; }
        public string Descriptor { get; set; }
        public string DtmDataState { get; set; }

        public DtmInfo Clone() { return (DtmInfo)MemberwiseClone(); }
    }

    public class PersistantStorage
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }

    /// <summary>Writes keyed strings to the frame's stream or property bag.</summary>
    public class WritePersistManager : IDisposable
    {
        private readonly UCOMIStream _Stream;
        private readonly UCOMIPropertyBag _PropertyBag;
        private readonly ILogger _Log;

        public WritePersistManager(UCOMIStream stream, bool clearDirty, ILogger log) { _Stream = stream; _Log = log; }
        public WritePersistManager(UCOMIPropertyBag propertyBag, bool clearDirty, bool saveAllProperties, ILogger log) { _PropertyBag = propertyBag; _Log = log; }

        public bool Write(string key, string value)
        {
            try
            {
                if (_PropertyBag != null)
                {
                    object boxed = value;
                    _PropertyBag.Write(key, ref boxed);
                    return true;
                }
                var buffer = new MemoryStream();
                using (var writer = new BinaryWriter(buffer, Encoding.UTF8))
                {
                    writer.Write(key);
                    writer.Write(value);
                }
                byte[] bytes = buffer.ToArray();
                _Stream.Write(bytes, bytes.Length, IntPtr.Zero);
                return true;
            }
            catch (Exception e)
            {
                _Log.Exception("WritePersistManager::Write", e);
                return false;
            }
        }

        public void Dispose() { }
    }

    /// <summary>Reads back what WritePersistManager wrote.</summary>
    public class ReadPersistManager : IDisposable
    {
        private readonly UCOMIStream _Stream;
        private readonly UCOMIPropertyBag _PropertyBag;
        private readonly UCOMIErrorLog _ErrorLog;
        private readonly ILogger _Log;

        public ReadPersistManager(UCOMIStream stream, ILogger log) { _Stream = stream; _Log = log; }
        public ReadPersistManager(UCOMIPropertyBag propertyBag, UCOMIErrorLog errorLog, ILogger log) { _PropertyBag = propertyBag; _ErrorLog = errorLog; _Log = log; }

        public bool Read(string key, ref object value)
        {
            try
            {
                if (_PropertyBag != null)
                {
                    _PropertyBag.Read(key, out value, _ErrorLog);
                    return value != null;
                }
                var content = new MemoryStream();
                var chunk = new byte[4096];
                IntPtr count = Marshal.AllocHGlobal(sizeof(int));
                try
                {
                    int read;
                    do
                    {
                        _Stream.Read(chunk, chunk.Length, count);
                        read = Marshal.ReadInt32(count);
                        content.Write(chunk, 0, read);
                    }
                    while (read > 0);
                }
                finally
                {
                    Marshal.FreeHGlobal(count);
                }
                content.Position = 0;
                using (var reader = new BinaryReader(content, Encoding.UTF8))
                {
                    while (content.Position < content.Length)
                    {
                        string storedKey = reader.ReadString();
                        string storedValue = reader.ReadString();
                        if (storedKey == key)
                        {
                            value = storedValue;
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                _Log.Exception("ReadPersistManager::Read", e);
                return false;
            }
        }

        public void Dispose() { }
    }

    /// <summary>The DTM's own description (AppData/DtmPackage.xml beside the DTM assembly): FDT DTM information and device type.</summary>
    public class FdtDtmPackage
    {
        private readonly string _File;
        private readonly ILogger _Log;

        public FdtDtmPackage(string dtmAssemblyPath, ILogger log)
        {
            _File = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(dtmAssemblyPath), "AppData", "DtmPackage.xml");
            _Log = log;
        }

        public FDTDtmInformation Information { get; private set; }

        public string DeviceName { get { return Information.DtmInfo.DtmDeviceTypes[0].DtmDeviceType[0].Name; } }

        public void Load()
        {
            Information = Serializer<FDTDtmInformation>.Deserialize(File.ReadAllText(_File));
        }
    }
}

namespace uDTMBase.DeviceDtm.DeviceModel
{
    /// <summary>The device model a device DTM runs its jobs through.</summary>
    public interface IUDeviceDtmBOModel
    {
        IAsyncResult BeginInitialize(string dtmName, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);
        bool EndInitialize(IAsyncResult asyncResult);
        IAsyncResult BeginEnableCommunication(AsyncCallback callback, object asyncState);
        bool EndEnableCommunication(IAsyncResult asyncResult);
        IAsyncResult BeginValidateDevice(Guid invokeId, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);
        bool EndValidateDevice(IAsyncResult asyncResult);
        IAsyncResult BeginDisableCommunication(AsyncCallback callback, object asyncState);
        bool EndDisableCommunication(IAsyncResult asyncResult);
        IAsyncResult BeginUploadRequest(Guid invokeId, ProgressCallback progressCallBack, AbortCallback abortCallBack, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);
        bool EndUploadRequest(IAsyncResult asyncResult);
        IAsyncResult BeginDownloadRequest(Guid invokeId, ProgressCallback progressCallBack, AbortCallback abortCallBack, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);
        bool EndDownloadRequest(IAsyncResult asyncResult);
        void CancelUploadDownloadOperation(IAsyncResult asyncResult);
        IAsyncResult BeginGetParameters(string applicationDomain, AsyncCallback callback, object asyncState);
        DtmVariables EndGetParameters(IAsyncResult asyncResult);
        IAsyncResult BeginSetParameters(DtmVariables dtmVariables, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);
        bool EndSetParameters(IAsyncResult asyncResult);
        IAsyncResult BeginOnlineCompare(ProgressCallback progressCallBack, AbortCallback abortCallBack, AsyncCallback callback, object asyncState);
        OnlineCompareResult EndOnlineCompare(IAsyncResult asyncResult);
        IAsyncResult BeginGetDeviceStatus(AsyncCallback callback, object asyncState);
        DeviceStatusConfiguration EndGetDeviceStatus(IAsyncResult asyncResult);
        IAsyncResult BeginPrint(int funcCallID, OperationMode operationMode, ProgressCallback progressCallBack, AbortCallback abortCallBack, ErrorCallback errorCallBack, AsyncCallback callback, object asyncState);
        DocumentVariables EndPrint(IAsyncResult asyncResult);
    }
}

namespace uDTMBase.DeviceDtm
{
    /// <summary>Protocol-specific part of a device DTM: persistence, data set lock, upload/download requests, dialogs.</summary>
    public class UDeviceDtmImpl
    {
        protected readonly UDeviceDtm _Dtm;
        protected readonly IUDeviceDtmBOModel _DeviceModel;
        protected readonly FdtDtmPackage _Package;
        private readonly Dictionary<string, IAsyncResult> _Operations = new Dictionary<string, IAsyncResult>();
        private int _DataSetLocked;

        public UDeviceDtmImpl(IUDeviceDtmBOModel deviceModel, FdtDtmPackage package, UDeviceDtm dtm)
        {
            _DeviceModel = deviceModel;
            _Package = package;
            _Dtm = dtm;
        }

        public bool IsInterpreterDtm { get; set; }

        public bool LockDataSet() { return System.Threading.Interlocked.Exchange(ref _DataSetLocked, 1) == 0; }
        public void UnlockDataSet() { _DataSetLocked = 0; }

        public string ShowUserDialog(FDTUserMessage message)
        {
            return _Dtm.ShowUserDialog(Serializer<FDTUserMessage>.Serialize(message));
        }

        public bool Save(ref List<PersistantStorage> persistantStorage) { return true; }
        public bool Export(ref List<PersistantStorage> persistantStorage) { return true; }
        public bool Import(List<PersistantStorage> persistantStorage) { return true; }

        /// <summary>Initializes the device model of a DTM instance loaded from persisted data.</summary>
        public void Load(List<PersistantStorage> persistantStorage)
        {
            _DeviceModel.EndInitialize(_DeviceModel.BeginInitialize(_Package.DeviceName, _Dtm.ReportError, null, null));
        }

        public void OnParameterChanged() { _Dtm.Events.OnParameterChanged(_Dtm.SystemTag); }

        public bool UploadRequest(string invokeId, string parameterPath, UDeviceDtm dtm)
        {
            return Start(invokeId, (progress, abort, error, callback) => _DeviceModel.BeginUploadRequest(Guid.NewGuid(), progress, abort, error, callback, null),
                result => dtm.Events.OnUploadFinished(dtm.SystemTag, invokeId, _DeviceModel.EndUploadRequest(result)));
        }

        public bool DownloadRequest(string invokeId, string parameterPath, UDeviceDtm dtm)
        {
            return Start(invokeId, (progress, abort, error, callback) => _DeviceModel.BeginDownloadRequest(Guid.NewGuid(), progress, abort, error, callback, null),
                result => dtm.Events.OnDownloadFinished(dtm.SystemTag, invokeId, _DeviceModel.EndDownloadRequest(result)));
        }

        private bool Start(string invokeId, Func<ProgressCallback, AbortCallback, ErrorCallback, AsyncCallback, IAsyncResult> begin, AsyncCallback finish)
        {
            IAsyncResult operation = begin(
                progress => _Dtm.Events.OnProgress(_Dtm.SystemTag, progress.Message, progress.Percent, true),
                abort => _Dtm.ReportError(abort.Message),
                _Dtm.ReportError,
                result =>
                {
                    lock (_Operations) { _Operations.Remove(invokeId); }
                    finish(result);
                });
            lock (_Operations)
            {
                if (!operation.IsCompleted)
                {
                    _Operations[invokeId] = operation;
                }
            }
            return operation != null;
        }

        public bool CancelAction(string invokeId)
        {
            IAsyncResult operation;
            lock (_Operations) { _Operations.TryGetValue(invokeId, out operation); }
            if (operation == null)
            {
                return false;
            }
            _DeviceModel.CancelUploadDownloadOperation(operation);
            return true;
        }
    }

    /// <summary>
    /// The device DTM base class: the FDT entry points a frame calls, leading into the project's device model.
    /// </summary>
    public abstract class UDeviceDtm : IDtm, IOnlineCommunication, IOfflineCommunication, IUDtmUIConnector, IDisposable
    {
        protected DtmInfo _DtmInfo = new DtmInfo { LanguageID = 1033, Protocol = Protocols.HART, StateMachine = DTMState.DTM_CREATED };
        protected object _FrameInfo;
        protected object _ParentDtmnfo;
        protected IUDeviceDtmBOModel _DeviceModel;
        protected IFdtContainer _FdtContainer;
        protected IDtmEvents _DtmEvents;
        protected FdtDtmPackage _Package;
        protected ILogger _Log;
        protected FdtDtmFunctions _DtmFunctions;
        protected UDeviceDtmImpl _DeviceDtmImpl;
        protected string _ChannelConfigurationFile;
        protected bool _IsInterpreterDtm;
        private readonly Dictionary<string, IUDtmBOConnector> _UiConnectors = new Dictionary<string, IUDtmBOConnector>();

        internal IDtmEvents Events { get { return _DtmEvents; } }
        internal string SystemTag { get { return _DtmInfo.SystemTag; } }
        internal void ReportError(string message) { _DtmEvents.OnErrorMessage(_DtmInfo.SystemTag, message); }

        protected abstract void InitializeLogger();
        protected abstract IUDeviceDtmBOModel CreateDeviceModel();
        protected abstract UDeviceDtmImpl GetProtocolSpecificDeviceDtmImpln(Protocols protocol);
        protected abstract void InitializeDtmFunctions();

        bool IDtm.Environment(string systemTag, IFdtContainer frame)
        {
            _DtmInfo.SystemTag = systemTag;
            _FdtContainer = frame;
            _DtmEvents = frame;
            return true;
        }

        /// <summary>The frame's user (FDTUserInformation document).</summary>
        bool IDtm.Config(string userInformation)
        {
            _DtmInfo.UserInfo = new UserInfo { FDTUserInformation = Serializer<FDTUserInformation>.Deserialize(userInformation) };
            return _DtmInfo.UserInfo.FDTUserInformation != null;
        }

        public bool InitNew()
        {
            InitializeLogger();
            _DeviceModel = CreateDeviceModel();
            _Package = new FdtDtmPackage(Path.Combine(_DtmInfo.Path, _DtmInfo.AssemblyName), _Log);
            _Package.Load();
            _DeviceDtmImpl = GetProtocolSpecificDeviceDtmImpln(_DtmInfo.Protocol);
            InitializeDtmFunctions();
            bool result = _DeviceModel.EndInitialize(_DeviceModel.BeginInitialize(_Package.DeviceName, ReportError, null, null));
            _DtmInfo.StateMachine = result ? DTMState.DTM_INITIALIZED : DTMState.DTM_CREATED;
            if (!result)
            {
                ReportError(string.Format("Failed to initialize the DTM for the device {0}.", _Package.DeviceName));
            }
            return result;
        }

        public virtual string GetInformation() { return _Package.Information.ToString(); }

        public virtual bool SetLanguage(int languageId) { return true; }

        public string GetFunctions() { return Serializer<FdtDtmFunctions>.Serialize(_DtmFunctions); }

        public virtual bool SetCommunication(IFdtCommunication communication)
        {
            _DtmInfo.StateMachine = DTMState.DTM_CONNECTING;
            if (!_DeviceModel.EndEnableCommunication(_DeviceModel.BeginEnableCommunication(null, null)))
            {
                _DtmInfo.StateMachine = DTMState.DTM_DISCONNECTED;
                NotifyStatusbarInfo(StatusBarEventTypes.CommunicationStatus, "NotConnected");
                return false;
            }
            bool valid = _DeviceModel.EndValidateDevice(_DeviceModel.BeginValidateDevice(Guid.NewGuid(), ReportError, null, null));
            _DtmInfo.StateMachine = DTMState.DTM_CONNECTED;
            NotifyStatusbarInfo(StatusBarEventTypes.CommunicationStatus, valid ? "Connected" : "InvalidDevice");
            return true;
        }

        public virtual bool PrepareToReleaseCommunication() { return true; }

        public virtual bool ReleaseCommunication()
        {
            _DtmInfo.StateMachine = DTMState.DTM_DISCONNECTING;
            bool result = _DeviceModel.EndDisableCommunication(_DeviceModel.BeginDisableCommunication(null, null));
            _DtmInfo.StateMachine = DTMState.DTM_DISCONNECTED;
            NotifyStatusbarInfo(StatusBarEventTypes.CommunicationStatus, "Disconnected");
            return result;
        }

        public virtual void OnAbort(string communicationReference)
        {
            _DtmInfo.StateMachine = DTMState.DTM_DISCONNECTED;
            NotifyStatusbarInfo(StatusBarEventTypes.CommunicationStatus, "Aborted");
        }

        public virtual bool UploadRequest(string invokeId, string parameterPath) { return _DeviceDtmImpl.UploadRequest(invokeId, parameterPath, this); }
        public virtual bool DownloadRequest(string invokeId, string parameterPath) { return _DeviceDtmImpl.DownloadRequest(invokeId, parameterPath, this); }
        public virtual bool CancelAction(string invokeId) { return _DeviceDtmImpl.CancelAction(invokeId); }

        /// <summary>The offline data set as an FDT DtmVariables document.</summary>
        public string GetParameters(string parameterPath)
        {
            return Serializer<DtmVariables>.Serialize(_DeviceModel.EndGetParameters(_DeviceModel.BeginGetParameters(string.Empty, null, null)));
        }

        public bool SetParameters(string parameterPath, string dtmVariablesXml)
        {
            DtmVariables variables = Serializer<DtmVariables>.Deserialize(dtmVariablesXml);
            return _DeviceModel.EndSetParameters(_DeviceModel.BeginSetParameters(variables, ReportError, null, null));
        }

        public string OnlineCompare()
        {
            return Serializer<OnlineCompareResult>.Serialize(_DeviceModel.EndOnlineCompare(_DeviceModel.BeginOnlineCompare(ReportProgress, null, null, null)));
        }

        public string GetDeviceStatus()
        {
            return Serializer<DeviceStatusConfiguration>.Serialize(_DeviceModel.EndGetDeviceStatus(_DeviceModel.BeginGetDeviceStatus(null, null)));
        }

        public string GetDocumentation(int functionId, OperationMode operationMode)
        {
            DocumentVariables document = _DeviceModel.EndPrint(_DeviceModel.BeginPrint(functionId, operationMode, ReportProgress, null, ReportError, null, null));
            return document == null ? null : Serializer<DocumentVariables>.Serialize(document);
        }

        private void ReportProgress(ProgressInfo progress) { _DtmEvents.OnProgress(_DtmInfo.SystemTag, progress.Message, progress.Percent, true); }

        public virtual void Save(UCOMIStream pStream, bool fClearDirty) { }
        public virtual void Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties) { }
        public virtual void Load(UCOMIStream pStream) { }
        public virtual void Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog) { }
        public virtual bool Export(UCOMIStream stream) { return false; }
        public virtual bool Import(UCOMIStream stream) { return false; }

        public string ShowUserDialog(string userMessageXml) { return _FdtContainer.UserDialog(_DtmInfo.SystemTag, userMessageXml); }

        public void OnActiveXInit(string invokeId, IUDtmBOConnector uDTMBOConnector) { lock (_UiConnectors) { _UiConnectors[invokeId] = uDTMBOConnector; } }
        public void OnActiveXRelease(string invokeId) { lock (_UiConnectors) { _UiConnectors.Remove(invokeId); } }
        public DtmInfo GetDtmInfo() { return _DtmInfo.Clone(); }

        private List<IUDtmBOConnector> UiConnectors() { lock (_UiConnectors) { return new List<IUDtmBOConnector>(_UiConnectors.Values); } }

        /// <summary>Tells the frame and every UI's status bar.</summary>
        public void NotifyStatusbarInfo(StatusBarEventTypes eventType, string eventArg)
        {
            if (_DtmEvents != null)
            {
                _DtmEvents.OnStateChanged(_DtmInfo.SystemTag, eventArg);
            }
            foreach (IUDtmBOConnector connector in UiConnectors())
            {
                var notifier = connector as IStatusBarNotifier;
                if (notifier != null)
                {
                    notifier.Notify(eventType, eventArg);
                }
            }
        }

        /// <summary>Tells every UI; false when one of them refuses.</summary>
        public bool NotifyDtmEvent(EventTypes eventType, string eventArg)
        {
            bool result = true;
            foreach (IUDtmBOConnector connector in UiConnectors())
            {
                result &= connector.NotifyDtmEvent(eventType, eventArg);
            }
            return result;
        }

        public void Dispose() { Dispose(true); }

        protected virtual void Dispose(bool isDisposable)
        {
            if (isDisposable && _DeviceModel is IDisposable)
            {
                ((IDisposable)_DeviceModel).Dispose();
                _DeviceModel = null;
            }
        }
    }
}

namespace uDTM.Hart
{
    public class UHartDeviceDtmImpln : uDTMBase.DeviceDtm.UDeviceDtmImpl
    {
        public UHartDeviceDtmImpln(DtmInfo dtmInfo, object frameInfo, object parentDtmInfo, IUDeviceDtmBOModel deviceModel, IFdtContainer fdtContainer,
            FdtDtmPackage package, ILogger log, uDTMBase.DeviceDtm.UDeviceDtm dtm)
            : base(deviceModel, package, dtm)
        {
        }
    }
}
