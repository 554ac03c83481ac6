/*
 * Declares the file-system work the updater needs: path checks, temporary files, moves, shell
 * opening, cancellable asynchronous copying into a stream and hash comparison. Any implementation
 * can supply them.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace melrilor20xx.Updater
{
    /// <summary>
    /// The file operations the updater works through.
    /// </summary>
    public interface IFileService
    {
        bool FileExists(string fileName);
        string GetExtension(string fileName);
        bool EnsureDirectoryExisting(string folderPath);
        string AcquireTempFilePath();
        void ReleaseFile(string fileName);
        void MoveFile(string sourcePath, string destinationPath);
        void ShellOpenFile(string folderPath, string fileName);
        Task CopyFileAsync(string sourcePath, Stream destinationStream, CancellationToken token);
        bool CheckFileHash(string filePath, string expectedHash);
    }
}
