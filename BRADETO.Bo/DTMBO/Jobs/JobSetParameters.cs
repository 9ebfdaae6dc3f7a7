/*
 * Writes a tree of DtmVariables into the offline parameters of one device instance through
 * IFdiService, as a job that finishes by completing _AsyncResult. Execute first flattens the tree
 * into _DtmVariableCollection with GetDtmVariableCollection and turns those variables into write
 * specifiers with ToFdiWriteSpecifier. It then runs a chain of asynchronous calls: it takes a
 * lock, writes in the lock callback and releases the lock in the write callback through ExitLock.
 * ExitLock is what completes the job after a lock was taken, so Execute returns before the work is
 * done. Only a null DtmVariables object completes with false; every other early exit or failure
 * completes with true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;

using uFdiDtm.DataContracts;
using uFdiDtm.DeviceBO.Interfaces;

using uDTM.Common;
using uDTM.Common.JobManager;
using uDTM.DataTypes;

namespace BRADETO.Bo.DTMBO.Jobs
{
    public class JobSetParameters : Job
    {
        /// <summary>
        /// Set only when the device model has PackageInfo; otherwise it stays null and is passed as
        /// null to every service call.
        /// </summary>
        private string _InstanceId;
        private DtmVariables _DtmVariables = null;
        private ErrorCallback _ErrorCallback = null;
        /// <summary>
        /// Flat list built by GetDtmVariableCollection; it is only appended to, so it holds the
        /// variables of every level of the tree.
        /// </summary>
        private List<DtmVariable> _DtmVariableCollection = null;
        private IFdiService _FdiServiceClientProxy = null;
        private ILogger _Logger = null;
        /// <summary>
        /// Read for PackageInfo in the constructor and IsActionInProgress in Execute.
        /// </summary>
        private BRADETO.Bo.DTMBO.DeviceModel.DeviceDtmBOModel _DeviceModel = null;
        public JobSetParameters(IJobManager jobManager,
            BRADETO.Bo.DTMBO.DeviceModel.DeviceDtmBOModel deviceModel,
            DtmVariables dtmVariables,
            IFdiService serviceClient,
            ErrorCallback errorCallback,
            ILogger logger) : base(jobManager)
        {
            _DtmVariables = dtmVariables;
            _ErrorCallback = errorCallback;
            _DtmVariableCollection = new List<DtmVariable>();
            _FdiServiceClientProxy = serviceClient;
            _Logger = logger;
            _DeviceModel = deviceModel;
            // Only PackageInfo is checked here; InstanceInfo is dereferenced without a check.
            if (_DeviceModel.PackageInfo != null)
            {
                _InstanceId = deviceModel.PackageInfo.InstanceInfo.InstanceId;
            }
        }
        protected override void Execute()
        {
            // This is the only path on which the job completes with false.
            if (_DtmVariables == null)
            {
                _Logger.Error("JobSetParameters::SetDtmVariables:Failed to load DtmVariables.DtmVariables object is NULL.");
                _AsyncResult.Complete(false);
                return;
            }

            // While another action runs on the device, the job ends as successful without writing
            // anything.
            if (_DeviceModel.IsActionInProgress)
            {
                _AsyncResult.Complete(true);
                return;
            }

            GetDtmVariableCollection(_DtmVariables);
            if (_DtmVariableCollection == null || _DtmVariableCollection.Count == 0)
            {
                _Logger.Error("JobSetParameters::SetDtmVariables:No DtmVariable has been identified");
                _AsyncResult.Complete(true);
                return;
            }

            // Variables whose type is not converted are dropped, so parameters can hold fewer
            // entries than _DtmVariableCollection.
            var parameters = ToFdiWriteSpecifier(_DtmVariableCollection);
            if (parameters == null || parameters.Count == 0)
            {
                _Logger.Error("JobSetParameters::SetDtmVariables:None of the DtmVariables has converted to Write Specifiers.");
                _AsyncResult.Complete(true);
                return;
            }

            try
            {
                // The same node is passed to the lock and to ExitLock so that the lock being
                // released is the one that was taken.
                NodeSpecifier node = new NodeSpecifier("SetParameters", true);
                _FdiServiceClientProxy.BeginInitLock(_InstanceId, node, "SetParameters", new AsyncCallback((result) =>
                {
                    // Tells the catch below whether EndInitLock succeeded: if BeginWrite throws
                    // after the lock was taken, the lock is released, which also completes the
                    // job; if locking failed, the job is completed directly.
                    bool locked = false;
                    try
                    {
                        _FdiServiceClientProxy.EndInitLock(result);
                        locked = true;

                        // Writes into the OfflineParameters edit context, so the values go to the
                        // offline data set and not to the online device data.
                        _FdiServiceClientProxy.BeginWrite(_InstanceId, EditContextReference.OfflineParameters, parameters, false, new AsyncCallback((callBack) =>
                        {
                            try
                            {
                                // Only a null result is logged; the individual WriteResult entries
                                // are not examined, and the job still completes with true.
                                uDTMList<WriteResult> writeResult = _FdiServiceClientProxy.EndWrite(callBack);
                                if (writeResult == null)
                                {
                                    _Logger.Error("JobSetParameters::SetDtmVariables: writeResult is NULL.");
                                }
                                // The lock is released on success and on failure, and in both
                                // cases the job's completion happens inside ExitLock.
                                ExitLock(node);
                            }
                            catch (Exception ex)
                            {
                                _Logger.Exception("JobSetParameters::SetDtmVariables:Exception occured in EndWrite", ex);
                                ExitLock(node);
                            }
                        }), null);
                    }
                    catch (Exception ex)
                    {
                        _Logger.Exception("JobSetParameters::SetDtmVariables:Exception occured in EndInitLock", ex);
                        if (locked)
                            ExitLock(node);
                        else
                            _AsyncResult.Complete(true);
                    }
                }), null);
            }
            catch (Exception ex)
            {
                // Reached only when BeginInitLock throws synchronously, before any lock exists, so
                // there is nothing to release.
                _Logger.Exception($"JobSetParameters::SetDtmVariables: Failed to load dmsGetParameters {ex.Message}", ex);
                _AsyncResult.Complete(true);
            }
        }

        /// <summary>
        /// Releases the lock taken in Execute and always completes the job with true, whether the
        /// release succeeds, EndExitLock throws (the finally block completes it) or BeginExitLock
        /// throws.
        /// </summary>
        private void ExitLock(NodeSpecifier node)
        {
            try
            {
                _FdiServiceClientProxy.BeginExitLock(_InstanceId, node, new AsyncCallback((asyncResult) =>
                {
                    try
                    {
                        _FdiServiceClientProxy.EndExitLock(asyncResult);
                    }
                    catch (Exception ex)
                    {
                        _Logger.Exception("JobSetParameters::ExitLock:Exception occured in EndExitLock", ex);
                    }
                    finally
                    {
                        _AsyncResult.Complete(true);
                    }
                }), null);
            }
            catch (Exception ex)
            {
                _Logger.Exception("JobSetParameters::ExitLock:Exception occured in BeginExitLock", ex);
                _AsyncResult.Complete(true);
            }
        }

        /// <summary>
        /// Maps each variable to a WriteSpecifier according to Variant.DataType and returns an
        /// empty list, never null, when nothing converts. A variable is skipped with a log entry
        /// when it, its Value or its Variant is null, when its type has no conversion, or when
        /// parsing fails.
        /// </summary>
        private uDTMList<WriteSpecifier> ToFdiWriteSpecifier(List<DtmVariable> dtmVariableCollection)
        {
            uDTMList<WriteSpecifier> retList = new uDTMList<WriteSpecifier>();
            if (dtmVariableCollection == null || !(dtmVariableCollection.Count > 0))
            {
                _Logger.Error("JobSetParameters::ToFdiParameters: _DtmVariableCollection is NULL.");
                return retList;
            }
            foreach (DtmVariable dtmVariable in dtmVariableCollection)
            {
                if (dtmVariable != null && dtmVariable.Value != null && dtmVariable.Value.Variant != null)
                {
                    DataValue data = null;
                    switch (dtmVariable.Value.Variant.DataType)
                    {
                        // BOOLEAN is parsed as a byte with the current culture: "1" gives
                        // ByteValue(1), while "true" fails byte.TryParse and the variable is
                        // dropped.
                        case FdtDataType.BOOLEAN:
                            {
                                byte outByte = 0;
                                if (dtmVariable.Value.Variant.NumberData != null)
                                    if (byte.TryParse(dtmVariable.Value.Variant.NumberData.Number, out outByte))
                                    {
                                        data = new ByteValue(outByte);
                                    }
                            }
                            break;
                        case FdtDataType.FLOAT_WITH_UNIT:
                            {
                                float outFloat = 0;
                                if (dtmVariable.Value.Variant.NumberData != null)
                                    if (float.TryParse(dtmVariable.Value.Variant.NumberData.Number, NumberStyles.Float, CultureInfo.InvariantCulture, out outFloat))
                                    {
                                        data = new FloatValue(outFloat);
                                    }
                            }
                            break;
                        case FdtDataType.DOUBLE:
                            {
                                double outDouble = 0.0;
                                if (dtmVariable.Value.Variant.NumberData != null)
                                    if (double.TryParse(dtmVariable.Value.Variant.NumberData.Number, NumberStyles.Float, CultureInfo.InvariantCulture, out outDouble))
                                    {
                                        data = new DoubleValue(outDouble);
                                    }
                            }
                            break;
                        case FdtDataType.INTEGER:
                            {
                                int outInt = 0;
                                if (dtmVariable.Value.Variant.NumberData != null)
                                    if (int.TryParse(dtmVariable.Value.Variant.NumberData.Number, out outInt))
                                    {
                                        data = new IntValue(outInt);
                                    }
                            }
                            break;
                        case FdtDataType.UNSIGNED_INTEGER:
                            {
                                uint outInt = 0;
                                if (dtmVariable.Value.Variant.NumberData != null)
                                    if (uint.TryParse(dtmVariable.Value.Variant.NumberData.Number, out outInt))
                                    {
                                        data = new UIntValue(outInt);
                                    }
                            }
                            break;
                        // ENUMERATED, BITENUMERATED and INDEX leave data null, so these variables
                        // are logged and skipped.
                        case FdtDataType.ENUMERATED:
                            break;
                        case FdtDataType.BITENUMERATED:
                            break;
                        case FdtDataType.INDEX:
                            break;
                        case FdtDataType.ASCII:
                            {
                                // For the string types a StringValue is created even when
                                // StringData is null, so the variable is kept with a null string
                                // instead of being skipped.
                                string outStr = dtmVariable.Value.Variant.StringData == null ? null : dtmVariable.Value.Variant.StringData.String;
                                data = new StringValue(outStr);
                            }
                            break;
                        case FdtDataType.PACKED_ASCII:
                            {
                                string outStr = dtmVariable.Value.Variant.StringData == null ? null : dtmVariable.Value.Variant.StringData.String;
                                data = new StringValue(outStr);
                            }
                            break;
                        case FdtDataType.SPARSE_ENUMERATED:
                            {
                                string outStr = dtmVariable.Value.Variant.StringData == null ? null : dtmVariable.Value.Variant.StringData.String;
                                data = new StringValue(outStr);
                            }
                            break;
                        case FdtDataType.VIEW_STRING:
                            {
                                string outStr = dtmVariable.Value.Variant.StringData == null ? null : dtmVariable.Value.Variant.StringData.String;
                                data = new StringValue(outStr);
                            }
                            break;
                        case FdtDataType.HEX_DATA:
                            {
                                string outStr = dtmVariable.Value.Variant.StringData == null ? null : dtmVariable.Value.Variant.StringData.String;
                                data = new StringValue(outStr);
                            }
                            break;
                        case FdtDataType.UDT:
                            break;
                        case FdtDataType.DATE_TIME:
                            if (dtmVariable.Value.Variant.TimeData != null)
                                data = new DateTimeValue(dtmVariable.Value.Variant.TimeData.Time);
                            break;
                        // DURATION is sent as a DateTimeValue taken from TimeData, the same as
                        // DATE_TIME; a null TimeData drops the variable.
                        case FdtDataType.DURATION:
                            if (dtmVariable.Value.Variant.TimeData != null)
                                data = new DateTimeValue(dtmVariable.Value.Variant.TimeData.Time);
                            break;
                        case FdtDataType.LANG_STRINGS:
                            break;
                        case FdtDataType.FILE_UDT:
                            break;
                        case FdtDataType.XDD:
                            break;
                    }
                    // Unsupported types, types not listed in the switch and failed parses all end
                    // here.
                    if (data == null)
                    {
                        _Logger.Error("JobSetParameters::ToFdiParameters: data is NULL.");
                        continue;
                    }

                    // Each write target is identified by the variable's Name through a
                    // NodeSpecifier built with false, unlike the lock node, which is built with
                    // true.
                    retList.Add(new WriteSpecifier(new NodeSpecifier(dtmVariable.Name, false), data));
                }
                else
                    _Logger.Error("JobSetParameters::ToFdiParameters: dtmVariable is NULL or dtmVariable.Value is null or dtmVariable.Value.Variant is null.");

            }
            return retList;
        }
        
        /// <summary>
        /// Walks the tree depth first: a level's own DtmVariable entries are added before its
        /// DtmVariableList children are visited. For example, a root holding A and B with one child
        /// holding C yields A, B, C.
        /// </summary>
        private void GetDtmVariableCollection(DtmVariables dtmVariables)
        {
            if (dtmVariables == null)
            {
                _Logger.Error("JobSetParameters::GetDtmVariableCollection:failed to load DtmVariables.");
                return;
            }

            foreach (DtmVariable dtmVariable in dtmVariables.DtmVariable)
            {
                _DtmVariableCollection.Add(dtmVariable);
            }
            if (dtmVariables.DtmVariableList != null)
            {
                foreach (DtmVariables dtmVariable in dtmVariables.DtmVariableList)
                {
                    GetDtmVariableCollection(dtmVariable);
                }
            }
        }
 
        /// <summary>
        /// Drops the references to the variables, callback and logger, and clears the flattened
        /// list before releasing it; the service proxy and device model references are kept.
        /// </summary>
        protected override void Dispose(bool isDisposed)
        {
            if (isDisposed)
            {
                if (_DtmVariables != null)
                {
                    _DtmVariables = null;
                }
                if (_ErrorCallback != null)
                {
                    _ErrorCallback = null;
                }
                if (_DtmVariableCollection != null)
                {
                    _DtmVariableCollection.Clear();
                    _DtmVariableCollection = null;
                }
                if (_Logger != null)
                {
                    _Logger = null;
                }
            }
            base.Dispose(isDisposed);
        }
    }
}
