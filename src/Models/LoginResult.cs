using SteamKit2;

namespace Steam_Card_Farmer.Models;

/// <summary>
/// 登录结果（也是扫码登录的结果）
/// </summary>
public class LoginResult
{
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Steam 结果码
    /// </summary>
    public EResult Result { get; set; }

    /// <summary>
    /// 友好描述
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Steam 账户名
    /// </summary>
    public string? AccountName { get; set; }

    /// <summary>
    /// 刷新令牌
    /// </summary>
    public string? RefreshToken { get; set; }

    /// <summary>
    /// 访问令牌
    /// </summary>
    public string? AccessToken { get; set; }
}
