/*
 * Contract for one Steam client connection. It covers connecting, logging on by password or token,
 * idling games, and managing online presence, with events reporting connection and login outcomes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steam_Card_Farmer.Models;

namespace Steam_Card_Farmer.Services;

public enum LoginPersonaState
{
    Online = 0,   // 出现在好友列表
    Invisible = 1 // 不出现在好友列表
}

public interface ISteamService
{
    Task ConnectAsync();
    void Disconnect();
    void LogOn(string username, string password, string? authCode = null, string? twoFactorCode = null);
    void LogOnWithToken(string username, string accessToken);
    void LogOff();

    /// <summary>
    /// Returns app IDs of the same type that the StartIdle overloads accept.
    /// </summary>
    Task<List<uint>> GetFarmableGamesAsync();
    void StartIdle(uint appId);
    void StartIdle(IEnumerable<uint> appIds);
    void StopIdle();

    Task GoOnlineAsync(string refreshToken);
    void GoOffline();
    void SetPersonaState(LoginPersonaState state);
    bool CheckPlayingElsewhere();
    Task WaitForPersonaStateAsync();
    /// <summary>
    /// Returns no new list, so any details land on the passed FarmingGame objects.
    /// </summary>
    Task LoadGameDetailsAsync(List<FarmingGame> games);

    Task GoOnlineWithPasswordAsync(string password);

    event EventHandler<bool>? ConnectionChanged;
    event EventHandler<bool>? Disconnected;
    event EventHandler<LoginResult>? LoginResultReceived;
    event EventHandler<AuthCodeRequiredEventArgs>? AuthCodeRequired;
}
