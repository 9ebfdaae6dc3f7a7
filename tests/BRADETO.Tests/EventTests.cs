/*
 * Checks how the DTM pushes events to its UI: value changes of a subscription, progress and
 * requests of actions, warnings and the status bar. Each test opens its own connector with
 * TestConnector.Open and drives the DTM through the IUDtmUIConnector2 calls on ui.Frame.Dtm. It
 * then reads what reached the UI through EventsOf, Responses, ResponseTo or StatusBar. The two
 * helpers at the top build the serialized Write and InvokeAction requests that several tests
 * share.
 */
using System;
using System.Linq;
using uDTM.Common;
using uDTM.Core;
using uDTM.Core2;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using Xunit;

namespace BRADETO.Tests
{
    public class EventTests
    {
        /// <summary>
        /// Writes the damping parameter in the given edit context (TestConnector.Offline or
        /// TestConnector.Online) through ui.Call, which hands the lambda its invoke id. The value
        /// goes in as a FloatValue serialized by TestConnector.WriteValue, and false asks for no
        /// inner error info.
        /// </summary>
        private static void Write(TestConnector ui, string editContext, float damping)
        {
            ui.Call(id => ui.Frame.Dtm.Write(ui.InstanceId, id, editContext, TestConnector.WriteValue(TestConnector.Damping, new FloatValue(damping)), false));
        }

        /// <summary>
        /// Calls InvokeAction directly rather than through ui.Call, so the test gets the invoke id
        /// back at once and can look at events before any response exists. The action is named by
        /// node path in the Online edit context, and a new Guid is passed as its action id.
        /// </summary>
        private static string InvokeAction(TestConnector ui, string action)
        {
            string invokeId = Guid.NewGuid().ToString();
            ui.Frame.Dtm.InvokeAction(invokeId, ui.InstanceId, TestConnector.Online, Guid.NewGuid(), TestConnector.Serialize(new NodeSpecifier(action, true)));
            return invokeId;
        }

        [Fact]
        public void SubscribedValueChangesReachTheUiUntilUnsubscribed()
        {
            TestConnector ui = TestConnector.Open();
            // Creates the subscription in the Offline edit context with a requested update rate of
            // 1000, then subscribes the damping node to it. The SubscribeResult list keeps the
            // monitored item ids that the test needs later to unsubscribe.
            var subscription = (SubscriptionData)ui.Call(id => ui.Frame.Dtm.CreateSubscription(ui.InstanceId, id, TestConnector.Offline, 1000)).ResponseData;
            string subscriptionId = TestConnector.Serialize(subscription.SubscriptionId);
            string items = TestConnector.Serialize(new uDTMList<MonitoredItemSpecifier>(new MonitoredItemSpecifier { Node = new NodeSpecifier(TestConnector.Damping, false) }));
            var subscribed = (uDTMList<SubscribeResult>)ui.Call(id => ui.Frame.Dtm.Subscribe(ui.InstanceId, id, subscriptionId, items, false)).ResponseData;

            Write(ui, TestConnector.Offline, 7f);

            // The check is retried through TestFrame.Eventually rather than read right after the
            // write. One written value must give exactly one OnDataValueChanged event, whose
            // argument is a serialized DataChangeNotifications.
            Assert.True(TestFrame.Eventually(() => ui.EventsOf(EventTypes2.OnDataValueChanged).Count == 1));
            var change = DataContractSerializer<DataChangeNotifications>.Deserialize((string)ui.EventsOf(EventTypes2.OnDataValueChanged)[0]);
            Assert.Equal(subscription.SubscriptionId.Id, change.SubscriptionId.Id);
            Assert.Equal(7f, change.Values.Single().Value.Value);

            // Unsubscribes every monitored item and then deletes the subscription, so the later
            // write of 8 has nothing left to notify.
            string ids = TestConnector.Serialize(new uDTMList<MonitoredItemId>(subscribed.Select(s => s.MonitoredItemId)));
            ui.Call(id => ui.Frame.Dtm.Unsubscribe(ui.InstanceId, id, subscriptionId, ids));
            ui.Call(id => ui.Frame.Dtm.DeleteSubscription(ui.InstanceId, id, subscriptionId));
            Write(ui, TestConnector.Offline, 8f);
            // After the 200 ms wait the count must still be the single earlier event, so no
            // notification may arrive once the subscription is gone.
            System.Threading.Thread.Sleep(200);
            Assert.Single(ui.EventsOf(EventTypes2.OnDataValueChanged));
        }

        [Fact]
        public void ActionAnswersWithItsValueWhileTheUiIsToldItIsInProgress()
        {
            // The DTM is connected first, because the actions are invoked in the Online edit
            // context.
            TestConnector ui = TestConnector.Open(connect: true);

            FdiResponse response = ui.ResponseTo(InvokeAction(ui, "/ActionSet/GetHealthStatus"));

            // GetHealthStatus answers with a DataValue of 1. The UI must get ActionInProgress true
            // and then false, in that order, with no other ActionInProgress events.
            Assert.Equal(1, ((DataValue)response.ResponseData).Value);
            Assert.Equal(new object[] { true, false }, ui.EventsOf(EventTypes2.ActionInProgress));
        }

        [Fact]
        public void ActionThatAsksTheUserWaitsForItsResponse()
        {
            TestConnector ui = TestConnector.Open(connect: true);

            string invokeId = InvokeAction(ui, "/ActionSet/SetZero");

            // SetZero asks the user, so exactly one OnHandleActionRequested event must arrive,
            // carrying a serialized BuiltinArgs. Its TransactionId is what the answer has to
            // quote.
            var request = DataContractSerializer<BuiltinArgs>.Deserialize((string)ui.EventsOf(EventTypes2.OnHandleActionRequested).Single());
            // While the action waits for the user, the DTM refuses to release communication and
            // ui.Frame.Parameter gives null for damping.
            Assert.False(ui.Frame.Dtm.PrepareToReleaseCommunication());
            Assert.Null(ui.Frame.Parameter(TestConnector.Damping));

            // An empty response that quotes the right transaction gets no response under its own
            // invoke id, and it does not complete the waiting action either.
            string ignored = Guid.NewGuid().ToString();
            ui.Frame.Dtm.SendActionResponse(ui.InstanceId, ignored, request.TransactionId, "");
            Assert.DoesNotContain(ui.Responses, r => r.InvokeId == ignored);
            Assert.DoesNotContain(ui.Responses, r => r.InvokeId == invokeId);

            // Only a serialized ActionResponseInfo completes the action. The action then answers
            // without error, the last ActionInProgress event is false, and communication may be
            // released again.
            string answer = TestConnector.Serialize(new ActionResponseInfo { Response = "OK" });
            ui.Call(id => ui.Frame.Dtm.SendActionResponse(ui.InstanceId, id, request.TransactionId, answer));

            Assert.False(ui.ResponseTo(invokeId).IsErrorResponse);
            Assert.Equal(false, ui.EventsOf(EventTypes2.ActionInProgress).Last());
            Assert.True(ui.Frame.Dtm.PrepareToReleaseCommunication());
        }

        [Fact]
        public void WarningOfTheFdiServerReachesTheUi()
        {
            TestConnector ui = TestConnector.Open(connect: true);

            // Writing 2 to damping online makes the FDI server raise a warning. It must reach the
            // UI as exactly one OnWarningMessageDialog event carrying this text.
            Write(ui, TestConnector.Online, 2f);

            var warning = DataContractSerializer<WarningMessageDialogData>.Deserialize((string)ui.EventsOf(EventTypes2.OnWarningMessageDialog).Single());
            Assert.Equal("Changing the damping changes the loop response.", warning.MessageText);
        }

        [Fact]
        public void ConnectedUiGetsTheDeviceStatusOnItsStatusBar()
        {
            TestConnector ui = TestConnector.Open(connect: true);

            // After connecting, the status bar must receive DeviceStatus with the text "1". The
            // check is retried through TestFrame.Eventually instead of being read once.
            Assert.True(TestFrame.Eventually(() => ui.StatusBar.Contains(new System.Collections.Generic.KeyValuePair<StatusBarEventTypes, string>(StatusBarEventTypes.DeviceStatus, "1"))));
        }
    }
}
