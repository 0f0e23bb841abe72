using System;
using System.Threading.Tasks;

namespace Steam_Card_Farmer.Models;

/// <summary>
/// 需要 Steam Guard 验证码的事件参数
/// </summary>
public class AuthCodeRequiredEventArgs : EventArgs
{
    /// <summary>
    /// 账户用户名
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// true 为手机验证器验证码，false 为邮箱验证码
    /// </summary>
    public bool IsAppCode { get; set; }

    /// <summary>
    /// 用户输入的验证码
    /// </summary>
    public string? AuthCode { get; set; }

    /// <summary>
    /// 用户是否取消
    /// </summary>
    public bool Cancelled { get; set; }

    /// <summary>
    /// 输入完成时给出验证码（取消为 null）
    /// </summary>
    public TaskCompletionSource<string?> TaskCompletionSource { get; } = new();
}
