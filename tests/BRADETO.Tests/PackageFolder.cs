/*
 * Writes an edited copy of the sample BRITEBEX.xml to a fresh temp folder and points
 * BRADETO_FDI_PACKAGES at that folder for the life of a using block. Dispose clears the variable
 * and deletes the folder.
 */
using System;
using System.IO;

namespace BRADETO.Tests
{
    /// <summary>Points the FDI server stand-in at a folder holding an edited copy of the sample BRITEBEX package.</summary>
    public sealed class PackageFolder : IDisposable
    {
        /// <summary>
        /// The Guid in the name gives each instance its own folder.
        /// </summary>
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "bradeto-packages-" + Guid.NewGuid());

        public PackageFolder(Func<string, string> edit)
        {
            // The sample is read from a Packages folder beside the test assembly. The edit
            // function gets the whole text and returns the text to write.
            string sample = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(PackageFolder).Assembly.Location), "Packages", "BRITEBEX.xml"));
            Directory.CreateDirectory(_Folder);
            File.WriteAllText(Path.Combine(_Folder, "BRITEBEX.xml"), edit(sample));
            Environment.SetEnvironmentVariable("BRADETO_FDI_PACKAGES", _Folder);
        }

        public void Dispose()
        {
            // Setting the variable to null removes it from the process environment.
            Environment.SetEnvironmentVariable("BRADETO_FDI_PACKAGES", null);
            Directory.Delete(_Folder, true);
        }
    }
}
