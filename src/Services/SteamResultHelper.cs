/*
 * Translates SteamKit2 EResult codes from logins and logoffs into Chinese messages for display. It
 * also turns them into yes/no decisions for callers: whether to drop saved credentials, whether a
 * retry may succeed, and whether to ask the user for a code. Every member is static and keeps no
 * state, so calls can come in any order. GetDetailedDescription reuses the login message table and
 * adds the enum name for logs.
 */
using SteamKit2;

namespace Steam_Card_Farmer.Services
{
    /// <summary>
    /// SteamKit2 登录结果码辅助类
    /// </summary>
    public static class SteamResultHelper
    {
        /// <summary>
        /// 获取登录结果的友好描述
        /// </summary>
        public static string GetLoginErrorMessage(EResult result)
        {
            // Any result not listed here falls to the default arm. That arm embeds the value's
            // ToString, which is the enum name for a named member, so unknown codes still show
            // which code arrived.
            return result switch
            {
                EResult.OK => "登录成功",

                // 凭据错误
                EResult.InvalidPassword => "密码错误",
                EResult.InvalidLoginAuthCode => "验证码错误",
                EResult.TwoFactorCodeMismatch => "两步验证码错误",
                EResult.TwoFactorActivationCodeMismatch => "两步验证激活码错误",
                EResult.Expired => "登录凭据已过期，请重新添加账户",

                // 需要验证码
                EResult.AccountLogonDenied => "需要邮箱验证码",
                EResult.AccountLoginDeniedNeedTwoFactor => "需要手机验证器验证码",

                // 账户状态问题
                EResult.AccountDisabled => "账户已被禁用",
                EResult.AccountLockedDown => "账户已被锁定",
                EResult.AccountNotFound => "账户不存在",
                EResult.Banned => "账户已被封禁",
                EResult.Suspended => "账户已被暂停",
                EResult.AccessDenied => "访问被拒绝",

                // 频率限制
                EResult.IPNotFound => "IP 地址被封锁",
                EResult.RateLimitExceeded => "登录请求过于频繁，请稍后再试",
                EResult.AccountLoginDeniedThrottle => "登录尝试次数过多，请等待一段时间后再试",
                EResult.IPLoginRestrictionFailed => "IP 地址受到登录限制",
                EResult.RegionLocked => "地区限制，无法登录",

                // 会话问题
                EResult.AlreadyLoggedInElsewhere => "账户已在其他位置登录",
                EResult.LogonSessionReplaced => "登录会话被其他客户端取代",
                EResult.DuplicateRequest => "重复的登录请求",

                // 服务器问题
                EResult.TryAnotherCM => "当前服务器不可用，请重试",
                EResult.ServiceUnavailable => "Steam 服务暂时不可用",
                EResult.Timeout => "连接超时",
                EResult.NoConnection => "无法连接到 Steam 服务器",
                EResult.Busy => "Steam 服务器繁忙，请稍后再试",

                // 其他客户端问题
                EResult.InvalidState => "无效的登录状态",
                EResult.InvalidParam => "无效的登录参数",
                EResult.InvalidProtocolVer => "协议版本不匹配",
                EResult.InvalidSignature => "签名验证失败",

                // 需要重新输入密码
                EResult.PasswordRequiredToKickSession => "需要密码来踢出其他会话",

                _ => $"登录失败 ({result})"
            };
        }

        /// <summary>
        /// 获取登出原因的友好描述
        /// </summary>
        public static string GetLoggedOffMessage(EResult result)
        {
            // This table is kept apart from the login table because the same code means something
            // else once a session exists. InvalidPassword here reports a changed password rather
            // than a mistyped one, and Revoked and AlreadyRedeemed appear only here.
            return result switch
            {
                EResult.OK => "正常登出",
                EResult.LogonSessionReplaced => "在其他位置登录，当前会话已断开",
                EResult.ServiceUnavailable => "Steam 服务不可用",
                EResult.NoConnection => "连接已断开",
                EResult.Timeout => "连接超时",
                EResult.Banned => "账户已被封禁",
                EResult.Suspended => "账户已被暂停",
                EResult.AccountDisabled => "账户已被禁用",
                EResult.AccountLockedDown => "账户已被锁定",
                EResult.RateLimitExceeded => "请求过于频繁，被服务器限制",
                EResult.Revoked => "登录凭据已被撤销",
                EResult.Expired => "登录凭据已过期",
                EResult.AlreadyRedeemed => "会话已失效",
                EResult.InvalidPassword => "密码已更改",
                EResult.InvalidState => "无效的状态",
                EResult.TryAnotherCM => "服务器需要切换",
                _ => $"已登出 ({result})"
            };
        }

        /// <summary>
        /// 获取断开连接的友好描述
        /// </summary>
        public static string GetDisconnectedMessage(bool userInitiated)
        {
            // No result code is involved here; only whether the disconnect was requested locally
            // picks between the two texts.
            return userInitiated ? "已断开连接" : "与 Steam 服务器的连接已断开";
        }

        /// <summary>
        /// 判断是否需要清除保存的凭据
        /// </summary>
        public static bool ShouldClearCredentials(EResult result)
        {
            // These codes mean retrying with the same saved credentials cannot help. None of them
            // is in IsRetryableError or NeedsAuthCode, so at most one of these three checks is
            // true for a given code. AccountLockedDown is not included, so its credentials are
            // kept.
            return result switch
            {
                EResult.InvalidPassword => true,
                EResult.AccountDisabled => true,
                EResult.AccountNotFound => true,
                EResult.Banned => true,
                EResult.Suspended => true,
                EResult.AccessDenied => true,
                EResult.Revoked => true,
                EResult.Expired => true,
                _ => false
            };
        }

        /// <summary>
        /// 判断是否是可重试的错误
        /// </summary>
        public static bool IsRetryableError(EResult result)
        {
            // These are server or throttling conditions. RateLimitExceeded and
            // AccountLoginDeniedThrottle count as retryable, but their login messages ask the user
            // to wait before trying again.
            return result switch
            {
                EResult.TryAnotherCM => true,
                EResult.ServiceUnavailable => true,
                EResult.Timeout => true,
                EResult.NoConnection => true,
                EResult.Busy => true,
                EResult.RateLimitExceeded => true,
                EResult.AccountLoginDeniedThrottle => true,
                _ => false
            };
        }

        /// <summary>
        /// 判断是否需要用户输入验证码
        /// </summary>
        public static bool NeedsAuthCode(EResult result)
        {
            // This returns true both when Steam first asks for an email or authenticator code and
            // when a code that was sent was wrong. TwoFactorActivationCodeMismatch is not
            // included.
            return result switch
            {
                EResult.AccountLogonDenied => true,
                EResult.AccountLoginDeniedNeedTwoFactor => true,
                EResult.TwoFactorCodeMismatch => true,
                EResult.InvalidLoginAuthCode => true,
                _ => false
            };
        }

        /// <summary>
        /// 获取详细的错误描述（用于日志）
        /// </summary>
        public static string GetDetailedDescription(EResult result)
        {
            var friendly = GetLoginErrorMessage(result);
            // For example, InvalidPassword gives "密码错误 [EResult.InvalidPassword]". An unlisted
            // code shows its name twice, as in "登录失败 (Fail) [EResult.Fail]".
            return $"{friendly} [EResult.{result}]";
        }
    }
}
