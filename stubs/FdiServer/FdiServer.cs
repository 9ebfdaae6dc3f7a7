// Stand-in for the FDI server with the simulated BRITEBEX device behind it (a plain stand-in, not the real server).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using uDTM.Common;
using uFDI.Infrastructure;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Catalog;
using uFdiDtm.DataContracts.Communication;
using uFdiDtm.DataContracts.Exceptions;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DataContracts.Router;
using uFdiDtm.DataContracts.UpDownload;
using uFdiDtm.DeviceBO.Interfaces;

namespace uFDI.Client.Hosting.Proxy
{
    /// <summary>
    /// Serves the device packages of one folder (each *.xml file is one package) and simulates the device each one describes.
    /// Every Begin* call does its work on the caller's thread, invokes the callback and returns a completed operation;
    /// only an action that asks the user stays pending until SendActionResponse or Cancel.
    /// </summary>
    public class FdiServiceClient : IFdiService
    {
        private class Parameter
        {
            public string Path, Label, Description, Unit, Warning, Min, Max;
            public int UnitId;
            public DataType Type;
            public bool Dynamic, LoopWarning, Refused;
            public object Offline, Device;
            public List<EnumItem> Enums;
        }

        private class Package
        {
            public XElement Xml;
            public Dictionary<string, Parameter> Parameters = new Dictionary<string, Parameter>();
            public Dictionary<string, XElement> Menus = new Dictionary<string, XElement>();
            public string Attribute(string name) { return (string)Xml.Attribute(name); }
        }

        private class Instance
        {
            public Package Package;
            public Dictionary<string, object> Offline, Device;
            public bool Communication, DirectAccess;
            public HashSet<string> Locks = new HashSet<string>();
            public AsyncOperation Running;
        }

        private class EditContext
        {
            public string InstanceId, ParentId;
            public Dictionary<string, object> Pending = new Dictionary<string, object>();
        }

        private class Subscription
        {
            public string InstanceId, ContextId;
            public Dictionary<uint, string> Items = new Dictionary<uint, string>();
        }

        private class PendingAction
        {
            public string InstanceId;
            public XElement Action;
            public AsyncOperation<DataValue> Operation;
        }

        private static readonly string _OfflineId = EditContextReference.OfflineParameters.Identifier;
        private static readonly string _OnlineId = EditContextReference.OnlineParameters.Identifier;
        private static readonly CultureInfo _Invariant = CultureInfo.InvariantCulture;

        private readonly object _Lock = new object();
        private readonly Dictionary<string, Instance> _Instances = new Dictionary<string, Instance>();
        private readonly Dictionary<string, EditContext> _EditContexts = new Dictionary<string, EditContext>();
        private readonly Dictionary<uint, Subscription> _Subscriptions = new Dictionary<uint, Subscription>();
        private readonly Dictionary<Guid, PendingAction> _PendingActions = new Dictionary<Guid, PendingAction>();
        private readonly Dictionary<Guid, DialogResponse> _DialogResponses = new Dictionary<Guid, DialogResponse>();
        private uint _NextId;

        public FdiServiceClient()
        {
        }

        public event DataChangeCallback DataChanged;
        public event HandleActionRequest OnHandleActionRequest;
        public event WarningMessageDialog OnWarningMessageDialog;
        public event UpDownloadDialogRequest OnHandleUpDownloadDialogRequest;

        /// <summary>BRADETO_FDI_PACKAGES if set, else the folder "Packages" beside this assembly.</summary>
        public static string PackageFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("BRADETO_FDI_PACKAGES");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetDirectoryName(typeof(FdiServiceClient).Assembly.Location), "Packages") : folder;
            }
        }

        private static List<Package> ReadPackages()
        {
            string folder = PackageFolder;
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml").OrderBy(file => file).Select(ReadPackage).ToList() : new List<Package>();
        }

        private static Package ReadPackage(string file)
        {
            try
            {
                var package = new Package { Xml = XDocument.Load(file).Root };
                foreach (XElement menu in package.Xml.Elements("Menu"))
                {
                    package.Menus[(string)menu.Attribute("Path")] = menu;
                }
                foreach (XElement element in package.Xml.Elements("Parameter"))
                {
                    Func<string, string> attribute = name => (string)element.Attribute(name);
                    var parameter = new Parameter
                    {
                        Path = attribute("Path"), Label = attribute("Label") ?? LastSegment(attribute("Path")), Description = attribute("Description") ?? string.Empty,
                        Unit = attribute("Unit"), UnitId = (int?)element.Attribute("UnitId") ?? 0, Warning = attribute("Warning"), Min = attribute("Min"), Max = attribute("Max"),
                        Type = (DataType)Enum.Parse(typeof(DataType), attribute("Type") ?? "STRING", true),
                        Dynamic = (bool?)element.Attribute("Dynamic") == true, LoopWarning = (bool?)element.Attribute("LoopWarning") == true, Refused = (bool?)element.Attribute("Refused") == true,
                        Enums = element.Elements("Enum").Select(item => new EnumItem { Index = (uint)item.Attribute("Index"), Label = new LocalizedText { Text = (string)item.Attribute("Label") } }).ToList()
                    };
                    string fallback = parameter.Type == DataType.STRING ? string.Empty : parameter.Enums.Count > 0 ? parameter.Enums[0].Index.ToString(_Invariant) : "0";
                    parameter.Offline = Parse(parameter, attribute("Offline") ?? attribute("Device") ?? fallback);
                    parameter.Device = Parse(parameter, attribute("Device") ?? attribute("Offline") ?? fallback);
                    package.Parameters[parameter.Path] = parameter;
                }
                return package;
            }
            catch (Exception e)
            {
                throw new InvalidDataException(string.Format("Package file {0}: {1}", file, e.Message), e);
            }
        }

        private static Package FindPackage(string packageId)
        {
            return ReadPackages().FirstOrDefault(item => item.Attribute("Id") == packageId) ?? throw new FdiException(ErrorCode.NodeNotFound, "Unknown package " + packageId);
        }

        private static string LastSegment(string path) { return path.Substring(path.LastIndexOf('/') + 1); }

        private static bool IsRootMenu(string path) { return path.Length > 1 && path[0] == '/' && path.IndexOf('/', 1) < 0; }

        private static XElement FindMenu(Package package, string path)
        {
            XElement menu;
            path = path != null && path.EndsWith("/UID") ? path.Substring(0, path.Length - 4) : path;
            return path != null && package.Menus.TryGetValue(path, out menu) ? menu : null;
        }

        private static Parameter GetParameter(Package package, string path)
        {
            Parameter parameter;
            return path != null && package.Parameters.TryGetValue(path, out parameter) ? parameter : throw new FdiException(ErrorCode.NodeNotFound, "Unknown node " + path);
        }

        /// <summary>The value of a menu's UID node: its label, its parameters and the UID nodes of its sub menus.</summary>
        private static UidLayoutInformation Layout(Package package, XElement menu)
        {
            var items = new List<object>();
            foreach (XElement item in menu.Elements())
            {
                string path = (string)item.Attribute("Path");
                Parameter parameter;
                bool dynamic = package.Parameters.TryGetValue(path, out parameter) && parameter.Dynamic;
                items.Add(item.Name == "Menu" ? (object)new MenuReferenceT { NodePath = path + "/UID" }
                    : new ParameterT { NodePath = path, Class = dynamic ? ParameterClassT.DYNAMIC : ParameterClassT.CONTAINED });
            }
            return new UidLayoutInformation { Item = new MenuT { Label = (string)menu.Attribute("Label"), ItemList = items } };
        }

        private static object Parse(Parameter parameter, string text)
        {
            switch (parameter.Type)
            {
                case DataType.FLOAT: return float.Parse(text, NumberStyles.Float, _Invariant);
                case DataType.DOUBLE: return double.Parse(text, NumberStyles.Float, _Invariant);
                case DataType.INT32: return int.Parse(text, NumberStyles.Integer, _Invariant);
                case DataType.UINT32:
                case DataType.ENUMERATED: return uint.Parse(text, NumberStyles.Integer, _Invariant);
                case DataType.UINT8: return byte.Parse(text, NumberStyles.Integer, _Invariant);
                default: return text ?? string.Empty;
            }
        }

        private static DataValue ToDataValue(Parameter parameter, object value)
        {
            switch (parameter.Type)
            {
                case DataType.FLOAT: return new FloatValue((float)value);
                case DataType.DOUBLE: return new DoubleValue((double)value);
                case DataType.INT32: return new IntValue((int)value);
                case DataType.UINT32: return new UIntValue((uint)value);
                case DataType.UINT8: return new ByteValue((byte)value);
                case DataType.ENUMERATED: return new DataValue { Value = value, DataType = DataType.ENUMERATED };
                default: return new StringValue(Convert.ToString(value, _Invariant));
            }
        }

        private static string Failed(Parameter parameter, string verb, string reason)
        {
            return string.Format("Failed to {0} parameter {1}: {2}", verb, parameter.Label, reason);
        }

        /// <summary>Converts a written value to the parameter's type; returns the error text, or null when the value is valid.</summary>
        private static string Check(Parameter parameter, DataValue dataValue, out object value)
        {
            object raw = dataValue == null ? null : dataValue.Value is EnumItem ? ((EnumItem)dataValue.Value).Index : dataValue.Value, converted = null;
            string text = Convert.ToString(raw, _Invariant), reason = raw == null ? "no value" : null;
            try
            {
                converted = reason == null ? Parse(parameter, text) : null;
            }
            catch (Exception)
            {
                reason = string.Format("'{0}' is not a valid {1} value", text, parameter.Type);
            }
            double number = converted == null || converted is string ? 0 : Convert.ToDouble(converted, _Invariant);
            if (reason == null && !(converted is string)
                && ((parameter.Min != null && number < double.Parse(parameter.Min, _Invariant)) || (parameter.Max != null && number > double.Parse(parameter.Max, _Invariant))))
            {
                reason = string.Format("{0} is outside the range {1} to {2}", text, parameter.Min ?? "-", parameter.Max ?? "-");
            }
            else if (reason == null && parameter.Type == DataType.ENUMERATED && !parameter.Enums.Any(item => item.Index == (uint)converted))
            {
                reason = text + " is not an entry of its list";
            }
            value = reason == null ? converted : null;
            return reason == null ? null : Failed(parameter, "write", reason);
        }

        private Instance GetInstance(string instanceId)
        {
            Instance instance;
            return instanceId != null && _Instances.TryGetValue(instanceId, out instance) ? instance : throw new FdiException(ErrorCode.NodeNotFound, "Unknown package instance " + instanceId);
        }

        /// <summary>The identifier of a data set: the offline set, the device, or an edit context.</summary>
        private string ContextId(EditContextReference editContext)
        {
            string id = editContext == null ? null : editContext.Identifier;
            bool known = id == _OfflineId || id == _OnlineId || (id != null && _EditContexts.ContainsKey(id));
            return known ? id : throw new FdiException(ErrorCode.NodeNotFound, "Unknown edit context " + id);
        }

        /// <summary>The value of a parameter as seen through a data set; null with the reason when the device does not give it.</summary>
        private object GetValue(Instance instance, string contextId, Parameter parameter, out string error)
        {
            EditContext context;
            object value;
            for (; _EditContexts.TryGetValue(contextId, out context); contextId = context.ParentId)
            {
                if (context.Pending.TryGetValue(parameter.Path, out value))
                {
                    error = null;
                    return value;
                }
            }
            error = contextId == _OfflineId ? null : !instance.Communication ? "device not connected" : parameter.Refused ? "refused by device" : null;
            return error != null ? null : contextId == _OfflineId ? instance.Offline[parameter.Path] : instance.Device[parameter.Path];
        }

        /// <summary>Stores a value in a data set with the write rules; returns the error text, or null when it was stored.</summary>
        private string Store(string instanceId, Instance instance, string contextId, Parameter parameter, DataValue dataValue, bool warn, List<Action> events)
        {
            object value, old;
            EditContext context;
            Dictionary<string, object> set = _EditContexts.TryGetValue(contextId, out context) ? context.Pending : contextId == _OnlineId ? instance.Device : instance.Offline;
            string error = Check(parameter, dataValue, out value);
            if (error == null && set == instance.Device && (!instance.Communication || parameter.Refused))
            {
                error = Failed(parameter, "write", instance.Communication ? "refused by device" : "device not connected");
            }
            if (error != null)
            {
                return error;
            }
            if (warn && set == instance.Device && parameter.Warning != null)
            {
                events.Add(() => OnWarningMessageDialog?.Invoke(parameter.Warning, parameter.Label));
            }
            bool changed = !set.TryGetValue(parameter.Path, out old) || !Equals(old, value);
            set[parameter.Path] = value;
            if (changed)
            {
                Notify(instanceId, instance, contextId, parameter, events);
            }
            return null;
        }

        /// <summary>Queues a data change for every subscription that sees the changed data set and watches the parameter.</summary>
        private void Notify(string instanceId, Instance instance, string contextId, Parameter parameter, List<Action> events)
        {
            foreach (KeyValuePair<uint, Subscription> subscription in _Subscriptions.Where(pair => pair.Value.InstanceId == instanceId && Sees(pair.Value.ContextId, contextId)))
            {
                string error;
                object value = GetValue(instance, subscription.Value.ContextId, parameter, out error);
                var id = new SubscriptionId { Id = subscription.Key };
                var values = new uDTMList<ChangeNotificationData>(subscription.Value.Items.Where(item => item.Value == parameter.Path && error == null)
                    .Select(item => new ChangeNotificationData { MonitoredItemId = new MonitoredItemId { Id = item.Key }, Value = ToDataValue(parameter, value) }));
                if (values.Count > 0)
                {
                    events.Add(() => DataChanged?.Invoke(id, values));
                }
            }
        }

        private bool Sees(string watchedId, string changedId)
        {
            EditContext context;
            while (watchedId != changedId && _EditContexts.TryGetValue(watchedId, out context))
            {
                watchedId = context.ParentId;
            }
            return watchedId == changedId;
        }

        private IAsyncResult Run<T>(AsyncCallback callback, object asyncState, Func<List<Action>, T> work)
        {
            return Run(new AsyncOperation<T>(Guid.NewGuid(), callback, asyncState), true, work);
        }

        /// <summary>
        /// Does the work on the caller's thread (under the lock if asked), raises the events it queued, then completes the operation,
        /// which invokes the callback; an operation the work left waiting for an answer (an asking action) is not completed.
        /// </summary>
        private IAsyncResult Run<T>(AsyncOperation<T> operation, bool locked, Func<List<Action>, T> work)
        {
            var events = new List<Action>();
            T result = default(T);
            Exception error = null;
            bool taken = false, pending = false;
            try
            {
                if (locked)
                {
                    Monitor.Enter(_Lock, ref taken);
                }
                result = work(events);
                pending = locked && _PendingActions.Values.Any(action => action.Operation == (object)operation);
            }
            catch (Exception e)
            {
                error = e;
            }
            finally
            {
                if (taken)
                {
                    Monitor.Exit(_Lock);
                }
            }
            events.ForEach(raise => raise());
            if (!pending)
            {
                Finish(operation, result, error);
            }
            return operation;
        }

        private static void Finish<T>(AsyncOperation<T> operation, T result, Exception error)
        {
            if (error == null)
            {
                operation.Complete(result);
            }
            else
            {
                operation.Fail(error);
            }
        }

        private static T End<T>(IAsyncResult asyncResult)
        {
            object result = ((AsyncOperation)asyncResult).WaitResult();
            return result == null ? default(T) : (T)result;
        }

        public IEnumerable<CatalogItem> GetCatalogs(string packagePath)
        {
            return ReadPackages().Select(package =>
            {
                var profile = new CommunicationInterface { Manufacturer = package.Attribute("Manufacturer"), DeviceModel = package.Attribute("DeviceModel"), CommunicationProfiles = new List<string> { package.Attribute("Profile") } };
                var deviceType = new DeviceTypeItem { DeviceName = package.Attribute("DeviceName"), SupportedDeviceVersions = package.Attribute("DeviceVersions"), ListOfCommunicationInterfaces = new List<CommunicationInterface> { profile } };
                var type = (PackageType)Enum.Parse(typeof(PackageType), package.Attribute("Type") ?? "DEVICE", true);
                return new CatalogItem { PackageId = package.Attribute("Id"), Manufacturer = package.Attribute("Manufacturer"), Version = package.Attribute("Version"), PackageType = type, DeviceTypes = new List<DeviceTypeItem> { deviceType } };
            }).ToList();
        }

        public IAsyncResult BeginLoadPackageInstance(LoadPackageInfo loadPackageInfo, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                Package package = FindPackage(loadPackageInfo.PackageId);
                if ((bool?)package.Xml.Attribute("Licensed") == true)
                {
                    throw new InvalidLicenseException(string.Format("The package {0} needs a licence, and the FDI server has none.", package.Attribute("Id")));
                }
                string instanceId = Guid.NewGuid().ToString();
                _Instances[instanceId] = new Instance
                {
                    Package = package,
                    Offline = package.Parameters.Values.ToDictionary(parameter => parameter.Path, parameter => parameter.Offline),
                    Device = package.Parameters.Values.ToDictionary(parameter => parameter.Path, parameter => parameter.Device)
                };
                List<EntryPoint> entryPoints = package.Menus.Keys.Where(IsRootMenu).Select(path => new EntryPoint { RootMenuPath = path, NodePath = path + "/UID" }).ToList();
                return new InstanceInfo { InstanceId = instanceId, EntryPoints = entryPoints, LicenseType = LicenseType.Unlicensed };
            });
        }
        public InstanceInfo EndLoadPackageInstance(IAsyncResult asyncResult) { return End<InstanceInfo>(asyncResult); }

        public IAsyncResult BeginUnloadPackageInstance(string instanceId, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                GetInstance(instanceId);
                _EditContexts.Where(pair => pair.Value.InstanceId == instanceId).Select(pair => pair.Key).ToList().ForEach(id => _EditContexts.Remove(id));
                _Subscriptions.Where(pair => pair.Value.InstanceId == instanceId).Select(pair => pair.Key).ToList().ForEach(id => _Subscriptions.Remove(id));
                return _Instances.Remove(instanceId);
            });
        }
        public void EndUnloadPackageInstance(IAsyncResult asyncResult) { End<bool>(asyncResult); }

        public IAsyncResult BeginEnableCommunication(string instanceId, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events => GetInstance(instanceId).Communication = true);
        }
        public bool EndEnbleCommunication(IAsyncResult asyncResult) { return End<bool>(asyncResult); }

        public IAsyncResult BeginDisableCommunication(string instanceId, DisableReason reason, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                GetInstance(instanceId).Communication = false;
                return true;
            });
        }
        public bool EndDisableCommunication(IAsyncResult asyncResult) { return End<bool>(asyncResult); }

        public IAsyncResult BeginValidateDeviceType(string instanceId, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                Package package = GetInstance(instanceId).Package;
                XElement device = package.Xml.Element("ConnectedDevice");
                string expected = package.Attribute("Manufacturer") + "/" + package.Attribute("DeviceModel");
                string connected = device == null ? "none" : (string)device.Attribute("Manufacturer") + "/" + (string)device.Attribute("DeviceModel");
                return string.Equals(expected, connected, StringComparison.OrdinalIgnoreCase) ? string.Empty : string.Format("Package expects {0}, connected device is {1}", expected, connected);
            });
        }
        public string EndValidateDeviceType(IAsyncResult asyncResult) { return End<string>(asyncResult); }

        public IAsyncResult BeginBrowse(string instanceId, EditContextReference editContext, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                Package package = GetInstance(instanceId).Package;
                string path = node == null ? null : node.NodePath;
                XElement menu = FindMenu(package, path);
                IEnumerable<string> children =
                    path == "/" ? package.Menus.Keys.Where(IsRootMenu)
                    : path == "/ParameterSet" ? package.Parameters.Keys
                    : path == "/ParameterSet/loop_warning_variables" ? package.Parameters.Values.Where(parameter => parameter.LoopWarning).Select(parameter => parameter.Path)
                    : path == "/ActionSet" ? package.Xml.Elements("Action").Select(action => (string)action.Attribute("Path"))
                    : menu != null ? menu.Elements().Select(item => (string)item.Attribute("Path"))
                    : throw new FdiException(ErrorCode.NodeNotFound, "Unknown node " + path);
                return new uDTMList<BrowseResult>(children.Select(child => new BrowseResult { Name = LastSegment(child), NodePath = child }));
            });
        }
        public uDTMList<BrowseResult> EndBrowse(IAsyncResult asyncResult) { return End<uDTMList<BrowseResult>>(asyncResult); }

        public IAsyncResult BeginRead(string instanceId, EditContextReference editContext, uDTMList<ReadSpecifier> attributesToRead, bool returnInnerErrorInfo, uint maxAge, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                Instance instance = GetInstance(instanceId);
                string contextId = ContextId(editContext);
                return new uDTMList<ReadResult>(attributesToRead.Select(specifier => Read(instance, contextId, specifier)));
            });
        }
        public uDTMList<ReadResult> EndRead(IAsyncResult asyncResult) { return End<uDTMList<ReadResult>>(asyncResult); }

        private ReadResult Read(Instance instance, string contextId, ReadSpecifier specifier)
        {
            string path = specifier.Node == null ? null : specifier.Node.NodePath, error = null;
            XElement menu = FindMenu(instance.Package, path);
            DataValue value = null;
            if (menu != null)
            {
                value = specifier.Attribute == AttributeType.Value ? new StringValue(Serializer<UidLayoutInformation>.Serialize(Layout(instance.Package, menu)))
                    : specifier.Attribute == AttributeType.Label ? new StringValue((string)menu.Attribute("Label")) : null;
                return new ReadResult { StatusCode = value == null ? StatusCode.Bad : StatusCode.Good, Value = value };
            }
            Parameter parameter = GetParameter(instance.Package, path);
            switch (specifier.Attribute)
            {
                case AttributeType.Value:
                    object current = GetValue(instance, contextId, parameter, out error);
                    value = error == null ? ToDataValue(parameter, current) : null;
                    break;
                case AttributeType.Label:
                    value = new StringValue(parameter.Label);
                    break;
                case AttributeType.Description:
                    value = new StringValue(parameter.Description);
                    break;
                case AttributeType.Unit:
                    value = parameter.Unit == null ? null
                        : new DataValue { Value = new EUInfo { DisplayName = new LocalizedText { Text = parameter.Unit }, UnitId = parameter.UnitId }, DataType = DataType.STRUCTURE };
                    break;
                case AttributeType.EnumeratorList:
                case AttributeType.EnumVariations:
                    value = parameter.Enums.Count == 0 ? null : new ArrayValue<DataValue>(new uDTMList<DataValue>(parameter.Enums.Select(item => (DataValue)new EnumValue(item))));
                    break;
                case AttributeType.RangeValues:
                    value = parameter.Min == null || parameter.Max == null ? null
                        : new ArrayValue<DataValue>(new uDTMList<DataValue>(ToDataValue(parameter, Parse(parameter, parameter.Min)), ToDataValue(parameter, Parse(parameter, parameter.Max))));
                    break;
            }
            return new ReadResult { StatusCode = error == null ? StatusCode.Good : StatusCode.Bad, Value = value };
        }

        public IAsyncResult BeginWrite(string instanceId, EditContextReference editContext, uDTMList<WriteSpecifier> variablesToWrite, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                Instance instance = GetInstance(instanceId);
                string contextId = ContextId(editContext);
                var results = new uDTMList<WriteResult>();
                foreach (WriteSpecifier specifier in variablesToWrite)
                {
                    string path = specifier.Node == null ? null : specifier.Node.NodePath;
                    Parameter parameter;
                    string error = path != null && instance.Package.Parameters.TryGetValue(path, out parameter)
                        ? Store(instanceId, instance, contextId, parameter, specifier.Value, true, events) : "Unknown node " + path;
                    results.Add(new WriteResult { StatusCode = error == null ? StatusCode.Good : StatusCode.Bad, ErrorMessage = error });
                }
                return results;
            });
        }
        public uDTMList<WriteResult> EndWrite(IAsyncResult asyncResult) { return End<uDTMList<WriteResult>>(asyncResult); }

        public IAsyncResult BeginCreateSubscription(string instanceId, EditContextReference editContext, uint requestedUpdateRate, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                GetInstance(instanceId);
                _Subscriptions[++_NextId] = new Subscription { InstanceId = instanceId, ContextId = ContextId(editContext) };
                return new SubscriptionData { SubscriptionId = new SubscriptionId { Id = _NextId } };
            });
        }
        public SubscriptionData EndCreateSubscription(IAsyncResult asyncResult) { return End<SubscriptionData>(asyncResult); }

        private Subscription GetSubscription(SubscriptionId subscriptionId)
        {
            Subscription subscription;
            return subscriptionId != null && _Subscriptions.TryGetValue(subscriptionId.Id, out subscription) ? subscription
                : throw new FdiException(ErrorCode.NodeNotFound, "Unknown subscription " + (subscriptionId == null ? "null" : subscriptionId.Id.ToString(_Invariant)));
        }

        public IAsyncResult BeginDeleteSubscription(string instanceId, SubscriptionId subscriptionId, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events => GetSubscription(subscriptionId) != null && _Subscriptions.Remove(subscriptionId.Id));
        }
        public void EndDeleteSubscription(IAsyncResult asyncResult) { End<bool>(asyncResult); }

        public IAsyncResult BeginSubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemSpecifier> monitoredItemsToAdd, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                Subscription subscription = GetSubscription(subscriptionId);
                Package package = GetInstance(subscription.InstanceId).Package;
                var results = new uDTMList<SubscribeResult>();
                foreach (string path in monitoredItemsToAdd.Select(item => item.Node == null ? null : item.Node.NodePath))
                {
                    bool known = path != null && package.Parameters.ContainsKey(path);
                    if (known)
                    {
                        subscription.Items[++_NextId] = path;
                    }
                    results.Add(new SubscribeResult { StatusCode = known ? StatusCode.Good : StatusCode.Bad, MonitoredItemId = known ? new MonitoredItemId { Id = _NextId } : null });
                }
                return results;
            });
        }
        public uDTMList<SubscribeResult> EndSubscribe(IAsyncResult asyncResult) { return End<uDTMList<SubscribeResult>>(asyncResult); }

        public IAsyncResult BeginUnsubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemId> monitoredItemIds, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                Subscription subscription = GetSubscription(subscriptionId);
                return new uDTMList<UnsubscribeResult>(monitoredItemIds.Select(id => new UnsubscribeResult { StatusCode = id != null && subscription.Items.Remove(id.Id) ? StatusCode.Good : StatusCode.Bad }));
            });
        }
        public uDTMList<UnsubscribeResult> EndUnsubscribe(IAsyncResult asyncResult) { return End<uDTMList<UnsubscribeResult>>(asyncResult); }

        public IAsyncResult BeginCreateEditContext(string instanceId, EditContextReference parentEditContext, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                GetInstance(instanceId);
                var context = new EditContext { InstanceId = instanceId, ParentId = ContextId(parentEditContext) };
                var reference = new EditContextReference { Identifier = Guid.NewGuid().ToString() };
                _EditContexts[reference.Identifier] = context;
                return reference;
            });
        }
        public EditContextReference EndCreateEditContext(IAsyncResult asyncResult) { return End<EditContextReference>(asyncResult); }

        public IAsyncResult BeginCloseEditContext(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events => _EditContexts.Remove(ContextId(editContext)));
        }
        public void EndCloseEditContext(IAsyncResult asyncResult) { End<bool>(asyncResult); }

        public IAsyncResult BeginCommitEditContext(string instanceId, EditContextReference editContext, bool applyChanges, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                Instance instance = GetInstance(instanceId);
                string contextId = ContextId(editContext);
                var failed = new List<FailedParameter>();
                EditContext context;
                if (_EditContexts.TryGetValue(contextId, out context))
                {
                    var reverted = new List<Parameter>();
                    foreach (KeyValuePair<string, object> pending in context.Pending.ToList())
                    {
                        Parameter parameter = instance.Package.Parameters[pending.Key];
                        string error = applyChanges ? Store(instanceId, instance, context.ParentId, parameter, ToDataValue(parameter, pending.Value), true, events) : null;
                        if (error != null)
                        {
                            failed.Add(new FailedParameter { Name = parameter.Path, Label = parameter.Label, StatusCode = StatusCode.Bad, ErrorMessage = error });
                        }
                        if (error != null || !applyChanges)
                        {
                            reverted.Add(parameter);
                        }
                    }
                    context.Pending.Clear();
                    reverted.ForEach(parameter => Notify(instanceId, instance, contextId, parameter, events));
                }
                return new CommitResult { ResultCode = failed.Count == 0 ? CommitResultCode.Success : CommitResultCode.Failed, FailedParameters = failed };
            });
        }
        public CommitResult EndCommitEditContext(IAsyncResult asyncResult) { return End<CommitResult>(asyncResult); }

        public IAsyncResult BeginInitLock(string instanceId, NodeSpecifier node, string context, AsyncCallback callback, object asyncState)
        {
            string path = node == null ? string.Empty : node.NodePath;
            return Run(callback, asyncState, events => GetInstance(instanceId).Locks.Add(path) ? true : throw new FdiException(ErrorCode.DataSetInUse, "Node " + path + " is locked"));
        }
        public void EndInitLock(IAsyncResult asyncResult) { End<bool>(asyncResult); }

        public IAsyncResult BeginExitLock(string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events => GetInstance(instanceId).Locks.Remove(node == null ? string.Empty : node.NodePath));
        }
        public void EndExitLock(IAsyncResult asyncResult) { End<bool>(asyncResult); }

        public IAsyncResult BeginInitDirectAccess(string instanceId, string context, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events => GetInstance(instanceId).DirectAccess = true);
        }
        public void EndInitDirectAccess(IAsyncResult asyncResult) { End<bool>(asyncResult); }

        public IAsyncResult BeginExitDirectAccess(string instanceId, bool invalidateCache, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events => GetInstance(instanceId).DirectAccess = false);
        }
        public void EndExitDirectAccess(IAsyncResult asyncResult) { End<bool>(asyncResult); }

        public IAsyncResult BeginTransfer(string instanceId, string sendData, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                Instance instance = GetInstance(instanceId);
                XElement device = instance.Package.Xml.Element("ConnectedDevice");
                if (!instance.DirectAccess || !instance.Communication || device == null)
                {
                    throw new FdiException(instance.DirectAccess ? ErrorCode.NotConnected : ErrorCode.Unknown, instance.DirectAccess ? "Device not connected" : "Direct access is not initialised");
                }
                if ((sendData ?? string.Empty).Trim() != "0")
                {
                    throw new FdiException(ErrorCode.InvalidValue, "Unsupported HART command " + sendData);
                }
                return string.Format("Manufacturer={0};DeviceModel={1}", (string)device.Attribute("Manufacturer"), (string)device.Attribute("DeviceModel"));
            });
        }
        public string EndTransfer(IAsyncResult asyncResult) { return End<string>(asyncResult); }

        public IAsyncResult BeginInvokeAction(string instanceId, EditContextReference editContext, Guid invokeActionId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            var operation = new AsyncOperation<DataValue>(Guid.NewGuid(), callback, asyncState);
            return Run(operation, true, events =>
            {
                Instance instance = GetInstance(instanceId);
                string path = node == null ? null : node.NodePath, ask;
                XElement action = instance.Package.Xml.Elements("Action").FirstOrDefault(item => (string)item.Attribute("Path") == path);
                if (action == null || !instance.Communication)
                {
                    throw action == null ? new FdiException(ErrorCode.NodeNotFound, "Unknown node " + path) : new FdiException(ErrorCode.NotConnected, "Device not connected");
                }
                if ((ask = (string)action.Attribute("Ask")) == null)
                {
                    return Perform(instanceId, instance, action, "OK", events);
                }
                var request = new BuiltinArgs { TransactionId = Guid.NewGuid(), NodePath = path, Message = ask };
                _PendingActions[request.TransactionId] = new PendingAction { InstanceId = instanceId, Action = action, Operation = operation };
                events.Add(() => OnHandleActionRequest?.Invoke(this, request));
                return null;
            });
        }
        public DataValue EndInvokeAction(IAsyncResult asyncResult) { return End<DataValue>(asyncResult); }

        /// <summary>Performs an action's writes on the device; returns the device value it names in Returns, else the answer text.</summary>
        private DataValue Perform(string instanceId, Instance instance, XElement action, string answer, List<Action> events)
        {
            foreach (string[] parts in ((string)action.Attribute("Writes") ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Split('=')))
            {
                DataValue value = new StringValue(parts.Length > 1 ? parts[1].Trim() : null);
                string error = Store(instanceId, instance, _OnlineId, GetParameter(instance.Package, parts[0].Trim()), value, false, events);
                if (error != null)
                {
                    throw new FdiException(ErrorCode.InvalidValue, error);
                }
            }
            if (action.Attribute("Returns") == null)
            {
                return new StringValue(answer);
            }
            string readError;
            Parameter parameter = GetParameter(instance.Package, (string)action.Attribute("Returns"));
            object current = GetValue(instance, _OnlineId, parameter, out readError);
            return readError == null ? ToDataValue(parameter, current) : throw new FdiException(ErrorCode.InvalidValue, Failed(parameter, "read", readError));
        }

        public void SendActionResponse(string instanceId, Guid transactionId, ActionResponseInfo response)
        {
            var events = new List<Action>();
            string answer = response == null || response.Response == null ? string.Empty : response.Response;
            PendingAction pending;
            DataValue result = null;
            Exception error = null;
            lock (_Lock)
            {
                if (!_PendingActions.TryGetValue(transactionId, out pending) || !_PendingActions.Remove(transactionId))
                {
                    throw new FdiException(ErrorCode.InvalidValue, "Unknown action transaction " + transactionId);
                }
                try
                {
                    bool yes = answer.Equals("OK", StringComparison.OrdinalIgnoreCase) || answer.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    result = yes ? Perform(pending.InstanceId, GetInstance(pending.InstanceId), pending.Action, answer, events) : new StringValue(answer);
                }
                catch (Exception e)
                {
                    error = e;
                }
            }
            events.ForEach(raise => raise());
            Finish(pending.Operation, result, error);
        }

        public void Cancel(string instanceId, IAsyncResult asyncResult)
        {
            var operation = asyncResult as AsyncOperation;
            KeyValuePair<Guid, PendingAction> pending;
            lock (_Lock)
            {
                Instance instance;
                operation = operation ?? (instanceId != null && _Instances.TryGetValue(instanceId, out instance) ? instance.Running : null);
                if (operation == null || operation.IsCompleted)
                {
                    return;
                }
                pending = _PendingActions.FirstOrDefault(pair => pair.Value.Operation == operation);
                _PendingActions.Remove(pending.Key);
            }
            operation.Cancel();
            pending.Value?.Operation.Fail(new AsyncOperationCancelledException());
        }

        public IAsyncResult BeginGetUipPackageStream(Guid uuid, string packageId, string packagePath, AsyncCallback callback, object asyncState)
        {
            return Run(callback, asyncState, events =>
            {
                XElement uip = FindPackage(packageId).Xml.Elements("Uip").FirstOrDefault(item => (Guid)item.Attribute("Uuid") == uuid)
                    ?? throw new FdiException(ErrorCode.NodeNotFound, string.Format("Unknown UIP {0} of package {1}", uuid, packageId));
                var style = (UipStyle)Enum.Parse(typeof(UipStyle), (string)uip.Attribute("Style") ?? "Wpf", true);
                return new UipDownloadResult { Style = style, UipStream = Encoding.UTF8.GetBytes(uip.Value.Trim()) };
            });
        }
        public UipDownloadResult EndGetUipPackageStream(IAsyncResult asyncResult) { return End<UipDownloadResult>(asyncResult); }

        public IAsyncResult BeginUpload(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState)
        {
            var operation = new AsyncOperation<UploadResult>(Guid.NewGuid(), callback, asyncState);
            return Run(operation, false, events => new UploadResult { ResultCode = Copy(instanceId, true, operation) });
        }
        public UploadResult EndUpload(IAsyncResult asyncResult) { return End<UploadResult>(asyncResult); }

        public IAsyncResult BeginDownload(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState)
        {
            var operation = new AsyncOperation<DownloadResult>(Guid.NewGuid(), callback, asyncState);
            return Run(operation, false, events => new DownloadResult { ResultCode = Copy(instanceId, false, operation) });
        }
        public DownloadResult EndDownload(IAsyncResult asyncResult) { return End<DownloadResult>(asyncResult); }

        public void SendUpDownloadDialogResponse(string instanceId, Guid transactionId, DialogResponse response)
        {
            lock (_Lock)
            {
                if (_DialogResponses.ContainsKey(transactionId))
                {
                    _DialogResponses[transactionId] = response;
                }
            }
        }

        /// <summary>Raises an up/download dialog request and returns the answer given to it (CONTINUE when nobody answers).</summary>
        private DialogResponse Request(Guid transactionId, DialogRequestType type, float percent, string message, string details)
        {
            lock (_Lock)
            {
                _DialogResponses[transactionId] = DialogResponse.CONTINUE;
            }
            OnHandleUpDownloadDialogRequest?.Invoke(transactionId, new DialogRequest { DialogType = type, ProgressInPercent = percent, Message = message, Details = details, IsLogMessage = false });
            lock (_Lock)
            {
                return _DialogResponses[transactionId];
            }
        }

        /// <summary>Copies every non-dynamic parameter from the device to the offline set (upload) or back (download).</summary>
        private uint Copy(string instanceId, bool upload, AsyncOperation operation)
        {
            Instance instance;
            List<Parameter> parameters;
            lock (_Lock)
            {
                instance = GetInstance(instanceId);
                parameters = instance.Package.Parameters.Values.Where(parameter => !parameter.Dynamic).ToList();
                instance.Running = operation;
            }
            Guid transactionId = Guid.NewGuid();
            try
            {
                if (!instance.Communication)
                {
                    Request(transactionId, DialogRequestType.DL_ERROR, 0, "Device not connected", "Device not connected");
                    return StatusCode.Bad;
                }
                uint result = StatusCode.Good;
                for (int index = 0; index < parameters.Count; index++)
                {
                    Parameter parameter = parameters[index];
                    float percent = 100f * index / parameters.Count;
                    if (Request(transactionId, DialogRequestType.DL_PROGRESS, percent, parameter.Label, null) == DialogResponse.CANCEL || operation.IsCancellationRequested)
                    {
                        return StatusCode.Bad;
                    }
                    var events = new List<Action>();
                    string error = null;
                    lock (_Lock)
                    {
                        object value = upload ? GetValue(instance, _OnlineId, parameter, out error) : instance.Offline[parameter.Path];
                        error = error != null ? Failed(parameter, "read", error)
                            : Store(instanceId, instance, upload ? _OfflineId : _OnlineId, parameter, ToDataValue(parameter, value), false, events);
                    }
                    events.ForEach(raise => raise());
                    result = error == null ? result : StatusCode.Bad;
                    DialogResponse response = error == null ? DialogResponse.CONTINUE : Request(transactionId, DialogRequestType.DL_ERROR, percent, parameter.Label, error);
                    if ((response != DialogResponse.CONTINUE && response != DialogResponse.IGNORE) || operation.IsCancellationRequested)
                    {
                        return StatusCode.Bad;
                    }
                }
                Request(transactionId, DialogRequestType.DL_PROGRESS, 100, upload ? "Upload complete" : "Download complete", null);
                return result;
            }
            finally
            {
                lock (_Lock)
                {
                    instance.Running = null;
                    _DialogResponses.Remove(transactionId);
                }
            }
        }
    }
}
