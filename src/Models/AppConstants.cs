using System;
using System.IO;

namespace Steam_Card_Farmer.Models;

/// <summary>
/// 应用常量
/// </summary>
public static class AppConstants
{
    /// <summary>
    /// 版本号（窗口标题）
    /// </summary>
    public const string AppVersion = "1.0.0";

    /// <summary>
    /// 应用数据目录（实例锁、日志、设置与账户文件所在）
    /// </summary>
    public static readonly string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Steam_Card_Farmer");

    /// <summary>
    /// 挂卡状态重新检查的间隔
    /// </summary>
    public static readonly TimeSpan FarmingCheckInterval = TimeSpan.FromMinutes(2);

    /// <summary>
    /// 可重试的登录错误或意外断线后的等待时间
    /// </summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
}
