using System.Text.Json;
using System.Text.Json.Serialization;

namespace Steam_Card_Farmer.Services;

/// <summary>
/// 最小化行为
/// </summary>
public enum MinimizeBehavior
{
    /// <summary>
    /// 最小化到任务栏
    /// </summary>
    Taskbar = 0,

    /// <summary>
    /// 最小化到托盘
    /// </summary>
    Tray = 1
}

/// <summary>
/// 应用外观模式
/// </summary>
public enum AppTheme
{
    /// <summary>
    /// 跟随系统
    /// </summary>
    System = 0,

    /// <summary>
    /// 浅色
    /// </summary>
    Light = 1,

    /// <summary>
    /// 深色
    /// </summary>
    Dark = 2
}

/// <summary>
/// CDN 区域
/// </summary>
public enum CdnRegion
{
    /// <summary>
    /// 中国大陆
    /// </summary>
    China = 0,

    /// <summary>
    /// 国际
    /// </summary>
    International = 1
}

/// <summary>
/// 徽章页访问模式
/// </summary>
public enum BadgePageAccessMode
{
    /// <summary>
    /// SNI替换: 使用Socket层替换SNI
    /// </summary>
    SniReplacement = 0,

    /// <summary>
    /// Direct: 直接访问
    /// </summary>
    Direct = 1
}

/// <summary>
/// Badge page language (separate from App UI language)
/// </summary>
public enum BadgeLanguage
{
    /// <summary>
    /// 简体中文 (zh-CN)
    /// </summary>
    SimplifiedChinese = 0,

    /// <summary>
    /// English (en-US)
    /// </summary>
    English = 1
}

/// <summary>
/// Steam 区域
/// </summary>
public enum SteamRegion
{
    /// <summary>
    /// 中国大陆
    /// </summary>
    China = 0,

    /// <summary>
    /// 国际
    /// </summary>
    International = 1
}
