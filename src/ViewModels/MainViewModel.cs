/*
 * Holds the account cards and coordinates encrypted account storage with the farming engine.
 * InitializeAsync migrates and loads stored accounts and rebuilds each session through the engine.
 * It wraps each session in an AccountViewModel and only then starts every account. Adding by
 * password or QR signs in first and keeps the account only on success. Accounts keeps the saved
 * order, and FilteredAccounts is rebuilt from it on every collection or search change. Windows
 * respond to its events for adding, confirming removal, Steam Guard codes, game selection and
 * showing the window, and every save writes all accounts at once.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using Steam_Card_Farmer.Models;
using Steam_Card_Farmer.Services;

namespace Steam_Card_Farmer.ViewModels;

/// <summary>
/// 主窗口 ViewModel
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Creates, starts, stops and removes sessions; every session here comes from it through
    /// CreateSession.
    /// </summary>
    private readonly IAccountManager _accountManager;

    /// <summary>
    /// 使用加密存储与挂卡引擎
    /// </summary>
    public MainViewModel() : this(new AccountStorage(), new AccountManager())
    {
    }

    /// <summary>
    /// 使用给定的存储与挂卡引擎
    /// </summary>
    public MainViewModel(IAccountStorage accountService, IAccountManager accountManager)
    {
        AccountService = accountService;
        _accountManager = accountManager;
        // Keeps FilteredAccounts in step with every add or remove in Accounts.
        Accounts.CollectionChanged += (_, _) => UpdateFilteredAccounts();
    }

    /// <summary>
    /// 全部账户（保存的顺序）
    /// </summary>
    public ObservableCollection<AccountViewModel> Accounts { get; } = new();

    /// <summary>
    /// 按搜索过滤后的账户（列表显示）
    /// </summary>
    public ObservableCollection<AccountViewModel> FilteredAccounts { get; } = new();

    /// <summary>
    /// 搜索文本
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// 是否正在搜索
    /// </summary>
    public bool IsSearchActive => !string.IsNullOrWhiteSpace(SearchText);

    /// <summary>
    /// 对话框管理
    /// </summary>
    public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();

    /// <summary>
    /// 提示管理
    /// </summary>
    public ISukiToastManager ToastManager { get; } = new SukiToastManager();

    /// <summary>
    /// 账户存储
    /// </summary>
    public IAccountStorage AccountService { get; }

    /// <summary>
    /// 请求显示添加账户对话框
    /// </summary>
    public event EventHandler? AddAccountRequested;

    /// <summary>
    /// 请求确认移除账户
    /// </summary>
    public event EventHandler<AccountViewModel>? RemoveAccountRequested;

    /// <summary>
    /// 某个账户需要 Steam Guard 验证码
    /// </summary>
    public event EventHandler<AuthCodeRequiredEventArgs>? AuthCodeRequired;

    /// <summary>
    /// 请求打开游戏选择窗口
    /// </summary>
    public event EventHandler<AccountSession>? ShowGameSelectionRequested;

    /// <summary>
    /// 请求显示主窗口
    /// </summary>
    public event EventHandler? ShowWindowRequested;

    /// <summary>
    /// Called by the generated SearchText setter after the value changes; IsSearchActive is derived
    /// from it, so its change must be raised by hand.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsSearchActive));
        UpdateFilteredAccounts();
        // The count is logged after the refresh, so it reflects the new filter.
        LogService.Instance.Log($"搜索账户: \"{value}\"，显示 {FilteredAccounts.Count} 个");
    }

    private void UpdateFilteredAccounts()
    {
        // Clearing and refilling keeps the filtered list in the same order as Accounts.
        FilteredAccounts.Clear();
        foreach (var account in Accounts.Where(a => MatchesSearch(a, SearchText)))
        {
            FilteredAccounts.Add(account);
        }
    }

    /// <summary>
    /// 用户名、账户名或个人资料名称包含搜索文本（不区分大小写）
    /// </summary>
    internal static bool MatchesSearch(AccountViewModel account, string search)
    {
        // Blank search matches everything; otherwise the trimmed text is looked for, ignoring
        // case, in username, account name and persona name, with nulls skipped, e.g. " Bob "
        // matches account name "bobby".
        return string.IsNullOrWhiteSpace(search) || new[] { account.Username, account.AccountName, account.Session.PersonaName }
            .Any(name => name?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// 迁移旧账户文件，读取账户并逐个开始挂卡
    /// </summary>
    public async Task InitializeAsync()
    {
        // Migration runs before loading so that migrated accounts are part of the list just read.
        await AccountService.MigrateToEncryptedStorageAsync();
        var accounts = await AccountService.LoadAccountsAsync();
        LogService.Instance.Log($"已读取 {accounts.Count} 个账户");
        foreach (var data in accounts)
        {
            // A missing saved password becomes an empty string, as used for accounts added by QR
            // sign-in.
            var session = CreateSession(data.Username, data.Password ?? string.Empty);
            // Account name falls back to the username when none was saved.
            session.AccountName = data.AccountName ?? data.Username;
            session.PersonaName = data.PersonaName;
            session.RefreshToken = data.RefreshToken;
            session.LoginPersonaState = data.LoginPersonaState;
            session.FarmingMode = data.FarmingMode;
            session.BulkHoursThreshold = data.BulkHoursThreshold;
            session.SpecificAppId = data.SpecificAppId;
            // Saved blacklisted IDs are merged into the session's existing set.
            session.BlacklistedAppIds.UnionWith(data.BlacklistedAppIds);
            foreach (var appId in data.ManualAppIds)
            {
                // Only app IDs are saved for manual games, so they come back with placeholder
                // names; they are flagged manual and left out of RemainingDrops.
                session.FarmableGames.Add(new FarmingGame { AppId = appId, Name = $"AppID {appId} (手动添加)", IsManuallyAdded = true });
            }
            AddAccountViewModel(session);
        }
        // Starting begins only after all cards exist, over a snapshot, and each start is not
        // awaited, so accounts start side by side.
        foreach (var account in Accounts.ToList())
        {
            _ = _accountManager.StartAccountAsync(account.Session);
        }
    }

    private AccountSession CreateSession(string username, string password)
    {
        var session = _accountManager.AddAccount(username, password);
        // Re-raises each service's code request on this view model, so a window subscribes once
        // for all accounts; the sender stays the service.
        session.SteamService.AuthCodeRequired += (sender, e) => AuthCodeRequired?.Invoke(sender, e);
        return session;
    }

    private void AddAccountViewModel(AccountSession session)
    {
        Accounts.Add(new AccountViewModel(session, this));
        // A new refresh token triggers a save of all accounts so the token is persisted.
        session.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(AccountSession.RefreshToken)) await SaveAccountsAsync();
        };
    }

    /// <summary>
    /// 请求添加账户
    /// </summary>
    [RelayCommand]
    private void AddAccount() => AddAccountRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// 请求移除账户（由窗口确认）
    /// </summary>
    [RelayCommand]
    private void RemoveAccount(AccountViewModel account) => RemoveAccountRequested?.Invoke(this, account);

    /// <summary>
    /// 确认后移除：停止挂卡、断开连接并从存储中删除
    /// </summary>
    public async Task ConfirmRemoveAccountAsync(AccountViewModel account)
    {
        // The engine drops the session first, then the connection closes, then the card is removed
        // (refreshing the filter), then storage deletes the account by username.
        _accountManager.RemoveAccount(account.Session);
        account.SteamService.Disconnect();
        Accounts.Remove(account);
        await AccountService.DeleteAccountAsync(account.Username);
    }

    /// <summary>
    /// 以用户名密码登录；成功则添加、保存并开始挂卡，失败则提示
    /// </summary>
    public async Task AddAccountWithCredentialsAsync(string username, string password, string? authCode, LoginPersonaState personaState)
    {
        // The session is registered with the engine before sign-in, which is why FinishAddAsync
        // must remove it on failure.
        var session = CreateSession(username, password);
        session.LoginPersonaState = personaState;
        // SignInAsync receives the session and a delegate that performs the connection and logon;
        // its result decides whether the account is kept.
        await FinishAddAsync(session, await AccountManager.SignInAsync(session, async service =>
        {
            await service.ConnectAsync();
            // The same entered code is passed in both code positions.
            service.LogOn(username, password, authCode, authCode);
        }));
    }

    /// <summary>
    /// 以扫码登录的结果添加账户
    /// </summary>
    public async Task AddAccountWithQrResultAsync(LoginResult result, LoginPersonaState personaState)
    {
        // The QR result's account name serves as username with an empty password; the refresh
        // token is set on the session and used to go online.
        var session = CreateSession(result.AccountName!, string.Empty);
        session.RefreshToken = result.RefreshToken;
        session.LoginPersonaState = personaState;
        await FinishAddAsync(session, await AccountManager.SignInAsync(session, service => service.GoOnlineAsync(result.RefreshToken!)));
    }

    private async Task FinishAddAsync(AccountSession session, LoginResult result)
    {
        // On failure the engine forgets the session and an error toast closes on click or after 5
        // seconds; no card is added and nothing is saved.
        if (!result.Success)
        {
            _accountManager.RemoveAccount(session);
            ToastManager.CreateToast()
                .WithTitle("登录失败")
                .WithContent(result.Message)
                .OfType(NotificationType.Error)
                .Dismiss().ByClicking()
                .Dismiss().After(TimeSpan.FromSeconds(5))
                .Queue();
            return;
        }
        // The card is added before saving so the new account is part of the saved list, and
        // farming starts last without being awaited.
        AddAccountViewModel(session);
        await SaveAccountsAsync();
        _ = _accountManager.StartAccountAsync(session);
    }

    /// <summary>
    /// 保存全部账户（按当前顺序）
    /// </summary>
    public Task SaveAccountsAsync() => AccountService.SaveAccountsAsync(Accounts.Select(a => a.GetModelForSaving()));

    /// <summary>
    /// 请求打开某个账户的游戏选择窗口
    /// </summary>
    internal void RequestGameSelection(AccountSession session) => ShowGameSelectionRequested?.Invoke(this, session);

    /// <summary>
    /// 显示主窗口
    /// </summary>
    [RelayCommand]
    private void ShowApplication()
    {
        LogService.Instance.Log("显示主窗口");
        ShowWindowRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 停止全部账户后退出
    /// </summary>
    [RelayCommand]
    private void ExitApplication()
    {
        LogService.Instance.Log("退出程序");
        // Every account is stopped before the application is asked to shut down.
        foreach (var account in Accounts)
        {
            _accountManager.StopAccount(account.Session);
        }
        // Posted, so that a tray menu click (answered synchronously on Linux) returns before the dispatcher stops.
        Dispatcher.UIThread.Post(() => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown());
    }
}
