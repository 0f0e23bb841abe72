using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Steam_Card_Farmer.Services;

namespace Steam_Card_Farmer.Models;

/// <summary>
/// 单个账户的运行状态
/// </summary>
public partial class AccountSession : ObservableObject
{
    /// <summary>
    /// 登录用户名（保存账户的键）
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Steam 账户名
    /// </summary>
    [ObservableProperty]
    private string? _accountName;

    /// <summary>
    /// 个人资料名称
    /// </summary>
    [ObservableProperty]
    private string? _personaName;

    /// <summary>
    /// 头像哈希（十六进制）
    /// </summary>
    [ObservableProperty]
    private string? _avatarHash;

    /// <summary>
    /// 是否已连接 Steam
    /// </summary>
    [ObservableProperty]
    private bool _connected;

    /// <summary>
    /// 是否已登录
    /// </summary>
    [ObservableProperty]
    private bool _loggedIn;

    /// <summary>
    /// 状态描述
    /// </summary>
    [ObservableProperty]
    private string _status = "未登录";

    /// <summary>
    /// 正在挂卡的游戏
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<FarmingGame> _idlingGames = new List<FarmingGame>();

    /// <summary>
    /// 刷新令牌
    /// </summary>
    [ObservableProperty]
    private string? _refreshToken;

    /// <summary>
    /// 密码（以密码添加时保存）
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// 登录后的在线状态
    /// </summary>
    [ObservableProperty]
    private LoginPersonaState _loginPersonaState;

    /// <summary>
    /// 挂卡方式
    /// </summary>
    public FarmingMode FarmingMode { get; set; }

    /// <summary>
    /// 批量模式的时长上限（小时）
    /// </summary>
    public double BulkHoursThreshold { get; set; } = 3;

    /// <summary>
    /// 指定挂卡的 AppID
    /// </summary>
    public uint SpecificAppId { get; set; }

    /// <summary>
    /// 不挂卡的 AppID
    /// </summary>
    public HashSet<uint> BlacklistedAppIds { get; } = new();

    /// <summary>
    /// 可挂卡游戏（拉取的与手动添加的）
    /// </summary>
    public ObservableCollection<FarmingGame> FarmableGames { get; } = new();

    /// <summary>
    /// 该账户的 Steam 服务
    /// </summary>
    public ISteamService SteamService { get; set; } = null!;
}
