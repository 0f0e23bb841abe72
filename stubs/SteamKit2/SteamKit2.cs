// Stand-in for SteamKit2 (not served here) and for Steam's servers: only the members this program calls; answers come from steam-standin.json.
using System.Collections.Concurrent;
using SteamKit2.Authentication;
using SteamKit2.Internal;

namespace SteamKit2
{
    public enum EResult
    {
        /// <summary>
        /// After OK the members are numbered in sequence here, not with SteamKit2's values
        /// (InvalidPassword is 5 there, 3 here), so casts between integers and EResult differ.
        /// </summary>
        Invalid = 0, OK = 1, Fail, InvalidPassword, InvalidLoginAuthCode, TwoFactorCodeMismatch, TwoFactorActivationCodeMismatch,
        Expired, AccountLogonDenied, AccountLoginDeniedNeedTwoFactor, AccountDisabled, AccountLockedDown, AccountNotFound, Banned,
        Suspended, AccessDenied, IPNotFound, RateLimitExceeded, AccountLoginDeniedThrottle, IPLoginRestrictionFailed, RegionLocked,
        AlreadyLoggedInElsewhere, LogonSessionReplaced, DuplicateRequest, TryAnotherCM, ServiceUnavailable, Timeout, NoConnection,
        Busy, InvalidState, InvalidParam, InvalidProtocolVer, InvalidSignature, PasswordRequiredToKickSession, Revoked, AlreadyRedeemed,
    }
    /// <summary>
    /// Only three states here, with Invisible as 2; SteamKit2 has more states and Invisible is 7.
    /// </summary>
    public enum EPersonaState { Offline, Online, Invisible }
    public enum EMsg { ClientGamesPlayed }

    public sealed class SteamID(ulong id)
    {
        public ulong ConvertToUInt64() => id;
        public override string ToString() => id.ToString();
        public override bool Equals(object? o) => o is SteamID s && s.ConvertToUInt64() == id;
        public override int GetHashCode() => id.GetHashCode();
    }

    public abstract class CallbackMsg { }
    public abstract class ClientMsgHandler { }
    public interface IClientMsg { }

    public sealed class ClientMsgProtobuf<T> : IClientMsg where T : new()
    {
        public ClientMsgProtobuf(EMsg msg) { }
        public T Body { get; } = new();
    }

    public sealed class SteamClient
    {
        internal readonly BlockingCollection<CallbackMsg> Queue = new();
        readonly SteamUser user;
        readonly SteamFriends friends;
        internal string? Account;
        public SteamClient() { user = new(this); friends = new(this); }
        public SteamAuthentication Authentication { get; } = new();
        public SteamID? SteamID { get; internal set; }
        public bool IsConnected { get; private set; }
        internal void Post(CallbackMsg m) => Queue.Add(m);
        internal StandIn.Acct? Current() => Account == null ? null : StandIn.Find(Account);
        internal void EndSession()
        {
            if (Account != null) StandIn.SetIdling(Account, []);
            Account = null; SteamID = null;
        }

        /// <summary>
        /// Connects at once and queues ConnectedCallback without any network here, unlike
        /// SteamKit2, which connects to a Steam server asynchronously.
        /// </summary>
        public void Connect() { IsConnected = true; Post(new ConnectedCallback()); }
        public void Disconnect() { IsConnected = false; EndSession(); Post(new DisconnectedCallback { UserInitiated = true }); }
        public T? GetHandler<T>() where T : ClientMsgHandler => user as T ?? friends as T;

        public void Send(IClientMsg msg)
        {
            if (msg is not ClientMsgProtobuf<CMsgClientGamesPlayed> m || Current() is not { } a) return;
            StandIn.SetIdling(a.Name, m.Body.games_played.Select(g => (uint)g.game_id).ToArray());
            Post(new SteamUser.PlayingSessionStateCallback { PlayingBlocked = a.PlayingElsewhere });
        }

        public sealed class ConnectedCallback : CallbackMsg { }
        public sealed class DisconnectedCallback : CallbackMsg { public bool UserInitiated { get; init; } }
    }

    public sealed class CallbackManager(SteamClient client)
    {
        readonly List<Sub> subs = [];
        sealed record Sub(Type Type, Action<CallbackMsg> Run);
        sealed class Unsub(Action a) : IDisposable { public void Dispose() => a(); }

        public IDisposable Subscribe<T>(Action<T> callback) where T : CallbackMsg
        {
            var s = new Sub(typeof(T), m => callback((T)m));
            lock (subs) subs.Add(s);
            return new Unsub(() => { lock (subs) subs.Remove(s); });
        }

        public void RunWaitCallbacks(TimeSpan timeout)
        {
            if (!client.Queue.TryTake(out var m, timeout)) return;
            Sub[] now;
            lock (subs) now = [.. subs];
            foreach (var s in now) if (s.Type.IsInstanceOfType(m)) s.Run(m);
        }
    }

    public sealed class SteamUser(SteamClient c) : ClientMsgHandler
    {
        public sealed class LogOnDetails
        {
            public string? Username { get; set; }
            public string? Password { get; set; }
            public string? AccessToken { get; set; }
            public bool ShouldRememberPassword { get; set; }
        }

        /// <summary>
        /// Decides the result from the data file and never checks IsConnected; SteamKit2 sends the
        /// logon to Steam and answers NoConnection when not connected.
        /// </summary>
        public void LogOn(LogOnDetails details)
        {
            var a = StandIn.Find(details.Username);
            var r = a == null ? EResult.AccountNotFound
                : details.AccessToken != StandIn.RefreshToken(a.Name, a.Password) ? EResult.Expired
                : a.LogOnResult == null ? EResult.OK
                : Enum.TryParse<EResult>(a.LogOnResult, true, out var x) ? x : EResult.Fail;
            if (r == EResult.OK) { c.Account = a!.Name; c.SteamID = new(a.SteamId); }
            c.Post(new LoggedOnCallback { Result = r, ClientSteamID = r == EResult.OK ? c.SteamID : null });
            if (r == EResult.OK) c.Post(new PlayingSessionStateCallback { PlayingBlocked = a!.PlayingElsewhere });
        }

        public void LogOff() { c.EndSession(); c.Post(new LoggedOffCallback { Result = EResult.OK }); }

        public sealed class LoggedOnCallback : CallbackMsg
        {
            public EResult Result { get; init; }
            public SteamID? ClientSteamID { get; init; }
        }
        public sealed class LoggedOffCallback : CallbackMsg { public EResult Result { get; init; } }
        public sealed class PlayingSessionStateCallback : CallbackMsg { public bool PlayingBlocked { get; init; } }
    }

    public sealed class SteamFriends(SteamClient c) : ClientMsgHandler
    {
        public void SetPersonaState(EPersonaState state)
        {
            if (c.Current() is not { } a) return;
            StandIn.SetPersona(a.Name, state);
            c.Post(new PersonaStateCallback
            {
                FriendID = new(a.SteamId), Name = a.PersonaName, State = state,
                AvatarHash = a.AvatarHash == null ? null : Convert.FromHexString(a.AvatarHash),
            });
        }

        public sealed class PersonaStateCallback : CallbackMsg
        {
            public SteamID FriendID { get; init; } = new(0);
            public string? Name { get; init; }
            public byte[]? AvatarHash { get; init; }
            public EPersonaState State { get; init; }
        }
    }
}

namespace SteamKit2.Internal
{
    public sealed class CMsgClientGamesPlayed
    {
        public List<GamePlayed> games_played { get; } = new();
        public sealed class GamePlayed { public ulong game_id { get; set; } }
    }
}
