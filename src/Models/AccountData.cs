using System.Collections.Generic;
using Steam_Card_Farmer.Services;

namespace Steam_Card_Farmer.Models;

/// <summary>
/// 保存的账户数据
/// </summary>
public class AccountData
{
    /// <summary>
    /// 登录用户名
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Steam 账户名
    /// </summary>
    public string? AccountName { get; set; }

    /// <summary>
    /// 个人资料名称
    /// </summary>
    public string? PersonaName { get; set; }

    /// <summary>
    /// 密码（以密码添加时保存）
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// 刷新令牌
    /// </summary>
    public string? RefreshToken { get; set; }

    /// <summary>
    /// 登录后的在线状态
    /// </summary>
    public LoginPersonaState LoginPersonaState { get; set; }

    /// <summary>
    /// 挂卡方式
    /// </summary>
    public FarmingMode FarmingMode { get; set; }

    /// <summary>
    /// 批量模式的时长上限
    /// </summary>
    public double BulkHoursThreshold { get; set; } = 3;

    /// <summary>
    /// 指定挂卡的 AppID
    /// </summary>
    public uint SpecificAppId { get; set; }

    /// <summary>
    /// 不挂卡的 AppID
    /// </summary>
    public List<uint> BlacklistedAppIds { get; set; } = new();

    /// <summary>
    /// 手动添加的 AppID
    /// </summary>
    public List<uint> ManualAppIds { get; set; } = new();
}
