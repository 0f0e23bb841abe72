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

/// <summary>
/// 应用设置（应用数据目录中的 settings.json）
/// </summary>
public class AppSettings
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// 启动时读取一次的设置
    /// </summary>
    public static AppSettings Instance { get; } = Load();

    /// <summary>
    /// 最小化行为
    /// </summary>
    public MinimizeBehavior MinimizeBehavior { get; set; }

    /// <summary>
    /// Steam 社区地址（徽章页）
    /// </summary>
    public string SteamCommunityUrl { get; set; } = "https://steamcommunity.com";

    /// <summary>
    /// Steam 商店地址（游戏详情）
    /// </summary>
    public string SteamStoreUrl { get; set; } = "https://store.steampowered.com";

    /// <summary>
    /// Steam CDN 地址（头像与游戏图片）
    /// </summary>
    public string SteamCdnUrl { get; set; } = "https://cdn.akamai.steamstatic.com";

    private static AppSettings Load()
    {
        var path = System.IO.Path.Combine(Models.AppConstants.AppDataFolder, "settings.json");
        return System.IO.File.Exists(path)
            ? JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(path), Options) ?? new AppSettings()
            : new AppSettings();
    }
}
