/*
 * Appends redacted, timestamped messages to a single log file that every instance shares. The path
 * is computed once and cached in a static field. A static semaphore serialises appends, clearing
 * and reading within the process. Only instances built with showDebugInfo set to true write
 * anything. Write failures are swallowed, and reads report failure as null. Once the file grows
 * past 10 MB it is deleted before the next append, so the log restarts from empty rather than
 * rotating.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.BaseLinker.Logger
{
    public class ZENDATRALogger
    {
        /// <summary>
        /// It is static, so every logger instance waits on the same single slot.
        /// </summary>
        private static readonly SemaphoreSlim _fileLock = new SemaphoreSlim(1, 1);

        private readonly bool _showDebugInfo;
        private static string _logFileName;

        public ZENDATRALogger(bool showDebugInfo = false)
        {
            _showDebugInfo = showDebugInfo;
        }

        /// <summary>
        /// The path is resolved on first use and reused afterwards. A system name of exactly
        /// "MelveVo.Plugin." leaves an empty folder name, which falls back to "Misc".
        /// </summary>
        private static string LogFileName()
        {
            if (_logFileName == null)
            {
                var logFolderName = PluginLog.SystemName.Replace("MelveVo.Plugin.", "");
                if (logFolderName.Length == 0)
                    logFolderName = "Misc";

                _logFileName = Nop.Core.Infrastructure.EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>().MapPath($"~/Logs/ZENDATRA/{logFolderName}/{PluginLog.LogFileName}");
            }

            return _logFileName;
        }

        public async Task LogMessageAsync(string message)
        {
            try
            {
                // The method returns before redaction and locking, so disabled loggers do no work.
                if (!_showDebugInfo)
                    return;

                message = BaseLinkerLogRedactor.Redact(message);
                // The timestamp goes on its own line, and the message follows on the next line
                // after a space.
                message = $"{DateTime.Now:yyyy-MM-dd dddd HH:mm:ss:fff} {Environment.NewLine} {message}";

                await _fileLock.WaitAsync();
                try
                {
                    // Check the file size BEFORE opening (when nothing is holding it)
                    var fileInfo = new System.IO.FileInfo(LogFileName());
                    const long maxFileSize = 10L * 1024L * 1024L; // 10 MB
                    // An oversized file is deleted outright, so the entry being written starts a
                    // fresh file.
                    if (fileInfo.Exists && fileInfo.Length > maxFileSize)
                    {
                        // Skip backup, just delete for safety
                        fileInfo.Delete();
                    }

                    // The folder is created before the first write. FileShare.Read lets other
                    // readers open the file while it is being appended to.
                    fileInfo.Directory?.Create();
                    using (var fs = new System.IO.FileStream(fileInfo.FullName, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read))
                    using (var sw = new System.IO.StreamWriter(fs))
                    {
                        await sw.WriteLineAsync(message);
                    }
                }
                finally
                {
                    // The slot is released in finally, so an exception during the write cannot
                    // leave later callers waiting forever.
                    _fileLock.Release();
                }
            }
            catch
            {
                // If anything fails, don't break the app, just skip logging
            }
        }

        public void ClearLogFile()
        {
            // This waits synchronously, blocking the calling thread until any pending write or
            // read finishes. A failed delete is ignored.
            _fileLock.Wait();
            try
            {
                var fileInfo = new System.IO.FileInfo(LogFileName());
                if (fileInfo.Exists)
                    fileInfo.Delete();
            }
            catch
            {
                // Silently fail if can't clear
            }
            finally
            {
                _fileLock.Release();
            }
        }

        public string GetLogFilePath()
        {
            return LogFileName();
        }

        public async Task<byte[]> ReadAllBytesAsync()
        {
            // The read holds the same lock, so it never sees an entry that this process is only
            // halfway through writing.
            await _fileLock.WaitAsync();
            try
            {
                var path = LogFileName();
                if (!System.IO.File.Exists(path))
                    return null;

                return await System.IO.File.ReadAllBytesAsync(path);
            }
            catch
            {
                // A missing file and a read error both return null rather than an empty array.
                return null;
            }
            finally
            {
                _fileLock.Release();
            }
        }
    }
}
