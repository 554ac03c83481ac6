/*
 * Exports recorded video in two stages that are linked only through files in a storage folder.
 * ExportsTaskbase.AddTask splits a requested period into hour-long segments per camera stream and
 * writes one text file per segment; its lines hold a description, the place id, the target folder
 * and, only when recording exists, a download URL. ExportsWorker polls that folder every three
 * seconds on the dispatcher. It reports files without a URL as empty and hands the rest to
 * thread-pool downloads, with at most one running per place. While a download runs its file is
 * renamed from .task to .download, so the folder itself is the queue and survives a restart.
 * Results are appended to a done log and a fail log in the target folder and pushed to listeners
 * through OnInfoFileUpdated.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using DordaVio.ArchiveCrawler;
using DordaVio.StreamsWrapper;
using ConfigLib;
using ZalneTo;
using LanguageLib;

namespace melrilor20xx.VideoDownload
{
    class DownloadsRow
    {
        public string Idx { get; set; }
        public string StartTimestamp { get; set; }
        public string Duration { get; set; }
        public string Size { get; set; }
        public string ErrorText { get; set; }
        public System.Windows.Visibility ErrorVisible { get; set; }
        public double ProgressValue { get; set; }
        public System.Windows.Visibility ProgressVisible { get; set; }
        public string LoadSpeed { get; set; }
        public string TimeRemaining { get; set; }
        public string PakList { get; set; }
    }

    public class ExportsTaskbase : IDisposable
    {
        /// <summary>
        /// Storage root resolved once at construction. Task file paths are built by plain string
        /// concatenation with it, so it must end in a separator; with the default "{root}" it ends
        /// in a backslash.
        /// </summary>
        private readonly string _storageFolderName;

        public ExportsTaskbase()
        {
            _storageFolderName = FormatRootPath(ConfigCorewrap._CfgGet("StorageFolder", "{root}"));
        }

        public void Dispose() { }

        /// <summary>
        /// An empty name is returned as it is, without trying to create a directory.
        /// </summary>
        public string GetStorageFolder()
        {
            if (!string.IsNullOrEmpty(_storageFolderName) && !Directory.Exists(_storageFolderName))
            {
                Directory.CreateDirectory(_storageFolderName);
            }
            return _storageFolderName;
        }

        /// <summary>
        /// "{root}" becomes the application base directory plus a backslash, and "{app}" becomes
        /// the app domain's friendly name; other text is kept as it is.
        /// </summary>
        public static string FormatRootPath(string path)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory + "\\";
            return path.Replace("{root}", root).Replace("{app}", AppDomain.CurrentDomain.FriendlyName);
        }

        /// <summary>
        /// Each tuple is (placeId, stream 1 id, stream 2 id). For every tuple, task files are
        /// written straight into the storage folder; no download starts here, because ExportsWorker
        /// picks the files up on its next tick.
        /// </summary>
        public void AddTask(DateTime fromTime, DateTime toTime, Tuple<string, string, string>[] streamsList, string storeInFolder)
        {
            foreach (var stream in streamsList)
            {
                var placeId = stream.Item1;
                var stream1Id = stream.Item2;
                var stream2Id = stream.Item3;

                // The target subfolder is named after fromTime's date as year-month-day with zero
                // padding. If that name already exists under storeInFolder, the loop tries "name
                // (2)", then "name (3)", and takes the first that is free.
                var folderName = $"{fromTime.Year}-{fromTime.Month:D2}-{fromTime.Day:D2}";
                var i = 1;
                var folderName2 = folderName;
                while (Directory.Exists(storeInFolder + @"\" + folderName2))
                {
                    i++;
                    folderName2 = folderName + " (" + i + ")";
                }
                // The trailing "#" is part of the task file name. SingleDownloadTask turns every
                // "#" into "/", so this date name becomes a subfolder of the target folder.
                folderName2 += "#";

                bool failed = false;
                bool failed2 = false;

                var description = StreamsWrapper.Instance().GetCameraDescriptionByFqdn(placeId);
                // Ip devices take only stream 1 and get no second-camera tasks.
                var isRoom = description.CameraType == CameraDescription.DeviceType.Ip;
                if (isRoom)
                {
                    failed2 = true;
                }

                // When stream 1 has no recording anywhere in the period, only one task with index
                // 99999 is written. It holds three lines and no URL, so the worker reports it as
                // empty, and failed suppresses all hourly tasks for that stream.
                if (ArchiveCrawler.Instance().FormatPeriodForStream(placeId, stream1Id, fromTime, toTime).Count < 1)
                {
                    failed = true;
                    var info = placeId + "\r\n" + storeInFolder;
                    WriteTaskFile(_storageFolderName + folderName2, placeId, stream1Id, 1, 99999, fromTime.ToUniversalTime(), toTime.ToUniversalTime() , info);
                }

                if (!isRoom)
                {
                    if (ArchiveCrawler.Instance().FormatPeriodForStream(placeId, stream2Id, fromTime, toTime).Count < 1)
                    {
                        failed2 = true;
                        var info2 = placeId + "\r\n" + storeInFolder;
                        WriteTaskFile(_storageFolderName + folderName2, placeId, stream2Id, 2, 99999, fromTime.ToUniversalTime(), toTime.ToUniversalTime(), info2);
                    }
                }

                // File indices split into two ranges. Segments with recording are numbered from 1
                // and get a URL line. Segments without recording are numbered from 100000 and are
                // reported as empty.
                var failFileIndex = 1;
                var doneFileIndex = 100000;

                var failFileIndex2 = 1;
                var doneFileIndex2 = 100000;

                var bufferedTaskList = new System.Collections.Generic.List<Tuple<DateTime, DateTime>>();
                var start = fromTime;
                var end = fromTime;
                // Cuts the period at hour boundaries. For example, 10:20 to 12:30 gives
                // 10:20–10:59:59, 11:00–11:59:59 and 12:00–12:30. When fromTime equals toTime, no
                // segment is made.
                while (end < toTime)
                {
                    end = new DateTime(start.Year, start.Month, start.Day, start.Hour, 59, 59);
                    if (end > toTime)
                    {
                        end = toTime;
                    }
                    // Pieces shorter than one minute are dropped. For example, 10:59:30 to
                    // 11:00:40 yields no segment at all.
                    if (end - start >= TimeSpan.FromMinutes(1))
                    {
                        bufferedTaskList.Add(new Tuple<DateTime, DateTime>(start, end));
                    }
                    // The next segment starts at the top of the following hour, whatever minutes
                    // the previous start had.
                    start = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0) + TimeSpan.FromHours(1);
                }

                foreach (var bufferedTask in bufferedTaskList)
                {
                    var periodStart = bufferedTask.Item1;
                    var periodEnd = bufferedTask.Item2;

                    if (!failed)
                    {
                        var info = placeId + "\r\n" + storeInFolder;
                        int fileIndex;
                        // Recording is checked per segment, so a gap inside the period produces an
                        // empty-report task rather than a download.
                        if (ArchiveCrawler.Instance().FormatPeriodForStream(placeId, stream1Id, periodStart, periodEnd).Count > 0)
                        {
                            info += "\r\n" + description.GetExportUrlForStreamId(stream1Id, periodStart.ToUniversalTime(), periodEnd.ToUniversalTime());
                            fileIndex = failFileIndex++;
                        }
                        else
                        {
                            fileIndex = doneFileIndex++;
                        }
                        WriteTaskFile(_storageFolderName + folderName2, placeId, stream1Id, 1, fileIndex, periodStart.ToUniversalTime(), periodEnd.ToUniversalTime(), info);
                    }

                    // Same numbering as stream 1. For Ip devices failed2 is already set, so this
                    // block never runs for them.
                    if (!failed2)
                    {
                        var info2 = placeId + "\r\n" + storeInFolder;
                        int fileIndex2;
                        if (ArchiveCrawler.Instance().FormatPeriodForStream(placeId, stream2Id, periodStart, periodEnd).Count > 0)
                        {
                            info2 += "\r\n" + description.GetExportUrlForStreamId(stream2Id, periodStart.ToUniversalTime(), periodEnd.ToUniversalTime());
                            fileIndex2 = failFileIndex2++;
                        }
                        else
                        {
                            fileIndex2 = doneFileIndex2;
                            doneFileIndex2++;
                        }
                        WriteTaskFile(_storageFolderName + folderName2, placeId, stream2Id, 2, fileIndex2, periodStart.ToUniversalTime(), periodEnd.ToUniversalTime(), info2);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the task file name and content. The first line of the content is a human-readable
        /// description; CheckTasksState later reads the content lines by position.
        /// </summary>
        private void WriteTaskFile(string folderName, string placeId, string streamId, int streamIndex, int fileIndex, DateTime from, DateTime to, string content)
        {
            var description = StreamsWrapper.Instance().GetCameraDescriptionByFqdn(placeId);
            // The classroom part defaults to "na_" plus the device IP with dots turned into
            // underscores. When the stream id has more than five '-'-separated parts, the sixth
            // part replaces it; for example, "a-b-c-d-e-f" gives "f".
            var classroomStr = "na_" + description.IpAddress.Replace('.', '_');
            var idParts = streamId.Split('-');
            if (idParts.Length > 5)
            {
                classroomStr = idParts[5];
            }
            var classroomStr2 = description.GetName(true);
            // Leading zeros are trimmed from the device name: "007" becomes "7", and "000" or ""
            // becomes "0". The name is appended as "_7" only if it contains no dot.
            classroomStr2 = string.IsNullOrEmpty(classroomStr2.TrimStart('0')) ? "0" : classroomStr2.TrimStart('0');
            if (!classroomStr2.Contains("."))
            {
                classroomStr += "_" + classroomStr2;
            }
            // Unix times are truncated to int. from and to arrive in UTC from AddTask.
            var fromUx = ((int)Timestamps.DateTimeToUnixTime(from)).ToString();
            string toUx = ((int)Timestamps.DateTimeToUnixTime(to)).ToString();
            if (description.CameraType == CameraDescription.DeviceType.Ip)
            {
                // Ip devices get the literal placeholders "[from]" and "[to]" in the file name
                // instead of Unix times.
                fromUx = "[from]";
                toUx = "[to]";
            }
            // For example, the result looks like "f_7#2#5_<streamId>-<fromUx>-<toUx>", and the
            // folder prefix passed in adds the dated name and "#" in front.
            string taskFile = string.Format("{0}#{1}#{2}_{3}-{4}-{5}", classroomStr, streamIndex, fileIndex, streamId, fromUx, toUx);
            // The description uses local time, converted back from the UTC arguments.
            var info2 = from.ToLocalTime().Date.ToLongDateString() + ", " + from.ToLocalTime().ToShortTimeString() + " - " + to.ToLocalTime().ToShortTimeString() + LanguageCorewrap.TR(", Аудитория ") + classroomStr2;
            if (description.CameraType != CameraDescription.DeviceType.Ip)
            {
                info2 += ", камера " + streamIndex;
            }
            info2 += "\r\n";
            // The file lines are: description, placeId, target folder, then an optional URL. A
            // file with only the first three lines is what marks an empty segment.
            File.WriteAllText(folderName + taskFile + ".task", info2 + content);
        }
    }

    public class ExportsWorker : IDisposable
    {
        /// <summary>
        /// failInfo is true for the fail log and false for the done log; fileContent is the whole
        /// log text after the change.
        /// </summary>
        public delegate void DlgOnInfoFileUpdated(bool failInfo, string fileContent, string storageFolder);
        public event DlgOnInfoFileUpdated OnInfoFileUpdated = null;

        public delegate void DlgOnProgressUpdated(double progress);
        public event DlgOnProgressUpdated OnProgressUpdated = null;

        private readonly System.Windows.Threading.DispatcherTimer _taskUpdateTimer;
        /// <summary>
        /// Task count from the previous tick. Zero means the queue was empty, so the next task
        /// found starts a new export session.
        /// </summary>
        private int _previousTaskCount;

        public ExportsTaskbase GetExportsTaskbase { get; }
        public string DoneInfoFileName { get; }
        public string FailInfoFileName { get; }
        private readonly object _downListLock = new object();
        private readonly object _failFileLock = new object();
        private readonly object _doneFileLock = new object();

        /// <summary>
        /// Place ids with a running download. The timer thread adds to it and the download threads
        /// remove from it, always under _downListLock.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _downloadInProgress = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Folder whose logs ForceUpdateLogs reads; it is set from the target folder of the first
        /// task of each session.
        /// </summary>
        public string LastExportFolderPath = "";

        public ExportsWorker()
        {
            DoneInfoFileName = ConfigCorewrap._CfgGet("DoneInfoFileName");
            FailInfoFileName = ConfigCorewrap._CfgGet("FailInfoFileName");
            GetExportsTaskbase = new ExportsTaskbase();
            // The interrupted-session check runs before the timer exists, so requeued or deleted
            // files are settled before the first poll.
            CheckPreviousSessionActive();
            // Polls every 3 seconds at Background priority on the constructing thread's
            // dispatcher, so CheckTasksState runs on that thread, not on the download threads.
            _taskUpdateTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(3000), System.Windows.Threading.DispatcherPriority.Background, delegate { CheckTasksState(); }, System.Windows.Threading.Dispatcher.CurrentDispatcher);
        }

        public void Dispose()
        {
            _taskUpdateTimer.Stop();
            GetExportsTaskbase.Dispose();
        }

        /// <summary>
        /// On startup, downloads that were cut off are turned back into tasks. If any tasks remain,
        /// the user is asked whether to resume.
        /// </summary>
        private void CheckPreviousSessionActive()
        {
            var storageFolder = GetExportsTaskbase.GetStorageFolder();
            var interruptedDownloadFiles = Directory.EnumerateFiles(storageFolder, "*.download").ToArray();
            foreach (var interruptedDownloadFile in interruptedDownloadFiles)
            {
                // Swapping the extension back to .task makes an interrupted download eligible to
                // be picked up again.
                File.Move(interruptedDownloadFile, Path.GetDirectoryName(interruptedDownloadFile) + "/" + Path.GetFileNameWithoutExtension(interruptedDownloadFile) + ".task");
            }
            var previousTaskFiles = Directory.EnumerateFiles(storageFolder, "*.task").ToArray();
            if (previousTaskFiles.Any())
            {
                var result = System.Windows.MessageBox.Show(
                    string.Format("Предыдущая сессия загрузки видео не завершена, в очереди {0} файлов.\nВозобновить загрузку?", previousTaskFiles.Length),
                    "Загрузка не завершена",
                    System.Windows.MessageBoxButton.YesNo);
                // Choosing No discards the queue; a file that cannot be deleted is skipped and
                // stays queued.
                if (result == System.Windows.MessageBoxResult.No)
                {
                    foreach (var taskFile in previousTaskFiles)
                    {
                        try
                        {
                            File.Delete(taskFile);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Each tick reports progress, clears every empty task it meets, and starts at most one
        /// download.
        /// </summary>
        private void CheckTasksState()
        {
            // The limit is read on every tick, so a changed config value takes effect on the next
            // poll.
            var maxParallelDownloads = int.Parse(ConfigCorewrap._CfgGet("MaxParallelDownloads"));
            lock (_downListLock)
            {
                if (_downloadInProgress.Count >= maxParallelDownloads)
                {
                    return;
                }
            }
            var storageFolder = GetExportsTaskbase.GetStorageFolder();
            var taskFiles = Directory.EnumerateFiles(storageFolder, "*.task").ToArray();
            var activeDownloads = Directory.EnumerateFiles(storageFolder, "*.download").ToArray();
            // Progress is 100 divided by the pending files plus one. For example, 3 tasks and 1
            // download give 20, and an empty folder gives 100.
            OnProgressUpdated?.Invoke(100.0 / (taskFiles.Length + activeDownloads.Length + 1));
            lock (_downListLock)
            {
                foreach (var taskFile in taskFiles)
                {
                    try
                    {
                        var interim = File.ReadAllLines(taskFile);
                        var taskDesc = interim[0];
                        var placeId = interim[1];
                        var targetFolder = interim[2];
                        if (_previousTaskCount == 0)
                        {
                            StartNewExportSession(targetFolder);
                        }
                        _previousTaskCount = taskFiles.Length;
                        // A task with no URL line is an empty segment. It is logged as a failure
                        // and deleted, and the loop continues, so all empty tasks are cleared in
                        // one tick.
                        if (interim.Length < 4)
                        {
                            WriteEmptyTaskInfo(targetFolder, taskDesc);
                            File.Delete(taskFile);
                            continue;
                        }
                        // Only one download per place runs at a time; that place's other tasks
                        // wait for later ticks.
                        if (_downloadInProgress.Contains(placeId))
                        {
                            continue;
                        }
                        var downloadUrl = interim[3];
                        var taskFileCopy = (string)taskFile.Clone();
                        _downloadInProgress.Add(placeId);
                        System.Threading.Tasks.Task.Run(() => SingleDownloadTask(taskFileCopy, placeId, downloadUrl, targetFolder, taskDesc));
                        // Stopping after one start limits new downloads to one per 3-second tick.
                        break;
                    }
                    catch (Exception)
                    {
                        /* skip this file */
                    }
                }
                // When the folder becomes empty, this sets the count to zero, so the next batch
                // starts a new session.
                _previousTaskCount = taskFiles.Length;
            }
        }

        /// <summary>
        /// Pushes both logs of LastExportFolderPath to listeners. Each log is read under its own
        /// lock so a concurrent append is not read halfway, and read errors are swallowed.
        /// </summary>
        public void ForceUpdateLogs()
        {
            try
            {
                lock (_failFileLock)
                {
                    var failInfoFileName = LastExportFolderPath + "/" + FailInfoFileName;
                    if (OnInfoFileUpdated != null && File.Exists(failInfoFileName))
                    {
                        OnInfoFileUpdated(true, File.ReadAllText(failInfoFileName), LastExportFolderPath);
                    }
                }
            }
            catch { }

            try
            {
                lock (_doneFileLock)
                {
                    var doneInfoFileName = LastExportFolderPath + "/" + DoneInfoFileName;
                    if (OnInfoFileUpdated != null && File.Exists(doneInfoFileName))
                    {
                        OnInfoFileUpdated(false, File.ReadAllText(doneInfoFileName), LastExportFolderPath);
                    }
                }
            }
            catch { }
        }

        private void StartNewExportSession(string storeFolder)
        {
            LastExportFolderPath = storeFolder;
            ForceUpdateLogs();
        }

        /// <summary>
        /// Appends, then re-reads the whole log for the event, all under the lock, because download
        /// threads write at the same time.
        /// </summary>
        private void WriteDone(string storeFolder, string text)
        {
            lock (_doneFileLock)
            {
                var info = storeFolder + "/" + DoneInfoFileName;
                File.AppendAllText(info, text);
                if (OnInfoFileUpdated != null)
                {
                    try
                    {
                        OnInfoFileUpdated.Invoke(false, File.ReadAllText(info), storeFolder);
                    }
                    catch { }
                }
            }
        }

        private void WriteFail(string storeFolder, string text)
        {
            lock (_failFileLock)
            {
                var info = storeFolder + "/" + FailInfoFileName;
                File.AppendAllText(info, text);
                if (OnInfoFileUpdated != null)
                {
                    try
                    {
                        OnInfoFileUpdated.Invoke(true, File.ReadAllText(info), storeFolder);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Writes the same period header to both logs so they line up per batch.
        /// </summary>
        public void WriteStartTaskInfo(string storeFolder, DateTime from, DateTime to)
        {
            var text = string.Format("Начат экспорт видео за период {0}, {1} - {2}\r\n\r\n", from.ToLongDateString(), from.ToShortTimeString(), to.ToShortTimeString());
            WriteFail(storeFolder, text);
            WriteDone(storeFolder, text);
        }

        public void WriteDoneBatchInfo(string storeFolder)
        {
            WriteDone(storeFolder, "Экспорт всех файлов завершен\r\n");
            WriteDone(storeFolder, "-------------------------------------------------\r\n\r\n");
            WriteFail(storeFolder, "Экспорт всех файлов завершен\r\n");
            WriteFail(storeFolder, "-------------------------------------------------\r\n\r\n");
        }

        public void WriteCancelBatchInfo(string storeFolder)
        {
            WriteFail(storeFolder, "Экспорт видео отменён пользователем\r\n");
            WriteDone(storeFolder, "Экспорт видео отменён пользователем\r\n");
        }

        private void WriteEmptyTaskInfo(string storeFolder, string placeInfo)
        {
            var text = placeInfo + " " + LanguageCorewrap.TR(" - в запрашиваемый интервал запись на ПАК не велась.") + "\r\n";
            WriteFail(storeFolder, text);
        }

        private void WriteFailedTaskInfo(string storeFolder, string placeInfo)
        {
            var text = placeInfo + " - экспорт видео завершился ошибкой. Попробуйте еще раз.\r\n";
            WriteFail(storeFolder, text);
        }

        private void WriteDoneTaskInfo(string storeFolder, string placeInfo)
        {
            var text = placeInfo + " - экспорт видео завершен успешно.\r\n";
            WriteDone(storeFolder, text);
        }

        /// <summary>
        /// Runs on a thread-pool thread. It may try up to MaxDownloadRetries times and, unless
        /// global shutdown cut it, clears placeId from the in-progress list, so the place becomes
        /// free again.
        /// </summary>
        private void SingleDownloadTask(string taskFileName, string placeId, string downloadUrl, string storeFolder, string placeInfo)
        {
            var retryCount = 0;
            var maxDownloadRetries = int.Parse(ConfigCorewrap._CfgGet("MaxDownloadRetries"));
            var operationSuccess = false;
            var description = StreamsWrapper.Instance().GetCameraDescriptionByFqdn(placeId);
            while (!operationSuccess && retryCount < maxDownloadRetries)
            {
                try
                {
                    try
                    {
                        // This succeeds only on the first attempt. On retries the file already has
                        // the .download extension, so the failed Move is ignored.
                        File.Move(taskFileName, Path.GetDirectoryName(taskFileName) + "/" + Path.GetFileNameWithoutExtension(taskFileName) + ".download");
                    }
                    catch { }
                    // The name without extension, with each "#" turned into "/", becomes a path
                    // below the target folder. For example, "D#room#1#5_id-a-b" becomes
                    // "<target>/D/room/1/5_id-a-b.mp4".
                    var destinationFile = storeFolder + "/" + Path.GetFileNameWithoutExtension(taskFileName).Replace('#', '/');
                    var isSpif = description.CameraType == CameraDescription.DeviceType.Ip;
                    if (isSpif)
                    {
                        destinationFile += ".spif";
                    }
                    else
                    {
                        destinationFile += ".mp4";
                    }
                    try
                    {
                        // Creates the dated, classroom and stream subfolders; any failure shows up
                        // in the download step instead.
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));
                    }
                    catch { }
                    if (isSpif)
                    {
                        // Ip devices download through VkDownloader, and the wait is cancelled on
                        // global shutdown. Other devices get a plain HTTP download to an .mp4
                        // file.
                        VkDownloader.DownloadPeriod(downloadUrl, destinationFile).Wait(StreamsWrapper.Instance().GlobalShutdownToken);
                    }
                    else
                    {
                        using (var webClient = new WebClient())
                        {
                            webClient.DownloadFile(downloadUrl, destinationFile);
                        }
                    }
                    // On success the .download marker is removed and the place is freed before
                    // logging. An exception after operationSuccess is set still ends the loop.
                    File.Delete(Path.GetDirectoryName(taskFileName) + "/" + Path.GetFileNameWithoutExtension(taskFileName) + ".download");
                    lock (_downListLock)
                    {
                        _downloadInProgress.Remove(placeId);
                    }
                    operationSuccess = true;
                    WriteDoneTaskInfo(storeFolder, placeInfo);
                }
                catch (Exception)
                {
                    // recoverable error
                }
                retryCount++;
            }
            // A download cut by global shutdown keeps its .download file, which the next session
            // queues again.
            if (!operationSuccess && !StreamsWrapper.Instance().GlobalShutdownToken.IsCancellationRequested)
            {
                File.Delete(Path.GetDirectoryName(taskFileName) + "/" + Path.GetFileNameWithoutExtension(taskFileName) + ".download");
                lock (_downListLock)
                {
                    _downloadInProgress.Remove(placeId);
                }
                WriteFailedTaskInfo(storeFolder, placeInfo);
            }
        }
    }
}
