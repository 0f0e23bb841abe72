/*
 * Runs each account session as a loop. The loop signs in by refresh token or password, sends the
 * persona state once per login, and then, every FarmingCheckInterval, re-reads the badge pages,
 * reconciles the session's farmable games and tells Steam which games to play. StartAccountAsync
 * owns one cancellation source per session in _running. StopAccount removes and cancels that
 * source and takes the account offline. Retryable login errors wait RetryDelay and loop again.
 * Non-retryable errors, or having neither token nor password, end the loop with a status message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SteamKit2;
using Steam_Card_Farmer.Models;

namespace Steam_Card_Farmer.Services;

/// <summary>
/// 挂卡引擎：登录账户并按挂卡方式挂机，直到停止
/// </summary>
public class AccountManager : IAccountManager
{
    /// <summary>
    /// Maps each session to the cancellation source of its running loop. An entry here means a loop
    /// is active, so a second start for the same session is ignored.
    /// </summary>
    private readonly Dictionary<AccountSession, CancellationTokenSource> _running = new();

    /// <inheritdoc />
    public ObservableCollection<AccountSession> Accounts { get; } = new();

    /// <summary>
    /// 创建账户会话及其 Steam 服务
    /// </summary>
    public AccountSession AddAccount(string username, string password)
    {
        // An empty password is stored as null. With no refresh token either, RunAsync stops at
        // once with the expired-credentials message.
        var session = new AccountSession { Username = username, AccountName = username, Password = string.IsNullOrEmpty(password) ? null : password };
        session.SteamService = new SteamService(session);
        // When a failed login's result is one SteamResultHelper marks for clearing, the refresh
        // token is dropped. The next attempt then falls back to the password, or stops if there is
        // none.
        session.SteamService.LoginResultReceived += (_, result) =>
        {
            if (!result.Success && SteamResultHelper.ShouldClearCredentials(result.Result))
            {
                session.RefreshToken = null;
            }
        };
        Accounts.Add(session);
        return session;
    }

    /// <inheritdoc />
    public void RemoveAccount(AccountSession session)
    {
        StopAccount(session);
        Accounts.Remove(session);
    }

    /// <summary>
    /// 登录账户并循环挂卡，直到 StopAccount
    /// </summary>
    public async Task StartAccountAsync(AccountSession session)
    {
        if (_running.ContainsKey(session)) return;
        var cts = new CancellationTokenSource();
        _running[session] = cts;
        try
        {
            await RunAsync(session, cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Removes the entry only if it still holds this run's source. StopAccount may already
            // have removed it, and a new start may have stored a different one.
            if (_running.TryGetValue(session, out var current) && current == cts) _running.Remove(session);
        }
    }

    /// <inheritdoc />
    public void StopAccount(AccountSession session)
    {
        // Cancelling makes the pending delay in RunAsync throw, which ends the loop. The session
        // is still taken offline and reset when no loop was running.
        if (_running.Remove(session, out var cts)) cts.Cancel();
        session.SteamService.GoOffline();
        session.IdlingGames = new List<FarmingGame>();
        session.Status = "已停止";
        LogService.Instance.Log("已停止挂卡并下线", session.Username);
    }

    private static async Task RunAsync(AccountSession session, CancellationToken token)
    {
        var service = session.SteamService;
        // Reset whenever the session is found logged out, so every fresh login sends the persona
        // state again.
        var personaSent = false;
        while (true)
        {
            if (!session.LoggedIn)
            {
                personaSent = false;
                if (session.RefreshToken == null && session.Password == null)
                {
                    session.Status = SteamResultHelper.GetLoginErrorMessage(EResult.Expired);
                    return;
                }
                session.Status = "正在登录...";
                LoginResult result;
                try
                {
                    // A stored refresh token is preferred. The password is used only when no token
                    // exists.
                    result = await SignInAsync(session, s => session.RefreshToken != null
                        ? s.GoOnlineAsync(session.RefreshToken)
                        : s.GoOnlineWithPasswordAsync(session.Password!));
                }
                catch (TimeoutException ex)
                {
                    // A connect timeout becomes a Timeout result so it goes through the same retry
                    // decision as other login failures.
                    result = new LoginResult { Result = EResult.Timeout, Message = ex.Message };
                }
                // If StopAccount ran during sign-in, this throws and the loop ends without
                // overwriting the "stopped" status.
                token.ThrowIfCancellationRequested();
                if (!result.Success)
                {
                    var retry = SteamResultHelper.IsRetryableError(result.Result);
                    session.Status = retry ? $"{result.Message}，稍后重试" : result.Message;
                    if (!retry) return;
                    // Waits RetryDelay before retrying. Cancellation during the wait also ends the
                    // loop.
                    await Task.Delay(AppConstants.RetryDelay, token);
                    continue;
                }
            }
            if (!personaSent)
            {
                service.SetPersonaState(session.LoginPersonaState);
                await service.WaitForPersonaStateAsync();
                personaSent = true;
            }
            try
            {
                // A failed check only sets an error status. The loop keeps going and tries again
                // after the next interval.
                await FarmOnceAsync(session);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogService.Instance.Log($"[ERROR] 挂卡检查失败: {ex.Message}", session.Username);
                session.Status = $"获取游戏列表失败: {ex.Message}";
            }
            await Task.Delay(AppConstants.FarmingCheckInterval, token);
        }
    }

    /// <summary>
    /// 登录并等待该账户的登录结果
    /// </summary>
    internal static async Task<LoginResult> SignInAsync(AccountSession session, Func<ISteamService, Task> signIn)
    {
        // Continuations run asynchronously so the awaiting code does not run inline inside the
        // event raiser.
        var done = new TaskCompletionSource<LoginResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnResult(object? sender, LoginResult result) => done.TrySetResult(result);
        // Subscribes before calling signIn so a result raised during that call is not missed. The
        // finally block always unsubscribes.
        session.SteamService.LoginResultReceived += OnResult;
        try
        {
            await signIn(session.SteamService);
            return await done.Task;
        }
        finally
        {
            session.SteamService.LoginResultReceived -= OnResult;
        }
    }

    /// <summary>
    /// 一次检查：拉取可挂卡游戏，按挂卡方式开始挂机
    /// </summary>
    internal static async Task FarmOnceAsync(AccountSession session)
    {
        var service = session.SteamService;
        if (service.CheckPlayingElsewhere())
        {
            service.StopIdle();
            session.IdlingGames = new List<FarmingGame>();
            session.Status = "账户正在其他设备上游戏，暂停挂卡";
            LogService.Instance.Log(session.Status, session.Username);
            return;
        }
        var farmable = await service.GetFarmableGamesAsync();
        // Drops fetched games that no longer have drops, while keeping manually added ones. ToList
        // copies the matches first because the collection is modified inside the loop.
        foreach (var game in session.FarmableGames.Where(g => !g.IsManuallyAdded && !farmable.Contains(g.AppId)).ToList())
        {
            session.FarmableGames.Remove(game);
        }
        // Adds newly farmable AppIDs, preselected unless blacklisted. Example: if 10 and 20 are
        // farmable, 10 is already listed and 20 is blacklisted, one game (20) is added with
        // IsSelected false.
        foreach (var appId in farmable.Where(id => !session.FarmableGames.Any(g => !g.IsManuallyAdded && g.AppId == id)))
        {
            session.FarmableGames.Add(new FarmingGame { AppId = appId, IsSelected = !session.BlacklistedAppIds.Contains(appId) });
        }
        // Passes a snapshot list, so games are filled in from the latest badge scan or from the
        // store.
        await service.LoadGameDetailsAsync(session.FarmableGames.ToList());

        var games = SelectGamesToIdle(session);
        // With no games, an empty games-played message is sent, which stops idling.
        if (games.Count == 0) service.StopIdle();
        else service.StartIdle(games.Select(g => g.AppId));
        session.IdlingGames = games;
        session.Status = games.Count switch
        {
            0 => "没有可挂卡的游戏，已停止挂机",
            1 => $"正在挂卡: {games[0].Name}",
            _ => $"正在同时挂 {games.Count} 个游戏"
        };
        LogService.Instance.Log($"{session.Status} [{string.Join(", ", games.Select(g => g.AppId))}]", session.Username);
    }

    /// <summary>
    /// 按挂卡方式选出要挂的游戏（跳过黑名单）
    /// </summary>
    internal static List<FarmingGame> SelectGamesToIdle(AccountSession session)
    {
        if (session.FarmingMode == FarmingMode.SpecificId)
        {
            // In SpecificId mode, an AppID of 0 means nothing is set, so nothing is idled.
            if (session.SpecificAppId == 0) return new List<FarmingGame>();
            // Drops and the blacklist are ignored in this mode. An AppID not in FarmableGames is
            // idled through a placeholder named "AppID n".
            return new List<FarmingGame> { session.FarmableGames.FirstOrDefault(g => g.AppId == session.SpecificAppId) ?? new FarmingGame { AppId = session.SpecificAppId, Name = $"AppID {session.SpecificAppId}" } };
        }
        // Manually added games, games with no drops left and blacklisted games are never chosen in
        // the other modes.
        var candidates = session.FarmableGames.Where(g => !g.IsManuallyAdded && g.RemainingDrops > 0 && !session.BlacklistedAppIds.Contains(g.AppId)).ToList();
        if (session.FarmingMode == FarmingMode.MultiSequential)
        {
            // All candidates under the hour threshold are idled together. Example: with a
            // threshold of 3 and games at 1.5, 2 and 5 hours, the first two are idled. If none is
            // under the threshold, the first candidate alone is idled.
            var bulk = candidates.Where(g => g.HoursPlayed < session.BulkHoursThreshold).ToList();
            if (bulk.Count > 0) return bulk;
        }
        // Any mode other than SpecificId or MultiSequential idles only the first candidate.
        return candidates.Take(1).ToList();
    }
}
