/*
 * Checks COM registration of the DTM class. ComRegister fills the FDT category subkeys under the
 * class's Implemented Categories key, and ComUnregister removes the whole class key.
 */
using BRADETO.Bo.DTMBO;
using Microsoft.Win32;
using Xunit;

namespace BRADETO.Tests
{
    public class RegistrationTests
    {
        private const string ClassKey = @"CLSID\{3730de95-dd27-407a-bf85-9c5d20d9c88b}";

        [Fact]
        public void RegisterWritesTheFdtCategoriesAndUnregisterRemovesTheClass()
        {
            // Creates the Implemented Categories key before registering. Writing to
            // HKEY_CLASSES_ROOT needs write access to that hive.
            Registry.ClassesRoot.CreateSubKey(ClassKey + @"\Implemented Categories").Close();

            // ComRegister and ComUnregister take the full key path, including the hive name.
            DeviceDtmBo.ComRegister(@"HKEY_CLASSES_ROOT\" + ClassKey);

            using (RegistryKey categories = Registry.ClassesRoot.OpenSubKey(ClassKey + @"\Implemented Categories"))
            {
                Assert.Equal("FDT DTM", categories.OpenSubKey("{036D1490-387B-11D4-86E1-00E0987270B9}").GetValue(""));
                Assert.Equal("FDT DTM Device", categories.OpenSubKey("{036D1491-387B-11D4-86E1-00E0987270B9}").GetValue(""));
                Assert.Equal("HART", categories.OpenSubKey("{036D1498-387B-11D4-86E1-00E0987270B9}").GetValue(""));
            }

            DeviceDtmBo.ComUnregister(@"HKEY_CLASSES_ROOT\" + ClassKey);

            // Null means the class key is gone, along with the subkey created at the start.
            Assert.Null(Registry.ClassesRoot.OpenSubKey(ClassKey));
        }
    }
}
