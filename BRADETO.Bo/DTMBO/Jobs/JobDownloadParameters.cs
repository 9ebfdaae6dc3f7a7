/*
 * Runs a parameter download to one device instance as a job. Execute creates an online edit
 * context, starts the asynchronous download and subscribes a handler to the dialog requests the
 * service raises while the download runs. The handler answers each request and forwards progress
 * and abort notices to the caller's callbacks. It also collects warning, error and info text in a
 * shared buffer, and error-type requests set a failure flag. When the download ends, its
 * completion callback combines the service result code with that flag to complete the job with
 * true or false, and passes the collected text to the error callback on failure. Dispose
 * unsubscribes the handler and drops the references.
 */
using System;
using System.Linq;
using System.Text;
using uDTM.Common.JobManager;
using uDTM.Common;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Datatypes;
using uDTM.Common.DataContracts;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.UpDownload;
using uFdiDtm.DeviceBO.Interfaces;
using System.Globalization;

namespace BRADETO.Bo.DTMBO.Jobs
{
    public class JobDownloadParameters : uDTM.Common.JobManager.Job
    {
        #region Fields
        private string _InstanceId;
        /// <summary>
        /// Handle of the running download; the cancellation path passes it to Cancel so the service
        /// stops that particular operation.
        /// </summary>
        private IAsyncResult _DownloadOperation;
        private uDTM.Common.ILogger _Log = null;
        private ProgressCallback _ProgressCallBack = null;
        private AbortCallback _AbortCallBack = null;
        private ErrorCallback _ErrorCallback = null;
        private IFdiService _FdiServiceClient = null;
        /// <summary>
        /// Collects one line per warning, error, info or caught exception seen during the download;
        /// it is read in the completion callback and reported only when the download failed and the
        /// text is non-empty.
        /// </summary>
        private StringBuilder _ErrorString = null;
        /// <summary>
        /// Set by Error and AbortRetry requests; it forces a false result even when the service
        /// reports OK.
        /// </summary>
        private bool _IsDownloadFailed = false;
        #endregion

        #region Constructors
        /// <summary>
        /// Only stores the dependencies. Each callback may be null because every use is guarded,
        /// but the log must be non-null since it is called without a check.
        /// </summary>
        public JobDownloadParameters(IJobManager jobManager, string instanceId, IFdiService fdiServiceClient, uDTM.Common.ProgressCallback progressCallback,
            AbortCallback abortCallback, ErrorCallback errorCallback, uDTM.Common.ILogger log)
            : base(jobManager)
        {
            _Log = log;
            _InstanceId = instanceId;
            _ProgressCallBack = progressCallback;
            _AbortCallBack = abortCallback;
            _ErrorCallback = errorCallback;
            _FdiServiceClient = fdiServiceClient;
            _ErrorString = new StringBuilder();
        }
        #endregion

        /// <summary>
        /// Called from execute
        /// Start the download operation
        /// </summary>
        protected override void Execute()
        {
            // Without a service client the job completes with false at once and no handler is
            // subscribed.
            if (_FdiServiceClient == null)
            {
                _Log.Error("JobDownloadParameters:: Execute: _FdiServiceClient is null");
                _AsyncResult.Complete( false);
                return;
            }
            // Subscribed before BeginDownload so that dialog requests raised during the download
            // reach this job.
            _FdiServiceClient.OnHandleUpDownloadDialogRequest += OnHandleUpDownloadDialogRequest;
            IAsyncResult asyncResult = _FdiServiceClient.BeginCreateEditContext(_InstanceId, EditContextReference.OnlineParameters, null, null);
            // Blocks until the edit context exists; the reference the service returns, not the
            // requested one, is what BeginDownload receives.
            EditContextReference replyEditContextReference = _FdiServiceClient.EndCreateEditContext(asyncResult);
            _DownloadOperation = _FdiServiceClient.BeginDownload(_InstanceId, replyEditContextReference, (result) =>
                {
                    try
                    {
                        DownloadResult opResult = _FdiServiceClient.EndDownload(result);
                        // Example: the service returns OK but an Error request arrived earlier, so
                        // the flag is true and the job completes with false, with the buffered
                        // text going to the error callback.
                        if (opResult.ResultCode == StatusCode.OK && _IsDownloadFailed == false)
                        {
                            _AsyncResult.Complete(true);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(_ErrorString.ToString()))
                            {
                                if (_ErrorCallback != null)
                                {
                                    _ErrorCallback(_ErrorString.ToString());
                                }
                            }
                            _AsyncResult.Complete(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from EndDownload or from the error callback still completes
                        // the job, with false, so anything waiting on the job is released.
                        _Log.Exception($"JobDownloadParameters:: Execute: Download Operation Failed {ex.Message}", ex);
                        _AsyncResult.Complete(false);
                    }
                }, null);
        }

        /// <summary>
        /// Runs for each dialog request the service raises during the download, and answers it
        /// through SendUpDownloadDialogResponse using the same instance and transaction id.
        /// </summary>
        private void OnHandleUpDownloadDialogRequest(Guid transactionId, DialogRequest dialogRequest)
        {
            _Log.Info("JobDownloadParameters:: OnHandleUpDownloadDialogRequest (+) OnHandleUpDownloadDialogRequest");

            Action<DialogResponse> sendDialogResponse = (dialogResponse) =>
            {
                _FdiServiceClient.SendUpDownloadDialogResponse(_InstanceId, transactionId, dialogResponse);
            };

            // Once cancellation has been requested on the job, the next request throws here and
            // falls into the first catch, which cancels the download itself.
            try
            {
                // Throw error if Cancel/terminate operation is invoked
                _AsyncResult.ThrowIfCancellationRequested();

                // Handle all dialog request
                switch (dialogRequest.DialogType)
                {
                    case DialogRequestType.Progress:
                        // Set device progress
                        ProgressInfo progressInfo = new ProgressInfo((int)dialogRequest.ProgressInPercent, transactionId)
                        {
                            Message = dialogRequest.Message
                        };
                        // The request is acknowledged before the progress callback runs, so the
                        // reply does not wait on the caller.
                        sendDialogResponse(DialogResponse.Ok);
                        // Application must display download/upload progress status in a progress dialog.
                        if (_ProgressCallBack != null)
                        {
                            _ProgressCallBack(progressInfo);
                        }

                        break;

                    case DialogRequestType.Abort:
                        // This will stop the download activity
                        if (_AbortCallBack != null)
                        {
                            // The caller is told first, then the request is refused with Cancel.
                            _AbortCallBack(new AbortMessage(dialogRequest.Details));
                        }
                        sendDialogResponse(DialogResponse.Cancel);
                        break;

                    case DialogRequestType.Warning:
                    case DialogRequestType.RetryAbort:
                        // Log-style requests carry their text in Message, others in Details; for
                        // example, a Warning with Details "X" adds the line "Warning : X".
                        string warningDetails = dialogRequest.IsLogMessage ? dialogRequest.Message : dialogRequest.Details;
                        string warning = string.Format(CultureInfo.InvariantCulture, "Warning : {0}", warningDetails);
                        FailedParameterList(warning);
                        sendDialogResponse(DialogResponse.Ok);
                        break;

                    case DialogRequestType.Error:
                    case DialogRequestType.AbortRetry:
                        string errorDetails = dialogRequest.IsLogMessage ? dialogRequest.Message : dialogRequest.Details;
                        string errors = string.Format(CultureInfo.InvariantCulture, "Error : {0}", errorDetails);
                        FailedParameterList(errors);
                        sendDialogResponse(DialogResponse.Ok);
                        // Only these two request types set the failure flag; warnings are recorded
                        // but leave the outcome to the result code.
                        _IsDownloadFailed = true;
                        break;

                    case DialogRequestType.Question:
                        // Always say no when questioned during download
                        sendDialogResponse(DialogResponse.No);
                        break;

                    case DialogRequestType.LogInformation:
                        // Info text is buffered only for log messages, and because the buffer is
                        // reported only on failure, it surfaces only alongside a failed download.
                        // The return also skips the closing log line below.
                        if (dialogRequest.IsLogMessage)
                        {
                            string info = string.Format(CultureInfo.InvariantCulture, "Info : {0}", dialogRequest.Message);
                            FailedParameterList(info);
                            sendDialogResponse(DialogResponse.Ok);
                            return;
                        }
                        sendDialogResponse(DialogResponse.Ok);
                        break;

                    default:
                        sendDialogResponse(DialogResponse.Ok);
                        break;
                }
            }
            catch (AsyncOperationCancelledException ex)
            {
                _Log.Exception("JobDownloadParameters:: OnHandleUpDownloadDialogRequest: Failed to DialogType Identification of dialogRequest. {ex.Message}", ex);
                // The stored download handle is cancelled before the request is refused, so
                // EndDownload later reports a non-OK result and the job completes with false.
                FailedParameterList(ex.Message);
                // ABORT THE OPERATION AND RETURN NON-ZERO VALUE IN EndDownload method
                _FdiServiceClient.Cancel(_InstanceId, _DownloadOperation);
                sendDialogResponse(DialogResponse.Cancel);
            }
            catch (Exception ex)
            {
                _Log.Exception("JobDownloadParameters:: Failed to DialogType Identification of dialogRequest. {ex.Message}", ex);
                FailedParameterList(ex.Message);
                // Other exceptions refuse the request but neither cancel the download nor set the
                // failure flag, so the outcome still follows the result code.
                sendDialogResponse(DialogResponse.Cancel);
            }
            _Log.Info("JobDownloadParameters:: OnHandleUpDownloadDialogRequest (-) OnHandleUpDownloadDialogRequest");
        }

        private void FailedParameterList(string errorDetails)
        {
            _ErrorString.AppendLine(errorDetails);
        }

        protected override void Dispose(bool isDisposed)
        {
            if (isDisposed)
            {
                if (_FdiServiceClient != null)
                {
                    // Unsubscribing stops the service from calling the handler after the fields it
                    // uses have been set to null below.
                    _FdiServiceClient.OnHandleUpDownloadDialogRequest -= OnHandleUpDownloadDialogRequest;
                    _FdiServiceClient = null;
                }
                _Log = null;
                _ProgressCallBack = null;
                _AbortCallBack = null;
                _ErrorCallback = null;
                _FdiServiceClient = null;
                _ErrorString = null;
                base.Dispose(isDisposed);
            }
        }
    }
}
