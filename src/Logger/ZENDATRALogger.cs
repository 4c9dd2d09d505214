/*
 * Appends timestamped debug messages to a single plugin log file under ~/Logs, but only when the
 * instance was created with debugging enabled. All instances share one static path cache and one
 * static semaphore, so writes, reads and clears from any instance wait for each other. Once the
 * file grows past the size cap it is deleted and restarted, and exceptions are swallowed so
 * logging never interrupts the caller.
 */
using System.IO;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;


namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Logger;

public class ZENDATRALogger
{
    private const long MaxLogFileSize = 10 * 1024 * 1024; // 10 MB
    private readonly bool showDebugInfo;

    public ZENDATRALogger(bool showDebugInfo = false)
    {
        this.showDebugInfo = showDebugInfo;
    }

    private static readonly SemaphoreSlim _fileLock = new(1, 1);
    /// <summary>
    /// Resolved once and then reused by every instance for the life of the process, so later
    /// changes to the system name are not picked up.
    /// </summary>
    private static string _cachedLogFilePath;

    private static string ResolveLogFilePath()
    {
        if (_cachedLogFilePath == null)
        {
            // Spaces are removed so the name can serve as a file name, and an empty result falls
            // back to a fixed name.
            var systemName = PluginLog.SystemName.Replace(" ", null);

            if (systemName.Length == 0)
                systemName = "CustomerKey";

            _cachedLogFilePath = EngineContext.Current.Resolve<INopFileProvider>().MapPath($"~/Logs/{systemName}.log");
        }

        return _cachedLogFilePath;
    }

    /// <summary>
    /// Writes a message to the log file
    /// </summary>
    public async Task LogMessageAsync(string message)
    {
        try
        {
            if (!showDebugInfo)
                return;

            message = $"[{DateTime.Now:H:mm:ss}]{Environment.NewLine}{message}";

            await _fileLock.WaitAsync();
            try
            {
                var fileInfo = new FileInfo(ResolveLogFilePath());
                // The size check runs before appending, so a file just over 10 MB is removed and
                // this message starts a fresh file.
                if (fileInfo.Exists && fileInfo.Length > MaxLogFileSize)
                {
                    fileInfo.Delete();
                }

                using var fs = new FileStream(fileInfo.FullName, FileMode.Append, FileAccess.Write, FileShare.Read);
                using var sw = new StreamWriter(fs);
                await sw.WriteLineAsync(message);
            }
            finally
            {
                _fileLock.Release();
            }
        }
        catch{}
    }
    public void ClearLogFile()
    {
        _fileLock.Wait();
        try
        {
            var fileInfo = new FileInfo(ResolveLogFilePath());
            if (fileInfo.Exists)
                fileInfo.Delete();
        }
        catch { }
        finally { _fileLock.Release(); }
    }

    public string GetFileName()
    {
        return Path.GetFileName(ResolveLogFilePath());
    }

    public string GetLogFilePath()
    {
        return ResolveLogFilePath();
    }


    /// <summary>
    /// Reads all bytes from the log file
    /// </summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            var path = ResolveLogFilePath();
            if (!File.Exists(path))
                return null;

            return await File.ReadAllBytesAsync(path);
        }
        catch { return null; }
        finally { _fileLock.Release(); }
    }
}
