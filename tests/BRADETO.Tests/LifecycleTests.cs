/*
 * Tests the DTM's life cycle against the sample BRITEBEX package: initialization and its menus,
 * device information, language switching, connecting, disconnecting and aborting. Tests that need
 * a differing package wrap their frame in a PackageFolder. The PackageFolder edits the package
 * text with a string Replace, so InitNew or the connect check meets the changed attribute. The
 * frame's recorded Messages, States and FunctionChanges are what the tests assert on.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BRADETO.Tests
{
    public class LifecycleTests
    {
        /// <summary>
        /// Collects the Name attribute of each element below the root of a functions document, in
        /// document order, skipping elements that have none. The root's own Name is left out,
        /// because Descendants excludes it.
        /// </summary>
        private static string[] FunctionNames(string functionsXml)
        {
            return XElement.Parse(functionsXml).Descendants().Select(e => (string)e.Attribute("Name")).Where(n => n != null).ToArray();
        }

        [Fact]
        public void InitializeLoadsThePackageInstanceAndOffersItsMenus()
        {
            var frame = new TestFrame();

            // With the unedited package, InitNew succeeds. The instance info then holds an
            // InstanceId, and the functions list ExFuns1, both menu groups and About, in this
            // order.
            Assert.True(frame.Create().InitNew());

            Assert.Contains("InstanceId", frame.Dtm.GetPackageInstanceInfo());
            Assert.Equal(new[] { "ExFuns1", "OnlineMenuGroup", "OfflineMenuGroup", "About" }, FunctionNames(frame.Dtm.GetFunctions()));
        }

        [Fact]
        public void InitializeDropsTheOfflineMenuOfAPackageWithoutOfflineRootMenu()
        {
            // Moving the offline root menu under the device root menu leaves the package with no
            // offline_root_menu. The offline menu group must then disappear while the online one
            // stays, and the check is retried through Eventually.
            using (new PackageFolder(package => package.Replace("/offline_root_menu", "/device_root_menu/offline")))
            {
                var frame = new TestFrame();
                Assert.True(frame.Create().InitNew());

                Assert.True(TestFrame.Eventually(() => !FunctionNames(frame.Dtm.GetFunctions()).Contains("OfflineMenuGroup")));
                Assert.Contains("OnlineMenuGroup", FunctionNames(frame.Dtm.GetFunctions()));
            }
        }

        [Fact]
        public void InitializeFailsForAnUnknownDeviceAnUnsupportedProfileAndAPackageThatNeedsALicence()
        {
            // Each of the three edited packages makes InitNew return false. In the first, another
            // device name must leave some message. In the second, a modbus_tcp profile instead of
            // hart_fsk must leave no null-reference text. In the third, a package marked as
            // licensed must give the exact licence message.
            using (new PackageFolder(package => package.Replace("DeviceName=\"BRITEBEX\"", "DeviceName=\"OTHER\"")))
            {
                var frame = new TestFrame();
                Assert.False(frame.Create().InitNew());
                Assert.NotEmpty(frame.Messages);
            }
            using (new PackageFolder(package => package.Replace("Profile=\"hart_fsk\"", "Profile=\"modbus_tcp\"")))
            {
                var frame = new TestFrame();
                Assert.False(frame.Create().InitNew());
                Assert.DoesNotContain(frame.Messages, m => m.Contains("Object reference"));
            }
            using (new PackageFolder(package => package.Replace("Licensed=\"false\"", "Licensed=\"true\"")))
            {
                var frame = new TestFrame();
                Assert.False(frame.Create().InitNew());
                Assert.Contains("Invalid license!! Unable to initialize the DTM.", frame.Messages);
            }
        }

        [Fact]
        public void InformationReducesTheDeviceTypeIdToItsLowByte()
        {
            var frame = new TestFrame();
            frame.CreateInitialized();

            // Only the low byte of the device type id is kept, so a 16-bit id such as 0x6042
            // reduces to 0x42. The device name stays whole.
            XElement deviceType = XElement.Parse(frame.Dtm.GetInformation()).Descendants("DtmDeviceType").Single();

            Assert.Equal("BRITEBEX", (string)deviceType.Attribute("Name"));
            Assert.Equal(0x42, (int)deviceType.Attribute("DeviceTypeId"));
        }

        [Fact]
        public void LanguageRebuildsTheFunctionsInThatLanguageAndFallsBackToEnglish()
        {
            var frame = new TestFrame();
            frame.CreateInitialized();

            // 1031 (German) rebuilds the functions with the label Über and raises exactly one
            // function change. 1044 (Norwegian) then has to fall back to the English label About.
            Assert.True(frame.Dtm.SetLanguage(1031));
            Assert.Contains("Label=\"Über\"", frame.Dtm.GetFunctions());
            Assert.Equal(1, frame.FunctionChanges);

            frame.Dtm.SetLanguage(1044);
            Assert.Contains("Label=\"About\"", frame.Dtm.GetFunctions());
        }

        [Fact]
        public void ConnectValidatesTheDevice()
        {
            var frame = new TestFrame();
            frame.CreateInitialized();

            // Passing the test frame as the channel connects and checks the device. The frame must
            // see the states Connecting, Checking and Connected, in this order, with no message.
            Assert.True(frame.Dtm.SetCommunication(frame));

            Assert.Equal(new[] { "Connecting", "Checking", "Connected" }, frame.States);
            Assert.Empty(frame.Messages);
        }

        [Fact]
        public void ConnectToAnotherDeviceTypeReportsAnInvalidDevice()
        {
            // Here the connected device reports model 0x6043 instead of 0x6042, so the check after
            // connecting fails. This gives an invalid device type message, InvalidDevice as the
            // last state, and an online compare that cannot read the instance data set.
            using (new PackageFolder(package => package.Replace("<ConnectedDevice Manufacturer=\"0x0060\" DeviceModel=\"0x6042\"", "<ConnectedDevice Manufacturer=\"0x0060\" DeviceModel=\"0x6043\"")))
            {
                var frame = new TestFrame();
                frame.CreateInitialized(connect: true);

                Assert.Contains(frame.Messages, m => m.StartsWith("Invalid Device Type code is connected"));
                Assert.Equal("InvalidDevice", frame.States.Last());
                Assert.Contains("Failed to read dtm instance data set.", frame.Dtm.OnlineCompare());
            }
        }

        [Fact]
        public void DisconnectAndAbortDisableTheCommunication()
        {
            var frame = new TestFrame();
            frame.CreateInitialized(connect: true);

            // Disconnecting takes PrepareToReleaseCommunication followed by ReleaseCommunication,
            // and both must succeed. Afterwards the last state is Disconnected, and online compare
            // fails to read the instance data set.
            Assert.True(frame.Dtm.PrepareToReleaseCommunication());
            Assert.True(frame.Dtm.ReleaseCommunication());
            Assert.Equal("Disconnected", frame.States.Last());
            Assert.Contains("Failed to read dtm instance data set.", frame.Dtm.OnlineCompare());

            // The result of reconnecting is not asserted. Aborting the channel must still end in
            // Aborted and leave online compare failing the same way.
            frame.Dtm.SetCommunication(frame);
            frame.Dtm.OnAbort("channel");
            Assert.Equal("Aborted", frame.States.Last());
            Assert.Contains("Failed to read dtm instance data set.", frame.Dtm.OnlineCompare());
        }
    }
}
