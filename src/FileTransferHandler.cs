using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Util.SybeVo.Utils;

namespace Util.SybeVo
{
    /// <summary>
    /// File transfer handler class. Handles file transfer source & destination, backup, rollback & clean up.
    /// </summary>
    public class FileTransferHandler
    {
        /// <summary>
        /// Path to temporary directory.
        /// </summary>
        private string _tempDir;

        /// <summary>
        /// Path to file transfer source folder
        /// </summary>
        private string _srcFolderPath;

        /// <summary>
        /// Path to file transfer destination folder.
        /// </summary>
        private string _destFolderPath;

        /// <summary>
        /// List of copied filename(s).
        /// </summary>
        private IList<string> _copiedFiles;

        /// <summary>
        /// Creates an instance of file transfer handler.
        /// </summary>
        /// <param name="srcFolderPath">Path to file transfer source folder</param>
        /// <param name="destFolderPath">Path to file transfer destination folder</param>
        public FileTransferHandler(string srcFolderPath, string destFolderPath)
        {
            // init temporary dir for backing up
            _tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // A random name under the temp path keeps the backups of separate runs and separate
            // Patcher instances apart.
            Directory.CreateDirectory(_tempDir);

            // init src & dest folder paths
            _srcFolderPath = srcFolderPath;
            _destFolderPath = destFolderPath;

            // init list of copied filename(s)
            _copiedFiles = new List<string>();
        }

        /// <summary>
        /// Copies file from source to destination folder along with overwriting flag.
        /// </summary>
        /// <param name="filename">Filename to copy.</param>
        /// <param name="overwrite">Boolean indicator to overwrite destination file flag.</param>
        public void CopyFile(string filename, bool overwrite)
        {
            // construct source & destination paths
            string srcPath = Path.Combine(_srcFolderPath, filename);
            string destPath = Path.Combine(_destFolderPath, filename);

            LoggerUtils.LogInfo($"Copying with overwrite from {srcPath} to {destPath}...");

            // back up current file to temp dir
            string tempPath = Path.Combine(_tempDir, filename);
            // Backs up the destination before overwriting it; a file new to the destination has
            // nothing to back up. Because this call sits outside the retry loop, a locked file
            // surfaces here as-is, not as ApplicationInfoException.
            if (File.Exists(destPath))
            {
                File.Copy(destPath, tempPath, true);
                LoggerUtils.LogInfo($"Backed up current {filename} at temp path {tempPath}.");
            }

            // copy target file into its destination
            // retry after 2 seconds, up to the retry limit
            bool isCompleted = false;
            // Allows 31 attempts in total (try 1 through 31), with 30 waits of 2000 ms between
            // them, about 60 seconds, for example while a just-stopped service still holds the
            // file.
            int tryCount = 1;
            int retryLimit = 30;
            int retryDelayInMillisec = 2000;

            while (!isCompleted)
            {
                try
                {
                    File.Copy(srcPath, destPath, overwrite);
                    // A file is recorded only after a successful copy, so rollback restores only
                    // files that were actually changed.
                    _copiedFiles.Add(filename);
                    isCompleted = true;
                }
                catch (IOException ioException)
                {
                    if (tryCount > retryLimit)
                    {
                        LoggerUtils.LogError($"Failed to copy with overwrite file from {srcPath} to {destPath} (reached try limit {retryLimit})!", ioException);
                        throw new ApplicationInfoException($"Failed to copy with overwrite file \"{filename}\"!");
                    }

                    LoggerUtils.LogError($"Failed to copy (try {tryCount} out of limit {retryLimit}), retrying...");
                    Thread.Sleep(retryDelayInMillisec);
                    tryCount++;
                }
                catch (Exception ex)
                {
                    LoggerUtils.LogError($"Failed to copy with overwrite file from {srcPath} to {destPath}!", ex);
                    throw new ApplicationInfoException($"Failed to copy with overwrite file \"{filename}\"!");
                }
            }

            LoggerUtils.LogInfo($"Successfully copied with overwrite from {srcPath} to {destPath}.");
        }

        /// <summary>
        /// Copies files from source to destination folder along with overwriting flag.
        /// </summary>
        /// <param name="files">List of filename(s).</param>
        /// <param name="overwrite">Boolean indicator to overwrite destination file flag.</param>
        public void CopyFiles(IEnumerable<string> files, bool overwrite)
        {
            foreach (string file in files)
            {
                CopyFile(file, overwrite);
            }
        }

        /// <summary>
        /// Clean up operation after file transfer(s) are done.
        /// </summary>
        /// <param name="rollback">Boolean indicator to rollback the copied file(s) to their destination.</param>
        public void Cleanup(bool rollback)
        {
            // Set when a file can't be restored, so that its backup is kept.
            bool isRestoreFailed = false;

            try
            {
                if (rollback)
                {
                    foreach (string file in _copiedFiles)
                    {
                        // A failed restore is reported and the rest of the files are still restored.
                        try
                        {
                            File.Copy(Path.Combine(_tempDir, file), Path.Combine(_destFolderPath, file), true);
                        }
                        catch (Exception ex)
                        {
                            isRestoreFailed = true;
                            LoggerUtils.LogError($"Failed to restore {file}, its backup is kept at {_tempDir}!", ex);
                            Console.WriteLine($"Failed to restore {file}, its backup is kept at {_tempDir}!");
                        }
                    }
                }

                // Runs on both success and rollback, so the backups outlive this handler only when
                // a file could not be restored.
                if (!isRestoreFailed)
                {
                    Directory.Delete(_tempDir, true);
                }
            }
            catch (Exception ex)
            {
                LoggerUtils.LogError("Failed to cleanup temp files!", ex);
            }
        }
    }
}
