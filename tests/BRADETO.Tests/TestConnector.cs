/*
 * Open builds an initialized TestFrame, registers the connector with the DTM under both connector
 * interfaces using one fixed invoke id, and reads the instance id the UI requests must carry. Call
 * sends a request under a fresh GUID invoke id, and ResponseTo polls Responses until an answer
 * with that id arrives. The DTM may call NotifyUI, NotifyDtmEvent and Notify from its own threads,
 * so every list is locked both where it is written and where it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using uDTM.Common;
using uDTM.Core;
using uDTM.Core2;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts;

namespace BRADETO.Tests
{
    /// <summary>
    /// Stands where the WPF UI's uFDIDTMBOConnector stands: registered with the DTM as the UI start does, it records
    /// the responses (deserialized as UiDmsHandler.InvokeFdiResponse does), events and status bar notifications.
    /// </summary>
    public class TestConnector : IUDtmBOConnector, IUDtmBOConnector2, IStatusBarNotifier
    {
        /// <summary>
        /// Answers that parsed as FdiResponse. NotifyUI strings that did not parse go to Texts
        /// instead.
        /// </summary>
        public readonly List<FdiResponse> Responses = new List<FdiResponse>();
        public readonly List<string> Texts = new List<string>();
        public readonly List<KeyValuePair<EventTypes2, object>> Events = new List<KeyValuePair<EventTypes2, object>>();
        public readonly List<KeyValuePair<StatusBarEventTypes, string>> StatusBar = new List<KeyValuePair<StatusBarEventTypes, string>>();
        /// <summary>
        /// One invoke id for both OnActiveXInit registrations. OnActiveXRelease2 with the same id
        /// detaches the connector.
        /// </summary>
        public const string InvokeId = "ActiveX-1";
        public const string Damping = "/ParameterSet/damping";
        /// <summary>
        /// Serialized edit context references for the offline and online parameters, passed as the
        /// edit context argument of requests.
        /// </summary>
        public static readonly string Offline = Serialize(EditContextReference.OfflineParameters);
        public static readonly string Online = Serialize(EditContextReference.OnlineParameters);

        public TestFrame Frame { get; private set; }
        public string InstanceId { get; private set; }

        /// <summary>A connector registered with a new initialized DTM, the way the UI start registers its connectors.</summary>
        public static TestConnector Open(bool connect = false)
        {
            var connector = new TestConnector { Frame = new TestFrame() };
            connector.Frame.CreateInitialized(connect);
            connector.Frame.Dtm.OnActiveXInit(InvokeId, (IUDtmBOConnector)connector);
            connector.Frame.Dtm.OnActiveXInit(InvokeId, (IUDtmBOConnector2)connector);
            // Requests on the UI channel are addressed with this instance id from the package
            // instance info.
            connector.InstanceId = DataContractSerializer<PackageInfo>.Deserialize(connector.Frame.Dtm.GetPackageInstanceInfo()).InstanceInfo.InstanceId;
            return connector;
        }

        public static string Serialize<T>(T value) { return DataContractSerializer<T>.Serialize(value, null); }

        /// <summary>
        /// Serializes a one-element write list for an offline node (the false flag) at the given
        /// path.
        /// </summary>
        public static string WriteValue(string path, DataValue value) { return Serialize(new uDTMList<WriteSpecifier>(new WriteSpecifier(new NodeSpecifier(path, false), value))); }

        /// <summary>Calls the DTM with a new invoke id and waits for the response to it.</summary>
        public FdiResponse Call(Action<string> call)
        {
            string invokeId = Guid.NewGuid().ToString();
            call(invokeId);
            return ResponseTo(invokeId);
        }

        public FdiResponse ResponseTo(string invokeId)
        {
            // The result of Eventually is ignored. After the ten-second timeout, FirstOrDefault
            // returns null and the caller gets no response.
            TestFrame.Eventually(() => { lock (Responses) return Responses.Any(r => r.InvokeId == invokeId); });
            lock (Responses) return Responses.FirstOrDefault(r => r.InvokeId == invokeId);
        }

        public List<object> EventsOf(EventTypes2 eventType)
        {
            lock (Events) return Events.Where(e => e.Key == eventType).Select(e => e.Value).ToList();
        }

        /// <summary>
        /// Events of the first event interface are acknowledged but not recorded.
        /// </summary>
        public bool NotifyDtmEvent(EventTypes eventType, string eventArg) { return true; }

        public bool NotifyDtmEvent(EventTypes2 eventType, object eventArg)
        {
            lock (Events) Events.Add(new KeyValuePair<EventTypes2, object>(eventType, eventArg));
            return true;
        }

        public void NotifyUI(string response)
        {
            FdiResponse fdiResponse = null;
            try
            {
                // Text that does not deserialize as an FdiResponse is kept in Texts, as the commit
                // failure test expects.
                fdiResponse = DataContractSerializer<FdiResponse>.Deserialize(response, null);
            }
            catch (Exception)
            {
                lock (Texts) Texts.Add(response);
            }
            if (fdiResponse != null)
            {
                lock (Responses) Responses.Add(fdiResponse);
            }
        }

        public void Notify(StatusBarEventTypes eventType, string eventArg)
        {
            lock (StatusBar) StatusBar.Add(new KeyValuePair<StatusBarEventTypes, string>(eventType, eventArg));
        }
    }
}
