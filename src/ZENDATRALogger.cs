using System.Globalization;
using System.IO;
using System.Text;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.WorldlinePayment;

/// <summary>
/// Debug log of the plugin: time-stamped lines in a text file of the plugin's folder
/// (Logs/log.txt), downloadable and clearable from the configuration page
/// </summary>
public class ZENDATRALogger
{
    #region Fields

    private const string LogFile = PluginLog.Folder + "/Logs/log.txt";

    //one lock for every instance: all of them write the same file
    private static readonly SemaphoreSlim _fileLock = new(1, 1);

    private static readonly Encoding _encoding = new UTF8Encoding(false);

    private readonly INopFileProvider _fileProvider;

    #endregion

    #region Ctor

    public ZENDATRALogger(INopFileProvider fileProvider)
    {
        _fileProvider = fileProvider;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the physical path of the log file
    /// </summary>
    public string GetLogFilePath()
    {
        return _fileProvider.MapPath(LogFile);
    }

    /// <summary>
    /// Appends a message to the log file, prefixed with the UTC time
    /// </summary>
    /// <param name="message">Message</param>
    public async Task LogMessageAsync(string message)
    {
        var line = $"{DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)} {message}{Environment.NewLine}";
        var path = GetLogFilePath();

        await _fileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.AppendAllTextAsync(path, line, _encoding);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            //a debug log that can not be written must not break the payment that is being logged
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Deletes the log file
    /// </summary>
    public void ClearLogFile()
    {
        var path = GetLogFilePath();

        _fileLock.Wait();
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Reads the log file
    /// </summary>
    /// <returns>The content of the log file; an empty array when there is none</returns>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();

        await _fileLock.WaitAsync();
        try
        {
            return File.Exists(path) ? await File.ReadAllBytesAsync(path) : [];
        }
        finally
        {
            _fileLock.Release();
        }
    }

    #endregion
}
