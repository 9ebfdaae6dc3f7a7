/*
 * Reads a device instance's offline parameter values through an FDI service proxy and turns them
 * into a named set of DTM variables that the job manager receives on completion. Execute first
 * works out which node paths to read: it reuses the list cached on the device model, or it walks
 * the offline root menu through FilterOfflineParameters. FilterOfflineParameters recurses into
 * sub-menus and uses ReadItems, which blocks on a dispatcher frame until the read callback fires.
 * The values are then read with one asynchronous request and converted on a delegate thread, one
 * per data type, into DtmVariable objects tagged with semantic information. Every path ends in
 * _AsyncResult.Complete, even when nothing could be read. The same file also holds byte-level
 * unpacking helpers and a small formatter for device date bytes.
 */
using BRADETO.Bo.DTMBO.DeviceModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using uDTM.Common;
using uDTM.Common.DtmCommunication;
using uDTM.Common.JobManager;
using uDTM.DataTypes;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DeviceBO.Interfaces;
using uFDI.Infrastructure;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Datatypes;

namespace BRADETO.Bo.DTMBO.Jobs
{
    /// <summary>
    /// This class used to get Offline parameters from FDI DTM
    /// </summary>
    public class JobGetParameters : Job
    {
        #region Private Variables
        private IOfflineCommunication _OfflineCommunication;
        /// <summary>
        /// Identifies the package instance in every BeginRead call; it stays null when the device
        /// model has no PackageInfo at construction.
        /// </summary>
        private string _InstanceId;
        /// <summary>
        /// Node paths of the offline parameters to read. It is filled by FilterOfflineParameters,
        /// or replaced by the device model's cached list, so after either step it is the same list
        /// object as DeviceModel.OfflineParameterMap.
        /// </summary>
        private List<string> _OfflineParameters;
        /// <summary>
        /// Copied unchanged into the ApplicationDomain of the SemanticInformation attached to each
        /// produced variable.
        /// </summary>
        private string _ApplicationDomain = string.Empty;
        /// <summary>
        /// Service used for all reads in this class; every BeginRead is matched by an EndRead on
        /// the same proxy inside its callback.
        /// </summary>
        private IFdiService _ServiceClientProxy = null;
        private ILogger _Logger = null;
        /// <summary>
        /// Supplies the package instance info, the busy flag and the cache of offline parameter
        /// paths that is shared across jobs.
        /// </summary>
        private DeviceDtmBOModel _DeviceModel = null;
        #endregion

        #region Public Functions
        /// <summary>
        /// first job used to get Offline parameters from the device
        /// </summary>
        /// <param name="jobManager"></param>
        /// <param name="deviceModel"></param>
        /// <param name="offlineCommunication"></param>
        /// <param name="applicationDomain"></param>
        /// <param name="serviceClientProxy"></param>
        /// <param name="logger"></param>
        public JobGetParameters(IJobManager jobManager, DeviceDtmBOModel deviceModel, IOfflineCommunication offlineCommunication, string applicationDomain, IFdiService serviceClientProxy, ILogger logger)
            : base(jobManager)
        {
            _ApplicationDomain = applicationDomain;
            _ServiceClientProxy = serviceClientProxy;
            _OfflineCommunication = offlineCommunication;
            _Logger = logger;
            _DeviceModel = deviceModel;            
            _OfflineParameters = new List<string>();
            // Only PackageInfo is checked for null. If InstanceInfo were null, the next line would
            // throw out of the constructor.
            if (_DeviceModel.PackageInfo != null)
            {
                _InstanceId = deviceModel.PackageInfo.InstanceInfo.InstanceId;
            }
        }

        /// <summary>
        /// To execute FDI get offline parameters job.
        /// </summary>
        protected override void Execute()
        {
            // This one result object is passed to _AsyncResult.Complete on every exit path, so
            // callers always get a DeviceVariables container, which may be empty.
            DtmVariables dtmVariables = new DtmVariables() { Name = "DeviceVariables" };
            dtmVariables.DtmVariable = new List<DtmVariable>();
            try
            {
                // While the device model reports another action in progress, the job finishes at
                // once with the empty container instead of issuing reads.
                if (_DeviceModel.IsActionInProgress)
                {
                    _AsyncResult.Complete(dtmVariables);
                    return;
                }

                #region Set OfflineParameterMap
                // Only the first run for a device model walks the menu tree; later jobs read the
                // cached path list directly.
                if (_DeviceModel.OfflineParameterMap == null) //--the offline parameters are set to the DeviceModel property. Can be reused in the next job without executing again.
                {
                    uDTMList<ReadSpecifier> attributesToRead = new uDTMList<ReadSpecifier>();
                    // The legacy root menu is used only when one of the instance's entry points
                    // has a node path containing it; in every other case, including missing
                    // package or entry point data, the standard offline root menu is read.
                    if (_DeviceModel.PackageInfo != null && _DeviceModel.PackageInfo.InstanceInfo != null && _DeviceModel.PackageInfo.InstanceInfo.EntryPoints != null && _DeviceModel.PackageInfo.InstanceInfo.EntryPoints.Any(item => item.NodePath.Contains("/Legacy_offline_root_menu/UID")))
                    {
                        attributesToRead.Add(new ReadSpecifier(new NodeSpecifier("/Legacy_offline_root_menu/UID", false), AttributeType.Value));
                    }
                    else
                    {
                        attributesToRead.Add(new ReadSpecifier(new NodeSpecifier("/offline_root_menu/UID", false), AttributeType.Value));
                    }

                    // Fills _OfflineParameters synchronously, and may recurse several levels deep,
                    // before any parameter values are requested.
                    FilterOfflineParameters(attributesToRead);
                    // An empty result is not cached, so the next job walks the menu tree again
                    // instead of reusing an empty list.
                    if (_OfflineParameters.Count > 0)
                        _DeviceModel.OfflineParameterMap = _OfflineParameters;
                }
                else
                {
                    // Reference assignment: both the job and the model now hold the same list, so
                    // neither owns a private copy.
                    _OfflineParameters = _DeviceModel.OfflineParameterMap;
                }
                #endregion Set OfflineParameterMap

                // One read specifier is built per collected node path, in list order; that order
                // is later used to pair results with paths.
                uDTMList<ReadSpecifier> readspecifiers = new uDTMList<ReadSpecifier>();
                foreach (var nodePath in _OfflineParameters)
                {
                    if (nodePath == null) continue;
                    readspecifiers.Add(new ReadSpecifier(new NodeSpecifier(nodePath, false), AttributeType.Value));
                }

                // With no paths to read (no parameters found in the menus, or only null entries),
                // the job completes with the empty container and makes no service call.
                if (readspecifiers.Count == 0)
                {
                    _AsyncResult.Complete(dtmVariables);
                    return;
                }

                if (readspecifiers.Count > 0)
                {
                    //---Offline parameters are available and hence send the read specifier to the device.

                    _ServiceClientProxy.BeginRead(_InstanceId, EditContextReference.OfflineParameters, readspecifiers, false, 1000u, (result) =>
                    {
                        try
                        {
                            //----process the read result
                            var parameters = new List<FdiParameter>();
                            // EndRead is called inside the callback; an exception from it is
                            // caught below, logged, and the job completes with no variables.
                            var readResult = _ServiceClientProxy.EndRead(result);
                            if (readResult != null && readResult.Count > 0)
                            {
                                // Results are matched to specifiers by position: the i-th result
                                // is taken as the value of the i-th specifier. If the service
                                // returns fewer results than specifiers, the indexer throws and
                                // the outer catch completes the job empty.
                                int i = 0;
                                foreach (var node in readspecifiers)
                                {
                                    if (node == null) continue;
                                    parameters.Add(new FdiParameter()
                                    {
                                        NodePath = node.Node.NodePath,
                                        Value = readResult[i].Value
                                    });
                                    i++;
                                }

                                //--process the fdiparameters to dtmvariables asynchronously
                                Action processor = new Action(() =>
                                {
                                    int count = 0;
                                    foreach (var parameter in parameters)
                                    {
                                        count++;
                                        // Parameters without a value object are logged and
                                        // skipped, so they produce no variable.
                                        if (parameter == null || parameter.Value == null)
                                        {
                                            _Logger.Info($"JobGetParameters :: Execute: dtmVar is null");
                                            continue;
                                        }

                                        //------NodePath----
                                        var name = parameter.NodePath;

                                        //----dataformat type----
                                        FdtDataType dataFormat = parameter.Value.DataType.GetFdtDataType();

                                        //----value-----
                                        var value = parameter.Value.Value;
                                        DtmVariable dtmVar = new DtmVariable();

                                        #region process the fdi node parameters
                                        // The FDI data type reported with the value picks the
                                        // factory method and the conversion. A case that sets
                                        // dtmVar to null drops the parameter; a case that leaves
                                        // the fresh instance unassigned relies on the name check
                                        // below.
                                        switch (dataFormat)
                                        {
                                            // Byte and Float values are accepted only when the
                                            // boxed value is already a numeric type (see
                                            // IsNumber). They are then converted through
                                            // invariant-culture text into a Single, so a boxed
                                            // double 2.5 becomes 2.5f.
                                            case FdtDataType.Byte:
                                            case FdtDataType.Float:
                                                // A numeric string such as "12" fails IsNumber
                                                // because it is not a boxed number, so that
                                                // parameter is dropped.
                                                if (value == null || !IsNumber(value))
                                                {
                                                    dtmVar = null;
                                                    break;
                                                }
                                                Single parsedData;
                                                Single.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsedData);
                                                dtmVar = DtmVariable.CreateNumberVariable(name, dataFormat, parsedData, string.Empty, string.Empty);
                                                break;

                                            // Integer-like and double types go through the same
                                            // text round trip but into a double. The boxed int 42
                                            // becomes "42", then 42.0.
                                            case FdtDataType.Int:
                                            case FdtDataType.Index:
                                            case FdtDataType.Double:
                                            case FdtDataType.Unsigned:
                                                if (value == null || !IsNumber(value))
                                                {
                                                    dtmVar = null;
                                                    break;
                                                }
                                                double parsedvalue;
                                                double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsedvalue);
                                                dtmVar = DtmVariable.CreateNumberVariable(name, dataFormat, parsedvalue, string.Empty, string.Empty);
                                                break;

                                            // Enumerator values are handed to the number factory
                                            // as they arrived, with no type check or conversion.
                                            case FdtDataType.Enumerator:
                                            case FdtDataType.BitEnumerator:
                                                if (value == null)
                                                {
                                                    _Logger.Info($"JobGetParameters :: Execute: value is null");
                                                    dtmVar = null;
                                                }
                                                else
                                                    dtmVar = DtmVariable.CreateNumberVariable(name, dataFormat, value, string.Empty, string.Empty);
                                                break;

                                            // A parsable date is stored as a string variable
                                            // holding only the short date in the current culture's
                                            // format; the time of day is discarded.
                                            case FdtDataType.Date:
                                                if (value == null)
                                                {
                                                    dtmVar = null;
                                                    break;
                                                }
                                                DateTime parseddateTime = DateTime.MinValue;
                                                // Parsing uses the current culture, so the same text
                                                // can parse differently on machines with different
                                                // regional settings.
                                                if (DateTime.TryParse(value.ToString(), out parseddateTime))
                                                {
                                                    var shortdate = parseddateTime.ToShortDateString();
                                                    dtmVar = DtmVariable.CreateStringVariable(name, dataFormat, shortdate);
                                                }
                                                else
                                                {
                                                    _Logger.Info($"JobGetParameters::Execute:Failed to convert DateTime value");
                                                    dtmVar = null;
                                                }
                                                break;

                                            // Time, DateAndTime and Duration values must parse as
                                            // a DateTime; text that does not parse is logged and
                                            // the parameter is dropped.
                                            case FdtDataType.Time:
                                            case FdtDataType.DateAndTime:
                                            case FdtDataType.Duration:
                                                if (value == null)
                                                {
                                                    dtmVar = null;
                                                    break;
                                                }
                                                DateTime tempparseddateTime = DateTime.MinValue;
                                                if (DateTime.TryParse(value.ToString(), out tempparseddateTime))
                                                {
                                                    dtmVar = DtmVariable.CreateDateTimeVariable(name, dataFormat, tempparseddateTime);
                                                }
                                                else
                                                {
                                                    _Logger.Info($"JobGetParameters::Execute:Failed to convert DateTime value");
                                                    dtmVar = null;
                                                }
                                                break;

                                            // All text-like types are stored as a string variable
                                            // built with the value's ToString.
                                            case FdtDataType.Ascii:
                                            case FdtDataType.PackedAscii:
                                            case FdtDataType.BitString:
                                            case FdtDataType.HexString:
                                                if (value == null)
                                                {
                                                    dtmVar = null;
                                                    break;
                                                }
                                                dtmVar = DtmVariable.CreateStringVariable(name, dataFormat, value.ToString());
                                                break;

                                            // Password values are not converted. dtmVar stays the
                                            // freshly constructed variable, whose Name is not
                                            // assigned in this method, and the name check below
                                            // decides whether it is added.
                                            case FdtDataType.Password:
                                                break;

                                            // The value is expected to be a byte array. For bytes
                                            // 0x01 0xAB, BitConverter gives "01-AB" and removing
                                            // the dashes stores "01AB". A non-array value gives
                                            // null to BitConverter, which throws; the EndInvoke
                                            // catch logs it and completes the job.
                                            case FdtDataType.Binary:
                                            case FdtDataType.DtmSpecific:
                                                //---VALUE IS BYTEARRAY
                                                if (value == null)
                                                {
                                                    _Logger.Info($"JobGetParameters :: Execute: value is null.");
                                                    break;
                                                }
                                                dtmVar = DtmVariable.CreateBinaryVariable(name, dataFormat, BitConverter.ToString(value as byte[]).Replace("-", string.Empty));
                                                break;

                                            // Structured values are stored with their ToString
                                            // text plus the element list from GetStructuredItems.
                                            case FdtDataType.Structured:
                                                if (value == null)
                                                {
                                                    _Logger.Info($"JobGetParameters :: Execute: value is null.");
                                                }
                                                else
                                                {
                                                    List<StructElement> structuredItems = GetStructuredItems(name, value);
                                                    dtmVar = DtmVariable.CreateStructuredVariable(name, dataFormat, value.ToString(), structuredItems);
                                                }
                                                break;

                                            // Any data type not listed above is passed to the
                                            // number factory with the raw value.
                                            default:
                                                if (value == null)
                                                {
                                                    _Logger.Info($"JobGetParameters :: Execute: value is null.");
                                                }
                                                else
                                                    dtmVar = DtmVariable.CreateNumberVariable(name, dataFormat, value, string.Empty, string.Empty);
                                                break;
                                        }
                                        #endregion process the fdi node parameters

                                        //----Add the dtmvaraible into list----
                                        if (dtmVar != null && !string.IsNullOrEmpty(dtmVar.Name))
                                        {
                                            // Each kept variable gets exactly one semantic entry:
                                            // the configured application domain, with the
                                            // parameter's node path as its SemanticId.
                                            var semanticinfo = new SemanticInformation()
                                            {
                                                ApplicationDomain = _ApplicationDomain,
                                                SemanticId = name
                                            };
                                            //---Create list of semantic info based on application domains.
                                            dtmVar.SemanticInformation = new List<SemanticInformation>();
                                            dtmVar.SemanticInformation.Add(semanticinfo);
                                            dtmVariables.DtmVariable.Add(dtmVar);
                                        }
                                    }
                                    // Completion happens once, after the whole loop, so the
                                    // consumer gets all converted variables together.
                                    _AsyncResult.Complete(dtmVariables);
                                });
                                //---Invoke the process Asychronyously
                                processor.BeginInvoke(processed =>
                                {
                                    try
                                    {
                                        // EndInvoke rethrows any exception raised inside the
                                        // processor. In that case the variables added before the
                                        // failure are still in the container completed below.
                                        processor.EndInvoke(processed);
                                    }
                                    catch (Exception e3)
                                    {
                                        _Logger.Info($"JobGetParameters::Execute:Failed to get Parameters, exception occured {e3}");
                                        _AsyncResult.Complete(dtmVariables);
                                    }
                                }, null);
                            }
                            else
                            {
                                // A null or empty read result completes the job with no variables.
                                _AsyncResult.Complete(dtmVariables);
                            }
                        }
                        catch (Exception e2)
                        {
                            _Logger.Info($"JobGetParameters::Execute:Failed to get Parameters, exception occured {e2}");
                            _AsyncResult.Complete(dtmVariables);
                        }
                    }, null);
                }
            }
            catch (Exception ex)
            {
                // Covers failures before or while starting the asynchronous read, such as a throw
                // from BeginRead itself.
                _Logger.Info($"JobGetParameters::Execute:Failed to get Parameters, exception occured {ex}");
                _AsyncResult.Complete(dtmVariables);
            }
        }
        #endregion Public Functions

        #region Private function
        /// <summary>
        /// Read offline parameters from FDI Interface.
        /// </summary>
        /// <param name="readspecifiers">iteminfo</param>
        private void FilterOfflineParameters(uDTMList<ReadSpecifier> readspecifiers)
        {
            // Collects the sub-menus found at this level so they can all be read together in one
            // recursive call.
            uDTMList<ReadSpecifier> tempReadSpecifiers = new uDTMList<ReadSpecifier>();
            var parameterReads = ReadItems(readspecifiers);
            // ReadItems returns null when the read could not be started or ended, which stops the
            // walk at this level.
            if (parameterReads == null) return;

            foreach (var result in parameterReads)
            {
                // Only successful results carrying string data are kept; that string is
                // deserialized into the menu layout description.
                if (result.StatusCode != StatusCode.Success || result.Value == null || !(result.Value is uFDI.Infrastructure.Datatypes.StringValue) || result.Value.Value == null)
                    continue;
                UidLayoutInformation uidLayoutInformation = null;
                if (result.Value != null) uidLayoutInformation = Serializer<UidLayoutInformation>.Deserialize(result.Value.Value.ToString());
                if (uidLayoutInformation == null) continue;
                // Only a menu layout is walked. Its direct parameter items become node paths to
                // read, and its menu references become the next level to read.
                if (uidLayoutInformation.Item != null && uidLayoutInformation.Item is MenuT)
                {
                    MenuT child = uidLayoutInformation.Item as MenuT;
                    if (child != null && child.ItemList != null)
                    {
                        foreach (var item in child.ItemList)
                        {
                            if (item != null && item is ParameterT)
                            {
                                // Paths are appended without checking for repeats, so a parameter
                                // listed in two menus is read, and turned into a variable, twice.
                                _OfflineParameters.Add((item as ParameterT).NodePath);
                            }
                            else if (item != null && item is MenuReferenceT)
                            {
                                // Referenced sub-menus are not expanded here; their node paths are
                                // queued for the next recursive read.
                                tempReadSpecifiers.Add(new ReadSpecifier(new NodeSpecifier((item as MenuReferenceT).NodePath, false), AttributeType.Value));
                            }
                        }
                    }
                }
            }
            // Recursion ends when a level contains no menu references. Each level costs one
            // blocking ReadItems round trip.
            if (tempReadSpecifiers != null && tempReadSpecifiers.Count > 0)
            {
                FilterOfflineParameters(tempReadSpecifiers);
            }
        }

        /// <summary>
        /// Read items from FDI layer
        /// </summary>
        /// <param name="readRequests">Attribute to read</param>
        /// <returns></returns>
        private uDTMList<ReadResult> ReadItems(uDTMList<ReadSpecifier> readRequests)
        {
            uDTMList<ReadResult> readResult = null;
            // The frame keeps the calling thread pumping dispatcher messages until the read
            // callback clears Continue. This gives a synchronous result from the asynchronous
            // BeginRead.
            DispatcherFrame dsframe = new DispatcherFrame();
            try
            {
                _ServiceClientProxy.BeginRead(_InstanceId, EditContextReference.OfflineParameters, readRequests, true, 1000u, (IAsyncResult result) =>
                {
                    try
                    {
                        readResult = _ServiceClientProxy.EndRead(result);
                    }
                    catch (Exception ex)
                    {
                        _Logger.Error($"JobGetParameters::ReadItems:Failed to process the End Read, exception occured {ex.ToString()}");
                    }
                    finally
                    {
                        // Continue is cleared in finally so PushFrame returns even when EndRead
                        // throws. readResult then stays null.
                        dsframe.Continue = false;
                    }
                }, null
                );
            }
            catch (Exception ex)
            {
                _Logger.Error($"JobGetParameters::ReadItems:Failed to process the Begin Read, exception occured {ex.ToString()}");
                // When BeginRead itself throws, no callback will come, so the frame is released
                // here; otherwise PushFrame would never return.
                dsframe.Continue = false;
            }

            // Blocks here, still processing dispatcher work, until one of the two paths above
            // clears the frame.
            Dispatcher.PushFrame(dsframe);
            return readResult;
        }

        /// <summary>
        /// Get structured items
        /// </summary>
        /// <param name="itemName">item name</param>
        /// <param name="value"> device value</param>
        /// <returns></returns>
        private List<StructElement> GetStructuredItems(string itemName, object value)
        {
            // Returns a new empty list, so structured variables are created with no elements.
            List<StructElement> structuredElements = new List<StructElement>();
            return structuredElements;
        }

        /// <summary>
        /// Get enumerator items
        /// </summary>
        /// <param name="itemName">item name</param>
        /// <param name="rootMenuPath">root Menu Path</param>
        /// <returns></returns>
        private Dictionary<uint, string> GetEnumeratorItems(string itemName, string rootMenuPath)
        {
            // Reads the enumeration variations attribute of the given node and maps each entry's
            // index to its label text, blocking on a dispatcher frame in the same way as
            // ReadItems. Only the path argument is used for the read.
            Dictionary<uint, string> enumItems = new Dictionary<uint, string>();
            EditContextReference edit = EditContextReference.OfflineParameters;
            NodeSpecifier node = new NodeSpecifier(rootMenuPath, false);
            uDTMList<ReadSpecifier> attributesToRead = new uDTMList<ReadSpecifier>(new ReadSpecifier(node, AttributeType.EnumVariations));
            if (attributesToRead == null)
            {
                _Logger.Error("JobGetParameters :: GetEnumeratorItems: attributesToRead is null.");
                return enumItems;
            }
            DispatcherFrame dispatcherFrame = new DispatcherFrame();
            _ServiceClientProxy.BeginRead(_InstanceId, edit, attributesToRead, true, 1000u, (asyncCallback) =>
            {
                uDTMList<ReadResult> result = _ServiceClientProxy.EndRead(asyncCallback);

                if (result != null && result.FirstOrDefault().Value != null)
                {
                    var val = result.FirstOrDefault().Value.Value;
                    // Only a list of data values is examined; other value shapes leave the
                    // dictionary empty.
                    if (val is uDTMList<uFDI.Infrastructure.Datatypes.DataValue>)
                    {
                        uDTMList<uFDI.Infrastructure.Datatypes.DataValue> data = val as uDTMList<uFDI.Infrastructure.Datatypes.DataValue>;
                        foreach (var item in data)
                        {
                            if (item == null)
                            {
                                _Logger.Error("JobGetParameters :: GetEnumeratorItems: item is null.");
                                continue;
                            }
                            if (item is EnumValue enumValue)
                            {
                                var text = enumValue.Value.Label;
                                // The index is converted to uint as the key. Items that are not
                                // enum values are ignored.
                                enumItems.Add(Convert.ToUInt32(enumValue.Value.Index), text.Text);
                            }
                        }
                    }
                }
                // Releasing the frame lets PushFrame below return with the filled dictionary.
                dispatcherFrame.Continue = false;
            }, null);
            Dispatcher.PushFrame(dispatcherFrame);

            return enumItems;
        }

        /// <summary>
        /// Adding unpack
        /// </summary>
        /// <param name="dataType">Device datatype</param>
        /// <param name="binaryData">DeviceValue in binaray</param>
        /// <param name="value">device value</param>
        private void Unpack(FdtDataType dataType, byte[] binaryData, out object value)
        {
            // Decodes raw device bytes by data type. value stays null for types with no decoding
            // (Password, HexString, DateAndTime, Duration, Binary, Structured, DtmSpecific) and
            // when decoding throws.
            value = null;
            try
            {
                switch (dataType)
                {
                    case FdtDataType.Byte:
                    case FdtDataType.Unsigned:
                        // Only the first byte is used, so for Unsigned input {0x01, 0x02} the
                        // result is the byte 1.
                        value = binaryData[0];
                        break;
                    case FdtDataType.Float:
                    case FdtDataType.Double:
                        // Both Float and Double read exactly four bytes, in reverse order, as a
                        // single-precision value; bytes after the fourth are ignored and fewer
                        // than four throws.
                        Byte[] reverseBytes = new Byte[4];
                        reverseBytes[0] = binaryData[3];
                        reverseBytes[1] = binaryData[2];
                        reverseBytes[2] = binaryData[1];
                        reverseBytes[3] = binaryData[0];
                        value = BitConverter.ToSingle(reverseBytes, 0);
                        break;
                    case FdtDataType.Int:
                        uint uintData = 0;
                        var count = 0;
                        // A one-byte input is returned as that byte; longer inputs are accumulated
                        // most significant byte first into a uint. For {0x01, 0x02}: 0x01, then
                        // 0x0102 = 258. With more than four bytes, the leading bytes are shifted
                        // out.
                        if (Enumerable.Count(binaryData) == 1)
                        {
                            value = binaryData[0];
                        }
                        else
                        {
                            for (int i = 0; i < Enumerable.Count(binaryData); i++)
                            {
                                uintData <<= 8;
                                uintData |= binaryData[count];
                                count++;
                            }
                            value = uintData;
                        }
                        break;
                    case FdtDataType.Ascii:
                    case FdtDataType.PackedAscii:
                        // Each group of three input bytes is unpacked into four 6-bit codes. A
                        // short final group is padded with zero bits. The output buffer has a
                        // fixed size, so a longer input throws and is caught below.
                        byte[] crushedBytes = new byte[binaryData.Length];
                        int lCount = 133;
                        char[] charArry = new char[lCount];

                        Array.Copy(binaryData, 0, crushedBytes, 0, binaryData.Length);
                        int j = 0;
                        for (int i = 0; i < crushedBytes.Length;)
                        {
                            int n = i;
                            uint v = 0;
                            // Packs up to three bytes into the low 24 bits of v; the extra shift
                            // after the loop moves them to the top so each 6-bit code can be taken
                            // from bits 26 to 31.
                            while (i < n + 3)
                            {
                                v = v << 8;
                                if (i < crushedBytes.Length)
                                {
                                    v = v | crushedBytes[i];
                                }
                                i++;
                            }
                            v = v << 8;
                            for (int k = 0; k < 4; k++)
                            {
                                byte code = 0;
                                code = (byte)((v & 0xFC000000) >> 26);
                                // Codes with bit 0x20 set are kept as they are; the others get
                                // 0x40 added. Code 0x01 becomes 'A' (0x41), code 0x20 stays a
                                // space, and code 0 becomes '@'.
                                code = ((code & 0x20) == 32) ? code : (byte)(code + 0x40);
                                charArry[j] = (char)code;
                                v = v << 6;
                                j++;
                            }
                        }
                        // Unused buffer slots are zero characters; trimming spaces and zeros from
                        // both ends removes them and any space padding.
                        value = new string(charArry).Trim(' ', (char)0);
                        break;
                    case FdtDataType.Password:
                        break;
                    case FdtDataType.BitString:
                        // Each byte becomes one character by its numeric value, then surrounding
                        // spaces and zero characters are trimmed.
                        char[] charArray1 = new char[binaryData.Length];
                        for (int i = 0; i < binaryData.Length; i++)
                        {
                            charArray1[i] = (char)binaryData[i];
                        }
                        var tempstring = new string(charArray1);
                        value = tempstring.Trim(' ', (char)0);
                        break;
                    case FdtDataType.HexString:
                        break;
                    case FdtDataType.Date:
                        // Bytes 0, 1 and 2 are day, month and year. Day must be formatted first
                        // because DayFormatter stores the logger that the month and year
                        // formatters use. Bytes {0, 13, 124} give day 1, month 1, year 2024.
                        DeviceDateTimeFormatter tempFormatter = new DeviceDateTimeFormatter();
                        var day = tempFormatter.DayFormatter(binaryData[0], _Logger);
                        var month = tempFormatter.MonthFormatter(binaryData[1]);
                        var year = tempFormatter.YearFormatter(binaryData[2]);
                        value = new DateTime(year, month, day);
                        break;
                    case FdtDataType.Time:
                        // Only today's date is taken from the clock; the time of day comes from
                        // the bytes.
                        DateTime dateTime = DateTime.Now;
                        int tempBuild = binaryData[0];
                        for (int i = 1; i < binaryData.Length; i++)
                        {
                            tempBuild = (tempBuild << 8) | binaryData[i];
                        }

                        // The big-endian integer is divided by 32000 to get whole seconds, then
                        // split into hours, minutes and seconds. 117152000 / 32000 = 3661, which
                        // gives 1 h, 1 min, 1 s.
                        var d = tempBuild / 32000;
                        int temp = d;
                        int hour = temp / 3600;
                        temp %= 3600;
                        int mins = temp / 60;
                        temp %= 60;
                        int seconds = temp;
                        // Negative parts, which a set top bit can cause, are clamped to zero. An
                        // hour of 24 or more still makes the DateTime constructor throw, and that
                        // is caught below.
                        if (hour < 0) hour = 0;
                        if (mins < 0) mins = 0;
                        if (seconds < 0) seconds = 0;
                        value = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, hour, mins, seconds);
                        break;
                    case FdtDataType.DateAndTime:
                    case FdtDataType.Duration:
                    case FdtDataType.Binary:
                    case FdtDataType.Structured:
                    case FdtDataType.DtmSpecific:
                        break;
                }
            }
            catch (Exception ex)
            {
                _Logger.Exception("HartParameter::Unpack::Failed to unpack the parameter, Exception Occured {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Adding item is a number
        /// </summary>
        /// <param name="value">device value</param>
        /// <returns></returns>
        private bool IsNumber(object value)
        {
            // True only for boxed numeric primitives and decimal; strings, booleans, chars and
            // null all return false.
            return value is sbyte
                   || value is byte
                   || value is short
                   || value is ushort
                   || value is int
                   || value is uint
                   || value is long
                   || value is ulong
                   || value is float
                   || value is double
                   || value is decimal;
        }
        #endregion Private functions
    }

    /// <summary>
    /// Turns raw day, month and year values into numbers usable by the DateTime constructor,
    /// substituting defaults for zero or out-of-range inputs.
    /// </summary>
    public class DeviceDateTimeFormatter
    {
        private ILogger _Log = null;
        public DeviceDateTimeFormatter()
        {
        }

        /// <summary>
        /// This method used to convert device day to getter day.
        /// </summary>
        /// <param name="devicedayValue"></param>
        /// <returns></returns>
        public int DayFormatter(object devicedayValue, ILogger log)
        {
            // The logger is stored only here, so MonthFormatter and YearFormatter rely on
            // DayFormatter having been called first on the same instance.
            _Log = log;
            int formattedday = 1;
            int deviceday = -1;
            // Text that does not parse returns -1, which the DateTime constructor in Unpack
            // rejects with an exception.
            if (!int.TryParse(devicedayValue.ToString(), out deviceday))
            {
                _Log.Error("Failed to TryParse devicedayvalue");
                return deviceday;
            }

            // A device day of 0 becomes 1; other values, including ones above 31, pass through
            // unchanged.
            if (deviceday == 0) formattedday = 1;
            else formattedday = deviceday;
            return formattedday;
        }

        /// <summary>
        /// This method used to convert device Month to getter Month.
        /// </summary>
        /// <param name="deviceMonthValue">Device Month value</param>
        /// <returns></returns>
       public int MonthFormatter(object deviceMonthValue)
        {
            int formattedMonth = 1;
            int deviceMonth = -1;
            if ( !int.TryParse( deviceMonthValue.ToString(), out deviceMonth))
            {
                _Log.Error("Device Month value is invalid");
                return deviceMonth;
            }

            // Months 0 and above 12 become 1. Device month 13 becomes January, and 5 stays 5.
            if (deviceMonth == 0 || deviceMonth>12) formattedMonth = 1;
            else formattedMonth = deviceMonth;
            return formattedMonth;
        }

        /// <summary>
        /// This method used to convert device year to getter year.
        /// </summary>
        /// <param name="deviceYearValue">Device year value</param>
        /// <returns></returns>
        public int YearFormatter(object deviceYearValue)
        {
            int deviceYear = -1;
            if(!int.TryParse(deviceYearValue.ToString(), out deviceYear))
            {
                _Log.Error("Device Year value is invalid");
                return deviceYear;
            }

            // The device year counts from 1900: device value 124 gives 2024, and 0 gives 1900.
            int formattedYear = 1900;
            formattedYear = formattedYear + deviceYear;
            return formattedYear;
        }
    }
}
