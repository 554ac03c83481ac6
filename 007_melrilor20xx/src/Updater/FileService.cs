/*
 * Thin wrapper over System.IO used by the updater to check, create, move, delete, open and verify
 * files, so the update logic goes through one interface. Most methods pass exceptions to the
 * caller; the directory-creation and shell-open helpers catch all errors instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace melrilor20xx.Updater
{
    public class FileService : IFileService
    {
        /// <summary>
        /// 81920 bytes is also the default buffer size of Stream.CopyTo, so copies use the usual
        /// chunking.
        /// </summary>
        private const int DEFAULT_BUFFER_LENGTH = 81920;

        public bool FileExists(string fileName)
        {
            return File.Exists(fileName);
        }

        public string GetExtension(string fileName)
        {
            return Path.GetExtension(fileName);
        }

        /// <summary>
        /// Any failure to create the folder is turned into false rather than an exception; an
        /// already existing folder counts as success.
        /// </summary>
        public bool EnsureDirectoryExisting(string folderPath)
        {
            try
            {
                Directory.CreateDirectory(folderPath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Path.GetTempFileName creates an empty file and returns its path, so the caller owns a
        /// real file that must later be deleted with ReleaseFile.
        /// </summary>
        public string AcquireTempFilePath()
        {
            return Path.GetTempFileName();
        }

        public void ReleaseFile(string fileName)
        {
            File.Delete(fileName);
        }

        public void MoveFile(string sourcePath, string destinationPath)
        {
            File.Move(sourcePath, destinationPath);
        }

        /// <summary>
        /// Starts the file through the shell only if it exists; any error while starting it is
        /// swallowed, so the caller gets no feedback.
        /// </summary>
        public void ShellOpenFile(string folderPath, string fileName)
        {
            try
            {
                var exeFileName = Path.Combine(folderPath, fileName);
                if (File.Exists(exeFileName))
                {
                    System.Diagnostics.Process.Start(exeFileName);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only the source stream is opened and disposed here; the destination stays open and
        /// belongs to the caller.
        /// </summary>
        public async Task CopyFileAsync(string sourcePath, Stream destinationStream, CancellationToken token)
        {
            using (Stream source = File.OpenRead(sourcePath))
            {
                await source.CopyToAsync(destinationStream, DEFAULT_BUFFER_LENGTH, token);
            }
        }

        /// <summary>
        /// Computes the file's MD5, formats it as lowercase hex (two characters per byte, 32 in
        /// all) and compares it with the expected string ignoring case, so an uppercase hash from
        /// the server still matches.
        /// </summary>
        public bool CheckFileHash(string filePath, string expectedHash)
        {
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var computedHash = MD5.Create().ComputeHash(fileStream);
                var stringHash = String.Concat(computedHash.Select(x => x.ToString(@"x2")));
                return stringHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
