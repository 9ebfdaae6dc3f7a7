/*
 * Compares a device instance's stored offline parameter values with the values read live from the
 * device, and completes the job's async result with an OnlineCompareResult that lists each
 * mismatch. Execute checks the service and the model's online status, then calls
 * GetParameterCollection for the offline context and again for the online context. On first use
 * GetParameterCollection builds the list of parameter node paths by walking UID menu layouts
 * through FilterOfflineParameters and ReadItems, and caches it in the device model. Each read
 * starts with BeginRead and blocks on a pushed DispatcherFrame until the completion callback
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using uDTM.Common;
using uDTM.Common.JobManager;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using System.Windows.Threading;
using uFDI.Infrastructure;
using uDTM.DataTypes;
using uFdiDtm.DataContracts;
using BRADETO.Bo.DTMBO.DeviceModel;

namespace BRADETO.Bo.DTMBO.Jobs
{
    /// <summary>
    /// Job run through the job manager passed to the base class; the outcome is delivered only
    /// through _AsyncResult.Complete, not as a return value.
    /// </summary>
    public class JobOnlineCompare : Job
    {
        #region Private members

        /// <summary>
        /// Node paths of the non-dynamic parameters found by the menu walk; once cached it is the
        /// same list object as the device model's OfflineParameterMap, and both the offline and
        /// online reads are built from it.
        /// </summary>
        private List<string> _OfflineParameters;
        
        /// <summary>
        /// Passed to every BeginRead to choose the device instance being read.
        /// </summary>
        private string _InstanceId;
        /// <summary>
        /// Supplies the online status checked by Execute, the package entry points that pick the
        /// root menu, and the cache of parameter paths.
        /// </summary>
        private BRADETO.Bo.DTMBO.DeviceModel.DeviceDtmBOModel _DeviceModel;

        #endregion

        #region Private interface

        /// <summary>
        /// When null, Execute completes at once with an empty result and GetParameterCollection
        /// returns null.
        /// </summary>
        private uFdiDtm.DeviceBO.Interfaces.IFdiService _FdiService = null;

        private uDTM.Common.ILogger _Log = null;
        private uDTM.Common.ProgressCallback _ProgressCallBack = null;
        private uDTM.Common.AbortCallback _AbortCallBack = null;
        
        #endregion

        #region Constructor


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="jobManager"></param>
        /// <param name="deviceModel"></param>
        /// <param name="fdiService"></param>
        /// <param name="instanceId"></param>
        /// <param name="logger"></param>
        /// <param name="progressCallback"></param>
        /// <param name="abortCallback"></param>
        public JobOnlineCompare(IJobManager jobManager, DeviceDtmBOModel deviceModel,uFdiDtm.DeviceBO.Interfaces.IFdiService fdiService,
                    string instanceId, ILogger logger, ProgressCallback progressCallback, AbortCallback abortCallback)
            : base(jobManager)
        {
            _FdiService = fdiService;
           
            _InstanceId = instanceId;
            _Log = logger;
            _ProgressCallBack = progressCallback;
            _AbortCallBack = abortCallback;
            // Starts empty; FilterOfflineParameters appends to it while walking the menus.
            _OfflineParameters = new List<string>();
            _DeviceModel = deviceModel;
        }

        #endregion

        #region Overridden members

        /// <summary>
        /// Every path through this method calls _AsyncResult.Complete exactly once and then
        /// returns.
        /// </summary>
        protected override void Execute()
        {
            OnlineCompareResult onlineCompareResult = new OnlineCompareResult();
            

            // No service: the result is completed as constructed, with neither a communication
            // error nor a compare result assigned here.
            if (_FdiService == null)
            {
                _AsyncResult.Complete(onlineCompareResult);
                return;
            }


            // Any status other than Online is reported as an IncorrectParameters communication
            // error with a null CompareResult, and no reads are made.
            if (_DeviceModel.DeviceInfo != CommunicationStatus.Online)
            {
                FdtCommunicationError communicationError = new FdtCommunicationError();
                communicationError.CommunicationErrorAttr = CommunicationErrorsEnum.IncorrectParameters;
                communicationError.Tag = "Failed to read dtm instance data set.";

                onlineCompareResult.CommunicationError = communicationError;
                onlineCompareResult.CompareResult = null;
                _AsyncResult.Complete(onlineCompareResult);
                return;

            }
            else
            {
                // The entries list is created up front so mismatches can be appended; if all
                // values match it is dropped again further down.
                onlineCompareResult.CompareResult = new CompareResult() { StatusInformation = new StatusInformation() { EnumeratorEntries = new List<EnumeratorEntry>() } };

                // The offline read runs first, so when nothing is cached yet the menu walk happens
                // here and the online read below reuses the same path list.
                List<InstanceDataParameter> offlineParameters = GetParameterCollection(EditContextReference.OfflineParameters);
                // Having nothing to compare is logged as an error but reported as ValuesEqual,
                // replacing the prepared result with one that carries no status information.
                if (offlineParameters == null || offlineParameters.Count <= 0)
                {
                    _Log.Error("JobOnlineCompare::OnlineCompare: No instance parameters found to compare the data.");
                    onlineCompareResult.CompareResult = new CompareResult() { StatusFlag = CompareStatusFlag.ValuesEqual };
                    _AsyncResult.Complete(onlineCompareResult);
                    return;
                }
                List<InstanceDataParameter> onlineParameters = GetParameterCollection(EditContextReference.OnlineParameters);

                // A null or empty online set means the device read failed, so no comparison is
                // attempted.
                if (onlineParameters == null || onlineParameters.Count <= 0)
                {
                    FdtCommunicationError communicationError = new FdtCommunicationError();
                    communicationError.CommunicationErrorAttr = CommunicationErrorsEnum.IncorrectParameters;
                    communicationError.Tag = "Failed to read dtm instance data set.";

                    onlineCompareResult.CommunicationError = communicationError;
                    onlineCompareResult.CompareResult = null;
                    _AsyncResult.Complete(onlineCompareResult);
                    return;
                    
                }
                foreach (InstanceDataParameter deviceParameter in onlineParameters)
                {
                    // A single Bad status among the online results fails the whole comparison,
                    // even if every other value could be compared.
                    if ((deviceParameter.Value as ReadResult).StatusCode == StatusCode.Bad)
                    {
                        FdtCommunicationError communicationError = new FdtCommunicationError();
                        communicationError.CommunicationErrorAttr = CommunicationErrorsEnum.IncorrectParameters;
                        communicationError.Tag = "Failed to read dtm instance data set.";

                        onlineCompareResult.CommunicationError = communicationError;
                        onlineCompareResult.CompareResult = null;
                        _AsyncResult.Complete(onlineCompareResult);
                        return;
                    }

                }

                // Counts mismatches only, so entries are numbered densely: with offline parameters
                // A, B and C where only B and C differ, B gets index 0 and C gets index 1.
                uint index = 0;
                bool valuesEqual = true;
                foreach (InstanceDataParameter instanceParameter in offlineParameters)
                {
                    if (instanceParameter == null)
                    {
                        continue;
                    }

                    // Matches by exact name, which is the node path of the read request; an
                    // offline parameter with no online counterpart is skipped and does not count
                    // as a difference.
                    var variable = onlineParameters.ToList().Find(S => S.Name.Equals(instanceParameter.Name));
                    if (variable == null)
                    {
                        continue;
                    }
                    // Both sides are compared as ToString text, and a missing value at any level
                    // becomes an empty string, so a parameter with no value on either side counts
                    // as equal.
                    string deviceValue = (variable.Value != null && (variable.Value as ReadResult).Value != null && (variable.Value as ReadResult).Value.Value != null) !=  true  ? string.Empty : ((variable.Value as ReadResult).Value.Value).ToString();
                    string dtmValue = (instanceParameter.Value != null && (instanceParameter.Value as ReadResult).Value != null && (instanceParameter.Value as ReadResult).Value.Value != null) != true ? string.Empty : ((instanceParameter.Value as ReadResult).Value.Value).ToString();
                    if (!deviceValue.Equals(dtmValue))
                    {
                        valuesEqual = false;
                        // For example a stored 5 and a device 7 give the descriptor "Dtm value =
                        // 5, Device value = 7".
                        string valueDescriptors = "Dtm value = " + dtmValue + ", Device value = " + deviceValue;

                        EnumeratorEntry enumeratorEntry = new EnumeratorEntry()
                        {
                            Index = index,
                            Name = instanceParameter.Name,
                            Descriptor = valueDescriptors
                        };


                        onlineCompareResult.CompareResult.StatusInformation.EnumeratorEntries.Add(enumeratorEntry);
                        index++;
                     
                    }

                }

                // With no mismatch the StatusInformation is removed, so the caller gets only the
                // ValuesEqual flag.
                if (valuesEqual)
                {
                    onlineCompareResult.CompareResult.StatusFlag = CompareStatusFlag.ValuesEqual;
                    onlineCompareResult.CompareResult.StatusInformation = null;
                    _Log.Debug("JobOnlineCompare::Compare: Values are equal");
                }
                else
                {
            
                        // On this path the populated entries list stays in StatusInformation for
                        // the caller.
                        _Log.Debug("JobOnlineCompare::Compare: Values are not equal");
                    
                }

                _AsyncResult.Complete(onlineCompareResult);


            }
        }


        /// <summary>
        /// Get the parameter collection for the specified edit context.
        /// </summary>
        /// <param name="editContextRef"></param>
        /// <returns></returns>
        private List<InstanceDataParameter> GetParameterCollection(EditContextReference editContextRef)
        {
            // Filled inside the read callback; returned empty when there are no requests or the
            // read yields nothing, and null only when the service is missing.
            List<InstanceDataParameter> parameters = new List<InstanceDataParameter>();
            if (_FdiService == null)
            {
                _Log.Error("JobOnlineCompare::GetParameterCollection:Failed to get Parameter Collection. FDA Configuration Object is null");
                return null;
            }

            // Holds the calling thread in a nested dispatcher loop until the asynchronous read's
            // callback clears Continue.
            DispatcherFrame dsframe = new DispatcherFrame();

            try
            {
                // The same flag is passed into every NodeSpecifier, so the same node paths are
                // read from either the offline or the online context.
                bool useOnline = false;
                if (editContextRef == EditContextReference.OnlineParameters)
                {
                    useOnline = true;
                }

                // A null map means the paths have not been collected yet; the walk starts at the
                // legacy offline root when any package entry point's path contains it, otherwise
                // at the regular offline root.
                if (_DeviceModel.OfflineParameterMap == null)
                {
                    uDTMList<ReadSpecifier> readspecifiers = new uDTMList<ReadSpecifier>();
                    if (_DeviceModel.PackageInfo != null && _DeviceModel.PackageInfo.InstanceInfo != null && _DeviceModel.PackageInfo.InstanceInfo.EntryPoints != null
                                    && _DeviceModel.PackageInfo.InstanceInfo.EntryPoints.Any(item => item.NodePath.Contains("/Legacy_offline_root_menu/UID")))
                    {
                        readspecifiers.Add(new ReadSpecifier(new NodeSpecifier("/Legacy_offline_root_menu/UID", false), AttributeType.Value));
                    }
                    else
                    {
                        readspecifiers.Add(new ReadSpecifier(new NodeSpecifier("/offline_root_menu/UID", false), AttributeType.Value));
                    }
                    FilterOfflineParameters(readspecifiers, useOnline);
                    // Only a non-empty result is cached, so an empty walk is tried again on the
                    // next call.
                    if (_OfflineParameters.Count > 0)
                        _DeviceModel.OfflineParameterMap = _OfflineParameters;
                }
                else
                {
                    // Reuses the cached list object itself.
                    _OfflineParameters = _DeviceModel.OfflineParameterMap;
                }

              
                uDTMList<ReadSpecifier> readRequests = new uDTMList<ReadSpecifier>();
                foreach (var parameter in _OfflineParameters)
                {
                    if (parameter == null)
                    {
                        continue;
                    }
                    NodeSpecifier node = new NodeSpecifier(parameter, useOnline);
                    readRequests.Add(new ReadSpecifier(node, AttributeType.Value));
                }

                // Without any paths there is nothing to read, and the empty list is returned
                // without starting a read.
                if (readRequests.Count == 0)
                {
                    return parameters;
                }

                if (readRequests.Count > 0)
                {
                    // The callback builds the parameters and must end the frame, because the
                    // PushFrame call below does not return until it does.
                    _FdiService.BeginRead(_InstanceId, editContextRef, readRequests, false, 1000, (result) =>
                    {
                        try
                        {
                            uDTMList<ReadResult> readResult = null;

                           
                                readResult = _FdiService.EndRead(result);
                            if (readResult != null && readResult.Count > 0)
                            {
                                // Pairs each non-null request with the result at the same
                                // position; results are taken to come back in request order.
                                int index = 0;

                                foreach (var request in readRequests)
                                {
                                    if (request == null)
                                    {
                                        continue;
                                    }

                                    InstanceDataParameter parameter = new InstanceDataParameter();

                                    parameter.Name = request.Node.NodePath;
                                    parameter.Value = readResult[index];
                                    parameters.Add(parameter);

                                    index++;
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            _Log.Exception("JobOnlineCompare::GetParameterCollection:Failed to get Parameters, exception occured", ex);
                        }
                        finally
                        {
                            // Runs even when EndRead throws, so the nested loop is always
                            // released.
                            dsframe.Continue = false;
                        }

                    }, null);

                    // Returns only after the callback sets Continue to false; parameters is
                    // complete by then.
                    Dispatcher.PushFrame(dsframe);
                }
               
            }
            catch (Exception ex)
            {
                // Logged only; whatever parameters were collected, possibly none, are still
                // returned.
                _Log.Exception("JobOnlineCompare::GetParameterCollection:Failed to get Parameters, exception occured", ex);
              
                dsframe.Continue = false;
            }
            return parameters;
        }


        /// <summary>
        /// This function filters the offline parameters recursively.
        /// </summary>
        /// <param name="readspecifiers"></param>
        /// <param name="useOnline"></param>
        private void FilterOfflineParameters(uDTMList<ReadSpecifier> readspecifiers, bool useOnline)
        {
            // Collects the menu references found at this level so they are read together on the
            // next recursion, one level of the menu tree per call.
            uDTMList<ReadSpecifier> readspecifiersList = new uDTMList<ReadSpecifier>();

            // ReadItems always reads in the offline edit context, whatever useOnline is.
            uDTMList<ReadResult> readResult = ReadItems(readspecifiers);
            // A failed read ends the walk below this level; paths already appended stay in
            // _OfflineParameters.
            if (readResult == null)
            {
                return;

            }

            foreach (ReadResult result in readResult)
            {
                // Only results with status Ok and a non-null string value can hold a layout, so
                // every other result is skipped.
                if (result.StatusCode != StatusCode.Ok || result.Value == null || !(result.Value is StringValue) || result.Value.Value == null)
                {
                    continue;
                }

                UidLayoutInformation information = Serializer<UidLayoutInformation>.Deserialize(result.Value.Value.ToString());
                if (information == null)
                {
                    continue;
                }

                // Only menu layouts are walked; any other item type in the layout adds nothing.
                if (information.Item != null && (information.Item is MenuT))
                {
                    MenuT menu = information.Item as MenuT;

                    if (menu != null && menu.ItemList != null)
                    {

                        foreach (var item in menu.ItemList)
                        {
                            // Parameters whose class text contains the DYNAMIC name are left out
                            // of the compare list; for example, a menu holding parameter P1 and a
                            // reference to menu M adds P1 here and reads M on the next level.
                            if (item != null && item is ParameterT && !(item as ParameterT).Class.ToString().Contains(ParameterClassT.DYNAMIC.ToString()))
                            {
                                _OfflineParameters.Add((item as ParameterT).NodePath);
                                continue;
                            }
                            else if (item != null && item is MenuReferenceT)
                            {
                                // Built with useOnline, the same flag this level was called with.
                                readspecifiersList.Add(new ReadSpecifier(new NodeSpecifier((item as MenuReferenceT).NodePath, useOnline), AttributeType.Value));
                            }
                        }
                    }
                }

            }

            // The recursion stops when a level yields no menu references.
            if (readspecifiersList != null && readspecifiersList.Count > 0)
            {
                FilterOfflineParameters(readspecifiersList, useOnline);
            }
        }


        /// <summary>
        /// Reads a collection of attributes of the underlying node.
        /// </summary>
        /// <param name="readRequests">The requests.</param>
        /// <returns>The results.</returns>
        private uDTMList<ReadResult> ReadItems(uDTMList<ReadSpecifier> readRequests)
        {
            // Stays null if the read fails, which callers treat as nothing to walk.
            uDTMList<ReadResult> readResult = null;
            DispatcherFrame dsframe = new DispatcherFrame();
            try
            {
                // The callback stores the results and then ends the frame so the PushFrame below
                // returns.
                _FdiService.BeginRead(_InstanceId, EditContextReference.OfflineParameters, readRequests, true, 1000, (result) =>
                    {
                        try
                        {
                            readResult = _FdiService.EndRead(result);
                        }
                        catch (Exception ex)
                        {
                            _Log.Error(String.Format("JobOnlineCompare::ReadItems:Failed to process the End Read, exception occured {0}", ex.ToString()));
                        }

                        // Reached whether or not EndRead threw, because the catch above does not
                        // rethrow.
                        dsframe.Continue = false;
                    }, null);
            }
            catch (Exception ex)
            {
                _Log.Error(String.Format("JobOnlineCompare::ReadItems:Failed to process the Begin Read, exception occured {0}", ex.ToString()));
                // Clearing Continue before PushFrame keeps the call below from waiting on a
                // callback that was never scheduled.
                dsframe.Continue = false;
            }

            // Blocks in a nested dispatcher loop until the frame's Continue is cleared, then
            // returns the stored results.
            Dispatcher.PushFrame(dsframe);
            return readResult;
        }


        /// <summary>
        /// This method is called when the job is getting disposed
        /// </summary>
        /// <param name="isDisposed"></param>
        protected override void Dispose(bool isDisposed)
        {
            // The logger and callbacks are released only when disposing explicitly; base cleanup
            // runs in both cases.
            if (isDisposed)
            {
                //Release resource that should be released when were disposing
                _Log = null;
                _ProgressCallBack = null;
                _AbortCallBack = null;
            }

            base.Dispose(isDisposed);
        }
        #endregion
    }
}
