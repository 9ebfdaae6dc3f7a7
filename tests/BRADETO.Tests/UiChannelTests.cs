/*
 * Drives the DTM's UI channel through TestConnector, the way the WPF UI does: package info,
 * browse, read and write, edit contexts and commits, locks, direct access, the UIP stream, cancel
 * and release. Most requests go through ui.Call, which supplies a fresh invoke id and waits for
 * the NotifyUI answer. ResponseData is then cast to the type that request returns. Package
 * variations again use PackageFolder, with the connector opened inside its block.
 */
using System;
using System.Linq;
using System.Text;
using uDTM.Common;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.Router;
using Xunit;

namespace BRADETO.Tests
{
    public class UiChannelTests
    {
        /// <summary>
        /// Builds a serialized one-element read list for the Value attribute of the node at path.
        /// The online flag chooses the offline or the device node.
        /// </summary>
        private static string ReadValue(string path, bool online = false) { return TestConnector.Serialize(new uDTMList<ReadSpecifier>(new ReadSpecifier(new NodeSpecifier(path, online), AttributeType.Value))); }

        private static object Read(TestConnector ui, string editContext, string path)
        {
            FdiResponse response = ui.Call(id => ui.Frame.Dtm.Read(ui.InstanceId, id, editContext, ReadValue(path), false, 0));
            // Exactly one read result is expected. Its DataValue is unwrapped to the boxed value,
            // for example a float 0.5f for damping.
            return ((uDTMList<ReadResult>)response.ResponseData).Single().Value.Value;
        }

        private static EditContextReference CreateEditContext(TestConnector ui, string parent)
        {
            // Returns a new edit context under parent. Tests serialize it to pass it as the edit
            // context argument.
            return (EditContextReference)ui.Call(id => ui.Frame.Dtm.CreateEditContext(ui.InstanceId, id, parent)).ResponseData;
        }

        [Fact]
        public void PackageInstanceInfoGivesTheUiItsRootMenus()
        {
            TestConnector ui = TestConnector.Open();

            PackageInfo package = DataContractSerializer<PackageInfo>.Deserialize(ui.Frame.Dtm.GetPackageInstanceInfo());

            // Entry points are expected in this order: the offline menu, then the device menu.
            Assert.Equal(new[] { "/offline_root_menu", "/device_root_menu" }, package.InstanceInfo.EntryPoints.Select(e => e.RootMenuPath));
            Assert.Equal("BRITEBEX", package.CatalogItem.DeviceTypes[0].DeviceName);
        }

        [Fact]
        public void BrowseReadAndWriteAnswerThroughNotifyUI()
        {
            TestConnector ui = TestConnector.Open(connect: true);

            FdiResponse browse = ui.Call(id => ui.Frame.Dtm.Browse(ui.InstanceId, id, TestConnector.Offline, TestConnector.Serialize(new NodeSpecifier("/offline_root_menu/setup", false))));
            Assert.Contains("damping", ((uDTMList<BrowseResult>)browse.ResponseData).Select(b => b.Name));

            // The offline context reads the data set's 0.5, and the online context reads the
            // device's 1.5, which needs the connection opened above.
            Assert.Equal(0.5f, Read(ui, TestConnector.Offline, TestConnector.Damping));
            Assert.Equal(1.5f, Read(ui, TestConnector.Online, TestConnector.Damping));

            FdiResponse write = ui.Call(id => ui.Frame.Dtm.Write(ui.InstanceId, id, TestConnector.Offline, TestConnector.WriteValue(TestConnector.Damping, new FloatValue(3f)), false));
            Assert.Equal(StatusCode.Good, ((uDTMList<WriteResult>)write.ResponseData).Single().StatusCode);
            Assert.Equal(3f, Read(ui, TestConnector.Offline, TestConnector.Damping));
        }

        [Fact]
        public void ReadOfAnUnknownNodeAnswersWithItsErrorCode()
        {
            TestConnector ui = TestConnector.Open();

            FdiResponse response = ui.Call(id => ui.Frame.Dtm.Read(ui.InstanceId, id, TestConnector.Offline, ReadValue("/ParameterSet/unknown"), false, 0));

            Assert.True(response.IsErrorResponse);
            Assert.Equal(ErrorCode.NodeNotFound, response.ErrorCode);
        }

        [Fact]
        public void EditContextCommitAppliesItsWritesToTheDataSet()
        {
            TestConnector ui = TestConnector.Open();
            string editContext = TestConnector.Serialize(CreateEditContext(ui, TestConnector.Offline));

            ui.Call(id => ui.Frame.Dtm.Write(ui.InstanceId, id, editContext, TestConnector.WriteValue(TestConnector.Damping, new FloatValue(4f)), false));
            // A write into an edit context stays out of the offline data set until the context is
            // committed.
            Assert.Equal(0.5f, Read(ui, TestConnector.Offline, TestConnector.Damping));

            FdiResponse commit = ui.Call(id => ui.Frame.Dtm.CommitEditContext(ui.InstanceId, id, editContext, true));
            Assert.Equal(CommitResultCode.Success, ((CommitResult)commit.ResponseData).ResultCode);
            Assert.Equal(4f, Read(ui, TestConnector.Offline, TestConnector.Damping));

            Assert.False(ui.Call(id => ui.Frame.Dtm.CloseEditContext(ui.InstanceId, id, editContext)).IsErrorResponse);
        }

        [Fact]
        public void CommitOfAParameterTheDeviceRefusesShowsTheFailedParameter()
        {
            // Marks the INT32 declaration with Min="0" as refused. The failure message below shows
            // it is the polling address.
            using (new PackageFolder(package => package.Replace("Type=\"INT32\" Min=\"0\"", "Type=\"INT32\" Refused=\"true\" Min=\"0\"")))
            {
                TestConnector ui = TestConnector.Open(connect: true);
                string editContext = TestConnector.Serialize(CreateEditContext(ui, TestConnector.Online));
                ui.Call(id => ui.Frame.Dtm.Write(ui.InstanceId, id, editContext, TestConnector.WriteValue("/ParameterSet/poll_address", new IntValue(5)), false));

                FdiResponse commit = ui.Call(id => ui.Frame.Dtm.CommitEditContext(ui.InstanceId, id, editContext, true));

                Assert.Equal(CommitResultCode.Failed, ((CommitResult)commit.ResponseData).ResultCode);
                // The failure reaches the frame as a dialog and the UI as text that is not an
                // FdiResponse.
                Assert.Contains(ui.Frame.Dialogs, d => d.Contains("Writing these parameters failed:") && d.Contains("Polling address"));
                Assert.Contains(ui.Texts, t => t.StartsWith("Writing these parameters failed:") && t.Contains("Polling address"));
            }
        }

        [Fact]
        public void CommitOfALoopWarningVariableAsksTheFrameFirst()
        {
            TestConnector ui = TestConnector.Open(connect: true);
            string editContext = TestConnector.Serialize(CreateEditContext(ui, TestConnector.Online));
            ui.Call(id => ui.Frame.Dtm.Write(ui.InstanceId, id, editContext, TestConnector.WriteValue(TestConnector.Damping, new FloatValue(2f)), false));
            // A cancel answer to the loop warning refuses the commit. ResponseData stays null and
            // the device keeps 1.5. The same edit context is then committed again with OK.
            ui.Frame.DialogAnswer = "buttonCancel";

            FdiResponse refused = ui.Call(id => ui.Frame.Dtm.CommitEditContext(ui.InstanceId, id, editContext, true));

            Assert.Contains(ui.Frame.Dialogs, d => d.Contains("Loop warning"));
            Assert.Null(refused.ResponseData);
            Assert.Equal(1.5f, Read(ui, TestConnector.Online, TestConnector.Damping));

            ui.Frame.DialogAnswer = "buttonOK";
            ui.Call(id => ui.Frame.Dtm.CommitEditContext(ui.InstanceId, id, editContext, true));
            Assert.Equal(2f, Read(ui, TestConnector.Online, TestConnector.Damping));
        }

        [Fact]
        public void LocksAndDirectAccessGuardTheirRequests()
        {
            TestConnector ui = TestConnector.Open(connect: true);
            string node = TestConnector.Serialize(new NodeSpecifier(TestConnector.Damping, true));

            Assert.False(ui.Call(id => ui.Frame.Dtm.InitLock(ui.InstanceId, id, node, "test")).IsErrorResponse);
            // A second lock on the same node is refused with DataSetInUse until ExitLock.
            Assert.Equal(ErrorCode.DataSetInUse, ui.Call(id => ui.Frame.Dtm.InitLock(ui.InstanceId, id, node, "test")).ErrorCode);
            Assert.False(ui.Call(id => ui.Frame.Dtm.ExitLock(ui.InstanceId, id, node)).IsErrorResponse);

            // Transfer fails before InitDirectAccess and answers with text after it.
            Assert.True(ui.Call(id => ui.Frame.Dtm.Transfer(ui.InstanceId, id, "0")).IsErrorResponse);
            ui.Call(id => ui.Frame.Dtm.InitDirectAccess(ui.InstanceId, id, "test"));
            Assert.Contains("DeviceModel=0x6042", (string)ui.Call(id => ui.Frame.Dtm.Transfer(ui.InstanceId, id, "0")).ResponseData);
            Assert.False(ui.Call(id => ui.Frame.Dtm.ExitDirectAccess(ui.InstanceId, id, true)).IsErrorResponse);
        }

        [Fact]
        public void UipPackageStreamComesWithItsStyle()
        {
            TestConnector ui = TestConnector.Open();

            // The UIP is requested by this GUID and the device name. The response data is a
            // serialized UipDownloadResult.
            FdiResponse response = ui.Call(id => ui.Frame.Dtm.GetUipPackageStream(id, new Guid("5b7f2c1e-3d4a-4e8b-9c61-0a2b3c4d5e6f"), "BRITEBEX", ""));

            UipDownloadResult uip = DataContractSerializer<UipDownloadResult>.Deserialize((string)response.ResponseData, null);
            Assert.Equal(UipStyle.Wpf, uip.Style);
            Assert.Contains("zero trim", Encoding.UTF8.GetString(uip.UipStream));
        }

        [Fact]
        public void CancelEndsAPendingRequest()
        {
            TestConnector ui = TestConnector.Open(connect: true);
            string invokeId = Guid.NewGuid().ToString();
            // InvokeAction on SetZero gives no answer right away, so the request stays pending
            // until it is canceled.
            ui.Frame.Dtm.InvokeAction(invokeId, ui.InstanceId, TestConnector.Online, Guid.NewGuid(), TestConnector.Serialize(new NodeSpecifier("/ActionSet/SetZero", true)));
            Assert.DoesNotContain(ui.Responses, r => r.InvokeId == invokeId);

            ui.Frame.Dtm.Cancel(invokeId);

            Assert.True(ui.ResponseTo(invokeId).IsErrorResponse);
            // Cancel ends with an ActionInProgress event carrying false.
            Assert.Equal(false, ui.EventsOf(uDTM.Core2.EventTypes2.ActionInProgress).Last());
        }

        [Fact]
        public void ReleasedUiGetsNothingMore()
        {
            TestConnector ui = TestConnector.Open();
            // After OnActiveXRelease2 the connector must receive no answer to a later read.
            ui.Frame.Dtm.OnActiveXRelease2(TestConnector.InvokeId);

            string invokeId = Guid.NewGuid().ToString();
            ui.Frame.Dtm.Read(ui.InstanceId, invokeId, TestConnector.Offline, ReadValue(TestConnector.Damping), false, 0);

            Assert.Empty(ui.Responses);
        }
    }
}
