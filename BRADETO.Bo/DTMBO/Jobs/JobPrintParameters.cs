/*
 * Builds a printable report of device parameters as a tree of DocumentVariables. The job reads a
 * print definition from an XML file beside the running assembly and picks the entry whose ID
 * matches the function call ID. It then creates one child node per print group, with one variable
 * per print item. For each item, ReadParameterValue reads the value through the FDI service and
 * blocks until its callback has filled the variable, reporting progress as it goes. That callback
 * then starts separate label, description, enumeration, range and unit reads, each writing its own
 * fields into the same variable when its reply arrives. The finished tree, an empty one, or null
 * is handed back through the inherited _AsyncResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using System.Xml.Serialization;
using uDTM.Common;
using uDTM.Common.DataContracts;
using uDTM.Common.JobManager;
using uDTM.DataTypes;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.Common;
using uFdiDtm.DataContracts;
using uFdiDtm.DeviceBO.Common;
using uFdiDtm.DeviceBO.Interfaces;

namespace BRADETO.Bo.DTMBO.Jobs
{
    public class JobPrintParameters : Job
    {
        #region Private Fields

        /// <summary>
        /// Device instance identifier passed to every BeginRead, so all reads target the same
        /// instance.
        /// </summary>
        private string _InstanceId;

        /// <summary>
        /// Matched against Print.ID in the report XML to select which print definition to build.
        /// </summary>
        private int _FuncCallId;

        /// <summary>
        /// Offline selects the offline parameter edit context and an offline node specifier; any
        /// other mode is treated as online.
        /// </summary>
        private OperationMode _OperationMode;

        private string _ApplicationDomain = string.Empty;

        /// <summary>
        /// Invoked once per value read with a percentage computed from the items read so far.
        /// </summary>
        private ProgressCallback _ProgressCallback = null;

        private AbortCallback _AbortCallback = null;

        /// <summary>
        /// Every parameter read, both the value read and the attribute reads it triggers, goes
        /// through this proxy.
        /// </summary>
        private IFdiService _ServiceClientProxy = null;

        private ILogger _Logger = null;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Only stores its arguments; no report file is touched and no read is started until the
        /// job manager runs Execute.
        /// </summary>
        public JobPrintParameters(IJobManager jobManager, string instanceId, int funcCallId, IFdiService serviceClientProxy,
                                  OperationMode operationMode, ILogger logger,
                                  ProgressCallback progressCallback, AbortCallback abortCallback,
                                  ErrorCallback errorCallback) : base(jobManager)
        {
            _InstanceId = instanceId;
            _FuncCallId = funcCallId;
            _ServiceClientProxy = serviceClientProxy;
            _OperationMode = operationMode;
            _ProgressCallback = progressCallback;
            _AbortCallback = abortCallback;
            _Logger = logger;
        }

        #endregion Public Constructors

        #region Job overrides

        /// <summary>
        /// Overrided to build the print report.
        /// </summary>
        protected override void Execute()
        {
            // Result tree root; it is completed as-is, without a name or children, when no report
            // folder or XML file is found.
            DocumentVariables documentVariables = new DocumentVariables();

            string reportPath = string.Empty;

            // The report folder is resolved relative to the assembly's own location, not the
            // process working directory.
            string dtmDirPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // A missing folder is not an error: the job completes with the empty root instead of
            // null.
            if (!Directory.Exists(Path.Combine(dtmDirPath, "AppData", "Report")))
            {
                _AsyncResult.Complete(documentVariables);
                return;
            }

            var files = Directory.GetFiles(Path.Combine(dtmDirPath, "AppData", "Report"));

            if (files.Count() != 0)
            {
                // Extension matching uses ordinal string equality, so "report.XML" is not picked
                // up; among several .xml files the first returned by the file system wins.
                reportPath = files.Where(package => Path.GetExtension(package).Equals(".xml")).FirstOrDefault();

                if (!string.IsNullOrEmpty(reportPath))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Report));

                    object objData;
                    using (TextReader reader = new StreamReader(reportPath))
                    {
                        objData = serializer.Deserialize(reader);
                    }

                    var report = objData as Report;

                    // Only the first print definition with a matching ID is used; duplicates with
                    // the same ID are ignored.
                    uFdiDtm.DeviceBO.Common.Print print = report.Print.ToList().Where(P => P.ID == _FuncCallId).FirstOrDefault();

                    // Unlike the missing-file cases above, a missing definition completes the job
                    // with null, so callers see two different "nothing" results.
                    if (print == null || print.PrintGroup == null)
                    {
                        _Logger.Error(string.Format("JobPrintParameters:Execute:Unable to find the print definition for function ID {0}", _FuncCallId.ToString()));
                        _AsyncResult.Complete(null);
                        return;
                    }

                    documentVariables.Name = print.Label;

                    // numOfItems counts completed value reads and printItemcount is the progress
                    // denominator; both are passed by ref through every ReadParameterValue call.
                    int numOfItems = 0, printItemcount = 0;

                    List<PrintItem> printItems = new List<PrintItem>();

                    // Groups are flattened first only to count all items before any read starts,
                    // giving the progress calculation its denominator.
                    foreach (PrintGroup printGroup in print.PrintGroup)
                    {
                        foreach (PrintItem printItem in printGroup.PrintItem)
                        {
                            printItems.Add(printItem);
                        }
                    }

                    printItemcount = printItems.Count;

                    // A definition whose groups all have no items completes with null rather than
                    // an empty report.
                    if (printItemcount == 0)
                    {
                        _Logger.Error(string.Format("JobPrintParameters:Execute:No Print Items available in the Print {0}", _FuncCallId.ToString()));
                        _AsyncResult.Complete(null);
                        return;
                    }
                    documentVariables.ChildDocumentVariables = new List<DocumentVariables>();

                    // The device icon path is built from the assembly folder; existence of the
                    // file is not checked here.
                    documentVariables.GraphicReference = new List<GraphicReference>
                    {
                        new GraphicReference {
                            Path = Path.Combine(dtmDirPath, @"Package\Resources\Device.ico")
                        }
                    };

                    // Second pass over the same groups builds the output: one child
                    // DocumentVariables per group, labelled with the group label.
                    foreach (PrintGroup printGroup in print.PrintGroup)
                    {
                        DocumentVariables childDocumentVariables = new DocumentVariables();
                        childDocumentVariables.Name = printGroup.Label;
                        childDocumentVariables.DocumentVariable = new List<DocumentVariable>();

                        foreach (PrintItem printItem in printGroup.PrintItem)
                        {
                            DocumentVariable documentVariable = new DocumentVariable();
                            string context = printItem.Name;

                            // Items without a name cannot be read, so they are skipped and removed
                            // from the denominator. Example: 4 items with the third unnamed give
                            // progress 25, 50, then 100 instead of stopping at 75.
                            if (context == null)
                            {
                                printItemcount--;
                                continue;
                            }

                            // Chosen per item from the same mode, so all items in one report use
                            // the same edit context.
                            EditContextReference editContextRef = _OperationMode == OperationMode.Offline ?
                                                                 EditContextReference.OfflineParameters : EditContextReference.OnlineParameters;

                            // Blocks until this item's value callback has finished, so items are
                            // read strictly one after another in document order.
                            ReadParameterValue(printItem.Name, documentVariable, editContextRef, ref numOfItems, ref printItemcount);

                            childDocumentVariables.DocumentVariable.Add(documentVariable);
                        }
                        documentVariables.ChildDocumentVariables.Add(childDocumentVariables);
                    }

                    // Completes after every value read has returned, but the label, description,
                    // enumeration, range and unit reads started by those callbacks are not waited
                    // for here.
                    _AsyncResult.Complete(documentVariables);
                }
                else
                {
                    _AsyncResult.Complete(documentVariables);
                }
            }
            else
            {
                _AsyncResult.Complete(documentVariables);
            }
        }

        #endregion Job overrides

        #region ReadParameter

        /// <summary>
        /// Reads the value attribute of one parameter and fills documentVariable from it, then
        /// starts the attribute reads for the same node. Progress counters come in by ref and are
        /// written back after the callback has run.
        /// </summary>
        private void ReadParameterValue(string name, DocumentVariable documentVariable, EditContextReference editContextRef, ref int numOfItems, ref int printItemcount)
        {
            // Ref parameters cannot be used inside an anonymous method in C#, so the counters are
            // copied into locals that the callback captures and copied back at the end.
            int numOfItem = numOfItems;

            int numOfPrintItems = printItemcount;

            // Matches the edit context choice in Execute: anything except Offline counts as online
            // for the node specifier.
            bool isOnline = _OperationMode != OperationMode.Offline;

            uDTMList<ReadSpecifier> specifierCollection = new uDTMList<ReadSpecifier>();

            // A single specifier is sent, so the callback reads the answer from the first entry of
            // the result list.
            specifierCollection.Add(new ReadSpecifier(new NodeSpecifier(name, isOnline), AttributeType.Value));

            // The frame stays pushed until the callback sets Continue to false, which every path
            // through the callback does.
            var frame = new DispatcherFrame();

            var serviceResult = _ServiceClientProxy.BeginRead(_InstanceId, editContextRef, specifierCollection, true, 0,
            delegate(IAsyncResult result)
            {
                FdiResponse readResult = new FdiResponse()
                {
                    InvokeId = Guid.NewGuid().ToString(),

                    ResponseType = FdiResponseTypes.ItemValueResultCollection
                };

                try
                {
                    // Counter is incremented before the read result is checked, so failed reads
                    // still advance progress.
                    numOfItem += 1;

                    // Example: third item of 8 gives 3 / 8 = 0.375, which becomes 37 after scaling
                    // and truncation to short.
                    float percentageComplete = (float)numOfItem / numOfPrintItems;

                    var progress = (short)(percentageComplete * 100);

                    _ProgressCallback.Invoke(new ProgressInfo(progress));

                    // When the result is an AsyncOperation, a pending cancellation is raised as an
                    // exception here and handled by the catch block below.
                    var asyncOperation = result as AsyncOperation;
                    if (asyncOperation != null)
                    {
                        asyncOperation.ThrowIfCancellationRequested();
                    }

                    readResult.ResponseData = _ServiceClientProxy.EndRead(result);

                    // A null response stops this item without filling any field, but the variable
                    // is still added to its group by Execute.
                    if (readResult.ResponseData == null)
                    {
                        _Logger.Error("JobPrintParameters:BuildPrintReport:Unable to load the ItemValueResultCollection");
                        frame.Continue = false;
                        return;
                    }

                    uDTMList<ReadResult> readList = readResult.ResponseData as uDTMList<ReadResult>;

                    if (readList == null)
                    {
                        _Logger.Error("JobPrintParameters:BuildPrintReport:Unable to load the ItemValueResultCollection");
                        frame.Continue = false;
                        return;
                    }

                    // StatusFlag becomes ErrorString if any returned entry has a Bad status code,
                    // otherwise StatusFalse.
                    ReadResult status = readList.Find(R => R.StatusCode == StatusCode.Bad);

                    documentVariable.StatusFlag = status == null ? StatusFlag.StatusFalse : StatusFlag.ErrorString;
                    // Name, Descriptor and Display are reset to empty before their reads start, so
                    // a failed attribute read leaves an empty string rather than null.
                    documentVariable.Name = string.Empty;
                    ReadParameterLabel(name, editContextRef, documentVariable, isOnline);

                    documentVariable.Descriptor = string.Empty;
                    ReadParameterDescription(name, editContextRef, documentVariable, isOnline);

                    documentVariable.Display = string.Empty;
                    // The raw value is rendered with ToString; for enumerated parameters this is
                    // the index, which the enumeration read may replace.
                    if (readList[0].Value != null)
                    {
                        documentVariable.Display = (readList[0].Value.Value).ToString();
                    }

                    // The raw display string is passed by value, so the enumeration callback
                    // compares against the index text even if Display changes before it runs.
                    ReadParameterEnumeration(name, editContextRef, documentVariable, documentVariable.Display, isOnline);

                    ReadParameterRange(name, editContextRef, documentVariable, isOnline);

                    ReadParameterUnit(name, editContextRef, documentVariable, isOnline);

                    // Releases the dispatcher frame only after all attribute reads have been
                    // started.
                    frame.Continue = false;
                }
                catch (Exception ex)
                {
                    _Logger.Exception($"uFDIDTM::Read:Failed to read the request,  ExceptionOccured => {ex.Message}", ex);

                    // The error is recorded only in this local response object; Execute still adds
                    // the variable with whatever fields were set before the failure.
                    readResult.IsErrorResponse = true;

                    // The inner exception message is preferred because wrapped exceptions usually
                    // carry the service's own message there.
                    readResult.ResponseData = ex.InnerException != null ? ex.InnerException.Message : ex.Message;

                    frame.Continue = false;
                }
            }, null);

            // Waits for the service to signal completion of the read; the callback itself may
            // still be running afterwards.
            serviceResult.AsyncWaitHandle.WaitOne();

            // Runs a nested dispatcher loop on this thread until the callback clears
            // frame.Continue, so ReadParameterValue returns only after documentVariable has been
            // populated.
            Dispatcher.PushFrame(frame);

            // Both counters are copied back after the frame exits, so Execute sees the incremented
            // count for the next item.
            numOfItems = numOfItem;

            printItemcount = numOfPrintItems;
        }

        /// <summary>
        /// Starts an asynchronous read of the Unit attribute and returns without waiting; the
        /// callback sets documentVariable.Unit only when a non-empty unit display name comes back.
        /// </summary>
        private void ReadParameterUnit(string name, EditContextReference editContextRef, DocumentVariable documentVariable, bool isOnline)
        {
            uDTMList<ReadSpecifier> specifierCollection = new uDTMList<ReadSpecifier>();
            specifierCollection.Add(new ReadSpecifier(new NodeSpecifier(name, isOnline), AttributeType.Unit));

            _ServiceClientProxy.BeginRead(_InstanceId, editContextRef, specifierCollection, true, 0,
            delegate(IAsyncResult result)
            {
                FdiResponse readResult = new FdiResponse()
                {
                    InvokeId = Guid.NewGuid().ToString(),

                    ResponseType = FdiResponseTypes.ItemValueResultCollection
                };

                try
                {
                    var asyncOperation = result as AsyncOperation;
                    if (asyncOperation != null)
                    {
                        asyncOperation.ThrowIfCancellationRequested();
                    }

                    readResult.ResponseData = _ServiceClientProxy.EndRead(result);

                    if (readResult.ResponseData == null)
                    {
                        _Logger.Error("JobPrintParameters:ReadParameterUnit:Unable to load the ResponseData");
                        return;
                    }

                    uDTMList<ReadResult> readList = readResult.ResponseData as uDTMList<ReadResult>;
                    // Any missing level of the reply leaves Unit unset; the variable keeps
                    // whatever it had.
                    if (readList == null || readList[0].Value == null || readList[0].Value.Value == null)
                    {
                        return;
                    }
                    // The value is expected to be an EUInfo; any other type produces a null
                    // reference inside the try, which the catch logs.
                    if (!string.IsNullOrEmpty((readList[0].Value.Value as EUInfo).DisplayName.Text))
                    {
                        documentVariable.Unit = new Unit();
                        documentVariable.Unit.EnumeratorVariable = new EnumeratorVariable();

                        documentVariable.Unit.EnumeratorVariable.Variable = new FdtVariable();
                        // The unit becomes a single enumerator entry whose name is the display
                        // text and whose index is UnitId converted to uint.
                        documentVariable.Unit.EnumeratorVariable.Variable.EnumeratorEntry = new EnumeratorEntry
                        {
                            Name = (readList[0].Value.Value as EUInfo).DisplayName.Text,
                            Index = (uint)(readList[0].Value.Value as EUInfo).UnitId
                        };
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Exception("JobPrintParameters:ReadParameterUnit:", ex);
                }
            }, null);
        }

        /// <summary>
        /// Starts an asynchronous read of the parameter's enumerator list and, when an entry's
        /// index text equals display, replaces documentVariable.Display with that entry's label.
        /// </summary>
        private void ReadParameterEnumeration(string name, EditContextReference editContextRef, DocumentVariable documentVariable, string display, bool isOnline)
        {
            uDTMList<ReadSpecifier> specifierCollection = new uDTMList<ReadSpecifier>();
            specifierCollection.Add(new ReadSpecifier(new NodeSpecifier(name, isOnline), AttributeType.EnumeratorList));

            _ServiceClientProxy.BeginRead(_InstanceId, editContextRef, specifierCollection, true, 0,
            delegate(IAsyncResult result)
            {
                FdiResponse readResult = new FdiResponse()
                {
                    InvokeId = Guid.NewGuid().ToString(),

                    ResponseType = FdiResponseTypes.ItemValueResultCollection
                };
                try
                {
                    var asyncOperation = result as AsyncOperation;
                    if (asyncOperation != null)
                    {
                        asyncOperation.ThrowIfCancellationRequested();
                    }

                    readResult.ResponseData = _ServiceClientProxy.EndRead(result);
                    if (readResult.ResponseData == null)
                    {
                        _Logger.Error("JobPrintParameters:ReadParameterEnumeration:Unable to load the ResponseData");
                        return;
                    }

                    uDTMList<ReadResult> readList = readResult.ResponseData as uDTMList<ReadResult>;

                    if (readList == null || readList[0].Value == null || readList[0].Value.Value == null)
                    {
                        return;
                    }

                    // The enumerator list arrives as an array of DataValue; only EnumValue members
                    // are considered.
                    var response = readList[0].Value as ArrayValue<DataValue>;

                    foreach (DataValue dataValue in response.Value)
                    {
                        if (dataValue is EnumValue)
                        {
                            EnumValue enumValue = dataValue as EnumValue;

                            // Example: a raw value shown as "2" matches the entry whose index is
                            // 2, and Display becomes that entry's label text; with no match
                            // Display stays "2".
                            if (display.Equals(enumValue.Value.Index.ToString()))
                            {
                                documentVariable.Display = enumValue.Value.Label.Text;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Exception("JobPrintParameters:ReadParameterEnumeration: {ex.Message}", ex);
                }
            }, null);
        }

        /// <summary>
        /// Starts an asynchronous read of the Description attribute and, when a value arrives,
        /// overwrites the empty Descriptor set by the value callback.
        /// </summary>
        private void ReadParameterDescription(string name, EditContextReference editContextRef, DocumentVariable documentVariable, bool isOnline)
        {
            uDTMList<ReadSpecifier> specifierCollection = new uDTMList<ReadSpecifier>();
            specifierCollection.Add(new ReadSpecifier(new NodeSpecifier(name, isOnline), AttributeType.Description));

            _ServiceClientProxy.BeginRead(_InstanceId, editContextRef, specifierCollection, true, 0,
            delegate(IAsyncResult result)
            {
                FdiResponse readResult = new FdiResponse()
                {
                    InvokeId = Guid.NewGuid().ToString(),

                    ResponseType = FdiResponseTypes.ItemValueResultCollection
                };
                try
                {
                    var asyncOperation = result as AsyncOperation;
                    if (asyncOperation != null)
                    {
                        asyncOperation.ThrowIfCancellationRequested();
                    }

                    readResult.ResponseData = _ServiceClientProxy.EndRead(result);

                    if (readResult.ResponseData == null)
                    {
                        return;
                    }
                    uDTMList<ReadResult> readList = readResult.ResponseData as uDTMList<ReadResult>;

                    if (readList == null || readList[0].Value == null || readList[0].Value.Value == null)
                    {
                        return;
                    }
                    // Any non-null value is accepted and converted with ToString.
                    documentVariable.Descriptor = (readList[0].Value.Value).ToString();
                }
                catch (Exception ex)
                {
                    _Logger.Exception("JobPrintParameters:ReadParameterDescription:", ex);
                }
            }, null);
        }

        /// <summary>
        /// Starts an asynchronous read of the Label attribute and, when a value arrives, overwrites
        /// the empty Name set by the value callback.
        /// </summary>
        private void ReadParameterLabel(string name, EditContextReference editContextRef, DocumentVariable documentVariable, bool isOnline)
        {
            uDTMList<ReadSpecifier> specifierCollection = new uDTMList<ReadSpecifier>();
            specifierCollection.Add(new ReadSpecifier(new NodeSpecifier(name, isOnline), AttributeType.Label));

            _ServiceClientProxy.BeginRead(_InstanceId, editContextRef, specifierCollection, true, 0,
            delegate(IAsyncResult result)
            {
                FdiResponse readResult = new FdiResponse()
                {
                    InvokeId = Guid.NewGuid().ToString(),

                    ResponseType = FdiResponseTypes.ItemValueResultCollection
                };
                try
                {
                    var asyncOperation = result as AsyncOperation;
                    if (asyncOperation != null)
                    {
                        asyncOperation.ThrowIfCancellationRequested();
                    }

                    readResult.ResponseData = _ServiceClientProxy.EndRead(result);

                    if (readResult.ResponseData == null)
                    {
                        return;
                    }
                    uDTMList<ReadResult> readList = readResult.ResponseData as uDTMList<ReadResult>;

                    if (readList == null || readList[0].Value == null || readList[0].Value.Value == null)
                    {
                        return;
                    }
                    // The label becomes the variable's Name; without a reply the report shows an
                    // empty name.
                    documentVariable.Name = (readList[0].Value.Value).ToString();
                }
                catch (Exception ex)
                {
                    _Logger.Exception("JobPrintParameters:ReadParameterLabel:", ex);
                }
            }, null);
        }

        /// <summary>
        /// Starts an asynchronous read of the RangeValues attribute and, when an array comes back,
        /// gives documentVariable a Ranges list with one Range entry.
        /// </summary>
        private void ReadParameterRange(string name, EditContextReference editContextRef, DocumentVariable documentVariable, bool isOnline)
        {
            uDTMList<ReadSpecifier> specifierCollection = new uDTMList<ReadSpecifier>();
            specifierCollection.Add(new ReadSpecifier(new NodeSpecifier(name, isOnline), AttributeType.RangeValues));

            _ServiceClientProxy.BeginRead(_InstanceId, editContextRef, specifierCollection, true, 0,
            delegate(IAsyncResult result)
            {
                FdiResponse readResult = new FdiResponse()
                {
                    InvokeId = Guid.NewGuid().ToString(),

                    ResponseType = FdiResponseTypes.ItemValueResultCollection
                };

                try
                {
                    var asyncOperation = result as AsyncOperation;
                    if (asyncOperation != null)
                    {
                        asyncOperation.ThrowIfCancellationRequested();
                    }

                    readResult.ResponseData = _ServiceClientProxy.EndRead(result);

                    if (readResult.ResponseData == null)
                    {
                        _Logger.Error("JobPrintParameters:BuildPrintReport:Unable to load the ItemValueResultCollection");
                        return;
                    }

                    uDTMList<ReadResult> readList = readResult.ResponseData as uDTMList<ReadResult>;

                    // Unlike the other attribute reads, only Value is checked here, because the
                    // array cast below handles the inner contents.
                    if (readList == null || readList[0].Value == null)
                    {
                        return;
                    }

                    // A reply that is not an array of DataValue leaves Ranges unset.
                    ArrayValue<DataValue> values = readList[0].Value as ArrayValue<DataValue>;

                    if (values == null || values.Value == null)
                    {
                        return;
                    }

                    RangeType upperRange = new RangeType();
                    RangeType lowerRange = new RangeType();

                    // Lower and upper bounds share one NumberData instance, so a change made
                    // through one bound shows through the other.
                    upperRange.NumberData = lowerRange.NumberData = new NumberData();

                    // Ranges is replaced, not appended to, so each callback run leaves exactly one
                    // Range in the list.
                    documentVariable.Ranges = new Ranges();

                    Range range = new Range()
                    {
                        LowerRange = lowerRange,
                        UpperRange = upperRange
                    };

                    documentVariable.Ranges.Range = new List<Range>();

                    documentVariable.Ranges.Range.Add(range);
                }
                catch (Exception ex)
                {
                    _Logger.Exception("JobPrintParameters:ReadParameterRange:", ex);
                }
            }, null);
        }

        #endregion ReadParameter
    }
}
