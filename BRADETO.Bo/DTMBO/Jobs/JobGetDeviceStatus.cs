/*
 * Reads a device's health status as a job by running the GetHealthStatus action while holding a
 * lock on it. Execute prepares a starting status, then chains asynchronous calls: lock the action
 * node, invoke the action, map its integer result to a status flag, release the lock, and complete
 * the job with the status configuration. Failures inside these callbacks are logged, and the chain
 * still releases the lock and completes with whatever status has been set, the starting one
 * included. Lock release runs on its own, and its errors are only logged.
 */
using System;
using uDTM.Common.DataContracts;
using uDTM.Common.JobManager;
using uDTM.DataTypes;
using uFdiDtm.DataContracts;
using uFdiDtm.DeviceBO.Interfaces;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uDTM.Common;

namespace BRADETO.Bo.DTMBO.Jobs
{
    public class JobGetDeviceStatus : Job
    {
        #region Fields
        /// <summary>
        /// Device instance ID
        /// </summary>
        private string _InstanceId;

        private IFdiService _FdiService = null;
        private ILogger _Log = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Only keeps references; nothing runs until the job manager calls Execute.
        /// </summary>
        public JobGetDeviceStatus(IJobManager jobManager, string instanceId, IFdiService fdiService, ILogger logger)
            : base(jobManager)
        {
            _InstanceId = instanceId;
            _FdiService = fdiService;
            _Log = logger;
        }
        #endregion

        /// <summary>
        /// This method is invoked by the JobManager when the job is executed
        /// </summary>
        protected override void Execute()
        {           
            DeviceStatusConfiguration deviceStatusConfig = new DeviceStatusConfiguration();
            deviceStatusConfig.DtmDeviceStatus = new DtmDeviceStatus();

            // Collect_Diagnostic is the starting status, and it is returned unchanged if the
            // action yields no usable value or throws.
            deviceStatusConfig.DtmDeviceStatus = deviceStatusConfig.DtmDeviceStatus.GetDtmDeviceStatus(StatusFlag.Collect_Diagnostic, BooleanType.True, string.Empty, string.Empty);
            // The same node is used for the lock, the action and the release, so the release
            // targets exactly what was locked.
            NodeSpecifier node = new NodeSpecifier("/ActionSet/GetHealthStatus", true);
            _FdiService.BeginInitLock(_InstanceId, node, "GetHealthStatus", (result) =>
            {
                try
                {
                    // A failed lock is only logged; the action is invoked anyway.
                    _FdiService.EndInitLock(result);
                }
                catch (Exception ex)
                {
                    _Log.Exception("uFDIDTM::UpdateDeviceStatus:Exception occured in EndInitLock", ex);
                }

                try
                {
                    _FdiService.BeginInvokeAction(_InstanceId, EditContextReference.OnlineParameters, Guid.NewGuid(), node, (resultCallback) =>
                    {
                        try
                        {
                            DataValue dataValue = _FdiService.EndInvokeAction(resultCallback);
                            // A null result, a null payload or an Invalid type keeps the starting
                            // status.
                            if (dataValue != null && dataValue.Value != null && dataValue.DataType != DataType.Invalid)
                            {
                                // Convert.ToInt32 accepts numeric or numeric-string payloads; one
                                // it cannot convert throws, is caught below, and leaves the
                                // starting status in place.
                                StatusFlag flag = GetDeviceStatusFlag(Convert.ToInt32(dataValue.Value));
                                deviceStatusConfig.DtmDeviceStatus = deviceStatusConfig.DtmDeviceStatus.GetDtmDeviceStatus(flag, BooleanType.True, string.Empty, string.Empty);
                            }
                            else
                            {
                                _Log.Error("JobGetDeviceStatus::Execute::Failed to get the device status, return value as null");
                            }
                        }
                        catch (Exception ex)
                        {
                            _Log.Exception("uFDIDTM::UpdateDeviceStatus:Exception occured in EndInvokeAction", ex);
                        }
                        finally
                        {
                            // The finally releases the lock and completes the job whether or not
                            // the mapping succeeded; the release is only started, not awaited,
                            // before completion.
                            DeviceStatusExitLock(node);
                            _AsyncResult.Complete( deviceStatusConfig);
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    // Covers a synchronous failure to start the action, doing the release and
                    // completion that the invoke callback would otherwise do.
                    _Log.Exception("uFDIDTM::UpdateDeviceStatus:Exception occured in BeginInvokeAction", ex);
                    DeviceStatusExitLock(node);
                    _AsyncResult.Complete(deviceStatusConfig);
                }
            }, null);
        }

        #region PrivateMethods
        /// <summary>
        /// The release runs without waiting: errors from starting or finishing it are logged and
        /// never reach the caller.
        /// </summary>
        private void DeviceStatusExitLock(NodeSpecifier node)
        {
            try
            {
                _FdiService.BeginExitLock(_InstanceId, node, (asyncResult) =>
                {
                    try
                    {
                        _FdiService.EndExitLock(asyncResult);
                    }
                    catch (Exception ex)
                    {
                        _Log.Exception("uFDIDTM::UpdateDeviceStatus:Exception occured in EndExitLock", ex);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("uFDIDTM::UpdateDeviceStatus:Exception occured in BeginExitLock", ex);
            }
        }

        /// <summary>
        /// This method will calculate Device status flag
        /// </summary>
        /// <param name="status">Device return status</param>
        /// <returns>Status Flag</returns>
        private StatusFlag GetDeviceStatusFlag(int status)
        {
            // Example: a result of 3 gives Warning, 1 gives Collect_Diagnostic, 5 gives
            // Error_Condition, and 6 or -1 fall through to Failed.
            switch (status)
            {
                case 0:
                case 2:
                case 3:
                case 4:
                    return StatusFlag.Warning;

                case 1:
                    return StatusFlag.Collect_Diagnostic;

                case 5:
                    return StatusFlag.Error_Condition;

                default:
                    return StatusFlag.Failed;
            }
        }
        #endregion

        protected override void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                // Only the logger reference is cleared here; the service reference is left as it
                // is.
                if (_Log != null)
                {
                    _Log = null;
                }
            }
            base.Dispose(isDisposable);
        }
    }
}
