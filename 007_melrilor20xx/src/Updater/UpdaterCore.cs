/*
 * Periodically checks an update server for a newer build and downloads it into the local "updates"
 * folder. The constructor reads the current version from a local "version" file and starts a
 * dispatcher timer; each tick runs a background task that fetches a per-bitness JSON descriptor,
 * compares versions and, if newer and not yet present, downloads the file. The download lands in a
 * temp file, is checked against the descriptor's MD5, and is moved into "updates" along with a
 * "runtoupdate" marker naming it. A manual-reset event marks a check in progress so ticks never
 * overlap.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using DordaVio.Classes;
using ConfigLib;
using LoggerLib;
using Newtonsoft.Json.Linq;

namespace melrilor20xx.Updater
{
    class UpdaterCore
    {
        private const int CHECK_DOWNLOAD_STATUS_EVERY_MS = 2000;

        private const string UPDATES_DIRECTORY = "updates";

        private readonly DispatcherTimer _updatesCheckTimer = new DispatcherTimer();

        /// <summary>
        /// Used as a busy flag: it is set while a check or download runs and reset in the task's
        /// finally block.
        /// </summary>
        private readonly EventWaitHandle _isUpdating = new ManualResetEvent(false);

        private readonly IFileService _fileService = new FileService();

        private readonly int[] _currentVersion;

        public bool IsUnableToConnect { get; private set; }

        public bool IsUpdaterInitialized { get; private set; }

        /// <summary>
        /// An interval below one minute disables updating entirely; without a "version" file the
        /// timer is configured but never started, and no check runs.
        /// </summary>
        public UpdaterCore()
        {
            IsUnableToConnect = false;

            var updateCheckInterval = ConfigCorewrap._CfgGetInt("CheckUpdatesEveryMinutes", (object)10);
            if (updateCheckInterval < 1)
            {
                return;
            }

            _updatesCheckTimer.Interval = TimeSpan.FromMinutes(updateCheckInterval);
            _updatesCheckTimer.Tick += UpdatesCheckTimerOnTick;
            if (File.Exists(@"./version"))
            {
                _currentVersion = ParseVersionString(File.ReadAllText(@"./version").Trim());
                _updatesCheckTimer.Start();
                // Runs the first check immediately instead of waiting a full interval.
                UpdatesCheckTimerOnTick(null, null);
            }
        }

        /// <summary>
        /// Expects at least three dot-separated integers: " 1. 2.3 " becomes [1, 2, 3]; parts
        /// beyond the third are ignored, and fewer than three, or non-numeric parts, throw.
        /// </summary>
        private static int[] ParseVersionString(string version)
        {
            var versions = new int[3];
            var splitted = version.Trim().Replace(" ", "").Split('.');
            for (var i = 0; i < 3; i++)
            {
                versions[i] = Int32.Parse(splitted[i]);
            }
            return versions;
        }

        /// <summary>
        /// Accepts only a bare file name such as "update.zip"; empty names, "." and "..", names
        /// with invalid characters, or anything with a directory part are rejected, so the name
        /// from the server cannot point outside the updates folder.
        /// </summary>
        private static bool IsPlainFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
            {
                return false;
            }
            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }
            return Path.GetFileName(fileName) == fileName;
        }

        /// <summary>
        /// Returns 1 when the second version is newer, -1 when older and 0 when equal, comparing
        /// major, minor and patch in order; [1,2,3] vs [1,3,0] gives 1 at the second element.
        /// </summary>
        private static int CompareVersions(int[] version1, int[] version2)
        {
            for (var I = 0; I < 3; I++)
            {
                if (version2[I] > version1[I])
                {
                    return 1;
                }
                if (version2[I] < version1[I])
                {
                    return -1;
                }
            }
            return 0;
        }

        private void UpdatesCheckTimerOnTick(object sender, EventArgs eventArgs)
        {
            // Returns at once if a previous check or download is still running.
            if (_isUpdating.WaitOne(0))
                return;

            _isUpdating.Set();

            Task.Run(() => {
                try
                {
                    var serverUri = ConfigCorewrap._CfgGet("UpdateServerUri");

                    using (var client = new WebTimeoutClient(5000))
                    {
                        string content;
                        try
                        {
                            // The descriptor is chosen by process bitness, e.g. serverUri +
                            // "/version_x64.json" for a 64-bit process.
                            var bitesPostfix = Environment.Is64BitProcess ? "_x64" : "_x86";
                            content = client.DownloadString(
                                serverUri + "/version" + bitesPostfix + ".json");

                            IsUnableToConnect = false;
                            IsUpdaterInitialized = true;
                        }
                        catch (Exception)
                        {
                            // An unreachable server is recorded in the flags rather than logged,
                            // and initialization is marked done in both branches.
                            IsUnableToConnect = true;
                            IsUpdaterInitialized = true;
                            return;
                        }

                        var versionDescriptor = JObject.Parse(content);
                        var latestVersion = ParseVersionString(((object)versionDescriptor["version"]).ToString());
                        var updateFileName = ((object)versionDescriptor["filename"]).ToString();
                        if (!IsPlainFileName(updateFileName))
                        {
                            LoggerCorewrap._LogDebug(@"Invalid update file name: {0}", updateFileName);
                            return;
                        }
                        // Downloads only when the server version is newer and the file is not
                        // already sitting in the updates folder from an earlier run.
                        if (CompareVersions(_currentVersion, latestVersion) > 0 && !_fileService.FileExists(Path.Combine(UPDATES_DIRECTORY, updateFileName)))
                        {
                            DownloadUpdateFile(serverUri, updateFileName, ((object)versionDescriptor["md5"]).ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    LoggerCorewrap._LogDebug(@"Error while checking updates: {0} at {1}", e.Message, e.StackTrace);
                }
                finally
                {
                    _isUpdating.Reset();
                }
            });
        }

        /// <summary>
        /// Blocks the background task until the asynchronous download ends or global shutdown is
        /// requested, polling every two seconds, so the busy flag stays set for the whole download.
        /// </summary>
        private void DownloadUpdateFile(string serverUri, string fileName, string md5Update)
        {
            var tempFilePath = _fileService.AcquireTempFilePath();

            using (var client = new WebClient())
            {
                client.DownloadFileCompleted += (sender, args) => {
                    try
                    {
                        // The file is kept only if the download had no error and its MD5 matches
                        // the descriptor; otherwise the temp file is just deleted in the finally
                        // block.
                        if (args.Error == null && _fileService.CheckFileHash(tempFilePath, md5Update))
                        {
                            _fileService.EnsureDirectoryExisting(UPDATES_DIRECTORY);
                            var destinationPath = Path.Combine(UPDATES_DIRECTORY, fileName);
                            if (_fileService.FileExists(destinationPath))
                            {
                                _fileService.ReleaseFile(destinationPath);
                            }
                            _fileService.MoveFile(tempFilePath, destinationPath);
                            // The "runtoupdate" marker holds the name of the verified update file
                            // waiting in the updates folder.
                            File.WriteAllText(Path.Combine(UPDATES_DIRECTORY, "runtoupdate"), fileName);
                        }
                    }
                    catch (Exception e)
                    {
                        LoggerCorewrap._LogDebug(@"Error while storing update file: {0} at {1}", e.Message, e.StackTrace);
                    }
                    finally
                    {
                        if (_fileService.FileExists(tempFilePath))
                        {
                            _fileService.ReleaseFile(tempFilePath);
                        }
                    }
                };
                client.DownloadFileAsync(new Uri(serverUri + "/" + fileName), tempFilePath);
                while (client.IsBusy && !MainWindow.GlobalShutdownToken.IsCancellationRequested)
                {
                    Thread.Sleep(CHECK_DOWNLOAD_STATUS_EVERY_MS);
                }
            }
        }
    }
}
