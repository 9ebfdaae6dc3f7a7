/*
 * Uploads the online parameters of one device instance into a new edit context and answers the
 * dialog requests the service raises during the upload. Execute subscribes to
 * OnHandleUpDownloadDialogRequest, creates the edit context and starts the upload, whose callback
 * completes _AsyncResult. While the upload runs, the handler answers each request and appends
 * warning, error, info and exception text to _ErrorString. An error or retry request also sets
 * _IsUploadFailed. The job succeeds only when the upload result is GOOD and no such request
 * arrived; otherwise the collected text goes to _ErrorCallback. Dispose removes the subscription.
 */
using System;
using System.Text;

using uFDI.Infrastructure.DeviceAccess;

using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.UpDownload;
using uFdiDtm.DeviceBO.Interfaces;

using uDTM.Common;
using uDTM.Common.DataContracts;
using uDTM.Common.JobManager;

namespace BRADETO.Bo.DTMBO.Jobs
{
    public class JobUploadParameters : Job
    {
        string _InstanceId;
        /// <summary>
        /// Kept so that the dialog handler can pass this operation to Cancel when the job is
        /// cancelled mid-upload.
        /// </summary>
        IAsyncResult _UploadOperation;
        ILogger _Log = null;
        ProgressCallback _ProgressCallBack = null;
        AbortCallback _AbortCallBack = null;
        ErrorCallback _ErrorCallback = null;
        IFdiService _FdiServiceClient = null;
        /// <summary>
        /// Collects one line per recorded dialog message or handler exception and is passed to
        /// _ErrorCallback when the upload fails.
        /// </summary>
        StringBuilder _ErrorString = null;
        /// <summary>
        /// Set by error and retry dialog requests; it makes the job fail even when the upload
        /// itself reports GOOD.
        /// </summary>
        bool _IsUploadFailed = false;

        public JobUploadParameters(IJobManager jobManager,
            string instanceId,
            IFdiService fdiServiceClient,
            ProgressCallback progressCallback,
            AbortCallback abortCallback,
            ErrorCallback errorCallback,
            ILogger log) : base(jobManager)
        {
            _Log = log;
            _InstanceId = instanceId;
            _ProgressCallBack = progressCallback;
            _AbortCallBack = abortCallback;
            _ErrorCallback = errorCallback;
            _FdiServiceClient = fdiServiceClient;
            _ErrorString = new StringBuilder();
        }
        protected override void Execute()
        {
            if (_FdiServiceClient == null)
            {
                _Log.Error("JobUploadParameters:: Execute: _FdiServiceClient is null");
                _AsyncResult.Complete(false);
                return;
            }
            // Subscribed before the upload starts so that dialogs raised during the upload reach
            // this job; Dispose unsubscribes.
            _FdiServiceClient.OnHandleUpDownloadDialogRequest += OnHandleUpDownloadDialogRequest;
            // End is called right after Begin, so the edit context is obtained before the upload
            // starts; these calls are outside the try block, so their exceptions are neither
            // logged nor turned into a completion here.
            var asyncResult = _FdiServiceClient.BeginCreateEditContext(_InstanceId, EditContextReference.OnlineParameters, null, null);
            var editContextReference = _FdiServiceClient.EndCreateEditContext(asyncResult);

            try
            {
                _UploadOperation = _FdiServiceClient.BeginUpload(_InstanceId, editContextReference, new AsyncCallback((result) =>
                {
                    try
                    {
                        UploadResult uploadResult = _FdiServiceClient.EndUpload(result);
                        if (uploadResult.ResultCode == StatusCode.GOOD && !_IsUploadFailed)
                        {
                            _AsyncResult.Complete(true);
                        }
                        else
                        {
                            // The callback runs only when some text was collected; a non-GOOD
                            // result with no dialog messages completes with false without calling
                            // it.
                            if (_ErrorCallback != null && !string.IsNullOrEmpty(_ErrorString.ToString()))
                            {
                                _ErrorCallback(_ErrorString.ToString());
                            }
                            _AsyncResult.Complete(false);
                        }

                    }
                    catch (Exception e)
                    {
                        _Log.Exception($"JobUploadParameters:: Execute: Failed to upload result {e.Message}", e);
                        _AsyncResult.Complete(false);
                    }
                }), null);
            }
            catch (System.Exception e)
            {
                _Log.Exception($"JobUploadParameters:: Execute: Failed to upload result {e.Message}", e);
                _AsyncResult.Complete(false);
            }
        }

        /// <summary>
        /// Every request gets a response through sendDialogResponse. Cancellation is checked first:
        /// on a cancelled job, the catch records the message, cancels the upload and answers IGNORE
        /// instead of handling the request.
        /// </summary>
        private void OnHandleUpDownloadDialogRequest(Guid transactionId, DialogRequest dialogRequest)
        {
            Action<DialogResponse> sendDialogResponse = (dialogResponse) =>
            {
                _FdiServiceClient.SendUpDownloadDialogResponse(_InstanceId, transactionId, dialogResponse);
            };
            try
            {
                _AsyncResult.ThrowIfCancellationRequested();
                switch (dialogRequest.DialogType)
                {
                    case DialogRequestType.DL_PROGRESS:
                        {
                            var progressInfo = new ProgressInfo((int)dialogRequest.ProgressInPercent, transactionId)
                            {
                                Message = dialogRequest.Message
                            };
                            // The service gets its response before the progress callback runs, so
                            // a slow callback does not hold up the upload.
                            sendDialogResponse(DialogResponse.CONTINUE);
                            if (_ProgressCallBack != null)
                            {
                                _ProgressCallBack(progressInfo);
                            }
                            break;
                        }
                    case DialogRequestType.DL_ABORT:
                        {
                            if (_AbortCallBack != null)
                            {
                                // The abort is reported to the caller, and IGNORE is sent as the
                                // response.
                                _AbortCallBack(new AbortMessage(dialogRequest.Details));
                            }
                            sendDialogResponse(DialogResponse.IGNORE);
                            break;
                        }
                    case DialogRequestType.DL_WARNING:
                    case DialogRequestType.DL_PROCEED_CANCEL:
                        {
                            // A log message carries its text in Message; otherwise the text is
                            // taken from Details.
                            string message = dialogRequest.IsLogMessage ? dialogRequest.Message : dialogRequest.Details;
                            string errorDetails = string.Format("Warning : {0}", message);
                            FailedParameterList(errorDetails);
                            sendDialogResponse(DialogResponse.CONTINUE);
                            break;
                        }
                    case DialogRequestType.DL_ERROR:
                    case DialogRequestType.DL_RETRY_CANCEL:
                        {
                            string message = dialogRequest.IsLogMessage ? dialogRequest.Message : dialogRequest.Details;
                            string errorDetails = string.Format("Error : {0}", message);
                            FailedParameterList(errorDetails);
                            sendDialogResponse(DialogResponse.CONTINUE);
                            // Unlike warnings, errors also mark the upload as failed, but the
                            // service is still told to continue.
                            _IsUploadFailed = true;
                        }
                        break;
                    case DialogRequestType.USELECTRONIC_SIGNATURE:
                        {
                            // Electronic signature requests are always answered with CANCEL.
                            sendDialogResponse(DialogResponse.CANCEL);
                            break;
                        }
                    case DialogRequestType.DL_INFO:
                        {
                            // Info text is recorded only for log messages; either way the response
                            // is CONTINUE.
                            if (dialogRequest.IsLogMessage)
                            {
                                string errorDetails = string.Format("Info : {0}", dialogRequest.Message);
                                FailedParameterList(errorDetails);
                                sendDialogResponse(DialogResponse.CONTINUE);
                                break;
                            }
                            sendDialogResponse(DialogResponse.CONTINUE);
                            break;
                        }
                    default:
                        sendDialogResponse(DialogResponse.CONTINUE);
                        break;
                }
            }
            catch (AsyncOperationCancelledException ex)
            {
                _Log.Exception("JobUploadParameters:: Execute: Exception occured {ex.Message}", ex);
                FailedParameterList(ex.Message);
                _FdiServiceClient.Cancel(_InstanceId, _UploadOperation);
                sendDialogResponse(DialogResponse.IGNORE);
            }
            catch (Exception ex)
            {
                _Log.Exception("JobUploadParameters:: Execute: Exception occured {ex.Message}", ex);
                FailedParameterList(ex.Message);
                sendDialogResponse(DialogResponse.IGNORE);
            }
        }

        /// <summary>
        /// Appends each entry as its own line, so several messages reach _ErrorCallback as one text
        /// with one message per line.
        /// </summary>
        private void FailedParameterList(string errorDetails)
        {
            _ErrorString.AppendLine(errorDetails);         
        }

        /// <summary>
        /// Unsubscribing stops the service from calling the handler on a disposed job; when
        /// isDisposed is false, nothing is released and base.Dispose is not called.
        /// </summary>
        protected override void Dispose(bool isDisposed)
        {
            if (isDisposed)
            {
                if (_FdiServiceClient != null)
                {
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
