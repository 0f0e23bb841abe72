/*
 * Wraps one SteamKit2 client per account session. A background thread pumps SteamKit callbacks,
 * and each handler posts its session updates to the SynchronizationContext captured at
 * construction, or runs them inline when there is none. Sign-in connects first, then either runs
 * credential authentication that yields a refresh token or logs on directly with a token. The
 * LoggedOn callback completes the current attempt's TaskCompletionSource and raises
 * LoginResultReceived. After login, badge pages are read over HTTP with the access token in a
 * cookie to find games with drops left, and games-played messages start or stop idling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SteamKit2;
using SteamKit2.Authentication;
using SteamKit2.Internal;
using Steam_Card_Farmer.Models;

namespace Steam_Card_Farmer.Services;

/// <summary>
/// 基于 SteamKit2 的单账户 Steam 服务，把 Steam 的状态写入账户会话
/// </summary>
public class SteamService : ISteamService
{
    /// <summary>
    /// Shared by all instances. Redirects are not followed, so a redirected badge request fails the
    /// status check instead of loading another page. Cookies are added by hand to each request.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    private readonly AccountSession _session;
    private readonly SteamClient _client = new();
    private readonly SteamUser _user;
    private readonly SteamFriends _friends;
    /// <summary>
    /// Captured on the constructing thread. When that is the UI thread, all session updates from
    /// callbacks run there.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    /// <summary>
    /// Rows from the latest badge scan, keyed by AppID. LoadGameDetailsAsync reads them, so
    /// GetFarmableGamesAsync has to run first.
    /// </summary>
    private readonly Dictionary<uint, FarmingGame> _badgeGames = new();
    /// <summary>
    /// These three sources are replaced per connect, per login attempt and per successful login
    /// respectively, so each waiter sees only the outcome of its own attempt.
    /// </summary>
    private TaskCompletionSource<bool> _connectTcs = new();
    private TaskCompletionSource<LoginResult> _loginTcs = new();
    private TaskCompletionSource<bool> _personaTcs = new();
    private string? _accountName, _refreshToken, _accessToken;
    /// <summary>
    /// _userDisconnect marks disconnects made through Disconnect. _playingBlocked mirrors Steam's
    /// playing-session state. _lastCodeWasApp chooses which denial result is reported when code
    /// entry is cancelled.
    /// </summary>
    private bool _userDisconnect, _playingBlocked, _lastCodeWasApp;

    /// <inheritdoc />
    public event EventHandler<bool>? ConnectionChanged;
    /// <inheritdoc />
    public event EventHandler<bool>? Disconnected;
    /// <inheritdoc />
    public event EventHandler<LoginResult>? LoginResultReceived;
    /// <inheritdoc />
    public event EventHandler<AuthCodeRequiredEventArgs>? AuthCodeRequired;

    /// <summary>
    /// 为一个账户会话创建服务
    /// </summary>
    public SteamService(AccountSession session)
    {
        _session = session;
        _user = _client.GetHandler<SteamUser>()!;
        _friends = _client.GetHandler<SteamFriends>()!;
        var manager = new CallbackManager(_client);
        manager.Subscribe<SteamClient.ConnectedCallback>(_ => OnUi(() =>
        {
            _session.Connected = true;
            ConnectionChanged?.Invoke(this, true);
            _connectTcs.TrySetResult(true);
        }));
        manager.Subscribe<SteamClient.DisconnectedCallback>(cb => OnUi(() =>
        {
            // A disconnect counts as user-initiated if SteamKit says so or if Disconnect was
            // called here. Either way, the session is marked both disconnected and logged out.
            var userInitiated = cb.UserInitiated || _userDisconnect;
            _session.Connected = _session.LoggedIn = false;
            LogService.Instance.Log(SteamResultHelper.GetDisconnectedMessage(userInitiated), _session.Username);
            ConnectionChanged?.Invoke(this, false);
            Disconnected?.Invoke(this, userInitiated);
        }));
        // Handled asynchronously because a successful token logon may still need to fetch an
        // access token. The task is not awaited.
        manager.Subscribe<SteamUser.LoggedOnCallback>(cb => _ = OnLoggedOnAsync(cb.Result));
        manager.Subscribe<SteamUser.LoggedOffCallback>(cb => OnUi(() =>
        {
            _session.LoggedIn = false;
            LogService.Instance.Log(SteamResultHelper.GetLoggedOffMessage(cb.Result), _session.Username);
        }));
        // Set directly on the callback thread rather than posted, so CheckPlayingElsewhere
        // reflects the latest callback at once.
        manager.Subscribe<SteamUser.PlayingSessionStateCallback>(cb => _playingBlocked = cb.PlayingBlocked);
        manager.Subscribe<SteamFriends.PersonaStateCallback>(cb => OnUi(() =>
        {
            // Persona updates also arrive for friends. Only the account's own SteamID updates the
            // session.
            if (cb.FriendID.ConvertToUInt64() != _client.SteamID?.ConvertToUInt64()) return;
            _session.PersonaName = cb.Name;
            _session.AvatarHash = cb.AvatarHash is { Length: > 0 } hash ? Convert.ToHexStringLower(hash) : null;
            _personaTcs.TrySetResult(true);
        }));
        // The pump thread runs forever in the background, so it does not keep the process alive.
        // Each wait handles callbacks for up to one second.
        new Thread(() => { while (true) manager.RunWaitCallbacks(TimeSpan.FromSeconds(1)); }) { IsBackground = true }.Start();
    }

    /// <inheritdoc />
    public async Task ConnectAsync()
    {
        // Returns at once when already connected, without replacing _connectTcs.
        if (_client.IsConnected) return;
        _connectTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _userDisconnect = false;
        _client.Connect();
        // Gives up after 30 seconds. The TimeoutException is what AccountManager turns into a
        // retryable Timeout result.
        if (await Task.WhenAny(_connectTcs.Task, Task.Delay(TimeSpan.FromSeconds(30))) != _connectTcs.Task)
        {
            throw new TimeoutException(SteamResultHelper.GetLoginErrorMessage(EResult.Timeout));
        }
    }

    /// <inheritdoc />
    public void Disconnect()
    {
        _userDisconnect = true;
        _client.Disconnect();
    }

    /// <summary>
    /// 以用户名密码认证（需要时通过 AuthCodeRequired 询问验证码，先使用预先给出的验证码），再用刷新令牌登录
    /// </summary>
    public void LogOn(string username, string password, string? authCode = null, string? twoFactorCode = null)
    {
        // Fire-and-forget call. The outcome arrives only through RaiseLoginResult.
        _ = LogOnWithCredentialsAsync(username, password, authCode, twoFactorCode);
    }

    private async Task LogOnWithCredentialsAsync(string username, string password, string? authCode, string? twoFactorCode)
    {
        try
        {
            // A persistent session makes the authentication return a long-lived refresh token,
            // which LogOnWithToken then uses.
            var auth = await _client.Authentication.BeginAuthSessionViaCredentialsAsync(new AuthSessionDetails
            {
                Username = username,
                Password = password,
                IsPersistentSession = true,
                Authenticator = new GuardAuthenticator(this, authCode, twoFactorCode)
            });
            var result = await auth.PollingWaitForResultAsync();
            _accessToken = result.AccessToken;
            _accountName = result.AccountName;
            LogOnWithToken(result.AccountName, result.RefreshToken);
        }
        catch (AuthenticationException ex)
        {
            RaiseLoginResult(ex.Result);
        }
        catch (OperationCanceledException)
        {
            // Blank code entry cancels the authentication. The error reported depends on which
            // code was last requested: app-code denial or email-code denial.
            RaiseLoginResult(_lastCodeWasApp ? EResult.AccountLoginDeniedNeedTwoFactor : EResult.AccountLogonDenied);
        }
    }

    /// <summary>
    /// 以刷新令牌登录
    /// </summary>
    public void LogOnWithToken(string username, string accessToken)
    {
        // Keeps an account name already learned from credential authentication.
        _accountName ??= username;
        _refreshToken = accessToken;
        // The value passed in is the refresh token: it is stored as _refreshToken, and callers
        // pass refresh tokens. SteamKit2 logon takes it in the AccessToken field.
        _user.LogOn(new SteamUser.LogOnDetails { Username = username, AccessToken = accessToken, ShouldRememberPassword = true });
    }

    /// <inheritdoc />
    public void LogOff() => _user.LogOff();

    private async Task OnLoggedOnAsync(EResult result)
    {
        // A direct token logon has no access token yet, so one is generated from the refresh token
        // for the badge-page cookie. Credential logons already set one.
        if (result == EResult.OK && _accessToken == null)
        {
            _accessToken = (await _client.Authentication.GenerateAccessTokenForAppAsync(_client.SteamID!, _refreshToken!)).AccessToken;
        }
        RaiseLoginResult(result);
    }

    private void RaiseLoginResult(EResult result)
    {
        var loginResult = new LoginResult
        {
            Success = result == EResult.OK,
            Result = result,
            Message = SteamResultHelper.GetLoginErrorMessage(result),
            AccountName = _accountName,
            RefreshToken = _refreshToken,
            AccessToken = _accessToken
        };
        LogService.Instance.Log($"登录结果: {SteamResultHelper.GetDetailedDescription(result)}", _session.Username);
        OnUi(() =>
        {
            // Replaces _personaTcs before marking the session logged in, so
            // WaitForPersonaStateAsync waits for this login's persona data and not an earlier one.
            if (loginResult.Success)
            {
                _personaTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _session.AccountName = _accountName;
                _session.RefreshToken = _refreshToken;
                _session.LoggedIn = true;
            }
            // The event fires before _loginTcs completes. Both the event waiter in AccountManager
            // and SignInAsync here receive the same result.
            LoginResultReceived?.Invoke(this, loginResult);
            _loginTcs.TrySetResult(loginResult);
        });
    }

    /// <inheritdoc />
    public Task GoOnlineAsync(string refreshToken) => SignInAsync(() => LogOnWithToken(_session.AccountName ?? _session.Username, refreshToken));

    /// <inheritdoc />
    public Task GoOnlineWithPasswordAsync(string password) => SignInAsync(() => LogOn(_session.Username, password));

    private async Task SignInAsync(Action logOn)
    {
        // Replaced before connecting, so the await below completes only on this attempt's result.
        _loginTcs = new TaskCompletionSource<LoginResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        await ConnectAsync();
        logOn();
        await _loginTcs.Task;
    }

    /// <inheritdoc />
    public void GoOffline()
    {
        // Does nothing when not connected. Otherwise it stops idling, logs off and disconnects,
        // and the disconnect is marked user-initiated.
        if (!_client.IsConnected) return;
        StopIdle();
        LogOff();
        Disconnect();
    }

    /// <inheritdoc />
    public void SetPersonaState(LoginPersonaState state)
    {
        // Every state other than Invisible maps to Online.
        _friends.SetPersonaState(state == LoginPersonaState.Invisible ? EPersonaState.Invisible : EPersonaState.Online);
    }

    /// <summary>
    /// 等待自己的个人资料名称与头像到达（最多 10 秒）
    /// </summary>
    public Task WaitForPersonaStateAsync() => Task.WhenAny(_personaTcs.Task, Task.Delay(TimeSpan.FromSeconds(10)));

    /// <summary>
    /// Steam 是否告知该账户正在其他设备上游戏
    /// </summary>
    public bool CheckPlayingElsewhere() => _playingBlocked;

    /// <inheritdoc />
    public void StartIdle(uint appId) => StartIdle(new[] { appId });

    /// <inheritdoc />
    public void StartIdle(IEnumerable<uint> appIds)
    {
        // A games-played message replaces the whole set of played games, so an empty list stops
        // idling.
        var msg = new ClientMsgProtobuf<CMsgClientGamesPlayed>(EMsg.ClientGamesPlayed);
        msg.Body.games_played.AddRange(appIds.Select(id => new CMsgClientGamesPlayed.GamePlayed { game_id = id }));
        _client.Send(msg);
    }

    /// <inheritdoc />
    public void StopIdle() => StartIdle(Array.Empty<uint>());

    /// <summary>
    /// 读取徽章页，返回仍有卡牌掉落的 AppID（并记下每个游戏的名称、掉落数与时长）
    /// </summary>
    public async Task<List<uint>> GetFarmableGamesAsync()
    {
        // Requires a logged-on client, because the SteamID builds both the profile URL and the
        // cookie.
        var steamId = _client.SteamID!.ConvertToUInt64();
        _badgeGames.Clear();
        // The page count starts at 1 and is updated from each parsed page. Example: page 1 links
        // to pages 2 and 3, so the loop reads three pages.
        for (int page = 1, pages = 1; page <= pages; page++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{AppSettings.Instance.SteamCommunityUrl}/profiles/{steamId}/badges/?l=english&p={page}");
            request.Headers.Add("Cookie", $"steamLoginSecure={steamId}%7C%7C{_accessToken}");
            using var response = await Http.SendAsync(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // Any status other than 200, including a redirect, aborts the whole scan.
                throw new HttpRequestException($"读取徽章页失败 ({(int)response.StatusCode})");
            }
            foreach (var game in ParseBadgePage(await response.Content.ReadAsStringAsync(), out pages))
            {
                _badgeGames[game.AppId] = game;
            }
        }
        // Returns only games with at least one drop left. Rows with no drops stay in _badgeGames
        // for LoadGameDetailsAsync.
        return _badgeGames.Values.Where(g => g.RemainingDrops > 0).Select(g => g.AppId).ToList();
    }

    /// <summary>
    /// 读出一页徽章页的游戏行与总页数
    /// </summary>
    internal static List<FarmingGame> ParseBadgePage(string html, out int pages)
    {
        // The page count is the highest p= value among the page links, or 1 when the page has
        // none. Example: links to ?p=2 and ?p=3 give 3.
        pages = Regex.Matches(html, @"class=""pagelink"" href=""\?p=(\d+)""").Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(1).Max();
        var games = new List<FarmingGame>();
        // Splits the HTML at each badge row marker and skips the text before the first row. Rows
        // without a gamecards link are skipped.
        foreach (var row in html.Split("<div class=\"badge_row").Skip(1))
        {
            var appId = Regex.Match(row, @"/gamecards/(\d+)/");
            if (!appId.Success) continue;
            var drops = Regex.Match(row, @"(\d+) card drops? remaining");
            // Hour counts may contain thousands separators. Example: "1,234.5" becomes 1234.5
            // under the invariant culture. A missing drops or hours phrase gives 0.
            var hours = Regex.Match(row, @"([\d.,]+) hrs on record");
            games.Add(new FarmingGame
            {
                AppId = uint.Parse(appId.Groups[1].Value),
                Name = WebUtility.HtmlDecode(Regex.Match(row, @"class=""badge_title"">\s*(.*?)&nbsp;").Groups[1].Value.Trim()),
                RemainingDrops = drops.Success ? int.Parse(drops.Groups[1].Value) : 0,
                HoursPlayed = hours.Success ? double.Parse(hours.Groups[1].Value.Replace(",", ""), CultureInfo.InvariantCulture) : 0
            });
        }
        return games;
    }

    /// <summary>
    /// 按徽章页填入名称、掉落数与时长；不在徽章页上的游戏从商店读取名称
    /// </summary>
    public async Task LoadGameDetailsAsync(List<FarmingGame> games)
    {
        foreach (var game in games)
        {
            if (_badgeGames.TryGetValue(game.AppId, out var row))
            {
                game.Name = row.Name;
                game.RemainingDrops = row.RemainingDrops;
                game.HoursPlayed = row.HoursPlayed;
                continue;
            }
            // Games not on the badge page, such as manually added ones, get their name from the
            // store API with one request per game, made in sequence. If the response reports
            // failure, the name becomes "AppID n".
            var json = await Http.GetStringAsync($"{AppSettings.Instance.SteamStoreUrl}/api/appdetails?appids={game.AppId}");
            using var doc = JsonDocument.Parse(json);
            var entry = doc.RootElement.GetProperty(game.AppId.ToString());
            game.Name = entry.GetProperty("success").GetBoolean()
                ? entry.GetProperty("data").GetProperty("name").GetString() ?? game.Name
                : $"AppID {game.AppId}";
        }
    }

    private async Task<string> AskCodeAsync(bool isAppCode)
    {
        _lastCodeWasApp = isAppCode;
        var args = new AuthCodeRequiredEventArgs { Username = _session.Username, IsAppCode = isAppCode };
        AuthCodeRequired?.Invoke(this, args);
        var code = await args.TaskCompletionSource.Task;
        // A null or blank code is treated as cancellation. The exception ends the credential
        // authentication in LogOnWithCredentialsAsync.
        return string.IsNullOrWhiteSpace(code) ? throw new OperationCanceledException() : code.Trim();
    }

    private void OnUi(Action action)
    {
        // Post runs the action later, so a callback handler returns before its session updates are
        // applied.
        if (_context != null) _context.Post(_ => action(), null);
        else action();
    }

    /// <summary>
    /// Steam Guard 验证码：先用预先给出的验证码，之后每次询问用户
    /// </summary>
    private sealed class GuardAuthenticator(SteamService service, string? emailCode, string? appCode) : IAuthenticator
    {
        public async Task<string> GetEmailCodeAsync(string email, bool previousCodeWasIncorrect)
        {
            // A code given in advance is used for the first request only. Every later request,
            // including one after a wrong code, asks the user.
            var code = emailCode;
            emailCode = null;
            return code ?? await service.AskCodeAsync(false);
        }

        public async Task<string> GetDeviceCodeAsync(bool previousCodeWasIncorrect)
        {
            var code = appCode;
            appCode = null;
            return code ?? await service.AskCodeAsync(true);
        }

        /// <summary>
        /// Returning false means approval in the mobile app is not awaited, so authentication falls
        /// back to code entry.
        /// </summary>
        public Task<bool> AcceptDeviceConfirmationAsync() => Task.FromResult(false);
    }
}
