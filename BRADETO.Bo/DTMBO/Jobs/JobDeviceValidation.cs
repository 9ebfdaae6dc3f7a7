/*
 * Runs as a job that asks the FDI service to validate the device type for one instance. It records
 * the result on the shared DeviceDtmBOModel as Fine or Alarm and completes the job with the
 * outcome. The check uses the begin/end pattern with a callback that does all completion work,
 * while Execute blocks on the wait handle returned by the begin call.
 */
using System;
using uDTM.Common;
using uDTM.Common.JobManager;
using uFdiDtm.DataContracts.Exceptions;
using uFdiDtm.DeviceBO.Interfaces;
using uDTM.DataTypes;
using BRADETO.Bo.DTMBO.DeviceModel;

namespace BRADETO.Bo.DTMBO.Jobs
{
    public class JobDeviceValidation : Job
    {
        string _InstanceId;
        private ILogger _Logger = null;
        private IFdiService _FdiClientServiceProxy = null;
        ErrorCallback _ErrorCallBack;
        DeviceDtmBOModel _DeviceModel;
        public JobDeviceValidation(IJobManager jobManager, string instanceId, IFdiService fdiClientService, ErrorCallback errorCallBack, ILogger logger, DeviceDtmBOModel deviceModel)
            : base(jobManager)
            {
                _FdiClientServiceProxy = fdiClientService;
                _Logger = logger;
                _InstanceId = instanceId;
                _ErrorCallBack = errorCallBack;
                _DeviceModel = deviceModel;
            }
          
        /// <summary>
        /// Describes the async operation to be executed for Online Validation
        /// </summary>
        protected override void Execute()
        {
            IAsyncResult result = null;
            try
            {
                // The callback treats a null or empty additional-info string as a valid device.
                // DeviceInfo is set to Fine first and switched to Alarm, logged and reported only
                // when text comes back. The job result is true only in the empty case.
                result = _FdiClientServiceProxy.BeginValidateDeviceType(_InstanceId, (obj) =>
                          {
                              try
                              {
                                  string  addInfo = _FdiClientServiceProxy.EndValidateDeviceType(obj);
                                  _DeviceModel.DeviceInfo = CommunicationStatus.Fine;
                                  if (!String.IsNullOrEmpty(addInfo))
                                  {
                                      _DeviceModel.DeviceInfo = CommunicationStatus.Alarm;
                                      _Logger.Error(string.Format("DeviceValidation::Invalid Device Type code is connected. Additional Info -{0}", addInfo));
                                      _ErrorCallBack(string.Format("Invalid Device Type code is connected. \nAdditional Info - {0}", addInfo));
                                  }
                                  _AsyncResult.Complete(String.IsNullOrEmpty(addInfo));
                              }
                              catch (Exception ex)
                              {
                                  // An exception from EndValidateDeviceType completes the job with
                                  // false and leaves DeviceInfo unchanged.
                                  _Logger.Exception($"JobDeviceValidation ::Execute : Exception  occured {ex.Message}", ex);
                                  _AsyncResult.Complete(false);
                              }
                          }, null);
                result.AsyncWaitHandle.WaitOne();
            }
            catch (Exception ex)
            {
                // Exceptions raised while starting the call or waiting on it also complete the job
                // with false.
                _Logger.Exception($"JobDeviceValidation ::Execute : Exception  occured {ex.Message}", ex);
                _AsyncResult.Complete(false);
            }
        }
    }
}
