/*
 * Checks the updater's version check against the test file server, and the layouts store's round
 * trip through its JSON file. CheckUpdates creates an UpdaterCore by reflection inside a fresh
 * folder that holds a version file. It waits until the updater reports itself initialized, then
 * restores the working folder. The tests read the updater's state through Program.Get and call its
 * static helpers through Program.Call. Both layout tests use one storage file under Setup.WorkDir,
 * so each first deletes or overwrites it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ConfigLib;
using melrilor20xx.Classes;
using melrilor20xx.Updater;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melrilor.Tests
{
    /// <summary>
    /// Tests in one named xunit collection never run in parallel with each other. That matters here
    /// because CheckUpdates changes the process-wide current directory and the config values are
    /// global.
    /// </summary>
    [Collection("program")]
    public class UpdaterLayoutsTests
    {
        /// <summary>
        /// The type is looked up by name, and all its members are reached by reflection.
        /// </summary>
        private static readonly Type UpdaterCore = Program.Type("Updater.UpdaterCore");
        private readonly Setup _setup;

        public UpdaterLayoutsTests(Setup setup)
        {
            _setup = setup;
        }

        /// <summary>An UpdaterCore started in a folder holding ./version, after its first check.</summary>
        private static object CheckUpdates(string installedVersion)
        {
            var cwd = Environment.CurrentDirectory;
            // Each call gets its own uniquely named folder, so version files from earlier calls
            // never mix. The directory is switched before the instance is created so that
            // ./version resolves inside that folder.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Setup.WorkDir, "app-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                File.WriteAllText("version", installedVersion + "\n");
                var updater = Activator.CreateInstance(UpdaterCore);
                // Polls every 100 ms through Wait.For for up to 10 seconds, and fails the test if
                // the first check has not finished by then.
                Wait.For(() => (bool) Program.Get(updater, "IsUpdaterInitialized"), 10000);
                return updater;
            }
            finally
            {
                // Restored in finally, so a failing constructor or wait does not leave later tests
                // running in the temporary folder.
                Environment.CurrentDirectory = cwd;
            }
        }

        /// <summary>
        /// DownloadUpdateFile waits on MainWindow.GlobalShutdownToken, so Mono can't run it: the
        /// rules it applies (newer version, MD5 of the package) run here on what the server holds.
        /// </summary>
        [Fact]
        public void NewerVersionIsFoundOnTheServerAndItsPackageChecked()
        {
            // The manifest and package go into the updates subfolder, which the updater fetches
            // from Setup.FilesUrl + "updates", as the reset in UnreachableUpdateServerIsReported
            // shows.
            var updates = Directory.CreateDirectory(Path.Combine(Setup.FilesFolder, "updates")).FullName;
            var package = Path.Combine(updates, "melrilor_1.10.0.zip");
            // 5000 bytes cycling through 0 to 255 because of the byte cast; for example, index 256
            // becomes 0.
            File.WriteAllBytes(package, Enumerable.Range(0, 5000).Select(i => (byte) i).ToArray());
            // Upper-case hex of the MD5, the same text the manifest carries and CheckFileHash is
            // given.
            var md5 = string.Concat(MD5.Create().ComputeHash(File.ReadAllBytes(package)).Select(b => b.ToString("X2")));
            File.WriteAllText(Path.Combine(updates, "version_x64.json"),
                new JObject { ["version"] = "1.10.0", ["filename"] = "melrilor_1.10.0.zip", ["md5"] = md5 }.ToString());

            var updater = CheckUpdates("1.9.3");
            Assert.False((bool) Program.Get(updater, "IsUnableToConnect"));
            Assert.Contains("/updates/version_x64.json", _setup.Files.Requests);

            int Compare(string a, string b) => (int) Program.Call(UpdaterCore, "CompareVersions",
                Program.Call(UpdaterCore, "ParseVersionString", a), Program.Call(UpdaterCore, "ParseVersionString", b));
            // CompareVersions returns 1 when the second version is newer, 0 when they are equal
            // and -1 when it is older. Parts compare as numbers, so 1.10.0 counts as newer than
            // 1.9.3. The leading space in " 1.10.0" still parses.
            Assert.Equal(new[] { 1, 0, -1 }, new[] { Compare("1.9.3", " 1.10.0"), Compare("1.10.0", "1.10.0"), Compare("2.0.0", "1.10.0") });
            // A filename with a ../ path step is not accepted as a plain file name.
            Assert.False((bool) Program.Call(UpdaterCore, "IsPlainFileName", "../melrilor_1.10.0.zip"));
            Assert.True(new FileService().CheckFileHash(package, md5));
            // Dropping the first hex digit and appending "0" keeps the length but changes the
            // digest text, so the check fails.
            Assert.False(new FileService().CheckFileHash(package, md5.Substring(1) + "0"));
        }

        [Fact]
        public void UnreachableUpdateServerIsReported()
        {
            "/xunit.console/UpdaterCore/UpdateServerUri"._CfgSet("http://127.0.0.44:8044/updates");
            // Nothing answers at the configured loopback address, so the first check ends with
            // IsUnableToConnect set. The finally block puts back the file server's address for the
            // later tests.
            try
            {
                Assert.True((bool) Program.Get(CheckUpdates("1.0.0"), "IsUnableToConnect"));
            }
            finally
            {
                "/xunit.console/UpdaterCore/UpdateServerUri"._CfgSet(Setup.FilesUrl + "updates");
            }
        }

        [Fact]
        public void LayoutsAreAddedRemovedFlushedAndReadBack()
        {
            Assert.Equal(Path.Combine(Setup.WorkDir, "layouts_storage.json"), LayoutsStorage.LayoutsStorageFileName);
            // Deleting the file makes the new store start from no file at all, and the next assert
            // shows that this gives an empty list.
            File.Delete(LayoutsStorage.LayoutsStorageFileName);
            var layouts = new LayoutsStorage();
            Assert.Empty(layouts.LayoutDescriptions);
            layouts.LayoutDescriptions.Add(new LayoutDescription { Name = "Две камеры", Description = "0,0,50,100;0,50,50,100", CameraUris = new[] { "usb-42-cam1", "pak-43-main" } });
            layouts.LayoutDescriptions.Add(new LayoutDescription { Name = "Зал", Description = "0,0,100,100", CameraUris = new[] { "pak-43-main" } });
            // Removing the first layout leaves only "Зал". Flush writes the list out, and a
            // LayoutsStorage constructed afterwards reads it back from the file.
            layouts.RemoveByName("Две камеры");
            layouts.Flush();

            var read = Assert.Single(new LayoutsStorage().LayoutDescriptions);
            Assert.Equal(("Зал", "0,0,100,100", "pak-43-main"), (read.Name, read.Description, read.CameraUris.Single()));
        }

        [Fact]
        public void UnreadableLayoutsFileGivesAnEmptyListThatFlushReplaces()
        {
            // The JSON literal null parses but holds no list. The store then starts empty instead
            // of failing, and Flush replaces the file with a real list.
            File.WriteAllText(LayoutsStorage.LayoutsStorageFileName, "null");
            var layouts = new LayoutsStorage();
            Assert.Empty(layouts.LayoutDescriptions);
            layouts.LayoutDescriptions.Add(new LayoutDescription { Name = "Один", Description = "0,0,100,100", CameraUris = new string[0] });
            layouts.Flush();
            Assert.Equal("Один", Assert.Single(new LayoutsStorage().LayoutDescriptions).Name);
        }
    }
}
