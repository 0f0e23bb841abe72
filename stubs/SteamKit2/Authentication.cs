// Stand-in for SteamKit2.Authentication (not served here) and Steam's sign-in service: credentials/guard-code and QR sessions answered from steam-standin.json.
using System.Text.Json;

namespace SteamKit2.Authentication;

public interface IAuthenticator
{
    Task<string> GetDeviceCodeAsync(bool previousCodeWasIncorrect);
    Task<string> GetEmailCodeAsync(string email, bool previousCodeWasIncorrect);
    Task<bool> AcceptDeviceConfirmationAsync();
}

public sealed class AuthSessionDetails
{
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool IsPersistentSession { get; set; }
    public IAuthenticator? Authenticator { get; set; }
    public string? DeviceFriendlyName { get; set; }
}

public sealed class AuthPollResult
{
    public string AccountName { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public string AccessToken { get; init; } = "";
}

public sealed class AccessTokenGenerateResult
{
    public string AccessToken { get; init; } = "";
}

public sealed class AuthenticationException(EResult result) : Exception($"Authentication failed with result {result}")
{
    public EResult Result { get; } = result;
}

public sealed class SteamAuthentication
{
    internal SteamAuthentication() { }

    /// <summary>
    /// Checks name and password against the data file here rather than with Steam's sign-in
    /// service; an unknown name gives AccountNotFound and a wrong password InvalidPassword.
    /// </summary>
    public Task<CredentialsAuthSession> BeginAuthSessionViaCredentialsAsync(AuthSessionDetails details) => Task.Run(() =>
    {
        var a = StandIn.Find(details.Username) ?? throw new AuthenticationException(EResult.AccountNotFound);
        if (a.Password != details.Password) throw new AuthenticationException(EResult.InvalidPassword);
        return new CredentialsAuthSession(a.Name) { Authenticator = details.Authenticator };
    });

    public Task<AccessTokenGenerateResult> GenerateAccessTokenForAppAsync(SteamID steamID, string refreshToken) => Task.Run(() =>
    {
        var a = StandIn.Load().Accounts?.FirstOrDefault(a => a.SteamId == steamID.ConvertToUInt64());
        if (a == null || refreshToken != StandIn.RefreshToken(a.Name, a.Password)) throw new AuthenticationException(EResult.AccessDenied);
        return new AccessTokenGenerateResult { AccessToken = StandIn.AccessToken(a.Name, a.Password) };
    });

    public Task<QrAuthSession> BeginAuthSessionViaQRAsync(AuthSessionDetails details) =>
        Task.FromResult(new QrAuthSession { Authenticator = details.Authenticator });
}

public abstract class AuthSession
{
    public IAuthenticator? Authenticator { get; set; }
    public abstract Task<AuthPollResult> PollingWaitForResultAsync(CancellationToken cancellationToken = default);

    internal static AuthPollResult Tokens(StandIn.Acct a) => new()
    {
        AccountName = a.Name,
        RefreshToken = StandIn.RefreshToken(a.Name, a.Password),
        AccessToken = StandIn.AccessToken(a.Name, a.Password),
    };
}

public sealed class CredentialsAuthSession : AuthSession
{
    readonly string name;
    internal CredentialsAuthSession(string name) => this.name = name;

    public override async Task<AuthPollResult> PollingWaitForResultAsync(CancellationToken cancellationToken = default)
    {
        for (var wrong = false; ; wrong = true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var a = StandIn.Find(name) ?? throw new AuthenticationException(EResult.AccountNotFound);
            var email = a.Guard == "email";
            // Guard type, code and e-mail come from the data file here; a wrong code simply asks
            // the authenticator again with the retry flag set, with no limit.
            if (!email && a.Guard != "app") return Tokens(a);
            if (Authenticator == null)
                throw new AuthenticationException(email ? EResult.AccountLogonDenied : EResult.AccountLoginDeniedNeedTwoFactor);
            var code = email ? await Authenticator.GetEmailCodeAsync(a.Email ?? "", wrong) : await Authenticator.GetDeviceCodeAsync(wrong);
            cancellationToken.ThrowIfCancellationRequested();
            if (a.Code != null && string.Equals(code?.Trim(), a.Code.Trim(), StringComparison.OrdinalIgnoreCase)) return Tokens(a);
            // Otherwise Steam answers InvalidLoginAuthCode (e-mail) / TwoFactorCodeMismatch (app) and asks again.
        }
    }
}

public sealed class QrAuthSession : AuthSession
{
    internal QrAuthSession() { }
    public string ChallengeURL { get; private set; } = NewUrl();
    public Action? ChallengeURLChanged { get; set; }
    static string NewUrl() => "https://s.team/q/1/" + Random.Shared.NextInt64(1_000_000_000_000, 10_000_000_000_000);

    /// <summary>
    /// Approval comes only from the data file here: it polls once a second until QrApprover names a
    /// listed account and makes a new random challenge URL every 20 polls, rather than waiting on
    /// Steam's servers.
    /// </summary>
    public override async Task<AuthPollResult> PollingWaitForResultAsync(CancellationToken cancellationToken = default)
    {
        for (var i = 1; ; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var d = StandIn.Load();
                if (StandIn.Find(d.QrApprover, d) is { } a) return Tokens(a);
            }
            catch (Exception e) when (e is IOException or JsonException) { } // file mid-edit: try again next second
            await Task.Delay(1000, cancellationToken);
            if (i % 20 == 0) { ChallengeURL = NewUrl(); ChallengeURLChanged?.Invoke(); }
        }
    }
}
