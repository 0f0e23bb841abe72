/*
 * Writes timestamped log lines, tagged with the username when one is given, to the console and
 * appends them to log.txt in the app data folder. A lock serializes the file writes across
 * threads, and IO errors while writing are ignored.
 */
using System;
using System.IO;
using Steam_Card_Farmer.Models;

namespace Steam_Card_Farmer.Services;

/// <summary>
/// 日志服务
/// </summary>
public class LogService
{
    private readonly object _lock = new();
    private readonly string _logFile = Path.Combine(AppConstants.AppDataFolder, "log.txt");

    /// <summary>
    /// 单例
    /// </summary>
    public static LogService Instance { get; } = new();

    /// <summary>
    /// 写一行带时间的日志（有账户名时带上账户名）
    /// </summary>
    public void Log(string message, string? username = null)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]{(username != null ? $" [{username}]" : "")} {message}";
        Console.WriteLine(line);
        lock (_lock)
        {
            try
            {
                // The folder is created on every write, so logging works even before anything else
                // has created it.
                Directory.CreateDirectory(AppConstants.AppDataFolder);
                File.AppendAllText(_logFile, line + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }
    }
}
