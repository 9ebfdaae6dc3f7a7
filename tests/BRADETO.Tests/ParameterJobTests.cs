/*
 * Exercises the DTM's parameter jobs through TestFrame, which stands in for the FDT frame: upload
 * and download, typed offline parameters, SetParameters, online compare, device status,
 * documentation, persistence, and export and import. Each test builds a fresh TestFrame and
 * creates an initialized DTM, connected when device values are needed. It drives the DTM and
 * checks results through frame.Parameter, frame.Messages or the XML the DTM returns. Package
 * variations come from a disposable PackageFolder given a string transformation of the package, so
 * frames that must see the change are created inside its using block. Jobs that finish on another
 * thread are awaited with WaitFinished or TestFrame.Eventually before asserting.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Frame;
using uDTM.Common;
using uDTMBase.Common;
using Xunit;

namespace BRADETO.Tests
{
    public class ParameterJobTests
    {
        /// <summary>
        /// Path of the damping parameter used by most tests. In the unchanged package its offline
        /// value is "0.5" and the device answers "1.5", as the assertions below show.
        /// </summary>
        private const string Damping = "/ParameterSet/damping";
        /// <summary>
        /// Attribute text used as a search string to find the damping declaration in the package
        /// text.
        /// </summary>
        private const string RefusedDamping = "Type=\"FLOAT\" Unit=\"s\"";

        /// <summary>
        /// Appends Refused="true" after the damping attributes. The caller must dispose the result,
        /// and only frames created before disposal get a device that refuses damping.
        /// </summary>
        private static PackageFolder DeviceRefusesDamping()
        {
            return new PackageFolder(package => package.Replace(RefusedDamping, RefusedDamping + " Refused=\"true\""));
        }

        [Fact]
        public void UploadBringsTheDeviceValuesIntoTheOfflineDataSet()
        {
            var frame = new TestFrame();
            frame.CreateInitialized(connect: true);

            // The return value only says the job was accepted. Completion arrives later through
            // OnUploadFinished, which WaitFinished waits for.
            Assert.True(frame.Dtm.UploadRequest("Upload-1", ""));

            Assert.True(frame.WaitFinished());
            Assert.NotEmpty(frame.Progress);
            // The upload replaces the offline 0.5 with the device's 1.5.
            Assert.Equal("1.5", frame.Parameter(Damping));
        }

        [Fact]
        public void DownloadBringsTheOfflineValuesToTheDevice()
        {
            var frame = new TestFrame();
            frame.CreateInitialized(connect: true);
            // Before the download, the compare shows the offline 0.5 against the device's 1.5.
            // After it, the compare reports ValuesEqual, so the device took the offline value.
            Assert.Contains("Dtm value = 0.5, Device value = 1.5", frame.Dtm.OnlineCompare());

            Assert.True(frame.Dtm.DownloadRequest("Download-1", ""));

            Assert.True(frame.WaitFinished());
            Assert.Contains("StatusFlag=\"ValuesEqual\"", frame.Dtm.OnlineCompare());
        }

        [Fact]
        public void UploadAndDownloadFailWithTheErrorOfAParameterTheDeviceRefuses()
        {
            using (DeviceRefusesDamping())
            {
                var frame = new TestFrame();
                frame.CreateInitialized(connect: true);

                // The return value is not checked here. Failure shows through the finished flag
                // and the error message.
                frame.Dtm.UploadRequest("Upload-1", "");
                Assert.False(frame.WaitFinished());
                Assert.Contains(frame.Messages, m => m.StartsWith("Error : Failed to read parameter Damping"));
                // A failed upload leaves the offline value at 0.5.
                Assert.Equal("0.5", frame.Parameter(Damping));

                // A new frame is needed because _Finished is a ManualResetEvent that is never
                // reset. Waiting on the old frame would return at once with the upload's result.
                frame = new TestFrame();
                frame.CreateInitialized(connect: true);
                frame.Dtm.DownloadRequest("Download-1", "");
                Assert.False(frame.WaitFinished());
                Assert.Contains(frame.Messages, m => m.StartsWith("Error : Failed to write parameter Damping"));
            }
        }

        [Fact]
        public void ParametersAreTheTypedOfflineValuesOfTheOfflineRootMenu()
        {
            var frame = new TestFrame();
            frame.CreateInitialized();

            // Each Variant in the GetParameters XML carries a DataType. Their order follows the
            // offline root menu.
            XElement[] variables = XElement.Parse(frame.Dtm.GetParameters("")).Descendants("Variant").ToArray();

            Assert.Equal(new[] { "Ascii", "Float", "Enum", "Float", "Int" }, variables.Select(v => v.Element("DataType").Value));
            Assert.Equal("PT-101", frame.Parameter("/ParameterSet/tag"));
            Assert.Equal("0.5", frame.Parameter(Damping));
            Assert.Equal("12", frame.Parameter("/ParameterSet/pv_unit"));
            // No DtmVariable named pv is in the XML, so Parameter returns null.
            Assert.Null(frame.Parameter("/ParameterSet/pv"));

            // Turns upper_range into a DOUBLE with offline -50, and gives poll_address offline
            // 16777217 without Min and Max. Both values must come back as these exact strings.
            using (new PackageFolder(package => package.Replace("Type=\"FLOAT\" Unit=\"kPa\" UnitId=\"12\" Min=\"-100\" Max=\"1000\" Offline=\"100\"",
                "Type=\"DOUBLE\" Unit=\"kPa\" UnitId=\"12\" Min=\"-100\" Max=\"1000\" Offline=\"-50\"")
                .Replace("Min=\"0\" Max=\"63\" Offline=\"0\"", "Offline=\"16777217\"")))
            {
                // The frame is recreated inside the block so the rewritten package applies to it.
                frame = new TestFrame();
                frame.CreateInitialized();

                Assert.Equal("-50", frame.Parameter("/ParameterSet/upper_range"));
                Assert.Equal("16777217", frame.Parameter("/ParameterSet/poll_address"));
            }
        }

        [Fact]
        public void ParametersWalkTheLegacyOfflineRootMenuWhenThePackageHasOne()
        {
            // Points the package at the legacy menu name. The damping parameter must still be
            // found.
            using (new PackageFolder(package => package.Replace("/offline_root_menu", "/Legacy_offline_root_menu")))
            {
                var frame = new TestFrame();
                frame.CreateInitialized();

                Assert.Equal("0.5", frame.Parameter(Damping));
            }
        }

        [Fact]
        public void SetParametersChangesTheOfflineValueAndKeepsOneThatDoesNotParse()
        {
            var frame = new TestFrame();
            frame.CreateInitialized();

            // Program.SetValue rewrites the value at one path in the GetParameters XML, which is
            // then handed back. A parseable value makes SetParameters return true.
            Assert.True(frame.Dtm.SetParameters("", Program.SetValue(frame.Dtm.GetParameters(""), Damping, "2.5")));
            // "abc" does not parse for poll_address. The result is not asserted; only the kept
            // value 0 is checked below.
            frame.Dtm.SetParameters("", Program.SetValue(frame.Dtm.GetParameters(""), "/ParameterSet/poll_address", "abc"));

            Assert.Equal("2.5", frame.Parameter(Damping));
            Assert.Equal("0", frame.Parameter("/ParameterSet/poll_address"));
        }

        [Fact]
        public void OnlineCompareNeedsAConnectedDevice()
        {
            var frame = new TestFrame();
            frame.CreateInitialized();

            // Without SetCommunication the DTM has no device, and the compare text carries this
            // failure.
            Assert.Contains("Failed to read dtm instance data set.", frame.Dtm.OnlineCompare());
        }

        [Fact]
        public void DeviceStatusMapsTheHealthValueOfTheDevice()
        {
            // The variable with offline and device value 1 now reads 5 from the device, which
            // GetDeviceStatus reports as Error_Condition.
            using (new PackageFolder(package => package.Replace("Offline=\"1\" Device=\"1\"", "Offline=\"1\" Device=\"5\"")))
            {
                var frame = new TestFrame();
                frame.CreateInitialized(connect: true);

                Assert.Contains("StatusFlag=\"Error_Condition\"", frame.Dtm.GetDeviceStatus());
            }
        }

        [Fact]
        public void PrintDocumentsTheReportParametersOfflineOrOnline()
        {
            var frame = new TestFrame();
            frame.CreateInitialized(connect: true);

            // Report 1 is documented both offline and online. Report 7 yields null further down.
            XElement offline = XElement.Parse(frame.Dtm.GetDocumentation(1, uDTM.DataTypes.OperationMode.Offline));
            XElement damping = offline.Descendants("DocumentVariable").Single(v => (string)v.Attribute("Name") == "Damping");
            XElement online = XElement.Parse(frame.Dtm.GetDocumentation(1, uDTM.DataTypes.OperationMode.Online));

            Assert.Equal("BRITEBEX parameters", (string)offline.Attribute("Name"));
            Assert.Equal("Damping time of the primary variable", (string)damping.Attribute("Descriptor"));
            Assert.Equal("0.5", (string)damping.Attribute("Display"));
            // The unit of damping comes as the single EnumeratorEntry of its DocumentVariable.
            Assert.Equal("s", (string)damping.Descendants("EnumeratorEntry").Single().Attribute("Name"));
            Assert.Contains(offline.Descendants("DocumentVariable"), v => (string)v.Attribute("Display") == "kPa");
            Assert.Contains(online.Descendants("DocumentVariable"), v => (string)v.Attribute("Display") == "1.5");
            Assert.Null(frame.Dtm.GetDocumentation(7, uDTM.DataTypes.OperationMode.Offline));

            // The report definition is looked up beside the DTM assembly under AppData/Report.
            string report = Path.Combine(Path.GetDirectoryName(typeof(BRADETO.Bo.DTMBO.DeviceDtmBo).Assembly.Location), "AppData", "Report", "BRITEBEX_Report.xml");
            // Moving the report aside lets the test call GetDocumentation without it. The finally
            // block puts it back for other tests.
            File.Move(report, report + ".off");
            try
            {
                // Run on a task so a hang cannot block the test. Eventually gives the call ten
                // seconds to return; its result is not checked.
                Task<string> print = Task.Run(() => frame.Dtm.GetDocumentation(1, uDTM.DataTypes.OperationMode.Offline));
                Assert.True(TestFrame.Eventually(() => print.IsCompleted));

                // A truncated XML report must make GetDocumentation throw.
                File.WriteAllText(report, "<Report");
                Assert.ThrowsAny<System.Exception>(() => frame.Dtm.GetDocumentation(1, uDTM.DataTypes.OperationMode.Offline));
                // Opening with FileShare.None throws IOException if any handle to the broken
                // report is still open.
                new FileStream(report, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            }
            finally
            {
                // The broken file is deleted first because File.Move fails when the destination
                // exists.
                File.Delete(report);
                File.Move(report + ".off", report);
            }
        }

        [Fact]
        public void SaveAndLoadCarryTheOfflineValuesThroughAStreamAndAPropertyBag()
        {
            var frame = new TestFrame();
            frame.CreateInitialized();
            frame.Dtm.SetParameters("", Program.SetValue(frame.Dtm.GetParameters(""), Damping, "2.5"));
            var stream = new ComStream();
            var bag = new PropertyBag();

            // The offline value 2.5 is saved both to a stream and to a property bag. Each is
            // loaded into a frame that was only created, not initialized.
            frame.Dtm.Save(stream, true);
            frame.Dtm.Save(bag, true, true);

            var fromStream = new TestFrame();
            // Rewinds the stream so Load reads from its start.
            stream.Buffer.Position = 0;
            fromStream.Create().Load(stream);
            Assert.Equal("2.5", fromStream.Parameter(Damping));
            var fromBag = new TestFrame();
            fromBag.Create().Load(bag, null);
            Assert.Equal("2.5", fromBag.Parameter(Damping));
        }

        [Fact]
        public void SaveAndLoadOfAPropertyBagTellTheFrameWhenTheyFail()
        {
            var bag = new PropertyBag();
            // Saving a DTM that was created but never initialized throws to the caller.
            Assert.ThrowsAny<System.Exception>(() => new TestFrame().Create().Save(bag, true, true));

            // A PersistenceData property that cannot be deserialized makes Load throw.
            bag.Properties["PersistenceData"] = "unreadable";
            Assert.ThrowsAny<System.Exception>(() => new TestFrame().Create().Load(bag, null));
        }

        [Fact]
        public void LoadWithoutDtmInfoLoadsNothing()
        {
            var stream = new ComStream();
            // Writes a persistence stream holding only an empty storage list, with no DTM info.
            using (var writer = new WritePersistManager(stream, false, null))
            {
                writer.Write("PersistenceData", Serializer<List<PersistantStorage>>.Serialize(new List<PersistantStorage>()));
            }
            stream.Buffer.Position = 0;
            var frame = new TestFrame();

            frame.Create().Load(stream);

            // With nothing loaded, the DTM has no package instance and returns an empty string.
            Assert.Equal(string.Empty, frame.Dtm.GetPackageInstanceInfo());
        }

        [Fact]
        public void ExportAndImportCarryTheOfflineDataSetToAnotherInstance()
        {
            var source = new TestFrame();
            source.CreateInitialized();
            source.Dtm.SetParameters("", Program.SetValue(source.Dtm.GetParameters(""), Damping, "2.5"));
            var stream = new ComStream();
            // Export writes the offline data set with damping 2.5. The target is initialized on
            // its own before importing it.
            Assert.True(source.Dtm.Export(stream));

            var target = new TestFrame();
            target.CreateInitialized();
            stream.Buffer.Position = 0;

            Assert.True(target.Dtm.Import(stream));
            // The imported value shows up asynchronously, so it is polled.
            Assert.True(TestFrame.Eventually(() => target.Parameter(Damping) == "2.5"));
        }
    }
}
